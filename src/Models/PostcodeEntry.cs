/*
 * One street, postcode and town row. The label leaves out the street when it is null or empty.
 */
namespace TouchPOS.Models;

public record PostcodeEntry(string Street, string Postcode, string Town)
{
    public string Display => string.IsNullOrEmpty(Street)
        ? $"{Postcode}, {Town}"
        : $"{Street}, {Postcode}, {Town}";
}
