/*
 * Discovers session providers in the library directory through MEF and hands them out by name.
 * Compose builds one composition container and composes this object, which fills Providers through
 * its ImportMany attribute. GetProvider and ProviderNames then read that same array and identify
 * each entry by its "SessionProvider" metadata string. Compose has to run before any lookup,
 * because until then the array is null and GetProvider throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using TwinCAT.Core;
using TwinCAT.Utilities;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Class SessionProviderComposition.
    /// </summary>
    public class SessionProviderComposition
    {
        /// <summary>
        /// The _container
        /// </summary>
        CompositionContainer _container;
        /// <summary>
        /// The _providers
        /// </summary>
        private Lazy<ISessionProvider, IDictionary<string, object>>[] _providers;

        /// <summary>
        /// Compose this instance.
        /// </summary>
        internal void Compose()
        {
            try
            {
                UtilitiesModule.Trace.TraceVerbose("Composing Test '{0}'", UtilitiesModule.DllDirectoryPath);
                // The null check makes Compose do its work once per instance; later calls keep the
                // first container and the providers it supplied.
                if (_container == null)
                {
                    AggregateCatalog catalog = new AggregateCatalog();
                    UtilitiesModule.Trace.TraceVerbose("Adding catalog folder '{0}'", UtilitiesModule.DllDirectoryPath);

                    catalog.Catalogs.Add(new SafeDirectoryCatalog(UtilitiesModule.DllDirectoryPath));

                    _container = new CompositionContainer(catalog);

                    // Composing this object satisfies the ImportMany on Providers, so the
                    // Providers setter runs with the discovered exports.
                    this._container.ComposeParts(this);
                }
            }
            catch (Exception exc)
            {
                // Any failure during discovery or composition is only traced and not rethrown, so
                // Providers can still be null after Compose returns.
                UtilitiesModule.Trace.TraceError(exc);
            }
        }


        /// <summary>
        /// Gets or sets the specialised providers.
        /// </summary>
        /// <value>The specialised providers.</value>
        [ImportMany]
        public Lazy<ISessionProvider, IDictionary<string, object>>[] Providers
        {
            get
            {
                return this._providers;
            }
            set
            {
                // Only the metadata is read here; the Lazy values stay unconstructed until
                // GetProvider asks for one.
                this._providers = value;
                if (this._providers != null)
                {
                    foreach (Lazy<ISessionProvider, IDictionary<string, object>> i in this._providers)
                    {
                        string sessionProviderName = (string)i.Metadata["SessionProvider"];
                        UtilitiesModule.Trace.TraceVerbose("SessionProvider1: {0}", sessionProviderName);
                    }
                }
            }
        }


        public ISessionProvider GetProvider(string name)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("SessionProviderName name not specified!");

            // Reaching this means Compose has not run or failed, since a successful composition
            // sets the array.
            if (this._providers == null) throw new ErrorException(string.Format("SessionProvider '{0}' is not set!", name));
            foreach (Lazy<ISessionProvider, IDictionary<string, object>> sp in this._providers)
            {
                // The match is ordinal and case-sensitive, and the first entry in array order
                // wins; for example, "ads" does not match a provider registered as "Ads".
                if (string.CompareOrdinal((string)sp.Metadata["SessionProvider"], name) == 0)
                {


                    UtilitiesModule.Trace.TraceVerbose(string.Format("Session provider '{0}' found!", name));
                    try
                    {
                        // Reading Value creates the provider instance on first use; the catch
                        // rethrows unchanged, so creation errors reach the caller.
                        return sp.Value;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            // On a miss, the warning, the provider count and every registered name are traced
            // before throwing, so the log shows what was available.
            UtilitiesModule.Trace.TraceWarning(string.Format("Session provider '{0}' not found!", name));
            UtilitiesModule.Trace.TraceVerbose(string.Format("Number of registered SessionProviders: {0}", this._providers.Length));
            foreach (var item in this._providers)
            {
                string sessionProviderName = (string)item.Metadata["SessionProvider"];
                UtilitiesModule.Trace.TraceVerbose("SessionProvider: {0}", sessionProviderName);
            }
            throw new Exception(string.Format("Session provider '{0}' not found!", name));
        }


        public System.Collections.Generic.IList<string> ProviderNames
        {
            get
            {
                List<string> names = new List<string>();
                if (this._providers != null)
                {
                    foreach (Lazy<ISessionProvider, IDictionary<string, object>> sp in this._providers)
                    {
                        string name = (string)sp.Metadata["SessionProvider"];
                        names.Add(name);
                    }
                }
                // Builds a new read-only list on each call, in array order and without removing
                // duplicates; it is empty when no providers were composed.
                return names.AsReadOnly();
            }
        }
    }

}
