/*
 * Reports whether an output's data type is dynamic, its size, and the parameter governing that
 * type.
 */
namespace TwinCAT.Measurement.Engine
{
    public interface IOutputDynamicData
    {
        bool HasDynamicDataType { get; }
        long DynamicDataSize { get; }

        IModuleParameter DataTypeParameter { get; }
    }
}
