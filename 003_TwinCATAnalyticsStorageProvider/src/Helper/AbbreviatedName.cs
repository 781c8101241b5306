/*
 * Holds an optional full name and an optional abbreviation together as one mutable value type;
 * either part may be null.
 */
namespace TwinCAT.Analytics.StorageProvider.Helper
{
    internal struct AbbreviatedName
    {
        public string? Name { get; set; }
        public string? Abbreviation { get; set; }

        public AbbreviatedName(string? name, string? abbreviation)
        {
            Name = name;
            Abbreviation = abbreviation;
        }
    }
}
