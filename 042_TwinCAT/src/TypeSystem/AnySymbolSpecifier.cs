namespace TwinCAT.TypeSystem
{
    /// <summary>
    /// A symbol given by its instance path and the managed type its value is read as.
    /// </summary>
    public class AnySymbolSpecifier
    {
        public AnySymbolSpecifier(string instancePath, AnyTypeSpecifier typeSpecifier)
        {
            InstancePath = instancePath;
            TypeSpecifier = typeSpecifier;
        }

        public string InstancePath { get; }

        public AnyTypeSpecifier TypeSpecifier { get; }
    }
}
