/*
 * Holds a staff member's name, login PIN, admin flag and per-feature permission switches, with the
 * admin flag and every permission starting as false.
 */
namespace TouchPOS.Models;

public class Staff
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Pin { get; set; } = string.Empty;
    public bool IsAdmin { get; set; } = false;

    // Per-feature permissions (admin always bypasses these checks)
    public bool CanAccessReports { get; set; }
    public bool CanPrintZReport { get; set; }
    public bool CanDeleteOrders { get; set; }
    public bool CanAccessSettings { get; set; }
    public bool CanApplyDiscount { get; set; }
    public bool CanEditOrders { get; set; }
}
