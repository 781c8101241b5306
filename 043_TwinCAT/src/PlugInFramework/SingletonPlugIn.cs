/*
 * Keeps one lazily created instance of each plugin type T in a static field per closed generic
 * type, and ties its creation to registration and startup. Both constructors store the new object
 * in that field and refuse a second one while it is set. Because of this, GetInstance only
 * constructs T through Activator and then reads the field back. Instance and GetInstanceOrThrow go
 * through GetInstance, which registers and starts the instance on first creation and refuses while
 * the service container is shutting down. Any failure during that first creation clears the field,
 * so the next call starts over.
 */
namespace TwinCAT.PlugInFramework
{
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.ComponentModel;
    using Microsoft.Extensions.Logging;
    using TwinCAT.Core;
    using TwinCAT.Utilities;

    /// <summary>
    /// This abstract class represents a singleton PlugIn. 
    /// </summary>
    /// <typeparam name="T">Singleton PlugIn type</typeparam>
    public abstract class SingletonPlugIn<T> : PlugIn where T : SingletonPlugIn<T>, new()
    {
        // Counter of plugin instantiations
        static int count = 0;

        // Static instance
        private static T _instance;

        /// <summary>
        /// Returned by IsSelfRegistering. SimpleServiceContainer.Add reads that value to skip its
        /// already-registered warning, and GetInstance registers a self-registering instance even
        /// without forceRegister.
        /// </summary>
        protected bool selfRegistering = true;

        // Protected accessor constructor
        protected SingletonPlugIn() : base()
        {
            // Constructing the same T again throws while an instance is stored; ClearInstance or a
            // failed GetInstance must reset the field first.
            if (IsInstantiated)
                throw new SingletonAlreadyInstantiatedException(this.GetType());

            // GetInstance relies on this assignment: it drops the object Activator returns and
            // reads this field instead.
            SingletonPlugIn<T>._instance = (T)this;
            count++;
            tracePlugIn.TraceInformation("SingletonPlugIn '{0}' instantiated", Dump());
        }//SingletonPlugIn

        // Protected accessor constructor
        protected SingletonPlugIn(string name, System.Guid guid, System.Version version)
            : base(name, guid, version)
        {
            if (IsInstantiated)
                throw new SingletonAlreadyInstantiatedException(this.GetType());

            SingletonPlugIn<T>._instance = (T)this;
            count++;

            tracePlugIn.TraceVerbose("SingletonPlugIn '{0}' instantiated", Dump());
        }//SingletonPlugIn

        [Browsable(false)]
        public override bool IsSelfRegistering
        {
            get { return selfRegistering; }
        }//IsSelfRegistering

        /// <summary>
        ///  Returns the singleton instance.
        /// </summary>
        /// <remarks>
        /// The instance is registered with the PlugInService
        /// </remarks>
        [Browsable(false)]
        public static T Instance
        {
            get
            {
                // Returns null instead of throwing while the container is shutting down or after
                // it has shut down.
                if (!ServiceContainer.Instance.IsShuttingDown && !ServiceContainer.Instance.IsShutDown)
                    return SingletonPlugIn<T>.GetInstance(forceRegister: true, forceStartup: true);
                return null;
            }
        }//Instance

        /// <summary>
        /// Attempts to get the instance of this service or throws.
        /// </summary>
        /// <exception cref="PlugInNotReadyException">PlugIn is available but not ready</exception>
        /// <exception cref="PlugInNotFoundException">Not available in any state, maybe not registered</exception>
        /// <returns>Instance</returns>
        public static T GetInstanceOrThrow()
        {
            if (!ServiceContainer.Instance.IsShuttingDown && !ServiceContainer.Instance.IsShutDown)
                return SingletonPlugIn<T>.GetInstance(forceRegister: true, forceStartup: true);

            // Reached only during or after container shutdown. The remaining steps just choose
            // which exception explains why no instance is handed out.
            if (!PlugIn.TryGetPlugInMetadata(typeof(T), out var serviceName, out var serviceVersion, out var serviceGuid))
                throw new PlugInMetadataNotFoundException();

            // A plugin still listed under T's metadata name exists but cannot be used now.
            if (ServiceContainer.Instance.TryGetService(serviceName!, out var naturalPlugIn))
                throw new PlugInNotReadyException(naturalPlugIn);

            throw new PlugInNotFoundException(serviceName);
        }//GetInstanceOrThrow

        /// <summary>
        /// Resets only the static field, without unregistering or shutting down the plugin;
        /// afterwards the constructors accept a new T.
        /// </summary>
        public void ClearInstance()
        {
            SingletonPlugIn<T>._instance = null;
        }

        /// <summary>
        /// Check wether the singleton has been instantiated.
        /// </summary>
        [Browsable(false)]
        public static bool IsInstantiated
        {
            get
            {
                return SingletonPlugIn<T>._instance != null;
            }
        }//IsInstantiated

