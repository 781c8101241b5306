namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// An attribute (name and value) of a type or instance.
    /// </summary>
    public class AdsAttribute : IAdsAttribute
    {
        public AdsAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        /// <summary>Copies the attribute.</summary>
        public AdsAttribute(IAdsAttribute attribute) : this(attribute.Name, attribute.Value)
        {
        }

        public string Name { get; }

        public string Value { get; }

        public override string ToString() => $"{Name}: {Value}";
    }
}
