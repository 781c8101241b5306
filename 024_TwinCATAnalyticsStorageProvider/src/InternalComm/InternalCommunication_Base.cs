/*
 * Abstract base for internal communication objects. It holds the connection events, the log mode
 * and a disposed flag, and supplies a static factory that derived classes use to build instances.
 * CreateCommunication first asks CommunicationRegistry for a factory keyed by the requested type
 * and CommunicationType. On a miss it loads plugin assemblies from the service folder and picks
 * the first concrete subclass whose communicationType matches. Either way the new object gets its
 * log mode before it is returned, and creation failures come back as null rather than as
 * exceptions. Derived classes route trace messages through HandleCommunicationTrace, which filters
 * them by Logmode and then calls the four abstract LogTrace methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.InternalComm
{
    public abstract class InternalCommunication_Base : IDisposable
    {

        #region Events
        public event EventHandler<EventArgs> ConnectionEstablished;

        public event EventHandler<EventArgs> ConnectionClosed;
        #endregion Events

        #region Constructor - Destructor


        /// <summary>
        /// Protected, so only derived classes construct instances. The reflection path also needs
        /// each subclass to expose a public parameterless constructor.
        /// </summary>
        protected InternalCommunication_Base()
        {
        }

        #endregion Constructor - Destructor

        #region Properties
        /// <summary>
        /// Each subclass overrides this to report which communication type it implements, and
        /// CreateCommunication_Reflection compares it with the requested type to choose among
        /// candidates. Unless overridden, every instance reports InternalMQTTBroker.
        /// </summary>
        public virtual Enums.CommunicationType communicationType { get; } = Enums.CommunicationType.InternalMQTTBroker;

        public abstract string CommunicationSettings { get; }

        public abstract bool Connected { get; }

        public abstract long CommunicationTimeout { get; }

        /// <summary>
        /// Set only through SetLogMode. HandleCommunicationTrace reads its flags to decide whether
        /// send-data and notification traces are logged.
        /// </summary>
        protected ProviderSetting.DebugLogmodes Logmode { get; private set; }
        #endregion properties


        #region Methods public
        public abstract Task<bool> Connect(CancellationToken ct = default);


        public abstract Task<bool> Reconnect(CancellationToken ct);


        public abstract Task Disconnect();

        /// <summary>
        /// CreateCommunication calls this right after construction, so the log mode passed to the
        /// factory is in place before the caller gets the object.
        /// </summary>
        protected void SetLogMode(ProviderSetting.DebugLogmodes logMode)
        {
            this.Logmode = logMode;
        }
        #endregion Methods

        #region Methods protected
        /// <summary>
        /// Routes a trace by severity. Error and Warning are always forwarded, while Debug, None
        /// and any other severity pass through text filters first. Matching is done on the
        /// lowercased message text.
        /// </summary>
        protected void HandleCommunicationTrace(InternalCommunicationTraceEventArgs e)
        {
            switch (e.TraceSeverity)
            {
                case InternalCommunicationTraceSeverity.Error:
                    LogTraceError(e.Message);
                    break;

                case InternalCommunicationTraceSeverity.Warning:
                    LogTraceWarning(e.Message);
                    break;

                case InternalCommunicationTraceSeverity.Debug:
                    // Example: if Logmode lacks LMQTT, a debug trace reading "SendDataAsync ok"
                    // lowercases to text containing "senddata" and is dropped. With LMQTT set, it
                    // falls through to the notification check.
                    if(e.Message.ToLower().Contains("senddata") || e.Message.ToLower().Contains("senddataasync"))
                    {
                        if(!Logmode.HasFlag(ProviderSetting.DebugLogmodes.LMQTT))
                        {
                            return;
                        }
                    }
                    // Checked independently of the send-data test, so a message must pass both
                    // flag checks to be logged.
                    if (e.Message.ToLower().Contains("notification received") )
                    {
                        if (!Logmode.HasFlag(ProviderSetting.DebugLogmodes.Notification))
                        {
                            return;
                        }
                    }
                    LogTraceDebug(e.Message);
                    break;

                // Same filters as the Debug branch, but messages that survive go to LogTraceInfo
                // instead of LogTraceDebug.
                case InternalCommunicationTraceSeverity.None:
                default:
                    if (e.Message.ToLower().Contains("senddata") || e.Message.ToLower().Contains("senddataasync"))
                    {
                        if (!Logmode.HasFlag(ProviderSetting.DebugLogmodes.LMQTT))
                        {
                            return;
                        }
                    }
                    if (e.Message.ToLower().Contains("notification received"))
                    {
                        if (!Logmode.HasFlag(ProviderSetting.DebugLogmodes.Notification))
                        {
                            return;
                        }
                    }
                    LogTraceInfo(e.Message);
                    break;

            }
        }

        /// <summary>
        /// Never throws. Any exception, including one raised by the registry's Create or by a
        /// constructor, is logged as a warning and turned into null, so callers must check the
        /// result.
        /// </summary>
        protected static T CreateCommunication<T>( Enums.CommunicationType communicationType = Enums.CommunicationType.InternalMQTTBroker, ProviderSetting.DebugLogmodes logMode = ProviderSetting.DebugLogmodes.None) where T : InternalCommunication_Base
        {
            try
            {
                T result;
                bool registryMiss = false;

                // Registered factories take precedence, and reflection is only the fallback. The
                // key uses typeof(T), so an entry registered under a different base type does not
                // match this request.
                if (CommunicationRegistry.IsRegistered<T>(communicationType))
                {
                    ASP_Logging.LogStorageDebug($"Creating {typeof(T).Name} from Registry ({communicationType})", "", "");
                    result = CommunicationRegistry.Create<T>(communicationType);
                }
                else
                {
                    ASP_Logging.LogStorageDebug($"No registry entry found for {typeof(T).Name} ({communicationType}), falling back to reflection", "", "");
                    result = CreateCommunication_Reflection<T>(communicationType);
                    registryMiss = true;
                }

                // Reflection returns null when nothing matches. In that case no log mode is set
                // and null is passed back to the caller.
                if (result != null)
                {
                    result.SetLogMode(logMode);

                    // Logs only when the registry missed before reflection ran but reports an
                    // entry now. This method registers nothing itself.
                    if (registryMiss && CommunicationRegistry.IsRegistered<T>(communicationType))
                    {
                        ASP_Logging.LogStorageDebug(
                            $"{typeof(T).Name} auto-registered during reflection, next call will be fast",
                            "", "");
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Error creating Communication of type '{typeof(T)}': " + ex.Message, "");
                return default(T);
            }
        }

        /// <summary>
        /// Scans each immediate subfolder of the service folder's InternalCommunications directory
        /// for DLLs whose name starts with TwinCAT.Analytics.StorageProvider.InternalCommunication,
        /// loads them, and returns the first concrete subclass of T whose communicationType
        /// matches. It returns null if the folder is missing, if nothing matches, or if anything
        /// outside the per-file load throws.
        /// </summary>
        private static T CreateCommunication_Reflection<T>(Enums.CommunicationType communicationType = Enums.CommunicationType.InternalMQTTBroker) where T : InternalCommunication_Base
        {
            try
            {
                List<Assembly> allAssemblies = new List<Assembly>();

                string thePath = System.IO.Path.Combine(TwinCAT.Analytics.StorageProvider.Helper.Definitions.ASPDefinitions.sServiceFolder, "InternalCommunications");
                if (!System.IO.Directory.Exists(thePath))
                {
                    ASP_Logging.LogStorageWarning($"InternalCommunications folder not found: {thePath}", "");
                    return default(T);
                }

                foreach (string dir in System.IO.Directory.EnumerateDirectories(thePath))
                {
                    // The prefix is combined with the folder path, so it tests the file name
                    // inside that folder. For example,
                    // dir\TwinCAT.Analytics.StorageProvider.InternalCommunication.X.dll qualifies
                    // and dir\Other.dll does not.
                    foreach (string filePath in System.IO.Directory.GetFiles(dir)
                                 .Where(x => x.StartsWith(System.IO.Path.Combine(dir, "TwinCAT.Analytics.StorageProvider.InternalCommunication")) && x.EndsWith(".dll")))
                    {
                        // A file that fails to load is logged and skipped, so the remaining
                        // plugins still load.
                        try
                        {
                            allAssemblies.Add(Assembly.LoadFrom(filePath));
                            ASP_Logging.LogStorageDebug($"Loaded assembly: {System.IO.Path.GetFileName(filePath)}", "", "");
                        }
                        catch (Exception ex)
                        {
                            ASP_Logging.LogStorageWarning($"Failed to load assembly {filePath}: {ex.Message}", "");
                        }
                    }
                }

                foreach (Assembly assembly in allAssemblies)
                {
                    // IsSubclassOf excludes T itself. If GetTypes throws for one assembly, the
                    // outer catch ends the whole search and the method returns null.
                    foreach (Type type in assembly.GetTypes()
                                 .Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(T))))
                    {
                        // Only types with a public parameterless constructor are considered;
                        // others are skipped without logging.
                        var constructor = type.GetConstructor(Type.EmptyTypes);
                        if (constructor == null) continue;

                        // A candidate must be instantiated before its communicationType can be
                        // read, so constructor side effects run for every candidate examined
                        // before a match is found.
                        var instance = (T)constructor.Invoke(null);
                        if (instance.communicationType == communicationType)
                        {
                            ASP_Logging.LogStorageDebug($"Found matching type via reflection: {type.Name}", "", "");
                            return instance;
                        }

                        // Candidates that do not match are disposed at once. The search follows
                        // directory and type enumeration order, so the first match wins if several
                        // implementations share a communicationType.
                        instance?.Dispose();
                    }
                }

                ASP_Logging.LogStorageWarning($"No implementation found for {typeof(T).Name} with {communicationType}", "");
                return default(T);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Reflection-based creation failed: {ex.Message}", "", "");
                return default(T);
            }
        }

        /// <summary>
        /// Logs the thread-pool status, then re-raises ConnectionClosed with the sender it received
        /// rather than with this instance.
        /// </summary>
        protected void OnCommClientConnectionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageDebug($"Connection closed ({this.GetType().Name}). {ASP_Logging.GetThreadPoolStatus()}", "", "");
            this.ConnectionClosed?.Invoke(sender, e);
        }

        /// <summary>
        /// Forwards to ConnectionEstablished with the original sender and arguments.
        /// </summary>
        protected void OnCommClientConnectionEstablished(object sender, EventArgs e)
        {
            this.ConnectionEstablished?.Invoke(sender, e);
        }

        /// <summary>
        /// Derived classes call this at the start of operations that must not run after Dispose.
        /// </summary>
        protected void ThrowIfDisposed()
        {
            if (_disposedValue)
            {
                throw new ObjectDisposedException(this.GetType().Name);
            }
        }

        #region Methods - Protected


        /// <summary>
        /// Only records disposal. Overrides release their own resources and call this base so that
        /// ThrowIfDisposed starts failing; repeated calls change nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;
            }
        }

        protected abstract void LogTraceError(string message);

        protected abstract void LogTraceWarning(string message);

        protected abstract void LogTraceDebug(string message);

        protected abstract void LogTraceInfo(string message);

        #endregion

        #endregion


        #region Methods - Public

        /// <summary>
        /// Entry point of the dispose pattern; the virtual overload does the actual work.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion


        #region Fields
        /// <summary>
        /// Set once by Dispose(bool) and never cleared.
        /// </summary>
        private bool _disposedValue;
        #endregion


    }
}
