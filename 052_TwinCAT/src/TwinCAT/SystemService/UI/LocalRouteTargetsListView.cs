/*
 * Lists routes for the local route target and exposes which actions the context menu handler
 * allows. The constructor enables ping, PLC browsing, remote desktop and route assignment, and
 * disables remote commands, their editing, remote shutdown and web configuration. While the window
 * handle exists, and only when DesignModeEvaluator.ProcessingMode is true, it listens to two
 * systemService events. Each event is forwarded to an overridable hook on the UI thread, and both
 * hooks are empty here.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.SystemService;

namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// Summary description for LocalRouteTargetsListView.
	/// </summary>
	public class LocalRouteTargetsListView : RouteTargetsSimpleListView
	{


		/// <summary>
		/// Shared by all instances and returned as the default column mask.
		/// </summary>
		private static RouteTargetColumnFlags columnFlagsDefault = RouteTargetColumnFlags.MaskRegisteredRoutes;

		/// <summary>
		/// Only stored and returned through UseHostName; nothing else in this class reads it.
		/// </summary>
		bool _useHostName = false;

		public LocalRouteTargetsListView() : base(RouteTarget.Local)
		{
			this.AllowPing = true;
			this.AllowPlcBrowsing = true;
			this.AllowRemoteCommands = false;
			this.AllowRemoteCommandsEdit = false;
			this.AllowRemoteDesktop = true;
			this.AllowRemoteShutdown = false;
			this.AllowRouteAssignment = true;
			this.AllowWebConfig = false;
		}

		protected override  void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Subscription follows the handle's lifetime. The same condition guards removal in
			// OnHandleDestroyed, which keeps add and remove paired as long as that flag does not
			// change.
			if (DesignModeEvaluator.ProcessingMode)
			{
				systemService.LocalSystemStateChanged +=new EventHandler<DeviceStateChangedEventArgs>(this.SystemService_LocalSystemStateChanged);
				systemService.ServiceStatusChanged +=new EventHandler<ServiceStatusChangedEventArgs>(this.SystemService_ServiceStatusChanged);
			}
		}

		protected override void OnHandleDestroyed(EventArgs e)
		{
			if (DesignModeEvaluator.ProcessingMode)
			{
				systemService.LocalSystemStateChanged -=new EventHandler<DeviceStateChangedEventArgs>(this.SystemService_LocalSystemStateChanged);
				systemService.ServiceStatusChanged -=new EventHandler<ServiceStatusChangedEventArgs>(this.SystemService_ServiceStatusChanged);
			}
			base.OnHandleDestroyed(e);
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose(disposing);
		}

		protected override RouteTargetColumnFlags OnGetDefaultColumnMask()
		{
			return columnFlagsDefault;
		}

		public bool UseHostName
		{
			get
			{
				return _useHostName;
			}
			set
			{
				_useHostName = value;
			}
		}

		public bool AllowRouteAssignment
		{
			get
			{
				return this.contextMenuHandler.AllowRouteAssignment;
			}
			set
			{
				this.contextMenuHandler.AllowRouteAssignment = value;
			}
		}

		public bool AllowRemoteCommands
		{
			get
			{
				return this.contextMenuHandler.AllowRemoteCommands;
			}
			set
			{
				this.contextMenuHandler.AllowRemoteCommands = value;
			}
		}

		public bool AllowRemoteCommandsEdit
		{
			get
			{
				return this.contextMenuHandler.AllowRemoteCommandsEdit;
			}
			set
			{
				this.contextMenuHandler.AllowRemoteCommandsEdit = value;
			}
		}

		public bool AllowRemoteShutdown
		{
			get
			{
				return this.contextMenuHandler.AllowRemoteShutdown;
			}
			set
			{
				this.contextMenuHandler.AllowRemoteShutdown = value;
			}
		}

		private void SystemService_LocalSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
		{
			// BeginInvoke queues the hook on the UI thread and returns without waiting, so the
			// hook runs after this handler has returned.
			if (this.InvokeRequired)
			{
				MethodInvoker d = delegate()
					{
						OnLocalSystemStateChanged();
					};
				this.BeginInvoke(d);
			}
			else 
			{
				OnLocalSystemStateChanged();
			}
		}

		protected virtual void OnLocalSystemStateChanged()
		{

		}

		private void SystemService_ServiceStatusChanged(object sender, ServiceStatusChangedEventArgs e)
		{
			if (this.InvokeRequired)
			{
				Action<ServiceStatusChangedEventArgs> d = delegate(ServiceStatusChangedEventArgs args)
				{
					OnServiceStatusChanged(args);
				};
				// The event arguments go through BeginInvoke, so the hook receives the same object
				// on the UI thread.
				this.BeginInvoke(d, e);
			}
			else 
			{
				OnServiceStatusChanged(e);
			}
		}

		protected virtual void OnServiceStatusChanged(ServiceStatusChangedEventArgs e)
		{
			 
		}

	}
}
