/*
 * Republishes incoming binary samples as an MQTT binary stream under a main topic. AddData queues
 * samples and signals a semaphore; a background task started by Start reads them through
 * ReadSampleFromQueue, batches them in a binary writer and sends each batch with a stream header.
 * Clients are tracked by id, and once Stop has removed the last one, Kill cancels the task and
 * clears all state. Start must run before AddData, since the semaphore it signals is created
 * there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services.Helper
{
	internal class GetRecordDataStream
	{
		private TcIoTSymbolStream SymbolStream { get; }
		private TcIoTStream_Desc Description { get; }
		private IMqttConnectionSettings ConnSettings { get; }
		public bool Online { get; private set; }
		public string Topic { get; }

		public GetRecordDataStream(string mainTopic, TcIoTSymbolStream symStream, TcIoTStream_Desc desc, IMqttConnectionSettings connSettings)
		{
			SymbolStream = symStream;
			Description = desc;
			ConnSettings = connSettings;
			Topic = mainTopic;
		}

		private Task SendTask;
		private CancellationTokenSource cts;
		/// <summary>
		/// Counts queued samples: each AddData enqueue releases once and each read waits once. It
		/// is created in Start and disposed in Kill.
		/// </summary>
		private SemaphoreSlim dataReceived;

		// clientId - connected data
		private ConcurrentDictionary<string, DateTime> connectedClients = new ConcurrentDictionary<string, DateTime>();
		// storage of all samples
		private ConcurrentQueue<TcIoTBinaryStreamSample> rawSampleQueue = new ConcurrentQueue<TcIoTBinaryStreamSample>();

		public void AddClient(string clientId)
		{
			// Keeps the first connect time; a repeated id does not refresh it.
			if (!connectedClients.ContainsKey(clientId))
			{
				connectedClients.TryAdd(clientId, DateTime.Now);
			}
		}

		public void Start()
		{
			//if still running, ignore
			if (SendTask == null || SendTask.IsCompleted)
			{
				// A fresh semaphore and token source are made on each start, so a restart after
				// Kill does not reuse disposed ones. Online turns true as soon as the task is
				// queued, before any MQTT connection exists.
				dataReceived = new SemaphoreSlim(0);
				cts = new CancellationTokenSource();
				SendTask = Task.Run(async () =>
				{
					await SendData(cts.Token);
				});
				Online = true;
			}
		}

		public void Stop(string clientId)
		{
			if (connectedClients.ContainsKey(clientId))
			{
				connectedClients.TryRemove(clientId, out var timestamp);
			}

			// Kill runs whenever no client remains, including when clientId was never registered.
			if (connectedClients.Count == 0)
			{
				Kill();
			}
		}

		public void Kill()
		{
			if (cts != null && SendTask != null)
			{
				cts.Cancel();
				// Waits up to 5 s for the send loop to end before clearing state and disposing the
				// semaphore; Kill does nothing if Start has never run.
				SendTask.Wait(5000);
				connectedClients.Clear();
				rawSampleQueue.Clear();
				dataReceived.Dispose();
				Online = false;
			}
		}

		public void AddData(TcIoTBinaryStreamSample[] samples)
		{
			foreach (var sample in samples)
			{
				AddData(sample);
			}
		}

		public void AddData(TcIoTBinaryStreamSample sample)
		{
			rawSampleQueue.Enqueue(sample);
			dataReceived.Release();
		}

		private async Task SendData(CancellationToken ct)
		{
			try
			{
				using (var streamClient = new TcIoTBinaryStreamClient()
				{
					MainTopic = Topic
				})
				{
					streamClient.Init(new TcIoTCommunication_MQTT(ConnSettings));

					// Description and symbol info go out once per run, before any data packet.
					streamClient.SendStreamDescription(Description);
					streamClient.SendStreamSymbolInfo(SymbolStream.GetRawBuffer());

					TcIoTBinaryStreamHeader header = new TcIoTBinaryStreamHeader((byte)TcIoTBinaryStreamHeader.eSampleType.TcAnalytics,
																				 (byte)TcIoTBinaryStreamHeader.ePayloadType.PayloadWriter, // Payload type
																				 Description.DataSize, // Size per sample
																				 TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.uncompressed,
																				 TcIoTBinaryStreamHeader.AnalyticsStreamHeaderFlags.Streaming,
																				 (UInt32)Description.CycleTime, // Cycletime from Sollavel_Analytics
																				 Description.Layout,
																				 0);

					using (ITcIotBinaryStreamWriter binWriter = BinaryStreamWriterFactory.CreateBinaryStreamWriter(TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.uncompressed, 8, 100))
					{
						var sw = new System.Diagnostics.Stopwatch();
						sw.Start();
						foreach (var sample in ReadSampleFromQueue(ct))
						{
							if (sample != null)
							{
								binWriter.Write(sample);
							}

							// A batch is sent at 1000 samples, or once it holds at least one
							// sample and more than 500 ms have passed since the last send; an
							// empty writer is never sent. The stopwatch restarts only on a send,
							// so after 2 s idle the first sample is sent alone.
							if (binWriter.SampleCount < 1000 && (binWriter.SampleCount <= 0 || sw.Elapsed.TotalMilliseconds <= 500))
							{
								continue;
							}
							sw.Restart();
							using (MemoryStream streamData = new MemoryStream())
							{
								// The header object is reused for every packet; only the times and
								// sample count change, and it is written ahead of the writer's
								// flushed payload.
								header.StreamStartTime = binWriter.FirstTimestamp;
								header.StreamStopTime = binWriter.LastTimestamp;
								header.Samples = (uint)binWriter.SampleCount;

								header.WriteToStream(streamData);
								binWriter.Flush(streamData, header);

								//sendData to all
								await streamData.FlushAsync();

								streamClient.SendStreamData(streamData.ToArray());
							}
							binWriter.Reset();
						}
					}
				}
			}
			catch (TaskCanceledException) { }
			catch (Exception)
			{
				// Any other error ends the loop and marks the stream offline; cancellation leaves
				// Online to Kill.
				Online = false;
			}
		}

		private IEnumerable<TcIoTBinaryStreamSample> ReadSampleFromQueue(CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				bool signaled;
				try
				{
					// Wait throws when the token is canceled or the semaphore is disposed; the
					// catch turns that into the end of the sequence, so SendData's foreach ends
					// normally. The 500 ms timeout yields null, so the batching check still runs
					// when no data arrives.
					signaled = dataReceived.Wait(500, cancellationToken);
				}
				catch
				{
					break;
				}

				if (!signaled)
				{
					// No sample arrived in time; a null lets the send loop check its timeout.
					yield return null;
					continue;
				}

				if (rawSampleQueue.TryDequeue(out var sample))
				{
					yield return sample;
				}
			}
		}
	}
}
