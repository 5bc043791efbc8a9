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
                new OrderItem { MenuItemId = 1, Name = "Burger", UnitPrice = 8.50m, Quantity = 2, OptionsCharge = 0.50m, Options = { "Extras::Cheese" } },
                new OrderItem { MenuItemId = 2, Name = "Chips", UnitPrice = 3.00m, Quantity = 1, Notes = "well done" },
            },
        };
        order.AmountPaid = order.Total;

        int id = t.Db.SaveOrder(order);
        var back = t.Db.GetFullOrder(id)!;

        Assert.Equal(1, back.DailyNumber);
        Assert.Equal(OrderType.EatIn, back.OrderType);
        Assert.Equal(2, back.Items.Count);
        Assert.Equal(new[] { "Burger", "Chips" }, back.Items.Select(i => i.Name));
        Assert.Equal(new[] { 2, 1 }, back.Items.Select(i => i.Quantity));
        Assert.Equal(new[] { "Extras::Cheese" }, back.Items[0].Options);
        Assert.Equal(21.00m, back.Total);
    }
}
