/*
 * Exposes a connection's incoming AMS/TCP frames as an observable stream. Each subscription builds
 * its own AmsFrameReceiver and loops on ReadAsync, pushing every frame through OnNext. A null read
 * completes the sequence, and cancellation of the subscription's token ends the loop quietly. Any
 * other exception is logged and passed to OnError.
 */
namespace TwinCAT.Ads.TcpRouter
{
    using Microsoft.Extensions.Logging;
    using System;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using TwinCAT.Ams;

    internal class AmsFrameObservable
    {
        private static bool CanLog(ILogger logger, LogLevel level) => logger?.IsEnabled(level) == true;

        public static IObservable<TcpFrame> Create(TcpClientConnectionInfo info, string debugHint, ILogger logger)
        {
            return Observable.Create<TcpFrame>(async (ob, ct) =>
            {
            	var connected = true;
                var receiver = new AmsFrameReceiver(info, debugHint, logger);
                while (connected)
                {
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    try
                    {
                        var frame = await receiver.ReadAsync(ct).ConfigureAwait(false);
                        // ReadAsync returns null for a closed socket, for cancellation and for the
                        // read errors it catches itself, so all of these end the sequence with
                        // OnCompleted rather than OnError.
                        if (frame is null)
                        {
                            connected = false;
                            if (CanLog(logger, LogLevel.Information))  logger?.LogInformation("AmsFrameObservable '{Debug}' completed!", info.DebugHint);
                            ob.OnCompleted();
                            continue;
                        }
                        ob.OnNext(frame);
                    }
                    catch (OperationCanceledException oex)
                    {
                        // Cancellation stops the loop without calling OnCompleted or OnError.
                        if (CanLog(logger, LogLevel.Information))  logger?.LogInformation(oex.Message);
                        connected = false;
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (CanLog(logger, LogLevel.Error))  logger?.LogError(ex, "AmsFrameObservable '{Debug}' failed with Error: {Error}!", info.DebugHint, ex.Message);
                        // Reached only by exceptions that escape ReadAsync, such as one thrown
                        // before its try block.
                        ob.OnError(ex);
                        connected = false;
                        break;
                    }
                }
            });
        }
    }
}
