/*
 * Describes one order line whose total is the unit price plus a per-unit options charge,
 * multiplied by quantity, with options stored as "set::option" strings and shown without the set
 * prefix.
 */
namespace TouchPOS.Models;

public class OrderItem
{
    public int MenuItemId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CategoryName { get; set; } = "";
    public decimal UnitPrice { get; set; }
    public int Quantity { get; set; }
    public List<string> Options { get; set; } = new();  // flattened "SetName::OptionName"
    public string? Notes { get; set; }                   // free-text kitchen note

    public decimal OptionsCharge { get; set; } = 0m;
    /// <summary>
    /// For example, a unit price of 8.50 with an options charge of 1.00 and quantity 2 gives 19.00.
    /// </summary>
    public decimal LineTotal => (UnitPrice + OptionsCharge) * Quantity;

    /// <summary>Options text with set prefix stripped for display.</summary>
    public string OptionsDisplay => Options.Count == 0
        ? ""
        : string.Join(", ", Options.Select(StripSetName));

    private static string StripSetName(string opt)
    {
        // Only the first "::" splits, so "Size::Large" shows as "Large", and a string without it
        // is shown unchanged.
        int i = opt.IndexOf("::");
        return i >= 0 ? opt[(i + 2)..] : opt;
    }

    public bool HasOptions => Options.Count > 0;
    public bool HasNote => !string.IsNullOrWhiteSpace(Notes);
    public string NoteDisplay => "✎ " + Notes;
}
