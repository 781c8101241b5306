/*
 * Measures ADS reachability and round-trip time of a target, synchronously or asynchronously, and
 * reports each completed attempt both as an AdsPingReply and through the PingCompleted event. The
 * Send overloads end in the address, strategy and timeout overload, which defaults the port to the
 * system service and the timeout to the communication service's short timeout. Each ping finds or
 * creates a session owned by this instance in the shared session registry, issues one request on
 * its connection, and releases the owned sessions in a finally block. The Ads strategy reads the
 * target's state directly; AdsTestConnection sends the marshalled target address to the ping
 * source's system service instead.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Services;
using TwinCAT.Utilities;
using Runtime = System.Runtime;

namespace TwinCAT.Ads
{
    public sealed class AdsPing : IDisposable
    {
        public event EventHandler<AdsPingCompletedEventArgs> PingCompleted;
        /// <summary>
        /// Source system for AdsTestConnection pings; the parameterless constructor sets it to the
        /// local net id.
        /// </summary>
        private AmsNetId _pingSource = AmsNetId.Local;
        public AdsPing(AmsNetId context)
        {
            _pingSource = context;
        }

        /// <summary>Pings from the local system.</summary>
        public AdsPing() : this(AmsNetId.Local)
        {
        }

        /// <summary>ADS ping of the system service of <paramref name="netId"/>.</summary>
        public AdsPingReply Send(AmsNetId netId) => Send(netId, PingStrategy.AdsGetState);

        /// <summary>Releases the sessions the pings of this instance opened.</summary>
        public void Dispose() => Sessions.RemoveOwned(this);

        public AdsPingReply Send(AmsNetId netId, PingStrategy method, TimeSpan timeout)
        {
            // Only the two strategies the ping handles are accepted; this check throws before any
            // session is opened or any event is raised.
            if (method != PingStrategy.Ads &&
                method != PingStrategy.AdsTestConnection)
                throw new ArgumentOutOfRangeException(nameof(method));
            return Send(new AmsAddress(netId, AmsPort.SystemService), method, timeout);
        }

        public AdsPingReply Send(AmsAddress amsAddress, PingStrategy strategy)
        {
            var communication = PlugInFramework.SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();
            return Send(amsAddress, strategy, communication.ShortCommunicationTimeout);
        }

        public AdsPingReply Send(AmsNetId netId, PingStrategy strategy)
        {
            return Send(new AmsAddress(netId, AmsPort.SystemService), strategy);
        }

        /// <summary>
        /// Picks the session target by strategy: the pinged address itself for Ads, or the source's
        /// system service for AdsTestConnection. An existing session to that address is reused;
        /// otherwise one is created with this instance as owner, so RemoveOwned can release it
        /// later. Any other strategy raises ArgumentException.
        /// </summary>
        AdsSession createSession(AmsNetId context, AmsAddress target, PingStrategy method, TimeSpan timeout)
        {
            AdsSession session = null;
            AmsAddress searchTarget;
            if (method == PingStrategy.Ads)
            {
                searchTarget = target;
            }
            else if (method == PingStrategy.AdsTestConnection)
            {
                searchTarget = new AmsAddress(_pingSource, AmsPort.SystemService);
            }
            else
            {
                throw new ArgumentException(nameof(method));
            }
            if (!Sessions.TryGetSession(searchTarget, out session))
            {
                session = Sessions.CreateSession(searchTarget, timeout, this);
            }

            return session;
        }

        /// <summary>
        /// Connection failures come back as a reply instead of an exception. NoError gives Success
        /// with the measured time, DeviceAccessDenied gives AmsAuthFailed, and any other error code
        /// or exception gives DestinationUnreachable with RoundtripTime set to TimeSpan.MinValue.
        /// In each of these cases PingCompleted fires once with the same reply.
        /// </summary>
        public AdsPingReply Send(AmsAddress amsAddress, PingStrategy method, TimeSpan timeout)
        {
            if (method != PingStrategy.Ads &&
                method != PingStrategy.AdsTestConnection)
                throw new ArgumentOutOfRangeException(nameof(method));
            try
            {
                AdsPingReply rtt = null;
                using (var timer = new HighResolutionTimer())
                {
                    var session = this.createSession(_pingSource, amsAddress, method, timeout);
                    var conn = session.GetConnectionOrThrow();
                    StateInfo dState = default;
                    FailFastHandlerResetter.Reset(conn);
                    AdsErrorCode errorCode = AdsErrorCode.NoError;
                    // The current GC latency mode is captured here and put back in the finally
                    // below, even when the request throws.
                    var oldMode = Runtime.GCSettings.LatencyMode;
                    try
                    {
                        // Only the request is timed; session setup and connection lookup above are
                        // excluded from the round trip.
                        timer.Start();

                        if (method == PingStrategy.Ads)
                        {
                            // The timeout is passed as whole milliseconds with the fraction
                            // dropped: 1.5 s becomes 1500 and 0.9 ms becomes 0.
                            errorCode = conn.TryReadState((int)timeout.TotalMilliseconds, out dState);
                        }
                        else
                        {
                            var packet = AmsAddressMarshaller.Marshal(amsAddress);
                            errorCode = conn.TryWrite(804u, 0, packet.AsMemory(), (int)timeout.TotalMilliseconds);
                            if (errorCode.Succeeded())
                            {
                                // A successful test write yields no device state, so the reply
                                // carries Run with device state 0.
                                dState = new StateInfo(AdsState.Run, 0);
                            }
                        }
                        timer.Stop();
                    }
                    finally
                    {
                        Runtime.GCSettings.LatencyMode = oldMode;
                    }

                    if (errorCode == AdsErrorCode.NoError)
                    {
                        rtt = new AdsPingReply(amsAddress, AdsPingStatus.Success, dState, timer.Elapsed);
                        OnPingCompleted(new AdsPingCompletedEventArgs(rtt, null, false, null));
                    }
                    else
                    {
                        rtt = new AdsPingReply(amsAddress, errorCode == AdsErrorCode.DeviceAccessDenied ? AdsPingStatus.AmsAuthFailed : AdsPingStatus.DestinationUnreachable, default, TimeSpan.MinValue);
                        var ex = AdsErrorException.Create(errorCode);
                        OnPingCompleted(new AdsPingCompletedEventArgs(rtt, ex, false, null));
                    }
                }

                return rtt;

            }
            catch (Exception ex)
            {
                var rtt = new AdsPingReply(amsAddress, AdsPingStatus.DestinationUnreachable, default, TimeSpan.MinValue);
                OnPingCompleted(new AdsPingCompletedEventArgs(rtt, ex, false, null));
                return rtt;
            }
            finally
            {
                // Releases the sessions owned by this instance whether the ping succeeded, failed
                // or threw.
                Sessions.RemoveOwned(this);
            }
        }

        /// <summary>
        /// Async counterpart with no upfront strategy check: an unsupported strategy fails in
        /// createSession inside the try and returns as a DestinationUnreachable reply with the
        /// exception. Unlike Send, any failed response, access denied included, maps to
        /// DestinationUnreachable. A cancellation through cancel is also caught and reported as a
        /// reply, with canceled left false.
        /// </summary>
        public async Task<AdsPingReply> SendAsync(AmsAddress amsAddress, PingStrategy method, TimeSpan timeout, CancellationToken cancel)
        {
            AdsConnection conn = null;
            try
            {
                var timer = new Stopwatch();
                var session = this.createSession(_pingSource, amsAddress, method, timeout);
                conn = session.GetConnectionOrThrow();
                FailFastHandlerResetter.Reset(conn);

                StateInfo stateInfo = default;
                AdsPingReply rep;
                ResultAds response;
                // The timeout is applied through an object that is disposed when this block ends,
                // right after the request completes.
                using (new AdsTimeoutSetter(conn, (int)timeout.TotalMilliseconds))
                {
                    if (method == PingStrategy.Ads)
                    {
                        var oldMode = Runtime.GCSettings.LatencyMode;
                        try
                        {
                            timer.Start();
                            // Because of ConfigureAwait(false), the rest of the method, including
                            // the PingCompleted event, may run on a thread-pool thread rather than
                            // in the caller's context.
                            var result = await conn.ReadStateAsync(cancel).ConfigureAwait(false);
                            timer.Stop();
                            response = result;
                            stateInfo = result.State;
                        }
                        finally
                        {
                            Runtime.GCSettings.LatencyMode = oldMode;
                        }
                    }
                    else if (method == PingStrategy.AdsTestConnection)
                    {
                        var packet = AmsAddressMarshaller.Marshal(amsAddress);
                        var oldMode = Runtime.GCSettings.LatencyMode;
                        try
                        {
                            timer.Start();
                            var result = await conn.WriteAsync(804u, 0, packet.AsMemory(), cancel).ConfigureAwait(false);
                            timer.Stop();
                            response = result;
                            if (result.Succeeded)
                                stateInfo = new StateInfo(AdsState.Run, 0);
                        }
                        finally
                        {
                            Runtime.GCSettings.LatencyMode = oldMode;
                        }

                    }
                    else
                    {
                        throw new NotSupportedException();
                    }
                } // AdsTimeSEtter
                // Success is judged from the response of whichever request ran; the stopwatch
                // covers only the awaited call.
                if (response.Succeeded)
                {
                    // RTT
                    rep = new AdsPingReply(amsAddress, AdsPingStatus.Success, stateInfo, timer.Elapsed);
                    OnPingCompleted(new AdsPingCompletedEventArgs(rep, null, false, null));
                }
                else
                {
                    rep = new AdsPingReply(amsAddress, AdsPingStatus.DestinationUnreachable, default(StateInfo), TimeSpan.MinValue);
                    var ex = AdsErrorException.Create(response.ErrorCode);
                    OnPingCompleted(new AdsPingCompletedEventArgs(rep, ex, false, null));
                }

                return rep;
            }
            catch (Exception ex)
            {
                var rtt = new AdsPingReply(amsAddress, AdsPingStatus.DestinationUnreachable, default, TimeSpan.MinValue);
                OnPingCompleted(new AdsPingCompletedEventArgs(rtt, ex, false, null));
                return rtt;
            }
            finally
            {
                Sessions.RemoveOwned(this);
            }
        }

        /// <summary>
        /// Resolved from the plug-in service container on each access and cast to the concrete
        /// type.
        /// </summary>
        static CommunicationService Communication
        {
            get
            {
                return (CommunicationService)PlugInFramework.ServiceContainer.GetService(
                    typeof(ICommunicationService));
            }
        }

        /// <summary>
        /// Each access asks the communication service for its session registry, which both send
        /// paths use to look up, create and release sessions.
        /// </summary>
        AdsSessions Sessions
        {
            get
            {
                return Communication.EnsureSessions();
            }
        }

        /// <summary>
        /// Handlers run synchronously on the thread that finished the ping, before Send or
        /// SendAsync returns its reply.
        /// </summary>
        void OnPingCompleted(AdsPingCompletedEventArgs e)
        {
            if (PingCompleted != null)
                PingCompleted(this, e);
        }

    }


    /// <summary>
    /// Bundles a reply, an exception and an AsyncOperation as read-only values fixed at
    /// construction.
    /// </summary>
    class AdsPingState
    {
        AsyncOperation asyncOp;
        Exception ex;
        AdsPingReply reply;

        public AsyncOperation AsyncOp { get { return asyncOp; } }

        public Exception Exception { get { return ex; } }

        public AdsPingReply Reply { get { return reply; } }

        public AdsPingState(AdsPingReply reply,
                            Exception ex,
                            AsyncOperation asyncOp)
        {
            this.ex = ex;
            this.asyncOp = asyncOp;
            this.reply = reply;
        }
    }

    /// <summary>
    /// Event data for PingCompleted. AdsPing always passes canceled as false and a null user state;
    /// the exception, if any, is in Error.
    /// </summary>
    public class AdsPingCompletedEventArgs : AsyncCompletedEventArgs
    {
        AdsPingReply reply;

        internal AdsPingCompletedEventArgs(AdsPingReply reply, Exception error, bool canceled, object userState)
            : base(error, canceled, userState)
        {
            this.reply = reply;
        }

        public AdsPingReply Reply
        {
            get
            {
                return reply;
            }
        }
    }
}
