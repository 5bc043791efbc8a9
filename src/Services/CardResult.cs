/*
 * Five outcome values; Approved is zero, so it is the default.
 */
namespace TouchPOS.Services;

public enum CardResult { Approved, Declined, Cancelled, Unknown, Error }
