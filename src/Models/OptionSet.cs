/*
 * A named, coloured option group. The label adds the option count only when it is above zero.
 */
namespace TouchPOS.Models;

public class OptionSet
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#2A2A4A";
    public int OptionCount { get; set; }
    public string Display => OptionCount > 0 ? $"{Name}  ({OptionCount} options)" : Name;
}
