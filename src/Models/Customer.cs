/*
 * Holds one customer's contact and address fields, and builds a comma-joined address and a
 * name-and-phone line from them.
 */
namespace TouchPOS.Models;

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Postcode { get; set; } = string.Empty;
    public string HouseNumber { get; set; } = string.Empty;
    public string Street { get; set; } = string.Empty;
    public string Town { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Blank or whitespace parts are skipped, so "5", "", "Ayton", "AB1" gives "5, Ayton, AB1".
    /// </summary>
    public string FullAddress => string.Join(", ",
        new[] { HouseNumber, Street, Town, Postcode }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    public string DisplayLine => $"{Name}  |  {Phone}";
}
