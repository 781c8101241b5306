/*
 * Shares one connected ServerClient per ADS port among callers through a reference-counted static
 * cache. InitServerClient either hands out the cached client with its count raised, or creates,
 * registers and connects a new one, trying a reconnect when the target port is not found.
 * DisposeServerClient lowers the count and disposes the client when it reaches zero. Every call to
 * either method also adjusts the global NodeClient timeout factor, so calls must come in matching
 * pairs.
 */
using Newtonsoft.Json.Schema;
using System;
using System.Collections.Generic;
using TwinCAT.Ads;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    internal static class ServerClientCache
    {
        /// <summary>
        /// Keyed by port; an entry exists only for a client that connected successfully.
        /// </summary>
        private static readonly Dictionary<int, CacheValue> CACHE = new Dictionary<int, CacheValue>();
        /// <summary>
        /// Serializes all cache changes and timeout-factor adjustments.
        /// </summary>
        private static readonly object LOCK = new object();

        internal static ServerClient InitServerClient(EnvironmentConfig config, int port, SerializerType serializerType, LogHandler logHandler)
        {
            lock(LOCK)
            {
                NodeClient.IncreaseTimeoutFactor(); // this must be do globally for all client
                CacheValue value;
                if (CACHE.TryGetValue(port, out value))
                {
                    // Reuse still registers the client with this caller's log handler and message
                    // handler, so each caller adds its own registration.
                    var client = value.Increment();
                    logHandler.RegisterClient(client);
                    ClientMessageHandler.Init(client, config.EnvLogHandler, "ServerClient");
                    return client;
                }

                var newClient = new ServerClient
                {
                    Logging = true,
                    SerializationFormat = serializerType,
                    AutoDisconnect = config.UseAutoDisconnect
                };
                logHandler.RegisterClient(newClient);
                ClientMessageHandler.Init(newClient, config.EnvLogHandler, "ServerClient");

                // Compiled only when START_DEBUG_SERVER is defined; otherwise the call and its
                // argument evaluation are removed.
                StartDebugServer(newClient, port);

                try
                {
                    newClient.Connect(AmsNetId.LocalHost, port);
                }
                catch (AdsErrorException e)
                {
                    // Only a missing target port leads to the reconnect path; any other ADS error
                    // propagates and nothing is cached.
                    if (e.ErrorCode != AdsErrorCode.TargetPortNotFound)
                    {
                        throw;
                    }
                    // ReconnectServer swallows its own errors, so success is judged afterwards by
                    // IsConnected.
                    ReconnectServer(newClient, config.StartLocalServer, port);
                    if (!newClient.IsConnected)
                    {
                        throw new Exception("Client could not connect to server. Try to start windows service 'TcMeasurementCore'!", e);
                    }
                }

                // A new entry starts with a reference count of one.
                CACHE[port] = new CacheValue(newClient);
                return newClient;
            }
        }

 
        public static void DisposeServerClient(int port)
        {
            lock(LOCK)
            {
                // Decreased even when the port has no cache entry, matching the unconditional
                // increase in InitServerClient.
                NodeClient.DecreaseTimeoutFactor();
                CacheValue value;
                if(CACHE.TryGetValue(port, out value))
                {
                    value.ReferenceCount--;
                    // The client is disposed and removed only when the last reference is released.
                    if(value.ReferenceCount == 0)
                    {

                    value.Client.Dispose();
                    CACHE.Remove(port);
                    }

                }
            }

        }

        [System.Diagnostics.Conditional("START_DEBUG_SERVER")]
        private static void StartDebugServer(ServerClient client, int port)
        {
            if (client.IsConnected)
            {
                return;
            }

            // When the client is not yet connected, this launches a local server executable if the
            // file exists, waits ten seconds for it to start, and then connects.
            ReconnectServer(client, () =>
            {

                //  For test via VS-Launch
                var localAppServer = @"C:\GIT\MeasurementServer\build\windows-x64-Debug\Artifacts\Tests\Bin\TcMeasurementCore.exe";

                if (false == System.IO.File.Exists(localAppServer))
                {
                    return;
                }
                // start up debug server for debugging:
                System.Diagnostics.Process.Start(localAppServer);
                // give it some seconds
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10)); // sleep 10sec, so the local server can start up

            }, 
            port);
        }

        /// <summary>
        /// Runs the optional start action, then connects. Any exception from either step is
        /// discarded, so the client may stay disconnected.
        /// </summary>
        private static void ReconnectServer(ServerClient client, Action startLocalServer, int port)
        {
            try
            {
                // debug real start - on windows - we can do real a restart of the windows service
                if (startLocalServer != null)
                {
                    startLocalServer();
                }

                // reconnect client
                client.Connect(AmsNetId.LocalHost, port);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Pairs a client with the number of callers currently holding it.
        /// </summary>
        private class CacheValue
        {
            public readonly ServerClient Client;
            public int                   ReferenceCount;

            public CacheValue(ServerClient client)
            {
                this.Client = client;
                this.ReferenceCount = 1;
            }

            public ServerClient Increment()
            {
                ReferenceCount++;
                return this.Client;
            }

        }
    }
}
