/*
 * An engine member that takes a text value and raises ValueChanged, with a handler-shaped method
 * for parameter value changes.
 */
using System;
namespace TwinCAT.Measurement.Engine
{
    public interface ISetModuleParameterInput : IEngineMember
    {
        event EventHandler ValueChanged;

        void SetValue(string value);

        void ParameterValue_ValueChanged(object sender, string value);
    }
}
