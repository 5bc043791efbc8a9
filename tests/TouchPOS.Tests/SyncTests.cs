/*
 * Covers the Database's two order-sync queues, the back-office edit path and two-way menu sync,
 * each test on a TempDb that starts with a menu. Paid orders wait on both queues until marked, and
 * MarkOrderForResync puts them back on both; orders whose clerk is "Online" stay off the
 * restaurant queue. MenuSnapshotBody builds the upload with temp ids, and ApplyMenuOnlineIds
 * records the ids handed back. ApplyServerMenu replaces local rows, except rows edited after a
 * given cut-off and rows deleted locally but not yet sent. SyncAll plays the server by numbering
 * every snapshot row.
 */
using System.Text.Json;
using TouchPOS.Models;
using TouchPOS.Services;

namespace TouchPOS.Tests;

/// <summary>Back office and sync: the Database's order sync flags, back-office edits and menu sync.</summary>
public class SyncTests
{
    [Fact]
    public void PaidOrdersWaitForSyncUntilMarkedAndResyncQueuesThemAgain()
    {
        using var t = new TempDb();
        int id = Save(t);
        Save(t, OrderStatus.Open);
        // Only the paid order waits; the open order is not queued.
        Assert.Equal(new[] { id }, t.Db.GetPendingSyncOrders().Select(o => o.Id));

        t.Db.MarkOrderSynced(id);
        t.Db.MarkOrderRestaurantSynced(id);
        Assert.Empty(t.Db.GetPendingSyncOrders());
        Assert.Empty(t.Db.GetPendingRestaurantSyncOrders());

        // One resync call requeues the order on both queues.
        t.Db.MarkOrderForResync(id);
        Assert.Equal(new[] { id }, t.Db.GetPendingSyncOrders().Select(o => o.Id));
        Assert.Equal(new[] { id }, t.Db.GetPendingRestaurantSyncOrders().Select(o => o.Id));
    }

    [Fact]
    public void RestaurantSyncParksOnlineOrders()
    {
        using var t = new TempDb();
        int till = Save(t);
        Save(t, clerk: "Online");
        // Both orders are paid, but only the till order appears on the restaurant queue.
        Assert.Equal(new[] { till }, t.Db.GetPendingRestaurantSyncOrders().Select(o => o.Id));
    }

    [Fact]
    public void FindTillOrderMatchesOnlyTheSameCreatedAtSecond()
    {
        using var t = new TempDb();
        // Created a quarter of a second past the whole second.
        int id = Save(t, at: new DateTime(2024, 5, 1, 18, 30, 15, 250));

        const string web = "2024-05-01T18:30:15+01:00";

        // A match needs the id as a plain number and a web time naming the same second, with the
        // fraction ignored. One second later, an unknown id or a prefixed id gives null.
        Assert.Equal(id, t.Db.FindTillOrder(id.ToString(), web));
        Assert.Null(t.Db.FindTillOrder(id.ToString(), "2024-05-01T18:30:16+01:00"));
        Assert.Null(t.Db.FindTillOrder("999", web));
        Assert.Null(t.Db.FindTillOrder("web-" + id, web));
    }

    [Fact]
    public void BackOfficeEditRematchesLinesNetsTheDiscountAndMapsThePayment()
    {
        using var t = new TempDb();
        int id = Save(t, lines: new[]
        {
            new OrderItem { MenuItemId = 1, Name = "Burger", UnitPrice = 8m, Quantity = 1, OptionsCharge = 0.50m, Options = { "Extras::Cheese" }, Notes = "no onion" },
            new OrderItem { MenuItemId = 2, Name = "Chips", UnitPrice = 3m, Quantity = 1 },
            new OrderItem { MenuItemId = 3, Name = "Cola", UnitPrice = 2m, Quantity = 1 },
        });
        t.Db.MarkOrderRestaurantSynced(id);

        // Burger matches by menu id and keeps its notes and 0.50 option charge. Chips falls back
        // to its name and keeps id 2. Water is unknown, so it becomes a new line, its quantity 0
        // is raised to 1 and its 1.50 price comes from the line total. Cola is absent here and is
        // dropped. Quantities and totals sent as strings parse like numbers.
        t.Db.ApplyBackOfficeEdit(id, Lines("""
            [{"menu_item_id":1,"name":"Burger","quantity":2,"unit_price":8.00,"line_total":17.00,"options":["Extras::Cheese"]},
             {"menu_item_id":99,"name":"Chips","quantity":"1","line_total":"3.00"},
             {"menu_item_id":5,"name":"Water","quantity":0,"line_total":1.50}]
            """), 0m, 19.50m, "SumUp");

        var b = t.Db.GetFullOrder(id)!;
        Assert.Equal(new[] { ("Burger", 1, 2, 8m, 0.50m, "no onion"), ("Chips", 2, 1, 3m, 0m, null), ("Water", 5, 1, 1.50m, 0m, null) },
            b.Items.Select(i => (i.Name, i.MenuItemId, i.Quantity, i.UnitPrice, i.OptionsCharge, i.Notes)));
        // The discount is the line sum less the total: 17.00 + 3.00 + 1.50 = 21.50, minus 19.50,
        // gives 2.00. The given payment name maps to Card, and AmountPaid becomes the total.
        Assert.Equal((2.00m, 19.50m, 19.50m, PaymentMethod.Card), (b.DiscountAmount, b.Total, b.AmountPaid, b.PaymentMethod));
        // The edit keeps the order off the main queue but requeues it for the restaurant, which
        // had been marked synced above.
        Assert.Empty(t.Db.GetPendingSyncOrders());
        Assert.Equal(new[] { id }, t.Db.GetPendingRestaurantSyncOrders().Select(o => o.Id));
    }

