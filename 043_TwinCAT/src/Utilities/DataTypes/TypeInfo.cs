namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Reference to a data type by namespace and name, with its bit size (the type an address
    /// info describes).
    /// </summary>
    public class TypeInfo
    {
        public TypeInfo(string nameSpace, string name, int bitSize)
        {
            Namespace = nameSpace ?? string.Empty;
            Name = name ?? throw new System.ArgumentNullException(nameof(name));
            BitSize = bitSize;
        }

        public string Namespace { get; }

        public string Name { get; }

        public int BitSize { get; }

        public string FullName => string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name;

        public override string ToString() => FullName;
    }
}
