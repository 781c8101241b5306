/*
 * Supplies the 16x16 image lists the system manager UI shows for devices, PLC systems, tasks,
 * system modes, context menus and symbol browsing. It also has methods that turn a device or ADS
 * state, or a context-menu key string, into an index in one of those lists. Each list property
 * builds its ImageList from embedded resource names on first read and caches it in a field. Each
 * index method hard-codes positions that match the order of the name array in the matching
 * property. GetImageIndexDevice and GetImageIndex also read counts that are stored only when
 * SmallImageList and SmallSystemModeImageList are first built, so those getters must run first for
 * the offsets to be right. MEF exports the class as IContextMenuIcons with a shared creation
 * policy, so a container hands out one instance.
 */
using System;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;

namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// SystemServiceIconManager provides bitmaps for several contexts within the TwinCAT system manager.
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506")]
	[Export(typeof(IContextMenuIcons))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class SystemServiceIconManager : IconManagerBase<SystemServiceIconManager>, IContextMenuIcons
	{
		/// <summary>
		/// Passed to the base constructor as this manager's service name, together with the fixed
		/// GUID and version 1.0.
		/// </summary>
		public static string ServiceName = "TwinCAT.SystemService.IconManager";

		protected SystemServiceClass systemService;

		/// <summary>
		/// Cached result of SmallSystemModeImageList; null until that getter first runs.
		/// </summary>
		private ImageList smallSystemModeImageList;
		/// <summary>
		/// Number of base images in SmallSystemModeImageList, which is 6 once built; it stays 0
		/// until then, so GetImageIndex returns 3 instead of 9 for AdsState.Invalid if called
		/// before the list is read.
		/// </summary>
		private int smallSystemModeBaseCount;
		/// <summary>
		/// Number of base images in SmallImageList, which is 7 once built; GetImageIndexDevice
		/// multiplies it by 2 to reach the disabled images, and while it is still 0 a disabled
		/// device gets index 0.
		/// </summary>
		private int baseImageCount;

		#region Bitmaps
		/// <summary>
		/// Overlay resources, passed to AddOverlays rather than placed in any base image array.
		/// </summary>
		private const string BMP_LINKOVERLAY = "TwinCAT.SystemService.Bitmaps.Reference.bmp";
		private const string BMP_DISABLEDOVERLAY = "TwinCAT.SystemService.Bitmaps.Disabled.bmp";
		private const string BMP_PARENTDISABLEDOVERLAY = "TwinCAT.SystemService.Bitmaps.ParentDisabled.bmp";

		/// <summary>
		/// Base images of SmallImageList; their order in that getter's array, not here, fixes the
		/// indices used by GetImageIndexDevice, GetImageIndexPlc and GetImageIndexTask.
		/// </summary>
		private const string BMP_INACTIVEDEVICE = "TwinCAT.SystemService.Bitmaps.InactiveDevice.bmp";
		private const string BMP_ACTIVEDEVICE = "TwinCAT.SystemService.Bitmaps.ActiveDevice.bmp";
		private const string BMP_STOPPEDPLCSYSTEM = "TwinCAT.SystemService.Bitmaps.StoppedPlcSystem.bmp";
		private const string BMP_RUNNINGPLCSYSTEM = "TwinCAT.SystemService.Bitmaps.RunningPlcSystem.bmp";
		private const string BMP_ERRORPLCSYSTEM = "TwinCAT.SystemService.Bitmaps.ErrorPlcSystem.bmp";
		private const string BMP_TASK = "TwinCAT.SystemService.Bitmaps.Task.bmp";

		private const string BMP_SYSTEMCONFIG = "TwinCAT.SystemService.Bitmaps.SystemConfig.bmp";
		private const string BMP_SYSTEMCONFIGFREERUN = "TwinCAT.SystemService.Bitmaps.SystemConfigFreeRun.bmp";
		private const string BMP_SYSTEMINIT = "TwinCAT.SystemService.Bitmaps.SystemInit.bmp";
		private const string BMP_SYSTEMRUN = "TwinCAT.SystemService.Bitmaps.SystemRun.bmp";
		private const string BMP_SYSTEMSTOP = "TwinCAT.SystemService.Bitmaps.SystemStop.bmp";
		private const string BMP_SYSTEMSERVICESTOPPED = "TwinCAT.SystemService.Bitmaps.SystemServiceStopped.bmp";

		private const string BMP_ROUTECONFIG = "TwinCAT.SystemService.Bitmaps.RouteConfig.bmp";
		private const string BMP_ADDROUTE = "TwinCAT.SystemService.Bitmaps.AddRoute.bmp";
		private const string BMP_REMOVEROUTE = "TwinCAT.SystemService.Bitmaps.RemoveRoute.bmp";
		private const string BMP_PING = "TwinCAT.SystemService.Bitmaps.Ping.bmp";
		private const string BMP_ADSPING = "TwinCAT.SystemService.Bitmaps.AdsPing.bmp";
		private const string BMP_REFRESH = "TwinCAT.SystemService.Bitmaps.Refresh.bmp";
		private const string BMP_BROWSE = "TwinCAT.SystemService.Bitmaps.Browse.bmp";
		private const string BMP_PLC = "TwinCAT.SystemService.Bitmaps.PlcConfiguration.bmp";
		private const string BMP_REMOTEDESKTOP = "TwinCAT.SystemService.Bitmaps.RemoteDesktop.bmp";
		private const string BMP_FIND = "TwinCAT.SystemService.Bitmaps.Find.bmp";

		/// <summary>
		/// PNG resources for SmallSymbolBrowseImageList, paired as offline then online per state so
		/// GetDeviceImageIndex can add 1 for the online variant.
		/// </summary>
		private const string PNG_DEVDISOFF = "TwinCAT.SystemService.Bitmaps.DeviceDisabledOffline.png";
		private const string PNG_DEVDISON = "TwinCAT.SystemService.Bitmaps.DeviceDisabledOnline.png";
		private const string PNG_DEVINITOFF = "TwinCAT.SystemService.Bitmaps.DeviceInitOffline.png";
		private const string PNG_DEVINITON = "TwinCAT.SystemService.Bitmaps.DeviceInitOnline.png";
		private const string PNG_DEVCONOFF = "TwinCAT.SystemService.Bitmaps.DeviceConfigOffline.png";
		private const string PNG_DEVCONON = "TwinCAT.SystemService.Bitmaps.DeviceConfigOnline.png";
		private const string PNG_DEVRUNOFF = "TwinCAT.SystemService.Bitmaps.DeviceRunOffline.png";
		private const string PNG_DEVRUNON = "TwinCAT.SystemService.Bitmaps.DeviceRunOnline.png";
		private const string PNG_DEVSTOPOFF = "TwinCAT.SystemService.Bitmaps.DeviceStoppedOffline.png";
		private const string PNG_DEVSTOPON = "TwinCAT.SystemService.Bitmaps.DeviceStoppedOnline.png";

		private const string ICO_PRODUCT = "TwinCAT.SystemService.Icons.Product.ico";
		#endregion Bitmaps

		/// <summary>
		/// Cached lists for ContextMenuImageList and SmallSymbolBrowseImageList, null until first
		/// read.
		/// </summary>
		private ImageList contextMenuImageList;
		private ImageList smallSymbolBrowseImageList;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SystemServiceIconManager()
			: base(ServiceName, new Guid("{F998989A-F99F-48e1-9DF1-431B908C36A1}"), new Version(1, 0))
		{
			// In design mode the singleton is not requested and systemService stays null, so code
			// reading the field must allow for that.
			if (!TwinCAT.Utilities.UI.DesignModeEvaluator.DesignMode)
			{
				this.systemService = SingletonPlugIn<SystemServiceClass>.Instance;
			}
		}

		/// <summary>
		/// Provides image list of small ADS-specific images.
		/// </summary>
		public override ImageList SmallImageList
		{
			get
			{
				// Built once and cached in the inherited sImageList field.
				if (sImageList == null)
				{
					Image linkOverlay = LoadBitmapFromMetadata(BMP_LINKOVERLAY);
					Image disabledOverlay = LoadBitmapFromMetadata(BMP_DISABLEDOVERLAY);
					Image parentDisabledOverlay = LoadBitmapFromMetadata(BMP_PARENTDISABLEDOVERLAY);

					string[] baseImages = new string[] {						
														BMP_INACTIVEDEVICE,
														BMP_ROUTECONFIG,
														BMP_ACTIVEDEVICE,
														BMP_RUNNINGPLCSYSTEM,
														BMP_STOPPEDPLCSYSTEM,
														BMP_ERRORPLCSYSTEM,
														BMP_TASK	
													};
					// Recorded before the overlays are added, so it counts only the 7 base images:
					// 0 inactive device, 1 route config, 2 active device, 3 running PLC, 4 stopped
					// PLC, 5 error PLC, 6 task.
					baseImageCount = baseImages.Length;
					sImageList = LoadImageListFromMetadata(baseImages, Color.White, ColorDepth.Depth8Bit, new Size(16, 16));

					// GetImageIndexDevice treats 2*baseImageCount as the start of the disabled
					// images, so this call order (link, disabled, parent disabled) must stay in
					// step with that offset.
					AddOverlays(sImageList, linkOverlay);
					AddOverlays(sImageList, disabledOverlay);
					AddOverlays(sImageList, parentDisabledOverlay);
				}
				return sImageList;
			}
        }

        /// <summary>
        /// Images for the system-wide mode: 0 config, 1 config free-run, 2 init, 3 run, 4 stop, 5
        /// service stopped, followed by what AddOverlays appends for the disabled overlay;
        /// GetImageIndex indexes into it.
        /// </summary>
        public ImageList SmallSystemModeImageList
		{
			get
			{
				if (smallSystemModeImageList == null)
				{
					Image disabledOverlay = LoadBitmapFromMetadata(BMP_DISABLEDOVERLAY);

					string[] baseImages = new string[] {
														BMP_SYSTEMCONFIG,
														BMP_SYSTEMCONFIGFREERUN,
														BMP_SYSTEMINIT,
														BMP_SYSTEMRUN,
														BMP_SYSTEMSTOP,
														BMP_SYSTEMSERVICESTOPPED
													};
					this.smallSystemModeBaseCount = baseImages.Length;
					this.smallSystemModeImageList = LoadImageListFromMetadata(baseImages, Color.White, ColorDepth.Depth8Bit, new Size(16, 16));
					AddOverlays(smallSystemModeImageList, disabledOverlay);
				}
				return smallSystemModeImageList;
			}
		}
		
		/// <summary>
		///  Returns the small image that describes the specified state.
		/// </summary>
		public int GetImageIndexDevice(bool reachable, bool active, bool disabled)
		{
			int imageIndex = 0;
			// A disabled device ignores reachable and active and starts from 0; otherwise index 2
			// (active device) needs both flags true, and anything else is 0 (inactive device).
			if (!disabled)
			{
				if (reachable & active)
				{
					imageIndex = 2;
				}
				else
				{
					imageIndex = 0;
				}

			}

			// The offset skips two blocks of base-image size; with the list built, a disabled
			// device gets 0 + 2*7 = 14.
			if (disabled)
			{
				imageIndex += 2*baseImageCount;
			}

			return imageIndex;
		}

		/// <summary>
		/// Returns the image index for the PLC symbols representing the specified device state
		/// </summary>
		public int GetImageIndexPlc(AdsState deviceState)
		{
			// Indices refer to SmallImageList; any state other than Run or Stop, Error included,
			// maps to the error image 5, so the initial -1 is never returned.
			int PlcImageIndex = -1;

			switch (deviceState)
			{
				case AdsState.Run:		// Running
					PlcImageIndex = 3;
					break;
				case AdsState.Error:		// Error
					PlcImageIndex = 5;
					break;
				case AdsState.Stop:		// stopped
					PlcImageIndex = 4;
					break;
				default:
					PlcImageIndex = 5;		// Error
					break;
			}
			return PlcImageIndex;
		}


		/// <summary>
		/// Returns the Image index which will be used for the PlcTaskControlCtl and TaskConfigForm images.
		/// </summary>
		public int GetImageIndexTask()
		{
			// Position of BMP_TASK in SmallImageList's base array.
			return 6;
		}

		/// <summary>
		/// Retrieves the small image index corresponding to the specified system service state val.
		/// </summary>
		/// <param name="state">AdsState</param>
		/// <returns>image index</returns>
		public int GetImageIndex(AdsState state)
		{
			// Indices refer to SmallSystemModeImageList; Init and Shutdown share the init image,
			// every unlisted state gets the stop image 4, and indices 1 and 5 are never returned
			// here.
			int imageIndex = -1;

			switch (state)
			{
				// Invalid picks the run image in the block after the base images: 3 + 6 = 9 once
				// the list is built.
				case AdsState.Invalid :
					imageIndex = 3;
					imageIndex = imageIndex + smallSystemModeBaseCount;
					break;
				case AdsState.Init:		// init
				case AdsState.Shutdown:		// shutdown
					imageIndex = 2;
					break;
				case AdsState.Config:		// config
					imageIndex = 0;
					break;
				case AdsState.Run:		// run
					imageIndex = 3;
					break;
				default:
					imageIndex = 4;
					break;
			}
			return imageIndex;
		}


		/// <summary>
		/// Provides ImageList of images to be used in the context menu.
		/// </summary>
		public ImageList ContextMenuImageList
		{
			get
			{
				if (contextMenuImageList == null)
				{
					// Order fixes the indices returned by GetContextImageIndex: 0 config, 1 run, 2
					// stop, 3 ping, 4 ADS ping, 5 refresh, 6 route config, 7 add route, 8 remove
					// route, 9 browse, 10 PLC, 11 remote desktop, 12 find, 13 error PLC.
					string[] baseImages = new string[] {					
					                                        BMP_SYSTEMCONFIG,
					                                        BMP_SYSTEMRUN,
					                                        BMP_SYSTEMSTOP,
														    BMP_PING,
														    BMP_ADSPING,
														    BMP_REFRESH,
														    BMP_ROUTECONFIG,
														    BMP_ADDROUTE,
														    BMP_REMOVEROUTE,
														    BMP_BROWSE,
														    BMP_PLC,
														    BMP_REMOTEDESKTOP,
														    BMP_FIND,
														    BMP_ERRORPLCSYSTEM
														};
					this.contextMenuImageList = LoadImageListFromMetadata(baseImages, Color.White, ColorDepth.Depth8Bit, new Size(16, 16));
				}
				return contextMenuImageList;
			}
		}

		/// <summary>
		/// Returns the Image index which corresponds to list view context string
		/// </summary>
		/// <param name="str">context string</param>
		/// <returns>integer state value</returns>
		public int GetContextImageIndex(string str)
		{
			// Keys must match exactly, case included; an unknown key or null falls to default and
			// returns -1. The restart entry reuses the run image 1, and images 2 and 13 are never
			// chosen here.
			switch (str)
			{
				case "RemoteSystemStateListView.ContextMenu.ConfigMode":
					return 0;		// "Config Mode"
				case "RemoteSystemStateListView.ContextMenu.RestartSystem":
					return 1;		// "Restart"
                case "RouteTargetsSimpleListView.ContextMenu.BrowseRouteTargets":
                    return 6;		// "Browse AMS Router"
				case "RouteTargetSimpleListView.RemoveRoute.ContextMenu":
					return 8;		// "Remove Route"
				case "RouteTargetSimpleListView.AddRoute.ContextMenu":
					return 7;		// "Add Route"
				case "RouteTargetSimpleListView.Ping.ContextMenu":
					return 3;		// "Ping"
				case "RouteTargetSimpleListView.AdsPing.ContextMenu":
					return 4;		// "AdsPing"
				case "RouteTargetsListView.Refresh.ContextMenu":
					return 5;		// "Refresh"
				case "RouteTargetSimpleListView.Browse.ContextMenu":
					return 9;		// "Browse Device"
				case "RouteTargetsSimpleListView.ContextMenu.BrowsePlcSystems":
					return 10;		// "Browse PLC Systems"
				case "RouteTargetSimpleListView.RemoteDesktop.ContextMenu":
					return 11;		// "Remote Desktop"
				case "RouteTargetsListView_Search_ContextMenue":
					return 12;
				default:
					return -1;
			}
		}

		public ImageList SmallSymbolBrowseImageList
		{
			get
			{
				if (smallSymbolBrowseImageList == null)
				{
					// Offline/online pairs sit at even/odd positions 0-9 (disabled, init, config,
					// run, stop), then the task bitmap at 10, loaded as 32-bit with a transparent
					// key colour rather than the white key of the other lists.
					string[] baseImages = new string[] {						
														PNG_DEVDISOFF,
														PNG_DEVDISON,
														PNG_DEVINITOFF,
													    PNG_DEVINITON,
													    PNG_DEVCONOFF,
														PNG_DEVCONON,
													    PNG_DEVRUNOFF,
													    PNG_DEVRUNON,
													    PNG_DEVSTOPOFF,
													    PNG_DEVSTOPON,
													    BMP_TASK
													};
					this.smallSymbolBrowseImageList = LoadImageListFromMetadata(baseImages, Color.Transparent, ColorDepth.Depth32Bit, new Size(16, 16));
					smallSymbolBrowseImageList.ColorDepth = ColorDepth.Depth32Bit;
					smallSymbolBrowseImageList.TransparentColor = Color.Transparent;
					smallSymbolBrowseImageList.ImageSize = new Size(16, 16);
				}
				return this.smallSymbolBrowseImageList;
			}
		}

		public int GetDeviceImageIndex(bool disabled, AdsState state, bool online)
		{
			// Disabled skips the switch and keeps 0, the disabled-offline image; the online flag
			// still applies, giving 1.
			int index = 0; // unknown/disabled, not activated
			if (!disabled)
			{
				// States map to the even offline image of a group: 2 init (Init, Start), 4 config
				// (Config, LoadConfig, Reconfig, SaveConfig), 6 run (Run, PowerGood), 8 stopped
				// (Stop, Error, Idle, PowerFailure, Reset), and 0 for the rest.
				switch (state)
				{
					case AdsState.Config:
						index = 4;
						break;
					case AdsState.Error:
						index = 8;
						break;
					case AdsState.Idle:
						index = 8;
						break;
					case AdsState.Init:
						index = 2;
						break;
					case AdsState.Invalid:
						index = 0;
						break;
					case AdsState.LoadConfig:
						index = 4;
						break;
					case AdsState.Stopping:
						index = 0;
						break;
					case AdsState.PowerFailure:
						index = 8;
						break;
					case AdsState.PowerGood:
						index = 6;
						break;
					case AdsState.Reconfig:
						index = 4;
						break;
					case AdsState.Reset:
						index = 8;
						break;
					case AdsState.Resume:
						index = 0;
						break;
					case AdsState.Run:
						index = 6;
						break;
					case AdsState.SaveConfig:
						index = 4;
						break;
					case AdsState.Shutdown:
						index = 0;
						break;
					case AdsState.Start:
						index = 2;
						break;
					case AdsState.Stop:
						index = 8;
						break;
					case AdsState.Suspend:
						index = 0;
						break;
					default:
						index = 0;
						break;
				}
				
			}
			// online?
			if (online)
				index++;
			// Adding 1 for online selects the paired online image, so Run online gives 6 + 1 = 7;
			// the result stays within 0-9 and never reaches the task image at 10.
			return index;
		}

		/// <summary>
		/// Index 10 is the task bitmap at the end of SmallSymbolBrowseImageList.
		/// </summary>
		public int GetPortImageIndex()
		{
			return 10;
		}

    }
}
