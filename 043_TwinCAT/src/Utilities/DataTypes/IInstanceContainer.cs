/*
 * Extends INamespace with Symbol instances that can be added or removed, an AMS image base address
 * and child namespaces.
 */
using TwinCAT.Ads;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes
{
    public interface IInstanceContainer : INamespace
    {
        AmsAddress ImageBaseAddress { get; }


        ReadOnlySymbolCollection Instances { get; }

        void AddInstance(Symbol instance);

        bool RemoveInstance(Symbol instance);

        NamespaceCollection Namespaces { get; }
    }
}
