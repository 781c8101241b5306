/*
 * A trigger action that links module parameters and returns one input per link.
 */
namespace TwinCAT.Measurement.Engine
{
    public interface ISetModuleParameter : ITriggerAction_Base
    {
        ISetModuleParameterInput AddLink(IModuleParameter parameter);
    }
}
