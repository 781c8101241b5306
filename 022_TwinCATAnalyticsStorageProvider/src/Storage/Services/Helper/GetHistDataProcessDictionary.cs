/*
 * Keeps one historical-data read process per result topic and routes control commands to it.
 * Create builds a process, subscribes to its status event and registers it under the request's
 * ResultTopic; Remove unregisters it. Cancel, Pause, Continue, Stop, Restart and Update look the
 * process up by result topic under one lock and forward to its Reader. An unknown topic is logged
 * as a warning, and a null Reader is skipped silently. ListUpdateReceived tells listeners when a
 * process is added, removed, or reports a status change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage.Process;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services.Helper
{
	internal class GetHistDataProcessDictionary
	{
		/// <summary>
		/// For adds and removes this is raised while the dictionary lock is held, so subscribers
		/// run inside it; the args give only the kind of change, not which process changed.
		/// </summary>
		public event EventHandler<HistStreamItemUpdateEventArgs> ListUpdateReceived;

		public class HistStreamItemUpdateEventArgs : EventArgs
		{
			public HistStreamUpdateType Type;

			public HistStreamItemUpdateEventArgs(HistStreamUpdateType type)
			{
				Type = type;
			}
		}

		public enum HistStreamUpdateType
		{
			added = 0,
			removed = 1,
			statusUpdate = 2,
		}

		private object objGetHistoricalDataReaderDictLock = new object();
		/// <summary>
		/// Keyed by the request's ResultTopic, so there is at most one process per result topic.
		/// </summary>
		private Dictionary<string, GetHistoricalDataProcess> HistoricalDataDict = new Dictionary<string, GetHistoricalDataProcess>();

		#region functions
		public IEnumerable<GetHistoricalDataProcess> Items
		{
			get
			{
				// Returns the dictionary's live Values view, not a copy, so later adds and removes
				// show through it.
				return HistoricalDataDict.Values;
			}
		}

		public bool Exist(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				return HistoricalDataDict.ContainsKey(key);
			}
		}

		public GetHistoricalDataProcess Create(Guid historicalStreamGuid, IDataStore storage, GetHistoricalStreamInput input, ITcIoTCommunication communication, RecordDataProcessList recordProcesses)
		{
			var readProcess = new GetHistoricalDataProcess(historicalStreamGuid, input.ResultTopic, storage, input, communication, recordProcesses);
			// The process is wired to ItemStatusupdated before it is registered; Dictionary.Add
			// throws ArgumentException for a ResultTopic already present, and then no added event
			// is raised and nothing is returned.
			readProcess.StatusUpdate += ItemStatusupdated;
			lock (objGetHistoricalDataReaderDictLock)
			{
				HistoricalDataDict.Add(input.ResultTopic, readProcess);
				ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.added));
			}
			return readProcess;
		}

		public void Remove(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				// The null test comes first because ContainsKey throws on a null key; a null key
				// and an unknown key both end in the warning. Unsubscribing before removal stops
				// the dropped process from raising more statusUpdate events here.
				if (key != null && HistoricalDataDict.ContainsKey(key))
				{
					HistoricalDataDict[key].StatusUpdate -= ItemStatusupdated;
					HistoricalDataDict.Remove(key);
					ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.removed));
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Remove historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Cancel a specific get historicalStream for given result Topic
		/// </summary>
		/// <param name="key"></param>
		public void Cancel(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					// A registered process whose Reader is still null is left untouched without
					// any warning; only an unknown topic is logged.
					if (HistoricalDataDict[key].Reader != null)
					{
						HistoricalDataDict[key].Reader.Cancel();
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Cancel historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Cancels all getHistortical process
		/// </summary>
		public Task CancelAll()
		{
			// Cancels every reader under the lock, then polls every 500 ms; the returned task
			// completes only once Remove has taken every entry out of the dictionary.
			return Task.Run(async () =>
			{
				lock (objGetHistoricalDataReaderDictLock)
				{
					foreach (var item in HistoricalDataDict.Values)
					{
						if (item.Reader != null)
						{
							item.Reader.Cancel();
						}
					}
				}

				while (HistoricalDataDict.Any())
				{
					await Task.Delay(500);
				}
			});
		}

		/// <summary>
		/// Pause a specific historicalStream for given result Topic
		/// </summary>
		/// <param name="key"></param>
		public void Pause(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					if (HistoricalDataDict[key].Reader != null)
					{
						HistoricalDataDict[key].Reader.Pause();
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Pause historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Continue a specific historicalStream for given result Topic
		/// </summary>
		/// <param name="key"></param>
		public void Continue(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					if (HistoricalDataDict[key].Reader != null)
					{
						HistoricalDataDict[key].Reader.Continue();
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Continue historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Stop a specific historicalStream for given result Topic
		/// </summary>
		/// <param name="key"></param>
		public void Stop(string key)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					if (HistoricalDataDict[key].Reader != null)
					{
						// Stop makes the same Reader.Cancel call as Cancel.
						HistoricalDataDict[key].Reader.Cancel();
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Stop historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Request restart for a specific historicalStream
		/// </summary>
		/// <param name="key"></param>
		public void Restart(string key, long restartTimestamp, long userSampleTime)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					if (HistoricalDataDict[key].Reader != null)
					{
						HistoricalDataDict[key].Reader.Restart(restartTimestamp, userSampleTime);
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant restart historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		/// <summary>
		/// Update data for a specific historicalStream for given result Topic
		/// </summary>
		/// <param name="key"></param>
		public void Update(string key, int maxSampleCount, int maxPackageSize_kb, int sendDuration_ms)
		{
			lock (objGetHistoricalDataReaderDictLock)
			{
				if (HistoricalDataDict.ContainsKey(key))
				{
					if (HistoricalDataDict[key].Reader != null)
					{
						HistoricalDataDict[key].Reader.MaxStreamSampleCountTo = maxSampleCount;
						HistoricalDataDict[key].Reader.MaxStreamDataLengthKB = maxPackageSize_kb;

						
						// Send duration is clamped to at least 10 ms: 5 becomes 10, 10 stays 10,
						// 250 stays 250. Sample count and package size are passed on unchecked.
						if (sendDuration_ms > 10)
						{
							HistoricalDataDict[key].Reader.SendDuration_ms = sendDuration_ms;
						}
						else
						{
							HistoricalDataDict[key].Reader.SendDuration_ms = 10;
						}
					}
				}
				else
				{
					ASP_Logging.LogStorageWarning($"Cant Update historical Stream with result Topic {key}, because it was not found.");
				}
			}
		}

		#endregion

		#region eventFunctions
		private void ItemStatusupdated(object sender, GetHistoricalDataProcess.StatusUpdateEventArgs e)
		{
			// Every process status change is reported only as statusUpdate; this one is raised
			// outside the lock, on whatever thread the process raises its event.
			ListUpdateReceived?.Invoke(this, new HistStreamItemUpdateEventArgs(HistStreamUpdateType.statusUpdate));
		}
		#endregion
	}

}
