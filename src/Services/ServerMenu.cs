/*
 * Holds a menu as three mutable lists of categories, items and option sets, linked by integer ids,
 * plus a version string.
 */
using System.Collections.Generic;

namespace TouchPOS.Services
{
    public class ServerMenu
    {
        public record Cat(int Id, string Name, string Color, int SortOrder);
        /// <summary>
        /// CategoryId holds a Cat's Id value rather than a reference.
        /// </summary>
        public record Item(int Id, string Name, decimal Price, int CategoryId, string Color, bool Available, int SortOrder);
        public record Choice(string Name, decimal ExtraCharge);
        /// <summary>
        /// ItemIds ties a set to items by their Id values.
        /// </summary>
        public record OptSet(int Id, string Name, string Color, List<Choice> Choices, List<int> ItemIds);

        public List<Cat> Categories { get; } = new();
        public List<Item> Items { get; } = new();
        public List<OptSet> Sets { get; } = new();
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Version { get; set; } = "";
    }
}
