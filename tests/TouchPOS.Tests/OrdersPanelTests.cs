/*
 * Checks GetOrdersByDate, the row list behind the orders panel. Rows cover only the given calendar
 * day, newest first, and each one carries a time, an unpaid flag, and a payment label with its
 * colour.
 */
using TouchPOS.Models;

namespace TouchPOS.Tests;

/// <summary>Orders panel: a day's orders and how each one's payment shows.</summary>
public class OrdersPanelTests
{
    [Fact]
    public void DaysOrdersShowTheirPaymentState()
    {
        using var t = new TempDb();
        var day = new DateTime(2024, 5, 1);
        // Saves an order with no lines at the given hour of the day. Hour 36 therefore falls on
        // the following day.
        void Save(int hour, OrderStatus status, PaymentMethod method, decimal paid) => t.Db.SaveOrder(new Order
        {
            CreatedAt = day.AddHours(hour), Status = status, PaymentMethod = method, AmountPaid = paid,
        });
        Save(12, OrderStatus.Paid, PaymentMethod.Cash, 12.50m);
        Save(13, OrderStatus.Paid, PaymentMethod.None, 0m);
        Save(14, OrderStatus.Open, PaymentMethod.None, 0m);
        Save(15, OrderStatus.Voided, PaymentMethod.Cash, 8.00m);
        Save(36, OrderStatus.Paid, PaymentMethod.Card, 5.00m); // the next day

        var rows = t.Db.GetOrdersByDate(day);

        Assert.Equal(new[] { "15:00", "14:00", "13:00", "12:00" }, rows.Select(r => r.Time));
        // Only the paid order with no payment method is flagged unpaid. The voided order shows
        // VOID despite its cash payment, and the open order shows OPEN TAB in the same colour as
        // NOT PAID.
        Assert.Equal(new[]
        {
            (false, "VOID",     "#E53935"),
            (false, "OPEN TAB", "#FF9800"),
            (true,  "NOT PAID", "#FF9800"),
            (false, "CASH",     "#4CAF50"),
        }, rows.Select(r => (r.IsUnpaid, r.PayLabel, r.PayColor)));
        // This order has no lines, so the row's 12.50 can only come from the amount paid.
        Assert.Equal(12.50m, rows[3].Total);
    }
}
