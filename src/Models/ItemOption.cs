/*
 * An option on a menu item, with its option set's name and colour and an extra charge.
 */
namespace TouchPOS.Models;

public class ItemOption
{
    public int Id { get; set; }
    public int MenuItemId { get; set; }
    public int OptionSetId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string SetColor { get; set; } = "#2A2A4A";
    public string SetName { get; set; } = string.Empty;
    public decimal ExtraCharge { get; set; }
    public bool HasExtraCharge => ExtraCharge > 0;
    /// <summary>
    /// A zero or negative charge shows just the name.
    /// </summary>
    public string DisplayLabel => ExtraCharge > 0 ? $"{Name}  +£{ExtraCharge:F2}" : Name;
}
