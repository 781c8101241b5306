/*
 * Describes a symbol's type, including name, size, data type and array bounds and count.
 * Structured types nest further infos, forming a tree.
 */
using System.Collections.Generic;

namespace TwinCAT.IoT.Communication.Stream.Symbols
{
    public interface IStructuredTypeInfo
    {
        string Name { get; }
        int Size { get; }
        string DataType { get; }
        bool IsArray { get; }
        int ArrayLowerBounds { get; }
        uint ArrayElements { get; }
        bool IsStructured { get; }
        IEnumerable<IStructuredTypeInfo> SubInfos { get; }
    }
}