    [Fact]
    public void BackOfficeEditWithUnknownPaymentLeavesTheOrderUnpaidAndNeverAddsCharge()
    {
        using var t = new TempDb();
        int id = Save(t);
        // An edit for an id with no order must not throw.
        t.Db.ApplyBackOfficeEdit(999, Lines("[]"), 0m, 0m, "cash");

        // A payment name that maps to nothing leaves the method None with nothing paid. The 25.00
        // total is above the 3.00 line sum, and the discount comes out as zero rather than
        // negative.
        t.Db.ApplyBackOfficeEdit(id, Lines("""[{"name":"Chips","quantity":1,"line_total":3}]"""), 0m, 25m, "voucher");

        var b = t.Db.GetFullOrder(id)!;
        Assert.Equal((PaymentMethod.None, 0m, 0m), (b.PaymentMethod, b.AmountPaid, b.DiscountAmount));
    }

    [Fact]
    public void SnapshotTempIdsAreReadBackAsOnlineIds()
    {
        using var t = new TempDb();
        var chips = t.Db.GetAllMenuItems().Single(i => i.Name == "Chips");
        var set = new OptionSet { Name = "Salt" };
        t.Db.SaveOptionSet(set);
        t.Db.AttachOptionSet(chips.Id, set.Id);
        // The new set and its link to Chips leave menu entries waiting to be sent.
        Assert.True(t.Db.HasUnsyncedMenuEntries());

        var given = SyncAll(t);

        Assert.False(t.Db.HasUnsyncedMenuEntries());
        // Each snapshot row now carries the id SyncAll gave it. Temp ids are a kind letter plus
        // the local id: c for categories, i for items and s for option sets. A set lists its items
        // by temp id.
        var item = Row(t, "items", "Chips");
        Assert.Equal(given["i" + chips.Id], item.GetProperty("id").GetInt32());
        Assert.Equal("c" + chips.CategoryId, item.GetProperty("categoryTempId").GetString());
        var salt = Row(t, "option_sets", "Salt");
        Assert.Equal(given["s" + set.Id], salt.GetProperty("id").GetInt32());
        Assert.Equal(new[] { "i" + chips.Id }, salt.GetProperty("itemTempIds").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void ServerMenuReplacesTheLocalMenu()
    {
        using var t = new TempDb();
        var item = Served(t);
        Assert.Equal(("Margherita", 9m, "Pizza"), (item.Name, item.Price, item.CategoryName));
        Assert.Equal(new[] { "Small", "Large" }, t.Db.GetItemOptions(item.Id).Select(o => o.Name));

        // A server menu without the item empties the local menu.
        t.Db.ApplyServerMenu(Server());
        Assert.Empty(t.Db.GetAllMenuItems());
    }

    [Fact]
    public void ServerMenuKeepsRowsEditedSinceTheCutOff()
    {
        using var t = new TempDb();
        var item = Served(t);
        item.Name = "Margherita XL";
        t.Db.SaveMenuItem(item);
        var m = Server(Marg("Margherita v2", 10m));
        // Renames the server's category through a record with-copy.
        m.Categories[0] = m.Categories[0] with { Name = "Pizzas" };

        // With a cut-off a minute ago, the local rename made since then keeps the whole item, name
        // and old 9.00 price alike. The untouched category still takes the server's new name.
        // Applying again with no cut-off lets the server's item through.
        t.Db.ApplyServerMenu(m, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60);
        var kept = t.Db.GetAllMenuItems().Single();
        Assert.Equal(("Margherita XL", 9m, "Pizzas"), (kept.Name, kept.Price, kept.CategoryName));

        t.Db.ApplyServerMenu(m);
        Assert.Equal("Margherita v2", t.Db.GetAllMenuItems().Single().Name);
    }

    [Fact]
    public void RowDeletedHereWaitsToBeSentAndIsNotRecreatedMeanwhile()
    {
        using var t = new TempDb();
        t.Db.DeleteMenuItem(Served(t).Id);
        Assert.True(t.Db.HasUnsyncedMenuEntries());

        // While that deletion is unsent, a server menu still holding the item does not bring it
        // back.
        t.Db.ApplyServerMenu(Server(Marg()));
        Assert.Empty(t.Db.GetAllMenuItems());

        // An empty id map is enough to clear the pending deletion.
        t.Db.ApplyMenuOnlineIds(new());
        Assert.False(t.Db.HasUnsyncedMenuEntries());
    }

    [Fact]
    public void AdoptingAnotherAccountsMenuMatchesByNameAndKeepsTheRest()
    {
        using var t = new TempDb();
        // Gives every local row a server id first, so the deleted Water's id can turn up again
        // below.
        var old = SyncAll(t);
        var water = t.Db.GetAllMenuItems().Single(i => i.Name == "Water");
        t.Db.DeleteMenuItem(water.Id);
        var m = new ServerMenu();
        m.Categories.Add(new(7, "Sides", "", 0));
        m.Items.Add(new(500, "Chips", 3.20m, 7, "", true, 0));
        // Item 500 is new to this device but shares a name with Chips. The other item reuses
        // Water's server id under a new name.
        m.Items.Add(new(old["i" + water.Id], "Loaded Fries", 5m, 7, "", true, 1));

        // AdoptServerMenuByName is called before ApplyServerMenu here. Chips takes the server's
        // price, Loaded Fries lands in a single Sides category, and Coke, which the server lacks,
        // stays with its id reset to 0.
        t.Db.AdoptServerMenuByName(m);
        t.Db.ApplyServerMenu(m);

        var items = t.Db.GetAllMenuItems();
        Assert.Equal(3.20m, items.Single(i => i.Name == "Chips").Price);
        Assert.Contains(items, i => i.Name == "Loaded Fries" && i.CategoryName == "Sides");
        Assert.Single(t.Db.GetCategories(), c => c.Name == "Sides");
        Assert.Equal(0, Row(t, "items", "Coke").GetProperty("id").GetInt32());
    }

    /// <summary>
    /// Defaults to a paid cash till order, created now, with one 3.00 Chips line.
    /// </summary>
    private static int Save(TempDb t, OrderStatus status = OrderStatus.Paid, string clerk = "Till", DateTime? at = null, OrderItem[]? lines = null) =>
        t.Db.SaveOrder(new Order
        {
            Status = status, ClerkName = clerk, CreatedAt = at ?? DateTime.Now, PaymentMethod = PaymentMethod.Cash, AmountPaid = 3m,
            Items = (lines ?? new[] { new OrderItem { MenuItemId = 7, Name = "Chips", UnitPrice = 3m, Quantity = 1 } }).ToList(),
        });

    private static List<JsonElement> Lines(string json) => JsonDocument.Parse(json).RootElement.EnumerateArray().ToList();

    private static ServerMenu.Item Marg(string name = "Margherita", decimal price = 9m) => new(20, name, price, 10, "", true, 1);

    private static ServerMenu Server(params ServerMenu.Item[] items)
    {
        var m = new ServerMenu();
        m.Categories.Add(new(10, "Pizza", "", 1));
        m.Items.AddRange(items);
        // The single Size set is linked to every item passed in, by server id.
        m.Sets.Add(new(30, "Size", "", new() { new("Small", 0m), new("Large", 2.50m) }, items.Select(i => i.Id).ToList()));
        return m;
    }

    private static MenuItem Served(TempDb t)
    {
        t.Db.ClearAllMenuData();
        t.Db.ApplyServerMenu(Server(Marg()));
        return t.Db.GetAllMenuItems().Single();
    }

    private static JsonElement Row(TempDb t, string list, string name) =>
        JsonSerializer.SerializeToElement(t.Db.MenuSnapshotBody()).GetProperty(list).EnumerateArray().Single(e => e.GetProperty("name").GetString() == name);

    /// <summary>Plays the server: numbers every snapshot row, as the upload does.</summary>
    private static Dictionary<string, int> SyncAll(TempDb t)
    {
        var snap = JsonSerializer.SerializeToElement(t.Db.MenuSnapshotBody());
        var all = new Dictionary<string, int>();
        // Numbers rows 1000, 1001 and onward with one counter shared by all three lists, so no two
        // rows get the same id. The map passed on is keyed by list name, then by temp id.
        var ids = new[] { "categories", "items", "option_sets" }.ToDictionary(list => list, list => snap.GetProperty(list).EnumerateArray()
            .Select(e => e.GetProperty("tempId").GetString()!).ToDictionary(k => k, k => all[k] = 1000 + all.Count));
        t.Db.ApplyMenuOnlineIds(ids);
        return all;
    }
}
