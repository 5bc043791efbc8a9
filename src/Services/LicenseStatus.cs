/*
 * Five license states; NotActivated is zero, so it is the default value.
 */
namespace TouchPOS.Services;

public enum LicenseStatus { NotActivated, Checking, Valid, Invalid, NoInternet }
