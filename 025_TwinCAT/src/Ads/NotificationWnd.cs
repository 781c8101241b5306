using System.Windows.Forms;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Class for synchronise window message to managed code.
	/// </summary>
	internal class NotificationWnd : System.Windows.Forms.Control
	{
		#region Fields

		/// <summary>
		/// Management class for IAdsNotification.
		/// </summary>
		NotificationMngt notificationMngt;
		/// <summary>
		/// Only one of the two targets is set, depending on the constructor used; the other stays
		/// null, and the matching Post method then does nothing.
		/// </summary>
		ITcAdsSyncClient iSyncClient;

		#endregion // Fields

		#region Constructor

		/// <summary>
		/// Initializes a new instance of the NotificationWnd class.
		/// </summary>
		/// <param name="notificationMngt">
		/// Management class for notifications.
		/// </param>
		public NotificationWnd(NotificationMngt notificationMngt)
		{
			this.notificationMngt = notificationMngt;

			// Forces the window handle to be created now, on the constructing thread; BeginInvoke
			// needs a handle, and the thread that creates it is the one that later runs the queued
			// calls.
			CreateControl();
		}

		/// <summary>
		/// Initializes a new instance of the NotificationWnd class.
		/// </summary>
		/// <param name="iSyncClient">
		/// Interface for synchronous ADS message.
		/// </param>
		public NotificationWnd(ITcAdsSyncClient iSyncClient)
		{
			this.iSyncClient = iSyncClient; 

			CreateControl();
		}

		#endregion // Constructor

		#region AdsNotification

		private delegate void NotificationDelegate(QueueElement[] elements);

		/// <summary>
		/// Send a windows message to the notification window.
		/// </summary>
		/// <param name="elements">
		/// notification data ADS mode IAdsNotification.
		/// </param>
		public void PostNotification(QueueElement[] elements)
		{
			if (notificationMngt != null) 
			{
				NotificationDelegate method = new NotificationDelegate(OnNotification);

				// BeginInvoke returns at once without waiting; OnNotification then runs on the
				// window's thread, so callers on background threads never block on notification
				// handling.
				this.BeginInvoke(method, new object[]{elements});
			}
		}

		/// <summary>
		/// Notifies the notification management about an arrived message.
		/// </summary>
		/// <param name="elements">
		/// notification data ADS mode IAdsNotification.
		/// </param>
		public void OnNotification(QueueElement[] elements)
		{
			if (notificationMngt != null) 
			{
				notificationMngt.OnSyncDequeue(elements);
			}
		}
		#endregion // AdsNotification

		#region ISyncClient

		private delegate void RouterNotificationDelegate(AmsRouterState state);

		public void PostRouterNotification(AmsRouterState state)
		{
			if (iSyncClient != null) 
			{
				RouterNotificationDelegate method = new RouterNotificationDelegate(OnRouterNotification);

				// Posts the router state asynchronously so OnSyncRouterNotification runs on the
				// window's owning thread.
				this.BeginInvoke(method, new object[]{state});
			}
		}

		public void OnRouterNotification(AmsRouterState state)
		{
			if (iSyncClient != null) 
			{
				iSyncClient.OnSyncRouterNotification(state);
			}
		}

		#endregion // ISyncClient
	}
}
