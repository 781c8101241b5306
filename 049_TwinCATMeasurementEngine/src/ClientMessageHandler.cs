/*
 * Forwards a client's log messages to a log handler, prefixing each with the given name. One state
 * change is also forwarded: from Starting to Timeout. The handler is held through a weak
 * reference, so these subscriptions do not keep it alive. Once it has been collected, both lambdas
 * quietly drop their events.
 */
using System;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal static class ClientMessageHandler
    {
        public static void Init(BaseClient client, ILogHandler loghandler, string name)
        {
            Init(client, new WeakReference<ILogHandler>(loghandler), name);
        }

        private static void Init(BaseClient client, WeakReference<ILogHandler> loghandler, string name)
        {
            client.MessageEvent += (object? sender, ClientMessageEventArgs e) =>
            {
                if (loghandler.TryGetTarget(out var handler))
                {
                    handler.OnMessage(new MessageEventArgs($"{name}: {e.Message}", EngineLogHandler.SeverityTypeToMessageType(e.Severity)));
                }
            };
            client.StateChanged += (object? sender, Server.Client.StateChangedEventArgs e) =>
            {
                // Only the Starting-to-Timeout transition is reported; every other state change is
                // ignored.
                if(e.OldState != ClientState.Starting || e.NewState != ClientState.Timeout)
                {
                    return;
                }
                if(!loghandler.TryGetTarget(out var handler))
                {
                    return;
                }
                 handler.OnMessage(new MessageEventArgs($"{name} state changed to Timeout.  Is TcMeasurementCore still running? Restart TcMeasurementCore and reopen solution.", MessageEventArgs.MessageType.Error));
            };
        }
    }
}
