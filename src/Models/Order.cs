namespace TouchPOS.Models;

public class Order
{
    public int Id { get; set; }
    public int DailyNumber { get; set; }
    public OrderType OrderType { get; set; }
    public string TableNumber { get; set; } = string.Empty;
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerPhone { get; set; } = string.Empty;
    public string DeliveryAddress { get; set; } = string.Empty;
    /// <summary>
    /// Added to Total on every path, whatever the VAT settings.
    /// </summary>
    public decimal DeliveryCharge { get; set; } = 0m;
    public List<OrderItem> Items { get; set; } = new();

    /// <summary>Subtotal = sum of all item line totals (including options).</summary>
    public decimal Subtotal => Items.Sum(i => i.LineTotal);

    /// <summary>
    /// TaxRate is a fraction, so 0.20 means 20%.
    /// </summary>
    public decimal TaxRate { get; set; } = 0.20m;
    public bool VatEnabled { get; set; } = true;
    public bool VatInclusive { get; set; } = true;
    public bool VatOnDelivery { get; set; } = true;

    /// <summary>
    /// VAT portion of the order. When VatEnabled is true, extracted from (or added to) the total
    /// based on whether the order is VAT-inclusive. The delivery charge is part of the taxable
    /// amount when VatOnDelivery is set. When VatEnabled is false, returns 0.
    /// Inclusive VAT is already inside Subtotal, so Total must not add TaxAmount again for
    /// inclusive orders.
    /// </summary>
    public decimal TaxAmount
    {
        get
        {
            if (!VatEnabled) return 0m;
            // Exclusive VAT is added on the items, and on the delivery charge when VatOnDelivery
            // is set.
            if (!VatInclusive)
                return (Subtotal + (VatOnDelivery ? DeliveryCharge : 0m)) * TaxRate;
            // Inclusive: VAT is extracted from the inclusive price
            decimal taxableAmount = Subtotal + (VatOnDelivery ? DeliveryCharge : 0m);
            // Extracts VAT from a gross figure: 120.00 at 0.20 gives 120 × 0.20 / 1.20 = 20.00. No
            // rounding happens here, so callers round for display.
            return taxableAmount * TaxRate / (1m + TaxRate);
        }
    }

    /// <summary>Total = Subtotal + any added tax + delivery charge
    /// minus any applied discount.</summary>
    public decimal Total => Math.Max(0m,
        (VatInclusive || !VatEnabled
            ? Subtotal + DeliveryCharge
            : Subtotal + TaxAmount + DeliveryCharge) - DiscountAmount);

    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? CompletedAt { get; set; }
    /// <summary>
    /// Subtracted after VAT is worked out, so a discount never lowers TaxAmount. Total is floored
    /// at zero.
    /// </summary>
    public decimal DiscountAmount { get; set; } = 0m;

    public decimal AmountPaid { get; set; } = 0m;
    /// <summary>
    /// Goes negative when AmountPaid is below Total, e.g. 10.00 paid against 12.50 gives -2.50.
    /// </summary>
    public decimal Change => AmountPaid - Total;

    public PaymentMethod PaymentMethod { get; set; }
    public OrderStatus Status { get; set; }

    // ── Driver ────────────────────────────────────────────────────
    public int? DriverId { get; set; }
    public string DriverName { get; set; } = string.Empty;

    // ── Schedule ──────────────────────────────────────────────────
    public DateTime? ScheduledFor { get; set; }  // null = ASAP

    // ── Kitchen note ──────────────────────────────────────────────
    public string KitchenNote { get; set; } = string.Empty;

    // ── Clerk ─────────────────────────────────────────────────────
    public string ClerkName { get; set; } = string.Empty;
}
