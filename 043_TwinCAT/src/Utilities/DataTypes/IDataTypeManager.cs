/*
 * Exposes the DataTypeFactory that a type manager makes available.
 */
namespace TwinCAT.Utilities.DataTypes
{
    public interface IDataTypeManager
    {
        DataTypeFactory DataTypeFactory { get; }
    }




}
