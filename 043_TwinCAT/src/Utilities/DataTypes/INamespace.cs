/*
 * A type container with a settable root namespace name, an alignment, and changing/changed
 * notifications carrying the type and its old and new namespace.
 */
namespace TwinCAT.Utilities.DataTypes
{
    public interface INamespace : IDataTypeContainer
    {
        string RootNamespaceName { get; set; }


        AlignmentType Alignment { get; }

        void OnNamespaceChanged(DataType dataType, string oldNamespace, string newNameSpace);

        void OnNamespaceChanging(DataType dataType, string oldNamespace, string newNameSpace);
    }
}
