/*
 * Chooses the output class for a symbol: struct-typed symbols become ModuleOutputStruct, whose
 * constructor recurses through this factory for each field, and every other type becomes a plain
 * ModuleOutput.
 */
namespace TwinCAT.Measurement.Engine
{
    using Privalix.TwinCAT.TypeSystem;
    using static TwinCAT.Measurement.Engine.Extensions.ITcTypeExtension;

    internal static class ModuleOutputFactory
    {
        public static ModuleOutput Create(ModuleMember.InitParams init, ITcSymbol symbol)
        {
            ITcType tcType = symbol.Type;
            if (tcType.IsStruct())
            {
                return new ModuleOutputStruct(init, symbol);
            }
            else
            {
                return new ModuleOutput(init, symbol);
            }
        }
    }
}
