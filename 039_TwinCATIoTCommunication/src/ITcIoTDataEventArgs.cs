/*
 * Event data that can hand back the stream it belongs to.
 */
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication
{
    public interface ITcIoTDataEventArgs
    {
        TcIoTStream GetOwnStream();
    }
}
