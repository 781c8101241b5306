using System;
using System.Threading.Tasks;
using System.Threading;

using TwinCAT.IoT.Definition;
using TwinCAT.IoT;
using TwinCAT.IoT.MQTT;

using TwinCAT.Analytics.StorageProvider.InternalComm;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.CleanupCommunication
{
	/// <summary>
	/// Provides the client-side implementation of the internal MQTT communication for cleanup operations,
	/// enabling communication with the MQTT broker and managing cleanup-related messages and events.
	/// </summary>
	public class InternalMQTTBroker_CleanupClient : CleanupComm_Client
	{
		#region Members
		private ASPMqttConnectionSettings? _connectionSettings;
		private TcIoTCommunication_MQTT? Communication;
		private AlySPInternal_CleanupClient? InternalCommCleanupClient;
		private PingWatchdog? _pingWatchdog;
		private const long MinShutdownTimeoutMs = 150000L;
		#endregion Members

		#region SingeltonInstance

		/// <summary>
		/// Static constructor that registers the MQTT broker cleanup client type in the CommunicationRegistry.
		/// This makes the client discoverable through the registry.
		/// </summary>
		static InternalMQTTBroker_CleanupClient()
		{
			try
			{
				// Registration happens once, when the type is first used. A failure is only
				// logged, so the client is then simply not discoverable through the registry, and
				// type initialization does not fail.
				CommunicationRegistry.Register<CleanupComm_Client, InternalMQTTBroker_CleanupClient>(TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.CommunicationType.InternalMQTTBroker);
				Logger.ASP_Logging.LogStorageDebug("InternalMQTTBroker_CleanupClient registered in CommunicationRegistry");
			}
			catch (Exception e)
			{
				Logger.ASP_Logging.LogStorageDebug("Failed to register InternalMQTTBroker_CleanupClient: " + e.Message);
			}
		}
		#endregion SingeltonInstance


		#region Constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="InternalMQTTBroker_CleanupClient"/> class.
		/// </summary>
		public InternalMQTTBroker_CleanupClient() : base()
		{
		}
		#endregion Constructor


		#region Properties
		/// <summary>
		/// Gets the type of communication used (here: <see cref="CommunicationType.InternalMQTTBroker"/>).
		/// </summary>
		public override TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.CommunicationType communicationType
		{
			get { return TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.CommunicationType.InternalMQTTBroker; }
		}


		/// <summary>
		/// Gets the communication settings as a JSON string.
		/// </summary>
		public override string CommunicationSettings
		{
			get
			{
				string settingsString = string.Empty;
				// This requires InitializeCommunication to have run first; before that the
				// settings are null and this throws.
				this._connectionSettings!.Write(out settingsString);
				return settingsString;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the client is connected.
		/// </summary>
		public override bool Connected
		{
			get
			{
				if (InternalCommCleanupClient == null) return false;
				return InternalCommCleanupClient.Connected;
			}
		}

		/// <summary>
		/// Gets the communication timeout in milliseconds.
		/// </summary>
		public override long CommunicationTimeout
		{
			get
			{
				// This falls back to 60000 when communication has not been initialized or has no
				// settings.
				return Communication?.Settings?.CommunicationTimeout ?? 60000;
			}
		}
		#endregion Properties

		#region Public functions

		/// <summary>
		/// Initializes the communication with the MQTT broker using the provided connection settings.
		/// </summary>
		/// <param name="commSettings">The connection settings as a JSON string.</param>
		public override void InitializeCommunication(string commSettings)
		{
			this._connectionSettings = ASPMqttConnectionSettings.FromString(commSettings);
			this.Communication = new TcIoTCommunication_MQTT(this._connectionSettings)
			{
				Identifier = $"InternalMQTTBroker_CleanupClient_{base.StorageGuid}"
			};
			// Retained messages are left behind on the broker when the connection closes, so the
			// last published descriptions stay visible to the control service.
			this.Communication.RetainsLeaveBehind = true;
			this.Communication.Trace += Communication_Traced;
		}

		/// <summary>
		/// Sends a slave instance description with the specified timestamp, status, and status message.
		/// </summary>
		/// <param name="timestamp">The timestamp to include.</param>
		/// <param name="status">The slave status.</param>
		/// <param name="statusMessage">The status message.</param>
		/// <returns>The (promised) transmission code.</returns>
		public override int SendSlaveInstanceDescription(DateTime timestamp, SlaveStatus status, string statusMessage)
		{
			// -1 is returned when Connect has not yet created the internal client or Dispose has
			// cleared it.
			return InternalCommCleanupClient?.SendSlaveInstanceDescription(new AlysSPSlave_InternalDesc(timestamp, status, statusMessage)) ?? -1;
		}

		/// <summary>
		/// Deletes the slave instance description.
		/// </summary>
		/// <returns>The transmission code. Returns -1 if the client is disposed, otherwise the result of the SendSlaveInstanceDescription call.</returns>
		public override int DeleteSlaveInstanceDescription()
		{
			// An empty payload is sent in place of a description, which is how the description is
			// cleared; -1 means no internal client exists yet.
			return InternalCommCleanupClient?.SendSlaveInstanceDescription(new byte[] { }) ?? -1;
		}

		private void Communication_Traced(object? sender, TcIoTTraceEventArgs e)
		{
			HandleCommunicationTrace(InternalCommunicationTraceMapper.ToInternalTraceEventArgs(e));
		}

		/// <summary>
		/// Asynchronously connects to the MQTT broker and initializes communication.
		/// </summary>
		/// <param name="ct">Cancellation token for connection operations.</param>
		/// <returns>True if connection was successful; otherwise, false.</returns>
		public override async Task<bool> Connect(CancellationToken ct = default)
		{
			try
			{
				bool reusedClient = InternalCommCleanupClient != null;
				if (InternalCommCleanupClient == null)
				{
					InternalCommCleanupClient = new AlySPInternal_CleanupClient(base.StorageGuid);
					// Removing the handler before adding it keeps a single subscription even if
					// this block runs again after Dispose has nulled the client.
					InternalCommCleanupClient.ServiceReceived -= CleanupClient_ServiceReceived;
					InternalCommCleanupClient.ServiceReceived += CleanupClient_ServiceReceived;
					InternalCommCleanupClient.Init(this.Communication!, $"InternalMQTTBroker_CleanupClient_{base.StorageGuid}");
				}

				// The underlying communication may still be connecting after Init, so this polls
				// up to 30 times at 100 ms, giving about three seconds before giving up.
				if(!InternalCommCleanupClient.Communication.Connected)
				{
					int waitCounter = 0;
					while (!InternalCommCleanupClient.Communication.Connected && waitCounter < 30)
					{
						await Task.Delay(100);
						waitCounter++;
					}
				}

				// Event hooks and the ping watchdog are set up only once a connection is
				// confirmed, so a failed connect leaves no watchdog running.
				if (!InternalCommCleanupClient.Communication.Connected)
				{
					Logger.ASP_Logging.LogStorageError("Internal Cleanup Client could not connect");
					return false;
				}

                // Each handler is removed before it is added so that repeated Connect calls never
                // attach the same handler twice.
                InternalCommCleanupClient.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
				InternalCommCleanupClient.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                InternalCommCleanupClient.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                InternalCommCleanupClient.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
				if (this.Communication != null)
				{
					this.Communication.Trace -= Communication_Traced;
					this.Communication.Trace += Communication_Traced;
				}
				if (reusedClient)
				{
					InternalCommCleanupClient.ServiceReceived -= CleanupClient_ServiceReceived;
					InternalCommCleanupClient.ServiceReceived += CleanupClient_ServiceReceived;
					InternalCommCleanupClient.AddEndpointNotifications();
				}
				SetupPingWatchdog();
				return true;
			}
			catch (Exception e)
			{
				Logger.ASP_Logging.LogStorageError("Error connecting internal Cleanup MQTT Client: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Reconnects the cleanup MQTT client to the MQTT broker.
		/// Retries the async cleanup reconnect operation until it succeeds or the cancellation token is triggered.
		/// </summary>
		/// <param name="cancellationToken">Token used to stop the reconnect loop.</param>
		public override async Task<bool> Reconnect(CancellationToken cancellationToken)
		{
			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					// Without a communication object there is nothing to reconnect, so the loop
					// ends at once rather than spinning.
					if (InternalCommCleanupClient?.Communication == null)
					{
						return false;
					}

					try
					{
						if (!InternalCommCleanupClient.Connected)
						{
							int result = await InternalCommCleanupClient.ReconnectAsync(cancellationToken);
							if(result == 0)
							{
								// Endpoint notifications are registered again after every
								// successful reconnect, so the client keeps receiving commands on
								// the new session.
								InternalCommCleanupClient.AddEndpointNotifications();
								return true;
							}
							else
							{
								Logger.ASP_Logging.LogServerDebug($"Cleanup Reconnect - client not connected (Result:{result}). Retrying...");
							}
						}
						else
						{
							// An already connected client counts as a successful reconnect without
							// calling ReconnectAsync.
							return true;
						}
					}
					catch (OperationCanceledException)
					{
						// Cancellation is rethrown here so the generic handler below does not
						// swallow it and retry; the outer catch turns it into a false return.
						throw;
					}
					catch (Exception e)
					{
						Logger.ASP_Logging.LogServerDebug("Cleanup Reconnect exception: " + e.Message + ". Retrying...");
					}

					// A one-second pause between attempts; a cancellation during the delay also
					// ends the loop through the outer catch.
					await Task.Delay(1000, cancellationToken);
				}
			}
			catch (OperationCanceledException)
			{
				// Cancellation ends the reconnect loop.
			}

			return false;
		}

		/// <summary>
		/// Disconnects the client, stops the ping watchdog, and unregisters from the communication library.
		/// </summary>
		/// <returns>Completed task.</returns>
		public override Task Disconnect()
		{
			// stop ping monitoring
			_pingWatchdog?.Stop();
			if (this.Communication != null)
			{
				this.Communication.Trace -= Communication_Traced;
			}
			if (InternalCommCleanupClient != null)
			{
				if (InternalCommCleanupClient.Communication != null)
				{
					InternalCommCleanupClient.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                    InternalCommCleanupClient.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
				}

				// unregister from comm lib
				InternalCommCleanupClient.ServiceReceived -= CleanupClient_ServiceReceived;
				// Disconnect detaches handlers and notifications but keeps the internal client and
				// communication objects, so a later Connect reuses them; only Dispose releases
				// them.
				InternalCommCleanupClient.DeleteNotification();
			}
			
			return Task.CompletedTask;
		}

		private void CommClient_ConnectionClosed(object? sender, EventArgs e)
		{
			base.OnCommClientConnectionClosed(sender, e);
		}

		private void CommClient_ConnectionEstablished(object? sender, EventArgs e)
		{
			// The watchdog is restarted on every re-established connection, so the time spent
			// disconnected is not counted against the ping timeout.
			_pingWatchdog?.Start();
			base.OnCommClientConnectionEstablished(sender, e);
		}


		#region CleanupEvents

		private void CleanupClient_ServiceReceived(object? sender, AlySPStorageSlaveServiceEventArgs e)
		{
			try
			{
				// Service types not listed here are ignored. Parsing errors are logged as warnings
				// and never propagate, so one bad payload cannot break the receive handler.
				switch (e.Type)
				{
					case AlySPStorageSlaveServiceEventArgs.ServiceType.Ping:
						// A ping payload only resets or triggers the watchdog and is never
						// forwarded as a cleanup command.
						AlySPPing_InternalDesc ping_InternalDesc = new AlySPPing_InternalDesc(e.Data);
						this.HandlePingReceived(ping_InternalDesc.Ping);
						break;

					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupConfigure:
						TcIoTAlySPInternal_ConfigureCleanup_Cmd configure_cleanup_cmd = new TcIoTAlySPInternal_ConfigureCleanup_Cmd(e.Data);
						base.OnConfigureCmdReceived(this, configure_cleanup_cmd.ConfigureCmd, configure_cleanup_cmd.ToInternalInfo());
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupStart:
						TcIoTAlySPInternal_StartCleanup_Cmd start_cleanup_cmd = new TcIoTAlySPInternal_StartCleanup_Cmd(e.Data);
						base.OnStartCmdReceived(this, start_cleanup_cmd.StartCmd, start_cleanup_cmd.ToInternalInfo());
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupUpdate:
						TcIoTAlySPInternal_UpdateCleanup_Cmd update_cleanup_cmd = new TcIoTAlySPInternal_UpdateCleanup_Cmd(e.Data);
						base.OnUpdateCmdReceived(this, update_cleanup_cmd.UpdateCmd, update_cleanup_cmd.ToInternalInfo());
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupStop:
						TcIoTAlySPInternal_StopCleanup_Cmd stop_cleanup_cmd = new TcIoTAlySPInternal_StopCleanup_Cmd(e.Data);
						base.OnStopCmdReceived(this, stop_cleanup_cmd.CleanupKey);
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupDelete:
						TcIoTAlySPInternal_DeleteCleanup_Cmd delete_cleanup_cmd = new TcIoTAlySPInternal_DeleteCleanup_Cmd(e.Data);
						base.OnDeleteCmdReceived(this, delete_cleanup_cmd.CleanupKey);
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupPublishAck:
						TcIoTAlySPInternal_PublishAckCleanup_Cmd publishAck_cleanup_cmd = new TcIoTAlySPInternal_PublishAckCleanup_Cmd(e.Data);
						base.OnAckReceived(this, publishAck_cleanup_cmd.CleanupKey, publishAck_cleanup_cmd.ResultTopic, publishAck_cleanup_cmd.Acknowledged);
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupActiveRecords:
						AlySPActiveRecords_InternalDesc active = new AlySPActiveRecords_InternalDesc(e.Data);
						base.OnActiveRecordsCmdReceived(this, active.ActiveRecords);
						break;
					case AlySPStorageSlaveServiceEventArgs.ServiceType.CleanupAvailableRecordings:
						AlySPAvailableRecordings_InternalDesc available = new AlySPAvailableRecordings_InternalDesc(e.Data);
						base.OnAvailableRecordingsCmdReceived(this, available.AvailableRecordings);
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.ASP_Logging.LogStorageWarning("Exception while parsing internal Cleanup Cmd at Client: " + ex.Message);
			}
		}
		#endregion CleanupEvents

		#endregion Public functions

		#region private functions
		private void SetupPingWatchdog()
		{
			// With shutdown monitoring disabled no watchdog is created, so ping timeouts and
			// ping-based shutdowns never fire.
			if (!ShutdownMonitoringEnabled)
			{
				return;
			}

			if (_pingWatchdog == null)
			{
				// The timeout is the larger of MinShutdownTimeoutMs and CommunicationTimeout plus
				// 5000 ms. CommunicationTimeout is read as ticks and converted to milliseconds, so
				// the default of 60000 ticks gives only about 5006 ms, and the 150000 ms floor
				// applies. The lambda is re-evaluated by the watchdog, so a later settings change
				// takes effect without rebuilding it.
				_pingWatchdog = new PingWatchdog(() => Math.Max(MinShutdownTimeoutMs, (long)TimeSpan.FromTicks(this.CommunicationTimeout).TotalMilliseconds + 5000L));
				_pingWatchdog.TimedOut += PingWatchdog_TimedOut;
			}

			_pingWatchdog.Start();
		}

		private void PingWatchdog_TimedOut(object? sender, EventArgs e)
		{
			this.OnShutdownReceived(this, new EvtArgs.ShutdownEventArgs("Ping timeout"));
		}

		private void HandlePingReceived(bool ping)
		{
			if (!ShutdownMonitoringEnabled)
			{
				return;
			}

			// A true ping only resets the timer; a false ping is treated as an explicit shutdown
			// request and raises shutdown at once, without waiting for a timeout.
			if (ping)
			{
				_pingWatchdog?.Reset();
			}
			else
			{
				this.OnShutdownReceived(this, new EvtArgs.ShutdownEventArgs("Ping=0 received"));
			}
		}
		#endregion private functions

		/// <summary>
		/// Clears queued event messages in the broker.
		/// </summary>
		/// <param name="maxMessageCount">The maximum number of messages to clear.</param>
		/// <param name="messageID">The ID of the message to clear.</param>
		/// <returns>Transmission code of the operation.</returns>
		public override int ClearEventMessage(int maxMessageCount, uint messageID)
		{
			// This requires a prior successful Connect; before that, or after Dispose, the
			// internal client is null and this throws.
			return InternalCommCleanupClient!.ClearEventMessage(maxMessageCount, messageID);
		}

		/// <summary>
		/// Sends a trace/log message to the broker for monitoring.
		/// </summary>
		/// <param name="idx">Message ID.</param>
		/// <param name="severity">Trace severity level.</param>
		/// <param name="timestamp">Timestamp of the message.</param>
		/// <param name="message">Log message text.</param>
		/// <returns>Transmission code of the operation.</returns>
		public override int sendMessage(uint idx, InternalCommunicationTraceSeverity severity, DateTime timestamp, string message)
		{
			return InternalCommCleanupClient!.sendMessage(idx, severity, timestamp, message);
		}

		/// <summary>
		/// Sends a cleanup description to the broker for a specific cleanup operation.
		/// </summary>
		/// <param name="cleanupKey">The unique key identifying the cleanup operation.</param>
		/// <param name="desc">The cleanup description to send.</param>
		/// <returns>Transmission code of the operation.</returns>
		public override int SendCleanupDescription(Guid cleanupKey, TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo internalInfo)
		{
			if (InternalCommCleanupClient == null)
			{
				return -1;
			}

			if (desc != null)
			{
				return InternalCommCleanupClient.SendCleanupDescription(cleanupKey, new AlySPCleanup_InternalDesc(desc, internalInfo));
			}

			// A null description sends an empty payload, clearing the description stored for this
			// cleanup key.
			return InternalCommCleanupClient!.SendCleanupDescription(cleanupKey, Array.Empty<byte>());
		}

		#region Dispose

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="InternalMQTTBroker_CleanupClient"/> and optionally releases the managed resources.
		/// Clears the ping monitoring, disposes the internal cleanup client and the communication, and forwards the remaining teardown to the base implementation.
		/// </summary>
		/// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			// The watchdog is torn down first so that no timeout can raise a shutdown while the
			// communication objects are being disposed.
			if (_pingWatchdog != null)
			{
				_pingWatchdog.TimedOut -= PingWatchdog_TimedOut;
				_pingWatchdog.Dispose();
				_pingWatchdog = null;
			}

			// Each disposal step is wrapped separately so that a failure in the internal client
			// still lets the shared communication and the base class be disposed.
			try
			{
				if (InternalCommCleanupClient != null)
				{
					InternalCommCleanupClient.ServiceReceived -= CleanupClient_ServiceReceived;
					if (InternalCommCleanupClient.Communication != null)
					{
						InternalCommCleanupClient.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
						InternalCommCleanupClient.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
					}
					InternalCommCleanupClient.Dispose();
					InternalCommCleanupClient = null;
				}
			}
			catch (Exception e)
			{
				Logger.ASP_Logging.LogStorageDebug("Cleanup \"InternalCommCleanupClient\" could not be disposed. - " + e.Message);
			}

			try
			{
				if (this.Communication != null)
				{
					this.Communication.Trace -= Communication_Traced;
					this.Communication.Dispose();
					this.Communication = null;
				}
			}
			catch (Exception e)
			{
				Logger.ASP_Logging.LogStorageDebug("Cleanup \"Communication\" could not be disposed. - " + e.Message);
			}

			base.Dispose(disposing);
		}

		#endregion Dispose
	}
}
