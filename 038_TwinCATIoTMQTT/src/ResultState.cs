/*
 * Grades each connection check outcome as unset, success, warning or error.
 */
namespace TwinCAT.IoT.MQTT
{
    public enum ResultState
    {
        None = 0,
        OK = 1,
        Warning = 2,
        Error = 3,
    }
}
