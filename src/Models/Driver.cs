/*
 * One driver's name and phone. The label leaves out the bracketed phone when the phone is null or
 * empty.
 */
namespace TouchPOS.Models;

public class Driver
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;

    public string Display => string.IsNullOrEmpty(Phone) ? Name : Name + "  (" + Phone + ")";
}
