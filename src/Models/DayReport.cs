/*
 * Holds flat rows for reports and order lists: per-item quantity and revenue totals, plus a
 * per-order summary whose computed properties turn integer type and status codes and a payment
 * method string into labels, two badge text lines and hex colours. Each display property is read
 * from the stored fields alone, and each switch keeps its own mapping, so changing a code in one
 * switch leaves the others unchanged.
 */
namespace TouchPOS.Models;

/// <summary>One row in a month-by-month VAT return breakdown.</summary>
public record VatMonthRow(
    string MonthLabel,
    int    OrderCount,
    decimal Gross,
    decimal Vat,
    decimal Net,
    decimal Cash,
    decimal Card);

public class ReportRow
{
    public string ItemName { get; set; } = string.Empty;
    public int Quantity { get; set; }
    public decimal Revenue { get; set; }
}

public class OrderSummary
{
    public int Id { get; set; }
    public string Time { get; set; } = string.Empty;
    public string Table { get; set; } = string.Empty;
    public string Clerk { get; set; } = string.Empty;
    public decimal Total { get; set; }
    public string Method { get; set; } = string.Empty;
    public int OrderType { get; set; }
    public int Status { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public int? DriverId { get; set; }

    /// <summary>
    /// Codes 1 and 2 map to collection and delivery; any other value, including 0, reads as eat-in,
    /// and Line1 picks its wording from this result.
    /// </summary>
    public string TypeDisplay => OrderType switch { 1 => "COLL", 2 => "DEL", _ => "EAT" };
    public string StatusDisplay => Status switch { 1 => "PAID", 2 => "VOID", _ => "OPEN" };

    /// <summary>
    /// The colour comes from Status alone: 0 is orange, 2 is red, and any other value is green.
    /// </summary>
    public string StatusColor => Status switch
    {
        0 => "#FF9800",   // Open
        2 => "#E53935",   // Void
        _ => "#4CAF50"    // Paid / Complete
    };

    public string DriverDisplay => string.IsNullOrEmpty(DriverName)
        ? "—"
        : DriverName;

    /// <summary>True when the order is complete but no payment method was ever set.</summary>
    public bool IsUnpaid => Status == 1 && Method == "None";

    // ── Badge helpers ──────────────────────────────────────────────────────
    public string Line1 => TypeDisplay switch
    {
        "COLL" => "Collection",
        "DEL"  => "Delivery",
        _      => "Eat In",
    }
    + (string.IsNullOrEmpty(Table)        ? "" : $"  ·  {Table}")
    + (string.IsNullOrEmpty(CustomerName) ? "" : $"  ·  {CustomerName}");

    /// <summary>
    /// Time always appears; the clerk and driver segments are added only when non-empty, so an
    /// order with neither shows just its time, such as "12:05".
    /// </summary>
    public string Line2 => $"{Time}"
        + (string.IsNullOrEmpty(Clerk)      ? "" : $"  ·  {Clerk}")
        + (string.IsNullOrEmpty(DriverName) ? "" : $"  ·  Driver: {DriverName}");

    /// <summary>
    /// Void and open are decided before the method is checked, so any other status falls through to
    /// Cash or Card, and any other method string, such as "None", gives NOT PAID.
    /// </summary>
    public string PayLabel => Status switch
    {
        2 => "VOID",
        0 => "OPEN TAB",
        _ when Method == "Cash" => "CASH",
        _ when Method == "Card" => "CARD",
        _ => "NOT PAID",
    };

    /// <summary>
    /// Void takes priority; otherwise an open status or a "None" method gives orange, and
    /// everything else gives green.
    /// </summary>
    public string PayColor => Status == 2 ? "#E53935"
        : Status == 0 || Method == "None" ? "#FF9800"
        : "#4CAF50";
}
