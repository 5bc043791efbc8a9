/*
 * Exercises Order's price arithmetic and the Database's order store, each test on a TempDb that is
 * disposed when the test ends. Round-trip tests save with SaveOrder, which returns the row id, and
 * read the order back with GetFullOrder. The pricing tests use Priced: two 4.50 units carrying
 * 0.50 of options each, plus a 2.00 delivery charge. Daily numbering, re-saving an open tab,
 * finding a table's open order and the price keypad are covered as well.
 */
using TouchPOS.Models;

namespace TouchPOS.Tests;

/// <summary>Taking and paying an order: Order's totals and the Database's order store.</summary>
public class OrderTests
{
    [Fact]
    public void EatInOrderWithTwoLinesIsSavedAndReadBack()
    {
        using var t = new TempDb();
        var order = new Order
        {
            OrderType = OrderType.EatIn, TableNumber = "4", Status = OrderStatus.Paid, PaymentMethod = PaymentMethod.Cash,
            Items =
            {
                new OrderItem { MenuItemId = 1, Name = "Burger", UnitPrice = 8.50m, Quantity = 2, OptionsCharge = 0.50m, Options = { "Extras::Cheese", "Extras::Bacon" } },
                new OrderItem { MenuItemId = 2, Name = "Chips", UnitPrice = 3.00m, Quantity = 1, Notes = "well done" },
            },
        };
        // Setting AmountPaid from the computed Total marks the order as fully paid: (8.50 + 0.50)
        // x 2 + 3.00 = 21.00.
        order.AmountPaid = order.Total;

        int id = t.Db.SaveOrder(order);
        var back = t.Db.GetFullOrder(id)!;

        Assert.Equal(1, back.DailyNumber);
        Assert.Equal(OrderType.EatIn, back.OrderType);
        Assert.Equal(2, back.Items.Count);
        Assert.Equal(new[] { "Burger", "Chips" }, back.Items.Select(i => i.Name));
        Assert.Equal(new[] { 2, 1 }, back.Items.Select(i => i.Quantity));
        // Option strings come back verbatim and in order. A line saved with no options reads back
        // as an empty list.
        Assert.Equal(new[] { "Extras::Cheese", "Extras::Bacon" }, back.Items[0].Options);
        Assert.Empty(back.Items[1].Options);
        Assert.Equal(new[] { 0.50m, 0m }, back.Items.Select(i => i.OptionsCharge));
        // A line saved without notes reads back with null notes, not an empty string.
        Assert.Equal(new[] { null, "well done" }, back.Items.Select(i => i.Notes));
        Assert.Equal(21.00m, back.Total);
    }

    // Lines of 10.00 (options charged per unit) plus 2.00 delivery.
    [Theory]
    [InlineData(true,  true,  true,  2.00, 12.00)] // inclusive: VAT taken out of items and delivery
    [InlineData(true,  true,  false, 1.67, 12.00)] // inclusive: delivery left untaxed
    [InlineData(true,  false, true,  2.40, 14.40)] // added: on items and delivery
    [InlineData(true,  false, false, 2.00, 14.00)] // added: on items only
    [InlineData(false, true,  true,  0.00, 12.00)] // VAT off
    public void TotalsFollowTheVatSettings(bool enabled, bool inclusive, bool onDelivery, double tax, double total)
    {
        // Lines come to (4.50 + 0.50) x 2 = 10.00, plus 2.00 delivery. Inclusive VAT on 12.00 is
        // 12.00 / 6 = 2.00, and on 10.00 alone it is 1.666…, which rounds to 1.67. Added VAT is
        // 12.00 x 0.20 = 2.40 or 10.00 x 0.20 = 2.00. These figures fit a 20% rate.
        var order = Priced(enabled, inclusive, onDelivery);

        // TaxAmount is rounded to pence before comparing, because the inclusive share can carry
        // more decimals.
        Assert.Equal((decimal)tax, Math.Round(order.TaxAmount, 2));
        Assert.Equal((decimal)total, order.Total);
    }

    [Fact]
    public void DiscountLargerThanTheBillFloorsTotalAtZeroAndLeavesVat()
    {
        var order = Priced(true, true, true);
        // A 50.00 discount on a 12.00 bill takes Total to zero rather than below it. TaxAmount
        // stays 2.00, the same as with no discount.
        order.DiscountAmount = 50m;

        Assert.Equal(0m, order.Total);
        Assert.Equal(2.00m, Math.Round(order.TaxAmount, 2));
    }

