/*
 * Wraps a binary stream client around one historical stream of a storage provider and drives its
 * playback. The stream's JSON description arrives through OnDesc_Receive, and the Description
 * getter blocks until it is there or Timeout passes. GetHistoricalData overloads build a request
 * from that description, subscribe to its data and symbol reply topics and hand the command to the
 * provider instance. The last request's result topic is kept, so pause, continue, stop, restart,
 * update and cancel all act on the most recent request. Symbol replies set HasStarted and
 * HasFinished; every other notification goes to the base class as data.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.Client
{
	/// <summary>
	/// Historical binary stream client for binary description message.
	/// </summary>
	public class TcIoTAlySPHistoricalBinaryStreamClient : TcIoTBinaryStreamThinClient
	{
		/// <summary>
		/// Written by OnDesc_Receive under objDescLock and read by the Description getter; null
		/// until a description has been received or set.
		/// </summary>
		private PayLoad.TcIoTAlySPHistoricalStream_Desc _Description = null;
		/// <summary>
		/// Guards _Description between the thread delivering descriptions and callers of the
		/// Description getter.
		/// </summary>
		private readonly object objDescLock = new object();
		/// <summary>
		/// Auto-reset, so a Set from OnDesc_Receive releases one waiting getter and then closes
		/// again.
		/// </summary>
		private readonly AutoResetEvent waitEvtDesc = new AutoResetEvent(false);
		/// <summary>
		/// The three result topics belong to the most recent GetHistoricalData(cmd) call and stay
		/// empty strings until one is made.
		/// </summary>
		private String resultStreamTopic = "";
		private String resultStreamTopicSymbols = "";
		private String resultStreamTopicData = "";

		public TcIoTAlySPHistoricalBinaryStreamClient(TcIoTAlySPInstanceClient provider) : base()
		{
			AnalyticsStorageProvider = provider;
		}

		public event EventHandler<TcIoTAlySPHistoricalStreamDescEventArgs> Desc_Receive;
		public event EventHandler NewDescription;
		public event EventHandler HistoricalStreamStarted;
		public event EventHandler HistoricalStreamFinished;


		public TcIoTAlySPInstanceClient AnalyticsStorageProvider { get; }
		public Boolean HasDescription { get { return _Description != null; } }
		public Boolean HasStarted { get; private set; } = false;
		public Boolean HasFinished { get; private set; } = false;
		public TcIoTStream_Symbols HistoricalStreamSymbolInfo { get; private set; } = null;

		/// <summary>
		/// The binary description of this stream. This method will wait until the server sends the description or times out.
		/// </summary>
		public TcIoTAlySPHistoricalStream_Desc Description
		{
			get
			{
				// Once a description is held, no wait happens; if none comes within Timeout, the
				// getter returns null and callers that read StreamTopic or Layout from it will
				// fail.
				if (_Description == null)
				{
					waitEvtDesc.WaitOne(Timeout);
				}

				lock (objDescLock)
				{
					return _Description;
				}
			}
		}

		/// <summary>
		/// Parses the bytes as a JSON description; a null array leaves the current description
		/// unchanged.
		/// </summary>
		public void SetDescription(Byte[] description)
		{
			if (description != null)
			{
				_Description = new TcIoTAlySPHistoricalStream_Desc(description);
			}
		}

		public int SendStreamDescription(TcIoTAlySPHistoricalStream_Desc desc)
		{
			return base.SendStreamDescription(desc.RawData);
		}

		/// <summary>
		/// Targets the result topic of the last request, which is an empty string if none was sent
		/// yet.
		/// </summary>
		public int SendCancelCmd()
		{
			return SendCancelCmd(resultStreamTopic);
		}

		public int SendCancelCmd(String resultTopic)
		{
			using(var cancel = new TcIoTAlySPCancel_Cmd())
			{
				cancel.Type = TcIoTAlySPCancel_Cmd.CancelType.HistoricalData;
				cancel.Parameter = new List<String>();
				cancel.Parameter.Add(resultTopic);
				return SendCancelCmd(cancel);
			}
		}

		public int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd)
		{
			return AnalyticsStorageProvider.SendCancelCmd(cmd);
		}

		public int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1)
		{
			// Each call makes a fresh result topic from the stream topic and a new GUID, so
			// parallel requests do not share replies. The Description getter waits up to
			// Timeout for a description that has not been received yet.
			String resultTopic = base.CreateTopic("_" + Description.StreamTopic, Guid.NewGuid().ToString());
			return GetHistoricalData(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
		}

		public int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, String resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1)
		{
			return GetHistoricalData(recordID, startTimestamp, endTimestamp, SymbolMode.All, null, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
		}

		/// <summary>
		/// Like the overload without symbol names, but only the named symbols are requested, under
		/// a new GUID-based result topic.
		/// </summary>
		public int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, List<String> symbolNames, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1)
		{
			String resultTopic = base.CreateTopic("_" + Description.StreamTopic, Guid.NewGuid().ToString());
			return GetHistoricalData(recordID, startTimestamp, endTimestamp, symbolNames, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
		}

		/// <summary>
		/// Every name must be found in SymbolInfo, matched by FindSymbol with false as its second
		/// argument; on the first unknown name, 1 is returned and nothing is sent.
		/// </summary>
		public int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, List<String> symbolNames, String resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1)
		{
			List<HistoricalSymbol> symbols = new List<HistoricalSymbol>();
			foreach (String name in symbolNames)
			{
				TwinCAT.IoT.Communication.Stream.TcIoTSymbol s = SymbolInfo.Symbols.FindSymbol(name, false);
				if (s != null)
				{
					// The offset is multiplied by 8, so an offset of 4 is passed as 32, together
					// with the symbol's bit size.
					symbols.Add(new HistoricalSymbol(s.Name, s.DataType, s.IOffset*8, (uint)s.BitSize));
				}
				else
				{ 
					return 1; 
				}

			}
			// An empty name list yields SymbolMode.All, so the full stream is requested instead of
			// nothing.
			return GetHistoricalData(recordID, startTimestamp, endTimestamp, (symbols.Count > 0 ? SymbolMode.Select : SymbolMode.All), symbols, resultTopic, maxSampleCount, addDataNotificaton, userSampleTime);
		}

		public int GetHistoricalData(int recordID, long startTimestamp, long endTimestamp, SymbolMode mode, List<HistoricalSymbol> symbols, String resultTopic, uint maxSampleCount = 5000, bool addDataNotificaton = true, int userSampleTime = -1)
		{
			using(var cmd = new TcIoTAlySPGetHistorical_Cmd())
			{
				cmd.Topic = Description.StreamTopic;
				cmd.Layout = Description.Layout;
				cmd.RecordID = recordID;
				// A stream of type rAI asks for raw binary output; any other type asks for JSON.
				cmd.OutputFormat = (this.Type == TcIoTStreamClient.StreamType.rAI) ? RawDataFormat.Raw : RawDataFormat.JSON;
				cmd.StartTimestamp = startTimestamp;
				cmd.EndTimestamp = endTimestamp;
				cmd.MaxSampleCount = maxSampleCount;
				cmd.Mode = mode;
				cmd.Symbols = symbols;
				cmd.ResultTopic = resultTopic;
				cmd.UserSampleTime = userSampleTime;

				return GetHistoricalData(cmd, addDataNotificaton);
			}
		}

		/// <summary>
		/// Sets the reply topics from the command's result topic, the name of this client's stream
		/// type and a Tx/Data or Tx/Symbols suffix, subscribes to them and sends the command.
		/// </summary>
		public int GetHistoricalData(TcIoTAlySPGetHistorical_Cmd cmd, bool addDataNotificaton = true)
		{
			String streamType = Enum.GetName(typeof(TcIoTStreamClient.StreamType), this.Type);
			resultStreamTopicData = CreateTopic(cmd.ResultTopic, streamType, "Tx/Data");
			resultStreamTopicSymbols = CreateTopic(cmd.ResultTopic, streamType, "Tx/Symbols");
			// The symbol topic is always subscribed because it carries the start and end signals;
			// the data topic only when asked.
			if (addDataNotificaton)
			{ 
				AddNotification(resultStreamTopicData);
			}
			AddNotification(resultStreamTopicSymbols);
			// Later state commands and the parameterless cancel use this topic, so each new
			// request redirects them.
			resultStreamTopic = cmd.ResultTopic;

			// Flags are reset before sending so a symbol reply of this request, not an older one,
			// sets them again.
			HasFinished = false;
			HasStarted = false;

			return AnalyticsStorageProvider.SendGetHistoricalDataCmd(cmd);
		}

		public int GetHistoricalData_Pause()
		{
			using(var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
			{			
				cmd.State = TcIoTAlySPSetGetHistoricalState.Pause;
				cmd.ResultTopic = resultStreamTopic;
				return SetGetHistoricalDataState(cmd);
			}
		}

		public int GetHistoricalData_Continue(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200)
		{
			using(var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
			{				
				cmd.State = TcIoTAlySPSetGetHistoricalState.Continue;
				cmd.ResultTopic = resultStreamTopic;
				cmd.SendDuration_ms = sendDuration_ms;
				cmd.MaxSampleCount = maxSampleCount;
				cmd.MaxPackageSize_kb = maxPackageSize_kb;
				return SetGetHistoricalDataState(cmd);
			}
		}

		public int GetHistoricalData_Stop()
		{
			using(var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
			{				
				cmd.State = TcIoTAlySPSetGetHistoricalState.Stop;
				cmd.ResultTopic = resultStreamTopic;
				return SetGetHistoricalDataState(cmd);
			}
		}

		/// <summary>
		/// A restartTimestamp or userSampleTime of -1 is passed through unchanged in the command.
		/// </summary>
		public int GetHistoricalData_Restart(long restartTimestamp = -1, int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200, long userSampleTime = -1)
		{
			using(var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
			{				
				cmd.State = TcIoTAlySPSetGetHistoricalState.Restart;
				cmd.ResultTopic = resultStreamTopic;
				cmd.RestartTimestamp = restartTimestamp;
				cmd.SendDuration_ms = sendDuration_ms;
				cmd.MaxSampleCount = maxSampleCount;
				cmd.MaxPackageSize_kb = maxPackageSize_kb;
				cmd.UserSampleTime = userSampleTime;
				return SetGetHistoricalDataState(cmd);
			}
		}

		public int GetHistoricalDataState_Update(int sendDuration_ms = 50, uint maxSampleCount = 5000, int maxPackageSize_kb = 200)
		{
			using(var cmd = new TcIoTAlySPSetGetHistoricalState_Cmd())
			{				
				cmd.State = TcIoTAlySPSetGetHistoricalState.Update;
				cmd.ResultTopic = resultStreamTopic;
				cmd.SendDuration_ms = sendDuration_ms;
				cmd.MaxSampleCount = maxSampleCount;
				cmd.MaxPackageSize_kb = maxPackageSize_kb;
				return SetGetHistoricalDataState(cmd);
			}
		}

		public int SetGetHistoricalDataState(TcIoTAlySPSetGetHistoricalState_Cmd cmd)
		{
			return AnalyticsStorageProvider.SendSetGetHistoricalDataStateCmd(cmd);
		}

		/// <summary>
		/// Only a notification that ends in Tx/Symbols and equals the current symbol topic,
		/// ignoring case, is handled here; all others are forwarded to the base as data of the
		/// current request.
		/// </summary>
		protected override void OnIoTBinaryStreamClient_Bytees_Receive(string notification, Byte[] data)
		{
			if (notification.EndsWith("Tx/Symbols") && String.Compare(resultStreamTopicSymbols, notification, true) == 0)
			{
				// An empty symbol message marks the end of the stream.
				if (data == null || data.Length == 0)
				{
					// Finished handlers run before the symbol info is disposed, so they can still
					// read HistoricalStreamSymbolInfo.
					OnFinished();
					if (HistoricalStreamSymbolInfo != null)
					{
						HistoricalStreamSymbolInfo.Dispose();
						HistoricalStreamSymbolInfo = null;
					}
				}
				else
				{
					// A non-empty message carries the symbol layout of the replies, parsed before
					// the started event fires.
					HistoricalStreamSymbolInfo = new TcIoTStream_Symbols(data);
					OnStarted();
				}
			}
			else
			{
				base.OnIoTBinaryStreamClient_Bytees_Receive(resultStreamTopicData, null, notification, data);
			}
		}

		/// <summary>
		/// Stores the parsed description, raises both events and only then releases a getter
		/// waiting in Description.
		/// </summary>
		protected override void OnDesc_Receive(string notification, byte[] data)
		{
			TcIoTAlySPHistoricalStreamDescEventArgs eventArgs = new TcIoTAlySPHistoricalStreamDescEventArgs(notification, data);

			lock (objDescLock)
			{
				this._Description = eventArgs.Description;
			}
			Desc_Receive?.Invoke(this, eventArgs);
			NewDescription?.Invoke(this, EventArgs.Empty);

			waitEvtDesc.Set();
		}

		protected void OnStarted()
		{
			HasStarted = true;
			HistoricalStreamStarted?.Invoke(this, EventArgs.Empty);
		}

		protected void OnFinished()
		{
			HasFinished = true;
			HistoricalStreamFinished?.Invoke(this, EventArgs.Empty);
		}

		public override string ToString()
		{
			return Topic;
		}

		/// <summary>
		/// The description is disposed only on an explicit dispose, before the base class releases
		/// its own resources.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if(_Description != null)
				{
					_Description.Dispose();
				}
				_Description = null;
			}

			base.Dispose(disposing);
		}
	}
}
