/*
 * Checks three things: driver assignment on stored orders against today's deliveries and the
 * per-driver summary, finding a status by order id and time with its fallback, and parsing one
 * dispatch row from JSON. Only the first test uses a temporary database; the others work on values
 * built in place.
 */
using System.Text.Json;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>Drivers and dispatch: driver assignment on stored orders and the dispatch feed.</summary>
public class DispatchTests
{
    [Fact]
    public void AssignedDriversShowOnTodaysDeliveriesAndTheDriverSummary()
    {
        using var t = new TempDb();
        int cash = t.Db.SaveOrder(Delivery(PaymentMethod.Cash, 20.00m));
        int card = t.Db.SaveOrder(Delivery(PaymentMethod.Card, 15.00m));
        int left = t.Db.SaveOrder(Delivery(PaymentMethod.Cash, 9.00m));
        // A paid eat-in order with a driver name must count neither as a delivery nor for that
        // driver.
        t.Db.SaveOrder(new Order { OrderType = OrderType.EatIn, Status = OrderStatus.Paid, DriverName = "Nobody" });

        t.Db.UpdateOrderDriver(cash, 1, "Dave");
        t.Db.SetOrderDriver(card, 2, "Amy");
        t.Db.UpdateOrderDriver(left, 1, "Dave");
        // Clearing with a null id and name reads back as an empty name and no id.
        t.Db.UpdateOrderDriver(left, null, null!); // unassigned again

        var today = t.Db.GetTodayDeliveryOrders().ToDictionary(o => o.Id);
        Assert.Equal(3, today.Count);
        Assert.Equal(("Dave", (int?)1), (today[cash].DriverName, today[cash].DriverId));
        Assert.Equal(("Amy", (int?)2), (today[card].DriverName, today[card].DriverId));
        Assert.Equal(("", (int?)null), (today[left].DriverName, today[left].DriverId));

        // Each tuple is name, cash total, card total; the unassigned cash order adds to no driver.
        Assert.Equal(new[] { ("Amy", 0m, 15.00m), ("Dave", 20.00m, 0m) }, t.Db.GetDriverSummary(DateTime.Today));
    }

    [Fact]
    public void PosStatusPrefersTheExactMatchAndFallsBackToTheId()
    {
        var exact = new PosOrderStatus(1, "Dave", "cash", 12m, true);
        var byId = new PosOrderStatus(2, "Amy", "card", 0m, false);
        var map = new PosStatusMap();
        map.Add(7, "2024-05-01 18:00:00", exact);
        // An empty time registers the entry used when no exact time matches for that id.
        map.Add(7, "", byId);

        Assert.Same(exact, map.Status(7, new DateTime(2024, 5, 1, 18, 0, 0)));
        Assert.Same(byId, map.Status(7, new DateTime(2024, 5, 1, 19, 0, 0)));
        Assert.Null(map.Status(8, new DateTime(2024, 5, 1, 18, 0, 0)));
    }

    [Fact]
    public void ParseDeliveryDropsARowLackingAnyId()
    {
        using var doc = JsonDocument.Parse("""
            [ { "do_id": 5, "driver_id": 2, "order_id": "41", "driver_name": "Amy", "total": "18.50" },
              { "driver_id": 2, "order_id": 42 },
              { "do_id": 6, "order_id": 43 },
              { "do_id": 7, "driver_id": 2 } ]
            """);

        var rows = doc.RootElement.EnumerateArray().Select(a => DispatchService.ParseDelivery(a, "18:42")).ToList();

        // Only the first row has all three ids; its order id and total given as text are read as
        // numbers, and the time argument is passed through.
        Assert.Equal(new ActiveDelivery?[] { new(5, 2, 41, "Amy", "", "", "", 18.50m, "", "18:42"), null, null, null }, rows);
    }

    private static Order Delivery(PaymentMethod method, decimal paid) => new()
    {
        OrderType = OrderType.Delivery, Status = OrderStatus.Paid, PaymentMethod = method, AmountPaid = paid,
    };
}
