/*
 * Connects to the I/O port (AmsPort.R0_IO) of one target and keeps a buffered picture of its I/O
 * devices and of the FreeRun flag, raising LoadedDevicesChanged and FreeRunChanged when these
 * change. Start creates or reuses an ADS session for the address, subscribes to the communication
 * service, the local system service and a target-state notifier, then loads the devices once and
 * starts a 500 tick timer; Stop undoes these steps. Devices are enumerated by reading a
 * count-prefixed ID list and then, for each ID, its type, net id, name and box list through
 * separate ADS reads. Private readers that find the instance disconnected call Start themselves
 * and Stop again when done.
 */
using EtherCAT;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Linq;
using Microsoft.Extensions.Logging;

using TwinCAT.Ads;
using Microsoft.Extensions.Logging.Abstractions;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService;
using TwinCAT.Services;
using TwinCAT.Core;
using Microsoft.Win32;
using TwinCAT.Utilities.Ads;
using TwinCAT.TypeSystem;
using System.Threading;
using System.Runtime.InteropServices;

namespace TwinCAT.IOService
{
	/// <summary>
	/// client class for the IO service
	/// </summary>
	public partial class IOServiceClass : IDisposable
	{
		/// <summary>
		/// Index groups for per-device reads are formed as this base plus the device ID; the base
		/// itself, with no ID added, is read for the ID list and the FreeRun flag. Each BASE/MAX
		/// pair spans 0x1000 values.
		/// </summary>
		public const uint IOADS_IGR_IODEVICESTATE_BASE = 0x00005000;
		private const uint IOADS_IGR_IODEVICESTATE_MAX = 0x00005FFF;
		private const uint IOADS_IGR_IOIMAGESTATE_BASE = 0x00006000;
		private const uint IOADS_IGR_IOIMAGESTATE_MAX = 0x00006FFF;
		private const uint IOADS_IGR_IOMAPPINGSTATE_BASE = 0x00007000;
		private const uint IOADS_IGR_IOMAPPINGSTATE_MAX = 0x00007FFF;
		private const uint IOADS_IGR_INPUT_DEVID_BASE = 0x00008000;
		private const uint IOADS_IGR_INPUT_DEVID_MAX = 0x00008FFF;
		private const uint IOADS_IGR_OUTPUT_DEVID_BASE = 0x00009000;
		private const uint IOADS_IGR_OUTPUT_DEVID_MAX = 0x00009FFF;
		private const uint IOADS_IGR_INPUTBIT_DEVID_BASE = 0x0000A000;
		private const uint IOADS_IGR_INPUTBIT_DEVID_MAX = 0x0000AFFF;
		private const uint IOADS_IGR_OUTPUTBIT_DEVID_BASE = 0x0000B000;
		private const uint IOADS_IGR_OUTPUTBIT_DEVID_MAX = 0x0000BFFF;
		private const uint IOADS_IGR_DPRAM_DEVID_BASE = 0x0000C000;
		private const uint IOADS_IGR_DPRAM_DEVID_MAX = 0x0000CFFF;

		private const uint IOADS_IGR_INPUT_IMGID_BASE = 0x00011000;
		private const uint IOADS_IGR_INPUT_IMGID_MAX = 0x00011FFF;
		private const uint IOADS_IGR_OUTPUT_IMGID_BASE = 0x00012000;
		private const uint IOADS_IGR_OUTPUT_IMGID_MAX = 0x00012FFF;
		private const uint IOADS_IGR_INPUTBIT_IMGID_BASE = 0x00013000;
		private const uint IOADS_IGR_INPUTBIT_IMGID_MAX = 0x00013FFF;
		private const uint IOADS_IGR_OUTPUTBIT_IMGID_BASE = 0x00014000;
		private const uint IOADS_IGR_OUTPUTBIT_IMGID_MAX = 0x00014FFF;

		private const uint IOADS_IGR_DPRAMBIT_DEVID_BASE = 0x00015000;
		private const uint IOADS_IGR_DPRAMBIT_DEVID_MAX = 0x00015FFF;

