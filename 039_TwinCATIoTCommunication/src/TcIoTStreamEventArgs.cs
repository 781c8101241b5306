using System;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.IoT.Communication
{
    /// <summary>
    /// A stream client found (or gone, then without client) on a topic.
    /// </summary>
    public class TcIoTStreamEventArgs<T> : EventArgs, ITcIoTStreamEventArgs<TcIoTStreamClient>
        where T : TcIoTStreamClient
    {
        public TcIoTStreamEventArgs(string sender, T client)
        {
            Notification = sender;
            Client = client;
        }

        public T Client { get; }

        TcIoTStreamClient ITcIoTStreamEventArgs<TcIoTStreamClient>.Client => Client;

        public string Notification { get; }

        public bool EmptyData => Client == null;
    }
}
