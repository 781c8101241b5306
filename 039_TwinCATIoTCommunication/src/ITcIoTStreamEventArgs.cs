/*
 * Event data typed by client, naming the client, the notification and whether the payload was
 * empty.
 */
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.IoT.Communication
{
    public interface ITcIoTStreamEventArgs<T>
        where T : TcIoTStreamClient
    {
        T Client { get; }
        string Notification { get; }
        bool EmptyData { get; }
    }
}
