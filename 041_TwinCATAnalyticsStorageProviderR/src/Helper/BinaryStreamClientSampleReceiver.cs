/*
 * Subscribes to a binary stream client's data event, reconnects the client if needed and requests
 * data notifications, then waits for the first notification whose samples carry a positive end
 * timestamp. It fills Samples on the passed object and returns that object, or returns null once
 * the timeout passes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    internal class BinaryStreamClientSampleReceiver
    {
        public async Task<MqttLiveClientDifference> RequestSampleAsync(MqttLiveClientDifference streamCheckObject, int timeoutMs = 5000)
        {
            var tcs = new TaskCompletionSource<MqttLiveClientDifference>();

            void Handler(object sender, TcIoTBinaryDataEventArgs e)
            {
                // Taken when the notification is handled, so it marks when the data was received
                // rather than when the request was sent.
                var requestStart = DateTime.Now;

                if (!e.EmptyData)
                {
                    e.Stream.Data.ReadStreamSamples(-1);

                    if (e.Stream.Data.EndTimestamp > 0)
                    {
                        if (sender is TcIoTBinaryStreamClient client)
                        {
                            // Unsubscribes only once a usable sample has arrived, so empty data or
                            // data without a timestamp does not end the wait.
                            client.Data_Bin_Receive -= Handler;
                        }

                        // FromFileTime reads EndTimestamp as 100 ns ticks since 1601 UTC and
                        // converts it to local time.
                        streamCheckObject.Samples = new SampleReceivedEventArgs(requestStart, DateTime.FromFileTime(e.Stream.Data.EndTimestamp));
                        tcs.TrySetResult(streamCheckObject);
                    }
                }
            }

            streamCheckObject.MqttClient.Data_Bin_Receive += Handler;

            if (!streamCheckObject.MqttClient.Connected)
            {
                streamCheckObject.MqttClient.Reconnect();
            }
            streamCheckObject.MqttClient.AddDataNotification();

            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                cts.CancelAfter(timeoutMs);
                // The timeout completes the task with null instead of throwing, so callers must
                // check the result.
                cts.Token.Register(() => tcs.TrySetResult(null));

                MqttLiveClientDifference result = await tcs.Task.ConfigureAwait(false);
                // Detaches the handler on the timeout path as well; removing a handler that is
                // already removed does nothing.
                streamCheckObject.MqttClient.Data_Bin_Receive -= Handler;
                return result;
            }
        }
    }
}
