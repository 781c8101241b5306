/*
 * Extends the public module output contract, within this assembly, with a way to drop the output's
 * input links.
 */
namespace TwinCAT.Measurement.Engine
{
       internal interface IModuleOutput_Internal : IModuleOutput, IDataPointerSource
    {
        void ClearInputLinks();
    }
}
