using Microsoft.Data.Sqlite;
using TouchPOS.Models;

namespace TouchPOS.Tests;

/// <summary>Delivery customers: the customer book, the postcode finder and delivery charges.</summary>
public class CustomerTests
{
    [Theory]
    [InlineData("alice")]      // name
    [InlineData("900123")]     // phone
    [InlineData("ab12cd")]     // postcode typed without its space
    public void SearchCustomersFindsByNamePhoneOrPostcode(string query)
    {
        using var t = new TempDb();
        t.Db.SaveCustomer(new Customer { Name = "Alice Smith", Phone = "07700 900123", Postcode = "AB1 2CD" });
        t.Db.SaveCustomer(new Customer { Name = "Bob Jones", Phone = "01234 567890", Postcode = "XY9 8ZZ" });

        Assert.Equal(new[] { "Alice Smith" }, t.Db.SearchCustomers(query).Select(c => c.Name));
    }

    [Fact]
    public void SaveCustomerInsertsThenUpdatesTheSameRow()
    {
        using var t = new TempDb();
        var c = new Customer { Name = "Alice", Phone = "07700 900123", Street = "High Street" };
        t.Db.SaveCustomer(c);
        Assert.True(c.Id > 0);

        c.Street = "Mill Lane";
        t.Db.SaveCustomer(c);

        Assert.Equal("Mill Lane", t.Db.GetCustomer(c.Id)!.Street);
        Assert.Single(t.Db.SearchCustomers(""));
    }

    [Theory]
    [InlineData("AB1", "High Street|Mill Lane")] // postcode prefix, both lists, no duplicates
    [InlineData("ab1 3", "Mill Lane")]           // prefix typed with a space
    [InlineData("towns", "High Street|Mill Lane")] // town start
    [InlineData("lane", "Mill Lane")]            // street contains
    [InlineData("ville", "")]                    // a town must start with the text
    [InlineData("mi", "")]                       // too short without digits
    public void SearchPostcodesByPrefixTownOrStreet(string query, string streets)
    {
        using var t = new TempDb();
        using (var conn = new SqliteConnection($"Data Source={t.Path}"))
        {
            conn.Open();
            using var cmd = new SqliteCommand("INSERT INTO Postcodes (Street, Postcode, Town) VALUES ('High Street', 'AB1 2CD', 'Townsville')", conn);
            cmd.ExecuteNonQuery();
        }
        t.Db.AddPostcodeIfNew("Mill Lane", "ab1 3ef", "Townsville");
        t.Db.AddPostcodeIfNew("high street", "AB12CD", "Townsville"); // already in the bundled list
        t.Db.AddPostcodeIfNew("Mill Lane", "AB13EF", "Othertown");    // already added

        var found = t.Db.SearchPostcodes(query);

        Assert.Equal(streets, string.Join("|", found.Select(p => p.Street)));
    }

    [Theory]
    [InlineData("ab12 3cd", 2.00)] // AB1 and AB12 both cover it: the longest wins
    [InlineData("AB1 5XY", 3.00)]
    [InlineData("AC1 1AA", null)]  // "A" is followed by a letter, so it does not cover it
    [InlineData("ZZ1 1AA", null)]
    public void DeliveryChargeComesFromTheLongestCoveringPrefix(string postcode, double? charge)
    {
        using var t = new TempDb();
        t.Db.SaveDeliveryArea(new DeliveryArea { Name = "Town", PostcodePrefix = "ab1", Charge = 3.00m });
        t.Db.SaveDeliveryArea(new DeliveryArea { Name = "Centre", PostcodePrefix = "AB12", Charge = 2.00m });
        t.Db.SaveDeliveryArea(new DeliveryArea { Name = "Wide", PostcodePrefix = "A", Charge = 9.00m });

        Assert.Equal((decimal?)charge, t.Db.GetDeliveryChargeForPostcode(postcode));
    }
}
