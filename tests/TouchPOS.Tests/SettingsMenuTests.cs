/*
 * Checks how the Database stores settings, the menu with its option sets, staff, drivers and
 * delivery areas, each test on its own TempDb. Settings round-trip through GetSettings and
 * SaveSettings, with some values normalised on the way. Menu tests build items with AddItem and
 * sets with AddSet, then attach, detach and delete to see which links survive. Several tests read
 * Id from the object they just passed to a Save method, so they rely on that method writing the
 * new id back.
 */
using System.Globalization;
using TouchPOS.Models;

namespace TouchPOS.Tests;

/// <summary>Settings and the menu: the Database's settings, menu, staff, driver and delivery-area stores.</summary>
public class SettingsMenuTests
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        using var t = new TempDb();
        var s = t.Db.GetSettings();
        // The PIN 0042 must come back with its leading zeros.
        s.RestaurantName = "Luigi's"; s.AdminPin = "0042"; s.KitchenPrinterPort = 9101;
        s.DeliveryEnabled = true; s.VatInclusive = false; s.UseAreaPricing = false;
        // The subdomain and token come back trimmed, and the subdomain lower-cased. ReceiptCopies
        // 0 reads back as 1 and ReceiptCharWidth 10 as 20.
        s.RestaurantSubdomain = "  LuigiS-Pizza "; s.RestaurantPosToken = " tok ";
        s.ReceiptCopies = 0; s.ReceiptCharWidth = 10;
        t.Db.SaveSettings(s);

        var b = t.Db.GetSettings();
        Assert.Equal(("Luigi's", "0042", 9101), (b.RestaurantName, b.AdminPin, b.KitchenPrinterPort));
        Assert.Equal((true, false, false), (b.DeliveryEnabled, b.VatInclusive, b.UseAreaPricing));
        Assert.Equal(("luigis-pizza", "tok"), (b.RestaurantSubdomain, b.RestaurantPosToken));
        Assert.Equal((1, 20), (b.ReceiptCopies, b.ReceiptCharWidth));
    }

    [Fact]
    public void MoneyFieldsAreStoredInvariantWhateverTheTillCulture()
    {
        using var t = new TempDb();
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // This culture writes decimals with a comma. The stored sync value must still read
            // 3.25, and the read-back must return each decimal exactly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var s = t.Db.GetSettings();
            s.TaxRate = 0.175m; s.DeliveryCharge = 3.25m; s.MinimumOrder = 12.5m; s.FreeDeliveryThreshold = 40.75m;
            t.Db.SaveSettings(s);

            Assert.Equal("3.25", t.Db.GetSyncValue("DeliveryCharge"));
            var b = t.Db.GetSettings();
            Assert.Equal((0.175m, 3.25m, 12.5m, 40.75m), (b.TaxRate, b.DeliveryCharge, b.MinimumOrder, b.FreeDeliveryThreshold));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void ItemTakesTheChoicesOfAnAttachedSetUntilDetached()
    {
        using var t = new TempDb();
        int item = AddItem(t, "Pizza", "Margherita");
        var size = AddSet(t, "Size", ("Small", 0m), ("Large", 2.50m));

        // Attaching gives the item every choice in the set, each tagged with the set's name. The
        // set leaves the available list, and the attached entry reports 2 choices.
        t.Db.AttachOptionSet(item, size.Id);
        var opts = t.Db.GetItemOptions(item);
        Assert.Equal(new[] { ("Small", 0m, "Size"), ("Large", 2.50m, "Size") }, opts.Select(o => (o.Name, o.ExtraCharge, o.SetName)));
        Assert.DoesNotContain(t.Db.GetAvailableOptionSets(item), s => s.Id == size.Id);
        Assert.Equal(2, t.Db.GetAttachedOptionSets(item).Single().OptionCount);

        // Detaching removes the choices and makes the set available again.
        t.Db.DetachOptionSet(item, size.Id);
        Assert.Empty(t.Db.GetItemOptions(item));
        Assert.Contains(t.Db.GetAvailableOptionSets(item), s => s.Id == size.Id);
    }

    [Fact]
    public void UnavailableItemIsLeftOffTheTillButKeptInTheFullList()
    {
        using var t = new TempDb();
        int item = AddItem(t, "Pizza", "Calzone");
        var m = t.Db.GetAllMenuItems().Single(i => i.Id == item);
        // Marking the item unavailable hides it from the per-category till list but not from the
        // full list.
        m.IsAvailable = false;
        t.Db.SaveMenuItem(m);

        Assert.DoesNotContain(t.Db.GetMenuItems(m.CategoryId), i => i.Id == item);
        Assert.Contains(t.Db.GetAllMenuItems(), i => i.Id == item && !i.IsAvailable);
    }

    [Fact]
    public void NewCategoryAndDishAreGivenTheIdTheyAreListedUnder()
    {
        using var t = new TempDb();
        var cat = new Category { Name = "Desserts", Color = "#2196F3" };
        t.Db.SaveCategory(cat);
        // cat.Id is set only by SaveCategory, so the dish must be built after that call.
        var dish = new MenuItem { Name = "Tiramisu", Price = 5m, CategoryId = cat.Id };
        t.Db.SaveMenuItem(dish);

        Assert.Equal("Desserts", t.Db.GetCategories().Single(c => c.Id == cat.Id).Name);
        Assert.Equal("Tiramisu", t.Db.GetAllMenuItems().Single(i => i.Id == dish.Id).Name);
    }

    [Fact]
    public void DeleteCategoryRemovesItsItemsAndTheirLinks()
    {
        using var t = new TempDb();
        int item = AddItem(t, "Pizza", "Margherita");
        int cat = t.Db.GetAllMenuItems().Single(i => i.Id == item).CategoryId;
        var size = AddSet(t, "Size", ("Large", 2.50m));
        t.Db.AttachOptionSet(item, size.Id);

        // Deleting the category removes its items and their set links, but the option set itself
        // stays.
        t.Db.DeleteCategory(cat);

        Assert.DoesNotContain(t.Db.GetCategories(), c => c.Id == cat);
        Assert.DoesNotContain(t.Db.GetAllMenuItems(), i => i.CategoryId == cat);
        Assert.Empty(t.Db.GetAttachedOptionSets(item));
        Assert.Contains(t.Db.GetOptionSets(), s => s.Id == size.Id);
    }

    [Fact]
    public void DeletingAnItemOrASetDropsTheirLinks()
    {
        using var t = new TempDb();
        int a = AddItem(t, "Pizza", "Margherita"), b = AddItem(t, "Pizza", "Calzone");
        var size = AddSet(t, "Size", ("Large", 2.50m));
        var dips = AddSet(t, "Dips", ("Garlic", 0.50m));
        foreach (var s in new[] { size, dips }) { t.Db.AttachOptionSet(a, s.Id); t.Db.AttachOptionSet(b, s.Id); }

        // Deleting item a drops only its own links, so b keeps Large. Deleting Dips removes its
        // link from b and removes the set itself.
        t.Db.DeleteMenuItem(a);
        t.Db.DeleteOptionSet(dips.Id);

        Assert.Empty(t.Db.GetAttachedOptionSets(a));
        Assert.Equal(new[] { "Large" }, t.Db.GetItemOptions(b).Select(o => o.Name));
        Assert.Empty(t.Db.GetOptionSetItems(dips.Id));
        Assert.DoesNotContain(t.Db.GetOptionSets(), s => s.Id == dips.Id);
    }

    [Fact]
    public void StaffKeepTheirPinAndFlagsAndAdminsListFirst()
    {
        using var t = new TempDb();
        t.Db.SaveStaff(new Staff { Name = "Amy", Pin = "0042", CanEditOrders = true, CanApplyDiscount = true });
        t.Db.SaveStaff(new Staff { Name = "Zed", Pin = "9999", IsAdmin = true });

        var staff = t.Db.GetAllStaff();
        // The admin lists first even though its name sorts last.
        Assert.Equal(new[] { "Zed", "Amy" }, staff.Select(s => s.Name));
        var amy = staff[1];
        // Flags not set at save read back false, and those set read back true.
        Assert.Equal(("0042", false, false, false, false, true, true),
            (amy.Pin, amy.CanAccessReports, amy.CanPrintZReport, amy.CanDeleteOrders, amy.CanAccessSettings, amy.CanApplyDiscount, amy.CanEditOrders));

        // Saving a staff member that already has an Id updates that row.
        amy.CanEditOrders = false; amy.CanPrintZReport = true;
        t.Db.SaveStaff(amy);
        var back = t.Db.GetAllStaff().Single(s => s.Id == amy.Id);
        Assert.Equal((true, false), (back.CanPrintZReport, back.CanEditOrders));

        t.Db.DeleteStaff(amy.Id);
        Assert.Equal(new[] { "Zed" }, t.Db.GetAllStaff().Select(s => s.Name));
    }

    [Fact]
    public void DriversAreAddedEditedAndDeleted()
    {
        using var t = new TempDb();
        t.Db.SaveDriver(new Driver { Name = "Sam", Phone = "0777" });
        t.Db.SaveDriver(new Driver { Name = "Ali" });
        // The list comes back in name order, so index 1 is the first driver saved.
        var sam = t.Db.GetDrivers()[1];
        sam.Phone = "0788";
        t.Db.SaveDriver(sam);
        // A driver saved without a phone reads back with an empty one.
        Assert.Equal(new[] { ("Ali", ""), ("Sam", "0788") }, t.Db.GetDrivers().Select(d => (d.Name, d.Phone)));

        t.Db.DeleteDriver(sam.Id);
        Assert.Equal(new[] { "Ali" }, t.Db.GetDrivers().Select(d => d.Name));
    }

    [Fact]
    public void DeliveryAreaPrefixIsStoredTrimmedAndUpperCase()
    {
        using var t = new TempDb();
        // The prefix is stored trimmed and upper-cased on insert, and upper-cased again on update.
        t.Db.SaveDeliveryArea(new DeliveryArea { Name = "Town", PostcodePrefix = " ab1 ", Charge = 2.75m });
        var area = t.Db.GetDeliveryAreas().Single();
        Assert.Equal(("AB1", 2.75m), (area.PostcodePrefix, area.Charge));

        area.PostcodePrefix = "ab2"; area.Charge = 3m;
        t.Db.SaveDeliveryArea(area);
        var back = t.Db.GetDeliveryAreas().Single();
        Assert.Equal(("AB2", 3m), (back.PostcodePrefix, back.Charge));

        t.Db.DeleteDeliveryArea(area.Id);
        Assert.Empty(t.Db.GetDeliveryAreas());
    }

    private static int AddItem(TempDb t, string category, string name)
    {
        // Creates the category only if it is missing, so several items can share it. The id is
        // then looked up by name.
        if (!t.Db.GetCategories().Any(c => c.Name == category)) t.Db.SaveCategory(new Category { Name = category });
        int cat = t.Db.GetCategories().Single(c => c.Name == category).Id;
        t.Db.SaveMenuItem(new MenuItem { Name = name, Price = 9.50m, CategoryId = cat });
        // The lookup by name needs item names to be unique within a test.
        return t.Db.GetAllMenuItems().Single(i => i.Name == name).Id;
    }

    private static OptionSet AddSet(TempDb t, string name, params (string Name, decimal Charge)[] choices)
    {
        var set = new OptionSet { Name = name };
        t.Db.SaveOptionSet(set);
        // Each choice links to set.Id, which SaveOptionSet has just filled in.
        foreach (var (n, c) in choices) t.Db.SaveOptionSetItem(new ItemOption { OptionSetId = set.Id, Name = n, ExtraCharge = c });
        return set;
    }
}
