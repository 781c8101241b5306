/*
 * Hosts the shared ADS session set for the plug-in host and exposes its communication settings as
 * editable properties. The constructor may override the router loopback endpoint from environment
 * variables. OnStartupComplete then composes the session providers and builds the AdsSessions,
 * OnStartupCompleted connects it, and OnDisconnection disposes it. Between those points each
 * instance setting forwards to _sessions; before startup and after disposal getters return zero or
 * None and setters are ignored, while Sessions throws instead. Static Default* members report
 * AdsSessions defaults, and two helper types turn online modes into display strings and
 * millisecond strings into TimeSpan values for the property grid.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Net;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ams;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;
using TwinCAT.Utilities.Properties;

namespace TwinCAT.Services
{
	/// <summary>
	/// The communication management component
	/// </summary>
	[Export(typeof(ICommunicationService))]
	[PartCreationPolicy(CreationPolicy.Shared)]
    [PlugInExport("TwinCAT.CommunicationService", "1.0", "{D06D8080-2A6B-446c-A146-535E2F529969}")]
    public class CommunicationService : SingletonPlugIn<CommunicationService>, ICommunicationService, IDisposable
    {
		#region | Constants |

        /// <summary>
        /// The well-known service name.
        /// </summary>
        protected const string DEFAULT_PROVIDERNAME = "Ads";
		#endregion

		#region | Fields |

		/// <summary>
		/// AdsSessions used for communication
		/// </summary>
		AdsSessions _sessions;
        #endregion

        #region | Construction |


        /// <summary>
        /// Default constructor.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public CommunicationService()
        {
            selfRegistering = true;

            // Check for and read settings from environment variables
            string loopbackAddress = Environment.GetEnvironmentVariable("AmsConfiguration__LoopbackAddress");
            string loopbackPort = Environment.GetEnvironmentVariable("AmsConfiguration__LoopbackPort");

            // Either variable alone is enough; when neither is set the router endpoint is left
            // untouched. A value that fails to parse leaves address null or port 0, which fall
            // back to defaults below, so a bad value never throws here.
            if ((loopbackAddress != null) || (loopbackPort != null))
            {
                IPAddress? address = null;
                int port = 0;

                if (loopbackAddress != null)
                {
                    IPAddress.TryParse(loopbackAddress, out address);
                }

                if (loopbackPort != null)
                {
                    int.TryParse(loopbackPort, out port);
                }

                // Example: with only AmsConfiguration__LoopbackPort set to "5000" the endpoint
                // becomes IPAddress.Loopback on port 5000; a port of "abc" or "0" both end as
                // AmsConfiguration.DefaultRouterPort.
                if (address == null)
                {
                    address = IPAddress.Loopback;
                }

                if (port == 0)
                {
                    port = AmsConfiguration.DefaultRouterPort;
                }

                // This writes a static AmsConfiguration setting, so it affects the whole process
                // and is repeated each time this class is constructed.
                AmsConfiguration.RouterLoopbackEndPoint = new IPEndPoint(address, port);
            }
        }
        /// <summary>
        /// Destructor makes sure unmanaged resources are released.
        /// </summary>
        ~CommunicationService()
        {
            // Passing false skips the session release in Dispose(bool), so the finalizer itself
            // releases nothing.
            Dispose(false);
        }

        #endregion

        #region | Properties |

		/// <summary>
		/// Gets the communication management components service name.
		/// </summary>
		/// <value>The name of the service.</value>
		[Browsable(false)]
        public static string ServiceName
        {
			get
			{
                string name;
                Version version;
                Guid? guid;

                // Version and guid from the lookup are discarded; when TryGetPlugInMetadata finds
                // nothing for this type the result is string.Empty rather than null.
                if (PlugIn.TryGetPlugInMetadata(typeof(CommunicationService), out name, out version, out guid))
                {
                    return name;
                }

                return string.Empty;
            }
		}

        #endregion

        #region | singleton PlugIn Overrides |

        /// <summary>
        /// Adds nothing to the base class behavior.
        /// </summary>
        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            base.OnConnection(componentContainer, connectReason, progress);
        }

        /// <summary>
        /// First of the two startup callbacks. Reading SessionCompositionContainer forces the lazy
        /// provider composition (its return value is not needed). The session set is then created
        /// with the current static DefaultOnlineMode, so that value must be assigned before this
        /// runs to take effect.
        /// </summary>
        public override void OnStartupComplete(IProgressProvider progress)
        {

            // Initialize the communication infrastructure
            SessionCompositionContainer.GetProvider(DEFAULT_PROVIDERNAME);

            // Create default AdsSessions
            _sessions = new AdsSessions(CommunicationService.DefaultOnlineMode, this);

			// The base call comes last, after _sessions exists.
			base.OnStartupComplete(progress);
		}

        /// <summary>
        /// Relies on OnStartupComplete having already created _sessions; if this runs first,
        /// _sessions is null and the call throws NullReferenceException.
        /// </summary>
        public override void OnStartupCompleted(IProgressProvider progress)
        {
            // Connect the default AdsSessions
            _sessions.Connect();

			base.OnStartupCompleted(progress);
        }

        /// <summary>
        /// Disposes first, so the sessions are disconnected and dropped before the base class
        /// handles disconnection. Afterwards the settings properties fall back to their zero values
        /// and Sessions throws PlugInNotReadyException.
        /// </summary>
        public override void OnDisconnection(IProgressProvider progress)
        {
            Dispose();

			base.OnDisconnection(progress);
        }

        #endregion

        #region | ICommunicationService Members |

		[Browsable(false)]
        public AdsSessions Sessions
        {
			// Unlike the settings properties, this throws PlugInNotReadyException through
			// EnsureSessions before startup or after disposal instead of returning a fallback.
			get { return this.EnsureSessions(); }
        }

        /// <summary>
        /// Static and shared by all instances; in this class it is read only when OnStartupComplete
        /// builds the sessions.
        /// </summary>
        public static OnlineModeType DefaultOnlineMode
        {
			get { return CommunicationService._defaultOnlineMode; }
            set { CommunicationService._defaultOnlineMode = value; }
        }

        public OnlineModeType OnlineMode
        {
			// None here means no session set exists, which is the case before startup or after
			// disposal.
			get
            {
                if (_sessions != null) {
                    return _sessions.OnlineMode;
                }

                return OnlineModeType.None;
            }
            set
            {
                // Writes made before startup or after disposal are dropped silently and raise no
                // event.
                if (_sessions == null) {
                    return;
                }

                OnlineModeType oldMode = OnlineModeType.Offline;
                OnlineModeType newMode = value;

                // Only the read of the old mode is taken under lock(this); the write and the event
                // below run outside the lock.
                lock (this)
                {
                    oldMode = _sessions.OnlineMode;
                }

                // Setting the current mode again does nothing. Example: All to All raises no
                // event, while All to Offline updates the sessions and raises OnlineModeChanged
                // with (All, Offline).
                if (oldMode != newMode)
                {
                    _sessions.OnlineMode = value;

                    OnOnlineModeChanged(oldMode, newMode);
                }
            }
        }

        void OnOnlineModeChanged(OnlineModeType oldMode, OnlineModeType newMode)
        {
            // The event runs on the thread that set OnlineMode; with no subscribers nothing
            // happens.
            if (OnlineModeChanged != null)
            {
                OnlineModeChanged(this, new OnlineModeChangedEventArgs(oldMode, newMode));
            }
        }

		/// <summary>
		/// Occurs when [online mode changed].
		/// </summary>
		public event EventHandler<OnlineModeChangedEventArgs> OnlineModeChanged;

		/// <summary>
		/// This and the other static Default* members only report AdsSessions defaults and do not
		/// follow changes made to the instance settings.
		/// </summary>
		[Browsable(false)]
        public static TimeSpan DefaultReconnectionWaitTime
        {
            get { return AdsSessions.DefaultReconnectionWaitTime; }
        }

		/// <summary>
		/// This and the instance settings below share one pattern: forward to _sessions when it
		/// exists, otherwise return TimeSpan.Zero (or 0) and ignore writes.
		/// MillisecondsTimeConverter makes the property grid show and accept whole milliseconds,
		/// and LocalizedDescription takes the help text from resources.
		/// </summary>
		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("ReconnectionWaitTime_Description")]
		public TimeSpan ReconnectionWaitTime
		{
			get { if (_sessions != null) return _sessions.ReconnectionWaitTime; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.ReconnectionWaitTime = value; }
		}

		[Browsable(false)]
        public static TimeSpan DefaultCommunicationTimeout
        {
            get { return AdsSessions.DefaultCommunicationTimeout; }
        }

		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("CommunicationTimeout_Description")]
		public TimeSpan CommunicationTimeout
		{
			get { if (_sessions != null) return _sessions.CommunicationTimeout; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.CommunicationTimeout = value; }
		}

		[Browsable(false)]
        public static TimeSpan DefaultShortCommunicationTimeout
        {
            get { return AdsSessions.DefaultShortCommunicationTimeout; }
        }

		/// <summary>
		/// Gets or sets the default communication timeout for some non-critical and
        /// short living requests.
        /// </summary>
		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("ShortCommunicationTimeout_Description")]
        public TimeSpan ShortCommunicationTimeout
		{
			get { if (_sessions != null) return _sessions.ShortCommunicationTimeout; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.ShortCommunicationTimeout = value; }
		}

		[Browsable(false)]
        public static TimeSpan DefaultGetStateTimeout
        {
            get { return AdsSessions.DefaultGetStateTimeout; }
        }

		[Browsable(false)]
		public static TimeSpan DefaultGetStateLocalTimeout
        {
			get { return AdsSessions.DefaultGetStateLocalTimeout; }
        }

		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("GetStateTimeout_Description")]
		public TimeSpan GetStateTimeout
		{
			get { if (_sessions != null) return _sessions.GetStateTimeout; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.GetStateTimeout = value; }
		}

		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("GetStateLocalTimeout_Description")]
		public TimeSpan GetStateLocalTimeout
		{
			get { if (_sessions != null) return _sessions.GetStateLocalTimeout; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.GetStateLocalTimeout = value; }
		}

		public static TimeSpan DefaultDiscoveryDuration
        {
            get { return AdsSessions.DefaultDiscoveryDuration; }
        }

        public static TimeSpan DefaultCancelDiscoveryTimeout
        {
            // A fixed two seconds; it is the only default here not taken from AdsSessions.
            get { return new TimeSpan(0,0,2); }
        }

		[Category("Communication")]
		[TypeConverter (typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("DiscoveryDuration_Description")]
		public TimeSpan DiscoveryDuration
		{
			get { if (_sessions != null) return _sessions.DiscoveryDuration; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.DiscoveryDuration = value; }
		}

        public static TimeSpan DefaultSingleDiscoveryDuration
        {
            get { return AdsSessions.DefaultSingleDiscoveryDuration; }
        }

        [Category("Communication")]
        [TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("SingleDiscoveryDuration_Description")]
        public TimeSpan SingleDiscoveryDuration
        {
            get { if (_sessions != null) return _sessions.SingleDiscoveryDuration; else return TimeSpan.Zero; }
            set { if (_sessions != null) _sessions.SingleDiscoveryDuration = value; }
        }

        [Browsable(false)]
        public static TimeSpan DefaultRoutesCheckCycleTime
        {
            get { return AdsSessions.DefaultRoutesCheckCycleTime; }
        }

		[Category("Communication")]
		[TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("RoutesCheckCycleTime_Description")]
		public TimeSpan RoutesCheckCycleTime
		{
			get { if (_sessions != null) return _sessions.RoutesCheckCycleTime; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.RoutesCheckCycleTime = value; }
		}

		[Browsable(false)]
        public static TimeSpan DefaultLocalCommunicationTimeout
        {
            get { return AdsSessions.DefaultLocalCommunicationTimeout; }
        }

        [Category("Communication")]
        [TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("LocalCommunicationTimeout_Description")]
        public TimeSpan LocalCommunicationTimeout
        {
            get { if (_sessions != null) return _sessions.LocalCommunicationTimeout; else return TimeSpan.Zero; }
            set { if (_sessions != null) _sessions.LocalCommunicationTimeout = value; }
        }

        [Browsable(false)]
        public static TimeSpan DefaultDiscoveryRequestTimeout
        {
            get { return AdsSessions.DefaultDiscoveryRequestTimeout; }
        }

        [Category("Communication")]
        [TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("DiscoveryRequestTimeout_Description")]
        public TimeSpan DiscoveryRequestTimeout
        {
            get { if (_sessions != null) return _sessions.DiscoveryRequestTimeout; else return TimeSpan.Zero; }
            set { if (_sessions != null) _sessions.DiscoveryRequestTimeout = value; }
        }

        [Browsable(false)]
        public static TimeSpan DefaultRestartTwinCATTimeout
        {
            get { return AdsSessions.DefaultRestartTwinCATTimeout; }
        }

        [Category("Communication")]
        [TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("RestartTwinCATTimeout_Description")]
        public TimeSpan RestartTwinCATTimeout
        {
            get { if (_sessions != null) return _sessions.RestartTwinCATTimeout; else return TimeSpan.Zero; }
            set { if (_sessions != null) _sessions.RestartTwinCATTimeout = value; }
        }

		/// <summary>
		/// Retries are a plain count, so no millisecond converter applies to this one or to
		/// CommunicationRetries.
		/// </summary>
		[Browsable(false)]
		public static int DefaultCommunicationRetries
		{
			get { return AdsSessions.DefaultCommunicationRetries; }
		}

		[Category("Communication")]
        [LocalizedDescription("CommunicationRetries_Description")]
		public int CommunicationRetries
		{
			// Returns 0 before startup or after disposal, the counterpart of TimeSpan.Zero for the
			// timeouts.
			get { if (_sessions != null) return _sessions.CommunicationRetries; else return 0; }
			set { if (_sessions != null) _sessions.CommunicationRetries = value; }
		}

		[Browsable(false)]
		public static TimeSpan DefaultCommunicationRetryTimeout
		{
			get { return AdsSessions.DefaultCommunicationRetryTimeout; }
		}

		[Category("Communication")]
		[TypeConverter(typeof(MillisecondsTimeConverter))]
        [LocalizedDescription("CommunicationRetryTimeout_Description")]
		public TimeSpan CommunicationRetryTimeout
		{
			get { if (_sessions != null) return _sessions.CommunicationRetryTimeout; else return TimeSpan.Zero; }
			set { if (_sessions != null) _sessions.CommunicationRetryTimeout = value; }
		}
        #endregion

        #region | IDisposable Members |

        /// <summary>Track whether Dispose has been called.</summary>
        protected bool disposed = false;

        /// <summary>
        /// Implements IDisposable.
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            // The flag turns a second Dispose call into a no-op. It is set only after
            // Dispose(true) returns, so an exception there leaves it false and finalization still
            // pending.
            if (!disposed)
            {
                // Call user method to release user resources
                Dispose(true);
                
                // Make sure this method is not called multiple times
                disposed = true;

                // Take this object off the finalization queue and prevent finalization code for this
                // object from executing a second time.
                System.GC.SuppressFinalize(this);
            }

        }

        /// <summary>
        /// Dispose(bool disposing) executes in two distinct scenarios.
        /// If disposing equals true, the method has been called directly
        /// or indirectly by a user's code. Managed and unmanaged resources
        /// can be disposed.
        /// If disposing equals false, the method has been called by the
        /// runtime from inside the finalizer and you should not reference
        /// other objects. Only unmanaged resources can be disposed.
        /// </summary>
        /// <param name="disposing">The disposing.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Only the managed path releases anything: disconnect, dispose, then null the field.
            // Nulling makes the properties fall back and lets a repeated call find nothing to
            // release.
            if (disposing)
            {
                if (_sessions != null) {
                    _sessions.Disconnect(true);

                    _sessions.Dispose();
                    _sessions = null;
                }
            }
        }
        #endregion

        #region AdsSessions Helpers
        
        /// <summary>
        /// Used by Sessions and by OwnedSessionAdder. It throws PlugInNotReadyException carrying
        /// this plug-in when called before OnStartupComplete or after disposal.
        /// </summary>
        public AdsSessions EnsureSessions()
        {
			if (_sessions == null)
                throw new PlugInNotReadyException(this);

			return _sessions;
        }

		/// <summary>
		/// AmsSessionProviderComposition (or CommunicationComposition.)
		/// </summary>
        public static SessionProviderComposition SessionCompositionContainer
        {
            get
            {
                // Builds the composition lazily, once per process, without a lock. The field is
                // assigned before Compose, so if Compose throws, the error is traced and rethrown
                // but that instance stays cached and later calls return it without composing
                // again.
                if (s_providerComposition == null)
                {
                    try
                    {
                        s_providerComposition = new SessionProviderComposition();

                        s_providerComposition.Compose();

                        UtilitiesModule.Trace.TraceInformation("SessionProviderComposition successfully composed!");
                    }
                    catch(Exception ex)
                    {
                        UtilitiesModule.Trace.TraceError(ex);

                        throw;
                    }
                }
                return s_providerComposition;
            }
        }
        #endregion


        /// <summary>
        /// Starts as All until DefaultOnlineMode is assigned.
        /// </summary>
        static OnlineModeType _defaultOnlineMode = OnlineModeType.All;
        static SessionProviderComposition s_providerComposition = null;
	}

    /// <summary>
    /// Maps the three named online modes to localized resource strings for display; any other
    /// value, None included, throws NotImplementedException.
    /// </summary>
    public static class OnlineModeTypeConverter
    {
        public static string ToString(OnlineModeType onlineMode)
        {
            switch (onlineMode)
            {
                case OnlineModeType.All:
                    return Resources.OnlineModeTypeConverter_All;
                case OnlineModeType.Offline:
                    return Resources.OnlineModeTypeConverter_Offline;
                case OnlineModeType.OnlyLocal:
                    return Resources.OnlineModeTypeConverter_OnlyLocal;
                default:
                    throw new NotImplementedException();
            }
        }
    }

    /// <summary>
    /// Converts a positive millisecond value to a TimeSpan object.
    /// </summary>
    public class MillisecondsTimeConverter : TypeConverter
    {
        /// <summary>
        /// Returns whether this converter can convert an object of the given type to the type of this converter, using the specified context.
        /// </summary>
        /// <param name="context">Provides a format context</param>
        /// <param name="sourceType">The type to convert from.</param>
        /// <returns>true if this object can perform the conversion; otherwise, false.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        {
            // Strings are accepted; any other source type defers to the base TypeConverter.
            if (sourceType == typeof(string)) {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
        {
            // Parses whole milliseconds with CultureInfo.CurrentCulture, whatever culture argument
            // is passed. For example, "1500" becomes a TimeSpan of 1.5 seconds, while "1.5" or
            // non-numeric text throws FormatException from int.Parse.
            if (value is string) {
                int timeInMs = int.Parse((string)value, System.Globalization.CultureInfo.CurrentCulture);

                return new TimeSpan(0, 0, 0, 0, timeInMs);
            }

            return base.ConvertFrom(context, culture, value);
        }

        public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
        {
            // Casts TotalMilliseconds to int, dropping the fraction, so 1500.7 ms shows as "1500".
            // A null value or a non-string target goes to the base converter.
            if (destinationType == typeof(string) && value != null) {
                return ((int)((TimeSpan)value).TotalMilliseconds).ToString(System.Globalization.CultureInfo.CurrentCulture);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
