/*
 * One menu item's price, category id and name, colour, availability flag and sort position.
 * Nothing here derives or checks these values.
 */
namespace TouchPOS.Models;

public class MenuItem
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; } = string.Empty;
    public string Color { get; set; } = "#4CAF50";
    public bool IsAvailable { get; set; } = true;
    public int SortOrder { get; set; }
}
