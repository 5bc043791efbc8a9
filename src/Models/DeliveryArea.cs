/*
 * Name, postcode prefix and charge of one delivery area, with a label.
 */
namespace TouchPOS.Models;

public class DeliveryArea
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PostcodePrefix { get; set; } = string.Empty;
    public decimal Charge { get; set; }

    /// <summary>
    /// A charge of 2.5 shows as £2.50.
    /// </summary>
    public string Display => $"{Name}  ({PostcodePrefix})  —  £{Charge:F2}";
}