        /// <summary>
        /// Get the singleton instance
        /// </summary>
        /// <param name="forceRegister">Will force self registration if necessary</param>
        /// <param name="forceStartup">Will force the plugIn startup if necessary</param>
        public static T GetInstance(bool forceRegister, bool forceStartup)
        {
            // This check sits outside the try, so this ErrorException reaches the caller
            // unwrapped.
            if (ServiceContainer.Instance.IsShuttingDown || ServiceContainer.Instance.IsShutDown)
                throw new ErrorException("Service container is shutting down");

            try
            {
                // Registration and startup run only on the call that finds no instance. Once the
                // field is set, later calls return it as it is, even if a direct constructor call
                // built it and it was never registered.
                if (SingletonPlugIn<T>._instance == null)
                {
                    // The lock covers only construction; _instance is checked again inside it so
                    // only one thread constructs.
                    lock (ServiceContainer.Instance)
                    {
                        // Uses the parameterless constructor required by the new() constraint; the
                        // return value is dropped because the constructor already stored itself.
                        if (SingletonPlugIn<T>._instance == null)
                            Activator.CreateInstance<T>();
                    }

                    // Registers when forceRegister is true, as Instance and GetInstanceOrThrow
                    // pass, or when the plugin is self-registering. The Registered check skips a
                    // plugin that is already registered.
                    if (forceRegister || SingletonPlugIn<T>._instance.selfRegistering)
                    {
                        if (!SingletonPlugIn<T>._instance.Registered)
                        {
                            SingletonPlugIn<T>._instance.logger?.LogDebug("PlugIn {PlugIn} RegisterPlugIn ...", SingletonPlugIn<T>._instance.Dump());
                            SingletonPlugIn<T>._instance.RegisterPlugIn();
                            SingletonPlugIn<T>._instance.logger?.LogDebug("PlugIn {PlugIn} RegisterPlugIn finished", SingletonPlugIn<T>._instance.Dump());
                        }
                    }

                    // Startup runs only for a registered plugin that is not shutting down, not
                    // starting up and not ready. Its progress goes to a NullProgress that no
                    // caller sees.
                    if (forceStartup && SingletonPlugIn<T>._instance.Registered && !SingletonPlugIn<T>._instance.IsPlugInShuttingDown && !SingletonPlugIn<T>._instance.IsStartingUp && !SingletonPlugIn<T>._instance.IsPlugInReady)
                    {
                        SingletonPlugIn<T>._instance.logger?.LogDebug("PlugIn {PlugIn} StartupPlugIn ...", SingletonPlugIn<T>._instance.Dump());
                        SingletonPlugIn<T>._instance.StartupPlugIn(new NullProgress());
                        SingletonPlugIn<T>._instance.logger?.LogDebug("PlugIn {PlugIn} StartupPlugIn finished", SingletonPlugIn<T>._instance.Dump());
                    }
                }
            }
            catch (TargetInvocationException tiex)
            {
                // Activator wraps exceptions thrown in T's constructor in
                // TargetInvocationException, so this branch reports the inner exception. A null
                // field means the constructor failed before storing itself, so the type name is
                // used in place of Dump.
                PlugInException exception;

                if (SingletonPlugIn<T>._instance != null)
                {
                    exception = new PlugInException(
                    string.Format(CultureInfo.CurrentCulture, "PlugIn '{0}' startup failed with the following error: {1}", SingletonPlugIn<T>._instance.Dump(), tiex.InnerException?.Message), typeof(T).Name, tiex.InnerException);
                    SingletonPlugIn<T>._instance.logger?.LogError(exception, "PlugIn '{PlugIn}' startup failed!", SingletonPlugIn<T>._instance.Dump());
                }
                else
                {
                    exception = new PlugInException(
                            string.Format(CultureInfo.CurrentCulture, "PlugIn '{0}' startup failed with the following error: {1}", typeof(T).Name, tiex.InnerException?.Message), typeof(T).Name, tiex.InnerException);
                }
                    
                // Clearing the field lets a later call construct T again instead of returning a
                // half-initialized instance.
                SingletonPlugIn<T>._instance = null;
                throw exception;
            }
            catch (Exception ex)
            {
                // Covers failures in RegisterPlugIn, StartupPlugIn or the logging around them;
                // these arrive unwrapped, so ex itself becomes the inner exception.
                PlugInException exception;
                if (SingletonPlugIn<T>._instance != null)
                {
                    exception = new PlugInException(
                        string.Format(CultureInfo.CurrentCulture, "PlugIn '{0}' startup failed with the following error: {1}", SingletonPlugIn<T>._instance.Dump(), ex.Message), typeof(T).Name, ex);
                    SingletonPlugIn<T>._instance.logger?.LogError(exception, "PlugIn '{PlugIn}' startup failed!", SingletonPlugIn<T>._instance.Dump());
                }
                else
                {
                    exception = new PlugInException(
                        string.Format(CultureInfo.CurrentCulture, "PlugIn '{0}' startup failed with the following error: {1}", typeof(T).Name, ex.Message), typeof(T).Name, ex);
                }

                SingletonPlugIn<T>._instance = null;
                throw exception;
            }

            // This is either the instance created above or one that already existed.
            return SingletonPlugIn<T>._instance;
        }//GetInstance

        /// <summary>
        /// Overrideable plugIn registration method.
        /// </summary>
        protected override bool OnRegister()
        {
            // Only defers to PlugIn.OnRegister.
            return base.OnRegister();
        }//OnRegister

        /// <summary>
        /// Overridable connection method
        /// </summary>
        /// <param name="componentContainer">Service component container</param>
        /// <param name="connectReason">A <see cref="ConnectReason"/></param>
        /// <param name="progress">Progress</param>
        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            // Only defers to the base connection logic.
            base.OnConnection(componentContainer, connectReason, progress);
        } //OnConnection
    } //SingletonPlugIn
}
