/*
 * Checks the Database's reporting queries over orders saved by the Save helper, which uses midday
 * on Day and a paid status unless told otherwise. Most queries take a currentPeriodOnly flag. By
 * default they count only what came after the last MarkZReported for that day; with false they
 * cover the whole day. The tests expect the open and voided orders they save to be left out of the
 * sales figures they check. Also covered are the cash split by order type, delivery charges split
 * by clerk name, top items, the quarterly VAT rows and the cash drawer log.
 */
using TouchPOS.Models;

namespace TouchPOS.Tests;

/// <summary>Reports and the Z report: the day's figures, the VAT quarter and the cash drawer.</summary>
public class ReportTests
{
    private static readonly DateTime Day = new(2024, 5, 1, 12, 0, 0);

    [Fact]
    public void DailySummaryCoversTheCurrentPeriodOrTheWholeDay()
    {
        using var t = new TempDb();
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 12.00m);
        t.Db.MarkZReported(Day);
        Save(t, OrderType.Collection, PaymentMethod.Card, 24.00m);
        Save(t, OrderType.Collection, PaymentMethod.Card, 99.00m, OrderStatus.Open);
        Save(t, OrderType.Collection, PaymentMethod.Cash, 99.00m, OrderStatus.Voided);

        // After the Z, only the 24.00 card collection counts: one order with VAT of 24.00 / 6 =
        // 4.00. The 99.00 open and voided orders never count. The whole day adds the 12.00 cash
        // eat-in, giving 36.00 revenue and 6.00 VAT.
        var now = t.Db.GetDailySummary(Day);
        var all = t.Db.GetDailySummary(Day, currentPeriodOnly: false);

