/*
 * Result and message of a card payment, plus an optional transaction code.
 */
namespace TouchPOS.Services;

public record CardOutcome(CardResult Result, string Message, string? TransactionCode = null);