		/// <summary>
		/// Index offsets used within the groups above. Values repeat across the list (1 appears for
		/// both SETINPUT_COPYINFO and READDEVNAME), so a value on its own does not identify one
		/// constant.
		/// </summary>
		private const uint IOADS_IOF_SETINPUT_COPYINFO = 0x00000001;
		private const uint IOADS_IOF_SETOUTPUT_COPYINFO = 0x00000002;
		private const uint IOADS_IOF_DEFINE_MULTI_MAPIDS = 0x00000003;
		private const uint IOADS_IOF_IODEVSPECDIAG = 0x00000100;
		/// <summary>
		/// GetDeviceName, GetDeviceNetId and GetDeviceType pass the literals 1, 5 and 7, which
		/// equal READDEVNAME, READDEVNETID and READDEVTYPE.
		/// </summary>
		private const uint IOADS_IOF_READDEVNAME = 0x00000001;
		private const uint IOADS_IOF_READBOXCOUNT = 0x00000002;
		private const uint IOADS_IOF_READBOXNAMEBYADDR = 0x00000003;
		private const uint IOADS_IOF_READBOXADDRBYNAME = 0x00000004;
		private const uint IOADS_IOF_READDEVNETID = 0x00000005;
		private const uint IOADS_IOF_READBOXNETID = 0x00000006;
		private const uint IOADS_IOF_READDEVTYPE = 0x00000007;
		public const uint IOADS_IOF_DEVINFO = 0x00000008;
		private const uint IOADS_IOF_BOXINFO = 0x00000009;
		private const uint IOADS_IOF_DEVOPEN = 0x0000000A;
		private const uint IOADS_IOF_DEVRESET = 0x0000000B;
		/// <summary>
		/// GetEcFrameStatistics uses this value (0xC) as the index offset for its 20-byte
		/// frame-counter read.
		/// </summary>
		private const uint IOADS_IOF_CREATEIOPORT = 0x0000000C;
		private const uint IOADS_IOF_DEVCREATE = 0x00000021;
		private const uint IOADS_IOF_DEVDELETE = 0x00000022;
		private const uint IOADS_IOF_IMGCREATE = 0x00000023;
		private const uint IOADS_IOF_IMGDELETE = 0x00000024;
		private const uint IOADS_IOF_MAPCREATE = 0x00000025;
		private const uint IOADS_IOF_MAPDELETE = 0x00000026;
		public const uint IOADS_IOF_FREERUNMODE = 0x00000027;
		private const uint IOADS_IOF_MAPDEFINETOB = 0x00000028;
		private const uint IOADS_IOF_MAPDEFINEBTOA = 0x00000029;
		private const uint IOADS_IOF_ETHERRTMP_BOXDESC = 0xffff0000;
		private const uint IOADS_IOF_ETHERRTMP_ADSDESC = 0xffff0100;
		private const uint IOADS_IOF_ETHERRTMP_BOXCREATEDESC = 0xffff0110;
		private const uint IOADS_IOF_ETHERRTMP_FLBCMD = 0xffff0200;
		internal const uint IOADS_IOF_ETHERRTMP_FLBCMDS = 0xffff0300;
		private const uint IOADS_IOF_ETHERRTMP_NVPINFO = 0xffff0400;
		private const uint IOADS_IOF_ETHERRTMP_NVSINFO = 0xffff0500;
		private const uint IOADS_IOF_ETHERRTMP_NDISREQUEST = 0xffff0600;
		private const uint IOADS_IOF_ETHERRTMP_FLBINFO = 0xffff0700;
		private const uint IOADS_IOF_ETHERRTMP_ETHERFRAME = 0xffff0800;
		private const uint IOADS_IOF_ETHERRTMP_FLBCYCINFO = 0xffff0B00;
		private const uint IOADS_IOF_ETHERRTMP_STATISTIC = 0xffff1000;
		private const uint IOADS_IOF_ETHERRTMP_ADDMULTICAST = 0xffff1100;
		private const uint IOADS_IOF_ETHERRTMP_ETHER_SWITCH = 0xffff1200;
		private const uint IOADS_IOF_ETHERRTMP_FLBMASTER = 0xffff1300;
		private const uint IOADS_IOF_ETHERRTMP_FLBTIMING = 0xffff1400;
		private const uint IOADS_IOF_ETHERRTMP_PNIO_SLAVE = 0xffff1500;
		private const uint IOADS_IOF_ETHERRTMP_RD_INFO = 0xffff1600;
		private const uint IOADS_IOF_ETHERRTMP_INFODATA = 0xffff1700;
		private const uint IOADS_IOF_ETHERRTMP_ETHERNETIP = 0xffff1800;
		private const uint IOADS_IOF_ETHERRTMP_TXRXERRCNT = 0xffff1900;
		private const uint IOADS_IOF_ETHERRTMP_TXRXERRCNT2 = 0xffff1A00;

		private const uint IOADS_IOF_ETHERRTMP_BOXSTATISTIC = 0xffff2000;
		private const uint IOADS_IOF_ETHERRTMP_PNIO_MASTER = 0xffff2100;
		private const uint IOADS_IOF_ETHERRTMP_NVP_TARGET = 0xffff2200;
		private const uint IOADS_IOF_ETHERRTMP_NVS_SOURCE = 0xffff2300;
		private const uint IOADS_IOF_ETHERRTMP_ETHERNETPTP = 0xffff2400;
		private const uint IOADS_IOF_ETHERRTMP_ETHERNETNV = 0xffff2500;
		private const uint IOADS_IOF_ETHERRTMP_SECONDNETID = 0xffff2600;
		/// <summary>
		/// Timeout passed by OnLoadedDevicesChanged and onTargetStateChanged; being a public static
		/// field, a change affects every instance.
		/// </summary>
		public static int DefaultCommunicationTimeout = 500;

		/// <summary>
		/// Created in Start and disposed and set to null in Stop; its Timeout is also the timeout
		/// OnTick uses for each poll.
		/// </summary>
		AutomaticTimerUpdateValue _automaticUpdate;
		bool _disposed;
		AmsAddress _address;
		bool _connected;
		/// <summary>
		/// _connecting and _disconnecting make Start return early while either is set. Stop's own
		/// call to onTargetStateChanged therefore reaches getLoadedDevicesInternal with
		/// _disconnecting set, and that call returns at once.
		/// </summary>
		bool _connecting;
		bool _disconnecting;

