using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;
using TwinCAT.Utilities;

namespace TwinCAT.Services
{
    /// <summary>
    /// SymbolsService class.
    /// </summary>
    public class SymbolsService : SingletonPlugIn<SymbolsService>, ISymbolsService
    {
        /// <summary>
        /// Property <see cref="ServiceName">ServiceName</see> stores the plug-in's name.
        /// </summary>
        public static string ServiceName = "TwinCAT.SymbolsService";
        /// <summary>
        /// Property <see cref="ServiceGuid">ServiceGuid</see> stores the plug-in's unique ID.
        /// </summary>
        public static Guid ServiceGuid = new Guid("{782961FB-154E-4FD4-8C98-076B7106F6AB}");
        /// <summary>
        /// Property <see cref="ServiceVersion">ServiceVersion</see> stores the plug-in's version.
        /// </summary>
        public static Version ServiceVersion = new Version(1, 0);

        /// <summary>
        /// Keeps the providers in the order they were added; Providers exposes this list, so it
        /// must stay in step with _dict.
        /// </summary>
        List<ISymbolProvider> _list = new List<ISymbolProvider>();
        /// <summary>
        /// Keyed by each loader's ImageBaseAddress, so only one provider can be held per device
        /// address.
        /// </summary>
        Dictionary<AmsAddress, ISymbolProvider> _dict = new Dictionary<AmsAddress, ISymbolProvider>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SymbolsService"/> class.
        /// </summary>
        public SymbolsService()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            // The plug-in registers itself with the container rather than waiting for an outside
            // registration.
            this.selfRegistering = true;
        }

        /// <summary>
        /// Called when this plug-in is activated.
        /// </summary>
        /// <param name="componentContainer">Reference to the <see cref="IServiceContainer">component container</see>.</param>
        /// <param name="connectReason">Reason this plug-in is activated.</param>
        /// <param name="progress">User interface feedback.</param>
        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            base.OnConnection(componentContainer, connectReason, progress);
        }

        /// <summary>
        /// Interface method, called when the container is startup complete.
        /// </summary>
        /// <param name="progress">Progress monitor.</param>
        public override void OnStartupComplete(IProgressProvider progress)
        {
            base.OnStartupComplete(progress);
        }

        /// <summary>
        /// Interface method, called when the container is startup completed.
        /// </summary>
        /// <param name="progress">Progress monitor.</param>
        public override void OnStartupCompleted(IProgressProvider progress)
        {
            base.OnStartupCompleted(progress);
        }

        /// <summary>
        /// Called when the <see cref="IPlugIn">plug-in</see> container is started up.
        /// </summary>
        protected override void OnContainerStartupCompleted(IServiceContainer serviceContainer, PlugInEventArgs e)
        {
            base.OnContainerStartupCompleted(serviceContainer, e);
        }

        /// <summary>
        /// Called before the <see cref="IPlugIn">plug-in</see> container will be disconnected.
        /// </summary>
        protected override void OnContainerDisconnecting(IServiceContainer serviceContainer, PlugInEventArgs e)
        {
            base.OnContainerDisconnecting(serviceContainer, e);
        }

        /// <summary>
        /// Asks if the PlugIn is ready to shutdown.
        /// </summary>
        public override bool QueryShutdown(ShutdownReason shutdownReason, ShutDownQueryHint commandMode, IProgressProvider progress)
        {
            return base.QueryShutdown(shutdownReason, commandMode, progress);
        }

        /// <summary>
        /// Disconnects this plug-in instance.
        /// </summary>
        public override void OnDisconnection(IProgressProvider progress)
        {
            // Both collections are emptied on disconnect, so providers added before a reconnect
            // must be added again.
            this._dict.Clear();
            this._list.Clear();
            base.OnDisconnection(progress);
        }

        #region ISymbolsService Members

        /// <summary>
        /// Add a new provider to the service.
        /// </summary>
        /// <param name="symbolProvider">The symbol provider.</param>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></exception>
        public void AddSymbols(ISymbolProvider symbolProvider)
        {
            // Every service member throws PlugInNotReadyException until the plug-in is ready, even
            // for reads.
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);
            // The provider must also be an IAdsSymbolLoader; any other provider makes the cast
            // throw InvalidCastException before anything is stored.
            IAdsSymbolLoader loader = (IAdsSymbolLoader)symbolProvider;
            // Dictionary.Add throws on a second provider with the same ImageBaseAddress; since
            // this runs before the list add, the list is then left untouched.
            this._dict.Add(loader.ImageBaseAddress, loader);
            this._list.Add(loader);
        }

        /// <summary>
        /// Remove a provider from the service.
        /// </summary>
        /// <param name="symbolProvider">The symbol provider.</param>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></exception>
        public void RemoveSymbols(ISymbolProvider symbolProvider)
        {
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // Removal goes by the address of the given loader, so the entry under that address is
            // dropped even when it holds a different provider instance.
            IAdsSymbolLoader loader = (IAdsSymbolLoader)symbolProvider;
            this._list.Remove(loader);
            // Removing an address that is not present does nothing and does not throw.
            this._dict.Remove(loader.ImageBaseAddress);
        }

        /// <summary>
        /// Gets the provider.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The provider.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></exception>
        public ISymbolProvider GetProvider(AmsAddress address)
        {
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // The indexer throws KeyNotFoundException for an address with no provider; no null is
            // returned.
            return this._dict[address];
        }

        /// <summary>
        /// Gets the data types.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="ns">The ns.</param>
        /// <returns>Datatypes.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></exception>
        public ReadOnlyDataTypeCollection GetDataTypes(AmsAddress address, string ns)
        {
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // Looks up the namespace by name ns in the provider for the address; an unknown
            // address throws, and the result is cast to ReadOnlyDataTypeCollection, so the
            // namespace must hold that concrete type.
            return (ReadOnlyDataTypeCollection)(object)((INamespaceContainer<IDataType>)this._dict[address].Namespaces)[ns].DataTypes;
        }

        /// <summary>
        /// Gets the symbols.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns>The symbols.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></exception>
        public ReadOnlySymbolCollection GetSymbols(AmsAddress address)
        {
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // The provider must also be an ISymbolServer whose Symbols is a
            // ReadOnlySymbolCollection, otherwise the casts throw.
            return (ReadOnlySymbolCollection)(object)this._dict[address].Symbols;
        }

        /// <summary>
        /// Gets the providers.
        /// </summary>
        public ReadOnlyCollection<ISymbolProvider> Providers
        {
            get
            {
                // Wraps the live list rather than a copy, so later adds and removes show through
                // the returned view.
                return new ReadOnlyCollection<ISymbolProvider>(this._list);
            }
        }

        #endregion

        /// <summary>
        /// Returns only the top-level symbols of one device, those with no Parent; the ready check
        /// and missing-address error come from GetSymbols.
        /// </summary>
        public SymbolCollection GetRootSymbols(AmsAddress address)
        {
            // A fresh collection on each call, so callers may change it without touching the
            // provider's symbols.
            SymbolCollection rootCollection = new SymbolCollection();

            foreach (ISymbol symbol in (ReadOnlyCollection<ISymbol>)GetSymbols(address))
            {
                if (symbol.Parent == null)
                {
                    rootCollection.Add(symbol);
                }
            }

            return rootCollection;
        }
    }
}
