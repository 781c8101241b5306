/*
 * Moves parameter values both ways: it writes event values to the server and refreshes a member
 * from the server.
 */
namespace TwinCAT.Measurement.Engine
{
    internal interface IValueUpdater
    {
        void WriteValueToServer(ObjectParameterValueEventArgs args);

        void UpdateValueFromServer(ModuleMember member);
    }
}