		/// <summary>
		/// Initializes a new instance of the <see cref="IOServiceClass"/> class.
		/// </summary>
		/// <param name="netId">The net id to create the service to.</param>
		public IOServiceClass(AmsNetId netId)
		{
			// Both constructors reject a null or empty net id before building the address, so
			// _address always holds a usable net id.
			if (netId == null)
			{
				throw new ArgumentNullException(nameof(netId));
			}
			if (netId == TwinCAT.Ads.AmsNetId.Empty)
			{
				throw new ArgumentException("NetId is empty!");
			}
			// The address always targets the I/O port of the given net id; every read and write in
			// this class goes through the session for this address.
			_address = new AmsAddress(netId, AmsPort.R0_IO);
			Start();
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="IOServiceClass"/> class.
		/// </summary>
		/// <param name="netId">The net id to create the service to.</param>
		/// <param name="connect">TRUE to connect to the target.</param>
		internal IOServiceClass(AmsNetId netId, bool connect)
		{
			if (netId == null)
			{
				throw new ArgumentNullException(nameof(netId));
			}
			if (netId == TwinCAT.Ads.AmsNetId.Empty)
			{
				throw new ArgumentException("NetId is empty!");
			}
			_address = new AmsAddress(netId, AmsPort.R0_IO);
			// With connect false nothing is subscribed yet; the private readers start the
			// connection on demand and stop it again afterwards.
			if (connect)
			{
				Start();
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="IOServiceClass"/> class.
		/// </summary>
		~IOServiceClass()
		{
			// The finalizer passes false, so Stop and the timer's Dispose run only through an
			// explicit Dispose().
			Dispose(false);
		}

		/// <summary>
		/// Dispose the class
		/// </summary>
		public void Dispose()
		{
			if(!_disposed)
			{
				// Dispose(true) runs before _disposed is set, so Stop still sees the instance as
				// not disposed while it shuts down.
				Dispose(true);
				_disposed = true;
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Dispose the notifier Dispose
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Stop();
				_automaticUpdate?.Dispose();
			}
		}


		/// <summary>
		/// Gets the ams net id of the target to be controlled.
		/// </summary>
		/// <value>The ams net id.</value>
		public AmsNetId NetId
		{
			get
			{
				return _address.NetId;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the target is connected by the client.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is connected; otherwise, <c>false</c>.
		/// </value>
		public bool IsConnected
		{
			get
			{
				return _connected;
			}
		}

		OnlineModeType _onlineMode = OnlineModeType.ADS_ONLINE;
		/// <summary>
		/// Gets or sets the online mode.
		/// </summary>
		/// <value>The online mode.</value>
		public OnlineModeType OnlineMode
		{
			get { return _onlineMode; }
			set
			{
				if (value != _onlineMode)
				{
					_onlineMode = value;
					SystemServiceModule.Trace.TraceMethodInfo(LogLevel.Information, "Setting Online Mode to: '{0}'!", value);
				}
			}
		}

		private AdsConnection _connection
		{
			get {
				// Each access looks up the session for _address again and asks it for its
				// connection, so a removed session shows up here on the next call rather than as a
				// stale reference.
				return GetSession().GetConnectionOrThrow();
			}
		}

		private AdsSession GetSession()
		{
			return GetGetSessions()[_address];
		}

		private CommunicationService GetGetCommunicationService()
		{
			// Both plug-in lookups go through SingletonPlugIn.GetInstanceOrThrow, so these helpers
			// throw instead of returning null when the plug-in is absent.
			return SingletonPlugIn<CommunicationService>.GetInstanceOrThrow();
		}

		private AdsSessions GetGetSessions()
		{
			return GetGetCommunicationService().EnsureSessions();
		}

		private SystemServiceClass GetGetLocalSystemService()
		{
			return SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow();
		}

		private void Suspend()
		{
			// Called by the local system service's CommunicationSuspended and CommunicationResumed
			// handlers, which are subscribed in Start and removed in Stop before the timer is
			// cleared.
			_automaticUpdate.Suspend();
		}

		private void Resume()
		{
			_automaticUpdate.Resume();
		}

		internal void Start()
		{
			// Start is a no-op when already connected, and during a connect or disconnect in
			// progress.
			if (!_connected)
			{
				if (_connecting ||
					_disconnecting)
				{
					return;
				}
				_connecting = true;
				try
				{

					// A session is created only when none exists for the address; it is registered
					// with this instance as owner, and Stop removes it again through
					// RemoveOwned(this).
					if (!GetGetSessions().Contains(_address))
					{
						_ = GetGetSessions().CreateSession(_address, this);
					}

					// Each subscription made here has a matching unsubscribe in Stop; keep the two
					// lists in step when adding handlers.
					GetGetCommunicationService().Disconnecting += _communicationService_Disconnecting;
					GetGetCommunicationService().OnlineModeChanged += _communicationService_OnlineModeChanged;
					GetGetLocalSystemService().CommunicationSuspended += LocalSystemService_CommunicationSuspended;
					GetGetLocalSystemService().CommunicationResumed += LocalSystemService_CommunicationResumed;
					_targetStateNotifier = GetGetLocalSystemService().DeviceStateController.TargetStateChangedNotifier(_address.NetId);
					_targetStateNotifier.TargetStateChanged += _targetStateNotifier_TargetStateChanged;


					// The current state is read once here; later changes arrive through
					// _targetStateNotifier_TargetStateChanged.
					_bufferedTargetState = GetGetLocalSystemService().GetCurrentTargetState(this.NetId);
					// _connected is set before the initial load so that getLoadedDevicesInternal
					// and the readers it calls see a connected instance and do not call Start
					// again.
					_connected = true;

					// An Invalid state skips the initial load; the timer or a later state change
					// fills the device buffer.
					if (_bufferedTargetState != AdsState.Invalid)
					{
						onTargetStateChanged(_bufferedTargetState);
					}
					_automaticUpdate = new AutomaticTimerUpdateValue(_address, 500);
					_automaticUpdate.Tick += OnTick;
					_automaticUpdate.Start();
				}
				finally
				{
					// Runs even when a step above throws, so a failed Start does not block later
					// calls to Start.
					_connecting = false;
				}
			}
		}

		internal void Stop()
		{
			// The same lock is taken by ShouldCommunicate, setBufferedDeviceIds and the tick
			// counter updates; the lock is reentrant on one thread, so those nested calls inside
			// Stop do not block.
			lock (this)
			{
				if (_connected)
				{
					_disconnecting = true;
					try
					{
						// Cleared first so that ShouldCommunicate returns false for the rest of
						// the shutdown and no further reads are issued.
						_connected = false;
						GetGetLocalSystemService().CommunicationSuspended -= LocalSystemService_CommunicationSuspended;
						GetGetLocalSystemService().CommunicationResumed -= LocalSystemService_CommunicationResumed;

						GetGetCommunicationService().Disconnecting -= _communicationService_Disconnecting;
						GetGetCommunicationService().OnlineModeChanged -= _communicationService_OnlineModeChanged;

						if (_automaticUpdate != null)
						{
							_automaticUpdate.Tick -= OnTick;
							_automaticUpdate.Dispose();
						}
						_automaticUpdate = null;
						if (_targetStateNotifier != null)
						{
							_targetStateNotifier.TargetStateChanged -= _targetStateNotifier_TargetStateChanged;
							_targetStateNotifier.Close();
						}
						_bufferedTargetState = AdsState.Invalid;

						// Resets the tick counter to 0; the reload it would trigger returns
						// immediately because _disconnecting is set, so _bufferedDevices keeps its
						// last contents.
						onTargetStateChanged(AdsState.Invalid);
						if (GetGetSessions() != null)
						{
							// Removes the session created by Start, if this instance created it.
							GetGetSessions().RemoveOwned(this);
						}
					}
					finally
					{
						_disconnecting = false;
					}
				}
			}
		}

		private void _communicationService_Disconnecting(object sender, PlugInEventArgs e)
		{
			OnCommunicationServiceDisconnecting();
		}

		private void OnCommunicationServiceDisconnecting()
		{
			// When the communication service disconnects, this instance tears down its own
			// subscriptions and session through Stop.
			Stop();
		}

		private void LocalSystemService_CommunicationResumed(object sender, EventArgs e)
		{
			Resume();
		}

		private void LocalSystemService_CommunicationSuspended(object sender, EventArgs e)
		{
			Suspend();
		}

		/// <summary>
		/// Subscribed in Start and removed in Stop; a change of online mode takes no action here.
		/// </summary>
		private void _communicationService_OnlineModeChanged(object sender, OnlineModeChangedEventArgs e)
		{
		}

		/// <summary>
		/// Last known target state: Invalid until Start reads it and again after Stop.
		/// LoadedDevices waits on it, and getFreeRunFlag reads the device only while it is Config.
		/// </summary>
		AdsState _bufferedTargetState = AdsState.Invalid;
		private AdsStateChangeNotifier _targetStateNotifier;

		private void _targetStateNotifier_TargetStateChanged(object sender, AdsStateChangedEventArgs2 args)
		{
			// The buffer is updated before the reload so that getFreeRunFlag and LoadedDevices see
			// the new state.
			_bufferedTargetState = args.NewState.AdsState;
			onTargetStateChanged(args.NewState.AdsState);
		}



		/// <summary>
		/// The device collection and its ID list are replaced together under the lock in
		/// setBufferedDeviceIds.
		/// </summary>
		IODeviceCollection _bufferedDevices;
		int[] _bufferedDeviceIds;

		/// <summary>
		/// Gets the buffered loaded devices.
		/// </summary>
		/// <value>The ADS buffered loaded devices.</value>
		public IODeviceCollection LoadedDevices
		{
			get {
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(IOServiceClass));
				}
				// Waits at most five times 100, while the state is still Invalid, to give Start's
				// initial load a chance; it does not fetch devices itself.
				for (int i = 5; _bufferedTargetState == AdsState.Invalid && i > 0; --i)
				{
					Thread.Sleep(100);
				}
				// Null until the first load has run; otherwise a clone, so callers do not hold the
				// buffered instance.
				if (_bufferedDevices != null)
				{
					return _bufferedDevices.Clone();
				}
				return null;
			}
		}

		/// <summary>
		/// Gets the loaded devices.
		/// </summary>
		/// <param name="timeout">The timeout.</param>
		/// <returns>IODeviceCollection.</returns>
		public IODeviceCollection GetLoadedDevices(int timeout)
		{
			// Fetches synchronously, connecting temporarily when needed, and always raises
			// LoadedDevicesChanged when there are subscribers. The result is the same object just
			// stored as _bufferedDevices, hence the clone.
			var devices = getLoadedDevicesInternal(timeout, true, true);
			return devices.Clone();
		}


		/// <summary>
		/// Are Devices Loaded.
		/// </summary>
		/// <value><c>true</c> if [are ADS devices loaded]; otherwise, <c>false</c>.</value>
		public bool AreDevicesLoaded
		{
			get {
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(IOServiceClass));
				}
				// Each use of LoadedDevices may wait and clones the buffer, so this check does
				// that twice.
				return LoadedDevices != null && LoadedDevices.Count > 0;
			}
		}

		private IODeviceCollection getLoadedDevicesInternal(int timeout, bool reconnect, bool forceEvent)
		{
			// These early returns hand back an empty collection without touching the buffers or
			// raising an event.
			if (_disposed)
			{
				return new IODeviceCollection();
			}
			if (_disconnecting)
			{
				return new IODeviceCollection();
			}
			var _newDevices = new IODeviceCollection();

			bool forceStop = false;
			// A temporary connection opened here is closed again in the finally block, so the call
			// leaves the connection state as it found it.
			if (!_connected &&
				!_disconnecting &&
				reconnect)
			{
				Start();
				forceStop = true;
			}
			try
			{
				int[] _newDeviceIds = new int[0];
				// When communication is not possible, the empty ID list and empty collection are
				// still buffered; for example, buffered IDs [1, 2] against [] differ in length, so
				// LoadedDevicesChanged is raised with an empty collection.
				if (ShouldCommunicate())
				{
					_newDeviceIds = GetDeviceIDs(timeout);
					if (_newDeviceIds.Length != 0)
					{
						foreach (int id in _newDeviceIds)
						{
							try
							{
								var devInfo = getDeviceInfo(id, timeout);
								if (devInfo != null)
								{
									_newDevices.Add(devInfo);
								}
							}
							catch (Exception ex)
							{
								// A device whose reads throw is logged and left out, and the
								// remaining IDs are still read.
								SystemServiceModule.Trace.TraceError("IOServiceClass.getLoadedDevicesInternal()", ex);
							}
						}
					}
				}
				setBufferedDeviceIds(_newDeviceIds, _newDevices, forceEvent);
			}
			finally
			{
				if (forceStop)
				{
					Stop();
				}
			}
			return _newDevices;

		}

		/// <summary>
		/// Builds one device from separate reads of type, net id and name, then the box list.
		/// Exceptions from the first three reads propagate to getLoadedDevicesInternal, which skips
		/// the device.
		/// </summary>
		private IODevice getDeviceInfo(int deviceId, int timeout)
		{
			IODevice _devInfo = null;
			if (_disposed || _disconnecting)
			{
				return null;
			}
			if (!ShouldCommunicate())
			{
				return null;
			}
			DeviceType _type = GetDeviceType(deviceId, timeout);
			TwinCAT.Ads.AmsNetId _netId = GetDeviceNetId(deviceId, timeout);
			string _name = GetDeviceName(deviceId, timeout);
			DevInfoEntry _boxList = null;
			// These two device types are listed without reading a box list.
			if ((_type != DeviceType.Misc_SystemManagementBus) && (_type != DeviceType.Misc_NOV_DPRAM))
			{
				_boxList = GetDeviceInfo(deviceId, timeout);
			}

			if (_boxList != null)
			{
				_devInfo = new IODevice(_name, deviceId, _type, _netId, this.NetId, _boxList.Boxes);
			}
			else if ((_name != string.Empty) || (_netId != TwinCAT.Ads.AmsNetId.Empty))
			{
				_devInfo = new IODevice(_name, deviceId, _type, _netId, this.NetId, new List<IOBoxInfo>());
			}
			return _devInfo;
		}

		/// <summary>
		/// Reads the ID list from the base index group, offset 1, into a 201-element ushort array:
		/// element 0 is the count and the next elements are the IDs. For example [3, 1, 2, 5, …]
		/// yields {1, 2, 5}.
		/// </summary>
		private int[] GetDeviceIDs(int timeout)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(IOServiceClass));
			}
			bool forceStop = false;
			if (!_connected)
			{
				Start();
				forceStop = true;
			}
			var array = new ushort[201];
			int[] _arrayID = new int[0];
			if (ShouldCommunicate())
			{
				try
				{
					var marshaler = new AnyTypeMarshaler();
					byte[] bytes = new byte[marshaler.MarshalValueSize(array, new int[] { array.Length }, StringMarshaler.DefaultEncoding)];
					var result = _connection.TryRead(IOADS_IGR_IODEVICESTATE_BASE, 1, bytes.AsMemory(), timeout, out _);
					if (result.Succeeded())
					{
						marshaler.Unmarshal(array.GetType(), new int[] { array.Length }, bytes, StringMarshaler.DefaultEncoding, out object value);
						if (value is ushort[] values)
						{
							array = values;
						}
						ushort wCount = array[0];
						_arrayID = new int[wCount];
						// A count above 200 makes Array.Copy throw; the exception leaves this
						// method after the finally block has run.
						Array.Copy(array, 1, _arrayID, 0, wCount);
					}
					else
					{
						// A failed read is logged and returns an empty array, which the caller
						// treats as "no devices".
						SystemServiceModule.Trace.TraceError(AdsErrorException.Create(result));
					}
				}
				finally
				{
					if (forceStop)
					{
						Stop();
					}
				}
			}
			return _arrayID;
		}

		private void setBufferedDeviceIds(int[] newDeviceIds, IODeviceCollection newDevices, bool forceEvent)
		{
			bool isequal = false;
			lock (this)
			{
				// The comparison and the replacement happen under the lock so that the pair of
				// buffers changes together.
				isequal = compareArrays(_bufferedDeviceIds, newDeviceIds);
				_bufferedDeviceIds = newDeviceIds;
				_bufferedDevices = newDevices;
			}
			// Raised when the ID sets differ, or when forceEvent is set and there are subscribers;
			// the arguments carry the buffered collection itself.
			if (!isequal || (forceEvent && LoadedDevicesChanged != null))
			{
				LoadedDevicesChanged?.Invoke(this, new LoadedDevicesChangedEventArgs(_bufferedDevices));
			}
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void OnLoadedDevicesChanged()
		{
			// Forces a reload with a reconnect when needed and an event, then counts the call in
			// _loadedDevicesTickCounter.
			getLoadedDevicesInternal(DefaultCommunicationTimeout, true, true);
			lock (this)
			{
				_loadedDevicesTickCounter++;
			}
		}

		/// <summary>
		/// Treats the arrays as unordered: equal length and every element of a present in b. [1, 2]
		/// against [2, 1] is equal; [1, 1, 2] against [1, 2, 2] is also equal because duplicates
		/// are not counted. Two nulls are equal; one null is not.
		/// </summary>
		private bool compareArrays(int[] a, int[] b)
		{
			if (a == null && b != null)
			{
				return false;
			}
			if (a != null && b == null)
			{
				return false;
			}
			if (a == null && b == null)
			{
				return true;
			}
			if (a.Length != b.Length)
			{
				return false;
			}
			for (int i = 0; i < a.Length; i++)
			{
				bool isInB = false;
				for (int j = 0; j < b.Length; j++)
				{
					if (a[i] == b[j])
					{
						isInB = true;
						break;
					}
				}
				if (!isInB)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// An ID of 0 or less skips the read and returns an empty name.
		/// </summary>
		private string GetDeviceName(int deviceId, int timeout)
		{
			if (_disposed)
			{
				return string.Empty;
			}
			if (_disconnecting)
			{
				return string.Empty;
			}
			bool forceStop = false;
			if (!_connected)
			{
				Start();
				forceStop = true;
			}

			string _name = string.Empty;
			if (ShouldCommunicate())
			{
				try
				{
					ResultReadBytes result = ResultReadBytes.Empty;
					if (deviceId > 0)
					{
						// Up to 255 bytes from offset 1 of the device's group, decoded by
						// StringMarshaler.Default. Errors are logged and rethrown.
						result = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceId), 1, 255, timeout);
						result.ThrowOnError();
						StringMarshaler.Default.Unmarshal(result.Data.Span, out _name);
					}
				}
				catch (Exception ex)
				{
					SystemServiceModule.Trace.TraceError("IOServiceClass.GetDeviceName Failed!", ex);
					throw;
				}
				finally
				{
					if (forceStop)
					{
						Stop();
					}
				}
			}
			return _name;
		}

		/// <summary>
		/// Returns AmsNetId.Empty when disposed or disconnecting, but null when communication is
		/// not possible or the ID is 0 or less, because _netId starts as null.
		/// </summary>
		private AmsNetId GetDeviceNetId(int deviceId, int timeout)
		{
			if (_disposed || _disconnecting)
			{
				return AmsNetId.Empty;
			}
			AmsNetId _netId = null;
			bool forceStop = false;
			if (!_connected && !_disconnecting)
			{
				Start();
				forceStop = true;
			}

			if (ShouldCommunicate())
			{
				try
				{

					ResultReadBytes result = ResultReadBytes.Empty;
					if (deviceId > 0)
					{
						// Six bytes from offset 5 form the net id.
						result = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceId), 5, 6, timeout);
						result.ThrowOnError();
						_netId = new AmsNetId(result.Data.Span);
					}
				}
				catch (Exception ex)
				{
					SystemServiceModule.Trace.TraceError("IOServiceClass.GetDeviceNetId() Failed!", ex);
					throw;
				}
				finally
				{
					if (forceStop)
					{
						Stop();
					}
				}
			}
			return _netId;
		}

		private DeviceType GetDeviceType(int deviceId, int timeout)
		{
			if (_disposed)
			{
				return DeviceType.Unknown;
			}
			DeviceType _type = DeviceType.Unknown;
			bool forceStop = false;
			if (!_connected)
			{
				Start();
				forceStop = true;
			}
			if (ShouldCommunicate())
			{
				try
				{
					ResultReadBytes result = ResultReadBytes.Empty;
					if (deviceId > 0)
					{
						// Two bytes from offset 7, read as a little-endian Int16 and cast to
						// DeviceType; Unknown is returned when nothing is read.
						result = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceId), 7, 2, timeout);
						result.ThrowOnError();
						_type = (DeviceType)BinaryPrimitives.ReadInt16LittleEndian(result.Data.Span);
					}
				}
				catch (Exception ex)
				{
					SystemServiceModule.Trace.TraceError("IOServiceClass.GetDeviceType() Failed!", ex);
					throw;
				}
				finally
				{
					if (forceStop)
					{
						Stop();
					}
				}
			}
			return _type;
		}

		/// <summary>
		/// Room for the extended device info: the DevInfoEntry header and its box list.
		/// </summary>
		internal const int DevInfoReadLength = 0x10000;

		/// <summary>
		/// Unlike the other readers, a failed read is logged as a warning and yields null rather
		/// than rethrowing.
		/// </summary>
		private DevInfoEntry GetDeviceInfo(int deviceId, int timeout)
		{
			if (_disposed || _disconnecting)
			{
				return null;
			}
			DevInfoEntry _entry = null;
			bool forceStop = false;
			if (!_connected)
			{
				Start();
				forceStop = true;
			}
			if (ShouldCommunicate())
			{
				try
				{
					if (deviceId > 0)
					{
						// Reads up to DevInfoReadLength (65536) bytes from offset
						// IOADS_IOF_DEVINFO of the device's group.
						var result = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceId), IOADS_IOF_DEVINFO, DevInfoReadLength, timeout);
						result.ThrowOnError();
						_entry = UnmarshalDeviceInfo(result.Data.Span);
					}
				}
				catch (Exception ex)
				{
					// No box list: getDeviceInfo lists the device without boxes.
					SystemServiceModule.Trace.TraceWarning("IOServiceClass.GetDeviceInfo()", ex);
				}
				finally
				{
					if (forceStop)
					{
						Stop();
					}
				}
			}
			return _entry;
		}

		/// <summary>
		/// The extended device info as the I/O server answers it: the DevInfoEntry (header, name, comment), then BoxCount
		/// box entries, each laid out as EcBoxInfoMarshaller reads it.
		/// </summary>
		internal static DevInfoEntry UnmarshalDeviceInfo(ReadOnlySpan<byte> data)
		{
			var marshaller = new DevInfoEntryMarshaller();
			// The data is copied into unmanaged memory because both marshallers read from an
			// IntPtr.
			IntPtr native = Marshal.AllocHGlobal(data.Length);
			try
			{
				Marshal.Copy(data.ToArray(), 0, native, data.Length);
				var entry = (DevInfoEntry)marshaller.MarshalNativeToManaged(native);
				var boxMarshaller = new EcBoxInfoMarshaller();
				entry.Boxes = new List<IOBoxInfo>();
				// Boxes follow the header back to back: with a header of size H and boxes of sizes
				// b1 and b2, the boxes are read at offsets H and H + b1.
				int offset = DevInfoEntryMarshaller.GetNativeDataSize(entry);
				for (int i = 0; i < entry.BoxCount; i++)
				{
					var box = (IOBoxInfo)boxMarshaller.MarshalNativeToManaged(new IntPtr(native.ToInt64() + offset));
					entry.Boxes.Add(box);
					offset += EcBoxInfoMarshaller.GetNativeDataSize(box);
				}
				return entry;
			}
			finally
			{
				// The buffer from AllocHGlobal is handed to CleanUpNativeData in every case,
				// including when unmarshalling throws.
				marshaller.CleanUpNativeData(native);
			}
		}


		/// <summary>
		/// Does not start a connection; returns EcFrameInfo.Empty when communication is not
		/// possible or the read fails.
		/// </summary>
		public EcFrameInfo GetEcFrameStatistics(int deviceID, int timeout)
		{
			EcFrameInfo t1 = EcFrameInfo.Empty;
			if (!ShouldCommunicate())
			{
				return t1;
			}
			try
			{
				ResultReadBytes result = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceID), IOADS_IOF_CREATEIOPORT, 20, timeout);
				result.ThrowOnError();
				// Five little-endian uint32 counters at offsets 0, 4, 8, 12 and 16. The
				// constructor receives them in the order tx, abort, virtual, rx, map-changed, not
				// in their byte order.
				uint dwTxFrameCount = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(0, 4));
				uint dwTxABortCount = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(4, 4));
				uint dwRxFrameCount = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(8, 4));
				uint dwVirtualFrames = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(12, 4));
				uint dwMapChangedCount = BinaryPrimitives.ReadUInt32LittleEndian(result.Data.Span.Slice(16, 4));
				t1 = new EcFrameInfo(dwTxFrameCount, dwTxABortCount, dwVirtualFrames, dwRxFrameCount, dwMapChangedCount);
			}
			catch (Exception ex)
			{
				SystemServiceModule.Trace.TraceError("IOServiceClass.GetEcFrameStatistics Failed!", ex);
			}
			return t1;
		}

		/// <summary>
		/// Returns a default struct when communication is not possible or the read fails; otherwise
		/// tx is read from bytes 0–3 and rx from bytes 4–7.
		/// </summary>
		public EcTxRxErrorCount GetEcTxRxErrorCount(int deviceID, int timeout)
		{
			EcTxRxErrorCount result = default(EcTxRxErrorCount);
			if (!ShouldCommunicate())
			{
				return result;
			}
			try
			{
				ResultReadBytes res = _connection.ReadAsResult((uint)(IOADS_IGR_IODEVICESTATE_BASE + deviceID), IOADS_IOF_ETHERRTMP_TXRXERRCNT, 8, timeout);
				res.ThrowOnError();
				result.TxErrorCount = BinaryPrimitives.ReadUInt32LittleEndian(res.Data.Span.Slice(0, 4));
				result.RxErrorCount = BinaryPrimitives.ReadUInt32LittleEndian(res.Data.Span.Slice(4, 4));
			}
			catch (Exception ex)
			{
				SystemServiceModule.Trace.TraceError("IOServiceClass.GetEcTxRxErrorCount Failed !", ex);
			}

			return result;
		}

		/// <summary>
		/// Last value read by getFreeRunFlag; the FreeRun getter returns it without reading the
		/// device.
		/// </summary>
		bool currentFreeRun;
		/// <summary>
		/// Gets or set the FreeRun flag of the TC controller.
		/// </summary>
		public bool FreeRun
		{
			get {
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(IOServiceClass));
				}
				return currentFreeRun;
			}
			set {
				// The setter uses a fixed timeout of 1000 rather than DefaultCommunicationTimeout.
				setFreeRunFlag(value, 1000);
			}
		}

		/// <summary>
		/// Sets the free run flag.
		/// </summary>
		/// <param name="value">if set to <c>true</c> [value].</param>
		/// <param name="timeout">The timeout.</param>
		/// <exception cref="ErrorException">Setting FreeRun mode only allowed in Config mode!</exception>
		private void setFreeRunFlag(bool value, int timeout)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(IOServiceClass));
			}
			if (!_connected)
			{
				throw new TargetNotConnectedException(_address);
			}
			// Reads the current value first, so setting an unchanged value performs no write and
			// needs no Config state.
			var currentValue = getFreeRunFlag(timeout);
			if (currentValue != value)
			{
				// The Config check asks the system service for the live state rather than using
				// _bufferedTargetState.
				if (GetGetLocalSystemService().GetCurrentTargetState(NetId) == AdsState.Config)
				{
					var wValue = new byte[4];
					BinaryPrimitives.WriteInt32LittleEndian(wValue, value ? 1 : 0);
					// Writes 1 or 0 as a 4-byte little-endian int, then reads back so
					// currentFreeRun is refreshed and FreeRunChanged is raised when the value
					// changed.
					_connection.Write(IOADS_IGR_IODEVICESTATE_BASE, IOADS_IOF_FREERUNMODE, wValue, timeout);
					getFreeRunFlag(timeout);
				}
				else
				{
					throw new ErrorException("Setting FreeRun mode only allowed in Config mode!");
				}
			}			
		}

		private bool getFreeRunFlag(int timeout)
		{
			if (_disconnecting || _disposed)
			{
				return false;
			}
			if (GetGetLocalSystemService() == null)
			{
				return false;
			}
			if (GetGetLocalSystemService().Disposed)
			{
				return false;
			}
			if (!IsConnected)
			{
				return false;
			}
			// Outside Config the flag is reported as false without a read, as is any failed read.
			if (_bufferedTargetState == AdsState.Config)
			{
				if (ShouldCommunicate())
				{
					try
					{
						var result = _connection.ReadAsResult(IOADS_IGR_IODEVICESTATE_BASE, IOADS_IOF_FREERUNMODE, 4, timeout);
						result.ThrowOnError();
						// Only the first of the four bytes read is tested; any nonzero value means
						// true.
						currentFreeRun = result.Data.Span[0] != 0;

					}
					catch (Exception ex)
					{
						SystemServiceModule.Trace.TraceWarning("IOServiceClass.getFreeRunFlag()", ex);
						currentFreeRun = false;
					}
				}
				else
				{
					currentFreeRun = false;
				}
			}
			else
			{
				currentFreeRun = false;
			}

			// Compares against the previous result before storing it; for example, a buffered true
			// that turns false on leaving Config raises FreeRunChanged once.
			if (_bufferedFreeRun != currentFreeRun)
			{
				onFreeRunChanged();
			}
			_bufferedFreeRun = currentFreeRun;
			return currentFreeRun;
		}


		/// <summary>
		/// Occurs when [free run changed].
		/// </summary>
		public event EventHandler FreeRunChanged;
		/// <summary>
		/// Raised from getFreeRunFlag, so from the timer thread as well as from the FreeRun setter.
		/// </summary>
		private void onFreeRunChanged()
		{
			if (FreeRunChanged != null)
			{
				FreeRunChanged.Invoke(this, new EventArgs());
			}
		}

		private void onTargetStateChanged(AdsState newState)
		{
			// The newState argument is not used; every state change triggers a full reload with a
			// forced event, and the tick counter is reset to 0.
			getLoadedDevicesInternal(DefaultCommunicationTimeout, true, true);
			lock (this)
			{
				_loadedDevicesTickCounter = 0;
			}
		}

		int _loadedDevicesTickCounter;

		bool _bufferedFreeRun;
		/// <summary>
		/// The on tick.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="args">The arguments.</param>
		private void OnTick(object sender, EventArgs args)
		{
			// Ticks are ignored during disposal, disconnection or shutdown of the local system
			// service.
			if (_disposed)
			{
				return;
			}
			if (_disconnecting)
			{
				return;
			}
			if (GetGetLocalSystemService().IsShuttingDown)
			{
				return;
			}
			try
			{
				if (ShouldCommunicate())
				{
					if (_automaticUpdate != null)
					{
						int _timeout = _automaticUpdate.Timeout;

						getFreeRunFlag(_timeout);

						// Polls without reconnecting and without forcing the event, so subscribers
						// hear only of changes to the ID set.
						getLoadedDevicesInternal(_timeout, false, false);
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged so that a failed poll does not leave the tick handler.
				SystemServiceModule.Trace.TraceError(ex);
			}
		}

		private bool ShouldCommunicate()
		{
			lock (this)
			{
				// All four conditions must hold before CommunicateHandler is asked; reaching
				// _connection can throw when the session has no connection, and that exception
				// goes to the caller.
				if (_connected &&
					!_disconnecting &&
					GetGetCommunicationService() != null &&
					!GetGetCommunicationService().IsShuttingDown)
				{
					return CommunicateHandler.ShouldCommunicate(this._connection);
				}
			}
			return false;
		}

		/// <summary>
		/// Occurs when [loaded ADS devices changed].
		/// </summary>
		public event EventHandler<LoadedDevicesChangedEventArgs> LoadedDevicesChanged;

	}
}