    [Fact]
    public void DailyNumbersCountUpWithinADayAndRestartAfterTheZ()
    {
        using var t = new TempDb();
        var day = new DateTime(2024, 5, 1, 12, 0, 0);
        // Saves an order created at the given time and returns the daily number stored with it.
        int Number(DateTime at) => t.Db.GetFullOrder(t.Db.SaveOrder(new Order { CreatedAt = at }))!.DailyNumber;

        Assert.Equal(new[] { 1, 2, 3 }, new[] { Number(day), Number(day), Number(day) });
        // The next day starts again at 1.
        Assert.Equal(1, Number(day.AddDays(1)));
        // After a Z for the first day, a later order that day restarts at 1. The second day, which
        // the Z did not touch, carries on at 2.
        t.Db.MarkZReported(day);
        Assert.Equal(1, Number(day.AddHours(1)));
        Assert.Equal(2, Number(day.AddDays(1)));
    }

    [Fact]
    public void SavingAnOpenTabAgainReplacesItsLines()
    {
        using var t = new TempDb();
        var tab = new Order { TableNumber = "T2", Items = { Line("Soup", 4.50m), Line("Coke", 2.50m) } };
        int id = t.Db.SaveOrder(tab);

        // Saving the same object again must return the same id and update that order. The lines
        // are replaced, the status changes, the daily number stays 1 and the day still holds one
        // order.
        tab.Items = new() { Line("Cake", 5.50m) };
        tab.Status = OrderStatus.Paid;
        Assert.Equal(id, t.Db.SaveOrder(tab));

        var back = t.Db.GetFullOrder(id)!;
        Assert.Equal(new[] { "Cake" }, back.Items.Select(i => i.Name));
        Assert.Equal(OrderStatus.Paid, back.Status);
        Assert.Equal(1, back.DailyNumber);
        Assert.Single(t.Db.GetOrdersByDate(DateTime.Today));
    }

    [Fact]
    public void OpenOrderForTableIsItsNewestOpenOne()
    {
        using var t = new TempDb();
        var now = DateTime.Now;
        // With no orders for the table, the lookup gives null.
        Assert.Null(t.Db.GetOpenOrderForTable("T5"));

        // Of the three orders on this table, only the two unpaid ones are open, and the newer of
        // those is expected. The paid order is ignored even though it is newest, and so is the
        // order on the other table.
        t.Db.SaveOrder(new Order { TableNumber = "T5", CreatedAt = now.AddHours(-2) });
        int newest = t.Db.SaveOrder(new Order { TableNumber = "T5", CreatedAt = now.AddHours(-1) });
        t.Db.SaveOrder(new Order { TableNumber = "T5", CreatedAt = now, Status = OrderStatus.Paid });
        t.Db.SaveOrder(new Order { TableNumber = "T6", CreatedAt = now });

        Assert.Equal(newest, t.Db.GetOpenOrderForTable("T5")!.Id);
    }

    [Fact]
    public void OrderReadBackKeepsItsTotalWhenPricesExcludeVat()
    {
        using var t = new TempDb();
        var settings = t.Db.GetSettings();
        // Both the saved settings and the order exclude VAT. The read-back must still total 12.00,
        // that is 10.00 plus 2.00 VAT.
        settings.VatInclusive = false;
        t.Db.SaveSettings(settings);
        var order = new Order { VatInclusive = false, Items = { Line("Pizza", 10.00m) } };

        var back = t.Db.GetFullOrder(t.Db.SaveOrder(order))!;

        Assert.Equal(12.00m, order.Total);
        Assert.Equal(order.Total, back.Total);
    }

    [Fact]
    public void PriceKeypadTypesPenceAndIgnoresTheDecimalPoint()
    {
        // The keypad starts from 4.50, or 450 pence. The decimal point is ignored and 5 is
        // appended as a pence digit, giving 4505 pence, or 45.05.
        var vm = new TouchPOS.ViewModels.EditPriceViewModel(4.50m);
        foreach (var key in new[] { ".", "5" }) vm.DigitCommand.Execute(key);

        vm.ConfirmCommand.Execute(null);

        Assert.Equal((true, 45.05m), (vm.Confirmed, vm.NewPrice));
    }

    private static OrderItem Line(string name, decimal price) => new() { Name = name, UnitPrice = price, Quantity = 1 };

    /// <summary>
    /// Two units at 4.50 with 0.50 of options per unit, plus 2.00 delivery, under the given VAT
    /// switches.
    /// </summary>
    private static Order Priced(bool enabled, bool inclusive, bool onDelivery) => new()
    {
        VatEnabled = enabled, VatInclusive = inclusive, VatOnDelivery = onDelivery, DeliveryCharge = 2.00m,
        Items = { new OrderItem { Name = "Wrap", UnitPrice = 4.50m, OptionsCharge = 0.50m, Quantity = 2 } },
    };
}
