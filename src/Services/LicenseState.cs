/*
 * Carries one licence-state snapshot: status, days remaining, display texts and restaurant name,
 * each settable only during initialisation.
 */
namespace TouchPOS.Services;

/// <summary>Minimal snapshot of licence state.</summary>
public class LicenseState
{
    public LicenseStatus Status { get; init; }
    public string StatusText { get; init; }
    public int DaysRemaining { get; init; }
    public string Warning { get; init; }
    public string Message { get; init; }
    public string RestaurantName { get; init; }
}
