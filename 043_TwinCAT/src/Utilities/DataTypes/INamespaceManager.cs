/*
 * Combines the namespace, type-container, type-manager and instance-container contracts into one
 * manager that holds a project namespace, a system namespace and a collection of library
 * namespaces. A type can be added to or removed from a namespace given either by name or as an
 * INamespace object. Types are found per category through TryGet methods that return a bool and an
 * out value, or by an integer type id.
 */
namespace TwinCAT.Utilities.DataTypes
{
    public interface INamespaceManager : INamespace, IDataTypeContainer, IDataTypeManager, IInstanceContainer
    {
        bool AddDataType(string nameSpace, DataType dt);

        bool AddDataType(INamespace nameSpace, DataType dt);
         
        void AddLibraryNameSpace(INamespace libraryNameSpace);

        void AddProjectNamespace(INamespace nameSpace);

        /// <summary>
        /// Takes another manager as the source of the project namespaces to add.
        /// </summary>
        void AddProjectNameSpaces(INamespaceManager source);
         
        bool ContainsNameSpace(string ns);

        /// <summary>
        /// Adds a short-name-only overload alongside the ContainsType overloads inherited from
        /// IDataTypeContainer.
        /// </summary>
        bool ContainsType(string shortName);

        INamespace CreateLibraryNamespace(string ns);

        NamespaceCollection LibraryNamespaces { get; }

        INamespace ProjectNamespace { get; }
         
        ReadOnlyDataTypeCollection2 ProjectTypes { get; }

        void RemoveCustomNameSpace(string nameSpace);

        void RemoveDataType(string nameSpace, DataType dt);

        void RemoveDataType(INamespace nameSpace, DataType dt);

        void RemoveLibraryNameSpace(string libraryNameSpace);

        INamespace SystemNamespace { get; }

        ReadOnlyDataTypeCollection2 SystemTypes { get; }

        bool TryGetCustomType(string shortName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType type);

        bool TryGetLibraryType(string shortName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType type);
         
        bool TryGetNameSpace(string ns, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out INamespace nameSpace);

        bool TryGetSystemType(string shortName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType systemType);

        bool TryGetType(int typeId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out DataType type);
    }


}
