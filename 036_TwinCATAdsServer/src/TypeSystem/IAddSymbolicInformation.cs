/*
 * Declares the chainable contract for building a server's symbolic information by clearing, adding
 * and removing data types, data areas and symbol instances. Every method returns the same
 * interface so calls can be strung together. Symbols can be added with resolved type and area
 * objects or by their names.
 */
using TwinCAT.Ads.TypeSystem;

namespace TwinCAT.Ads.Server.TypeSystem
{
    public interface IAddSymbolicInformation
    {
        IAddSymbolicInformation ClearTypes();
        IAddSymbolicInformation ClearDataAreas();
        IAddSymbolicInformation ClearSymbols();

        IAddSymbolicInformation AddType(DataType type);
        IAddSymbolicInformation RemoveType(DataType type);

        IAddSymbolicInformation AddDataArea(DataArea area);
        IAddSymbolicInformation RemoveDataArea(DataArea area);

        /// <summary>
        /// adds a new common symbol instance
        /// </summary>
        IAddSymbolicInformation AddSymbol(string instancePath, TwinCAT.TypeSystem.IDataType dataType, DataArea dataArea);

        IAddSymbolicInformation AddSymbol(string instancePath, string dataType, string dataArea);

        IAddSymbolicInformation RemoveSymbol(string instancePath);
        IAddSymbolicInformation RemoveSymbol(TwinCAT.TypeSystem.ISymbol symbol);
    }
}
