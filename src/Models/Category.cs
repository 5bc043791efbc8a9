namespace TouchPOS.Models;

public class Category
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = "#2196F3";
    public int SortOrder { get; set; }

    /// <summary>Submenu row on the menu screen.</summary>
    public int RowGroup { get; set; }
}