        Assert.Equal((1, 24.00m, 4.00m, 0, 1, 0m, 24.00m),
            (now.count, now.revenue, Math.Round(now.tax, 2), now.deliveryCount, now.collectionCount, now.cashTotal, now.cardTotal));
        Assert.Equal((2, 36.00m, 6.00m, 12.00m, 24.00m),
            (all.count, all.revenue, Math.Round(all.tax, 2), all.cashTotal, all.cardTotal));
    }

    [Fact]
    public void DailySummaryCountsDeliveriesAndCollectionsByName()
    {
        using var t = new TempDb();
        Save(t, OrderType.Delivery, PaymentMethod.Cash, 20.00m);
        Save(t, OrderType.Collection, PaymentMethod.Cash, 10.00m);
        Save(t, OrderType.Collection, PaymentMethod.Card, 10.00m);

        // Counts follow order type, whatever the payment: one delivery and two collections.
        var s = t.Db.GetDailySummary(Day);

        Assert.Equal(1, s.deliveryCount);
        Assert.Equal(2, s.collectionCount);
    }

    [Fact]
    public void CashSplitSeparatesCashByOrderType()
    {
        using var t = new TempDb();
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 10.00m);
        Save(t, OrderType.Collection, PaymentMethod.Cash, 20.00m);
        Save(t, OrderType.Delivery, PaymentMethod.Cash, 30.00m);
        Save(t, OrderType.Delivery, PaymentMethod.Card, 40.00m);

        // Only cash is split. Eat-in cash goes into otherCash, and the 40.00 card delivery lands
        // in none of the three.
        var split = t.Db.GetCashSplit(Day);

        Assert.Equal((10.00m, 20.00m, 30.00m), (split.otherCash, split.collectionCash, split.deliveryCash));
    }

    [Fact]
    public void DeliveryChargesSplitOnlineFromTillByName()
    {
        using var t = new TempDb();
        Save(t, OrderType.Delivery, PaymentMethod.Card, 20.00m, clerk: "Online", charge: 2.50m);
        Save(t, OrderType.Delivery, PaymentMethod.Cash, 20.00m, clerk: "Sam", charge: 3.00m);

        // The order whose clerk is "Online" counts as online and the other as till. Each side gets
        // its own delivery charge and order count.
        var c = t.Db.GetDeliveryCharges(Day);

        Assert.Equal(2.50m, c.onlineCharges);
        Assert.Equal(3.00m, c.tillCharges);
        Assert.Equal(1, c.onlineCount);
        Assert.Equal(1, c.tillCount);
    }

    [Fact]
    public void TopItemsRankPaidLinesByQuantity()
    {
        using var t = new TempDb();
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 17.00m, items: [Line("Burger", 8.00m, 1), Line("Chips", 3.00m, 3)]);
        Save(t, OrderType.EatIn, PaymentMethod.Card, 8.00m, items: [Line("Burger", 8.00m, 1)]);
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 0m, OrderStatus.Voided, items: [Line("Cake", 5.00m, 9)]);

        // The voided order's 9 Cake are dropped. Chips, at 3 x 3.00 = 9.00, ranks above Burger, at
        // 1 + 1 = 2 units for 16.00, so the ranking follows quantity, not revenue.
        Assert.Equal(new[] { ("Chips", 3, 9.00m), ("Burger", 2, 16.00m) },
            t.Db.GetTopItems(Day).Select(r => (r.ItemName, r.Quantity, r.Revenue)));
        // After the Z, no paid lines remain in the current period, but the whole day still lists
        // both names.
        t.Db.MarkZReported(Day);
        Assert.Empty(t.Db.GetTopItems(Day));
        Assert.Equal(2, t.Db.GetTopItems(Day, currentPeriodOnly: false).Count);
    }

    [Fact]
    public void QuarterlyVatHasOneRowPerMonthOfTheQuarter()
    {
        using var t = new TempDb();
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 12.00m, at: new DateTime(2024, 4, 30, 20, 0, 0));
        Save(t, OrderType.EatIn, PaymentMethod.Card, 24.00m, at: new DateTime(2024, 5, 1, 12, 0, 0));
        Save(t, OrderType.EatIn, PaymentMethod.Card, 99.00m, OrderStatus.Open, at: new DateTime(2024, 5, 2, 12, 0, 0));
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 99.00m, at: new DateTime(2024, 3, 31, 12, 0, 0));
        Save(t, OrderType.EatIn, PaymentMethod.Cash, 99.00m, at: new DateTime(2024, 7, 1, 12, 0, 0));
        // The Z for the first order's day does not remove it from the quarter. The rows are
        // expected to ignore Z periods.
        t.Db.MarkZReported(new DateTime(2024, 4, 30));

        // Quarter 2 gives three month rows. The open order and the orders outside the quarter are
        // left out. The 12.00 sale gives 2.00 VAT and 10.00 net, the 24.00 sale gives 4.00 and
        // 20.00, and the third month is all zeros.
        var rows = t.Db.GetQuarterlyVatData(2024, 2);

        Assert.Equal(new[]
        {
            (1, 12.00m, 2.00m, 10.00m, 12.00m, 0m),
            (1, 24.00m, 4.00m, 20.00m, 0m, 24.00m),
            (0, 0m, 0m, 0m, 0m, 0m),
        }, rows.Select(r => (r.OrderCount, r.Gross, Math.Round(r.Vat, 2), Math.Round(r.Net, 2), r.Cash, r.Card)));
    }

    [Fact]
    public void CashDrawerOpeningsRestartAfterTheZ()
    {
        using var t = new TempDb();
        // Openings are logged at the current time, so this test queries today rather than Day.
        t.Db.LogCashDrawerOpen("Ann");
        t.Db.LogCashDrawerOpen("Ben");
        Assert.Equal(2, t.Db.GetCashDrawerCount(DateTime.Today));
        Assert.Equal(new[] { "Ann", "Ben" }, t.Db.GetCashDrawerEvents(DateTime.Today).Select(e => e.staffName));

        // After the Z, only the later opening is in the current period. With currentPeriodOnly
        // false, both the count and the event list return all three.
        t.Db.MarkZReported(DateTime.Today);
        t.Db.LogCashDrawerOpen("Cy");

        Assert.Equal(1, t.Db.GetCashDrawerCount(DateTime.Today));
        Assert.Equal(new[] { "Cy" }, t.Db.GetCashDrawerEvents(DateTime.Today).Select(e => e.staffName));
        Assert.Equal(3, t.Db.GetCashDrawerCount(DateTime.Today, currentPeriodOnly: false));
        Assert.Equal(3, t.Db.GetCashDrawerEvents(DateTime.Today, currentPeriodOnly: false).Count);
    }

    private static OrderItem Line(string name, decimal price, int qty) => new() { Name = name, UnitPrice = price, Quantity = qty };

    private static void Save(TempDb t, OrderType type, PaymentMethod method, decimal paid, OrderStatus status = OrderStatus.Paid,
        string clerk = "", decimal charge = 0m, DateTime? at = null, List<OrderItem>? items = null)
        => t.Db.SaveOrder(new Order
        {
            CreatedAt = at ?? Day, OrderType = type, PaymentMethod = method, AmountPaid = paid, Status = status,
            ClerkName = clerk, DeliveryCharge = charge, Items = items ?? new(),
        });
}
