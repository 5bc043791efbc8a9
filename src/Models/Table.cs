/*
 * Describes a floor table with its status, cover count and its row and column position in a grid.
 */
namespace TouchPOS.Models;

public class Table
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public TableStatus Status { get; set; }
    public int Covers { get; set; }
    public int GridRow { get; set; }
    public int GridColumn { get; set; }
}
