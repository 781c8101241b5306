/*
 * Represents a symbol whose data type is an alias. It adds no behaviour to Symbol; its
 * constructors only narrow the type to IAliasType. They mirror Symbol's forms: a root symbol at an
 * explicit index group and offset, and sub symbols addressed from a parent plus a field offset.
 */
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// An instance of an alias type.
    /// </summary>
    public class AliasInstance : Symbol
    {
        public AliasInstance(string instanceName, string instancePath, uint indexGroup, uint indexOffset, IAliasType dataType, ISymbol? parent, ISymbolFactoryServices factoryServices)
            : base(instanceName, instancePath, indexGroup, indexOffset, dataType, parent, factoryServices)
        {
        }

        /// <summary>
        /// Takes the parent's factory services and builds the path as parent path + "." + name.
        /// </summary>
        public AliasInstance(string instanceName, IAliasType dataType, ISymbol parent, int fieldOffset)
            : base(instanceName, dataType, parent, fieldOffset)
        {
        }

        internal AliasInstance(string instanceName, string instancePath, IAliasType dataType, ISymbol parent, int fieldOffset, ISymbolFactoryServices? factoryServices)
            : base(instanceName, instancePath, dataType, parent, fieldOffset, factoryServices)
        {
        }
    }
}
