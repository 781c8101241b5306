using System;
using System.IO;
using System.Reflection;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Linq;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Catalog which looks into each assembly found in a specified directory and loads it.
    /// If a single assembly is corrupt and cannot be loaded it is ignored.
    /// </summary>
    class SafeDirectoryCatalog : ComposablePartCatalog
    {
        #region Fields
        /// <summary>
        /// Catalog Listing.
        /// </summary>
        private readonly AggregateCatalog _catalog;
        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SafeDirectoryCatalog"/> class.
        /// </summary>
        /// <param name="directory">Directory.</param>
        public SafeDirectoryCatalog(string directory)
        {
            try
            {
                // Only top-level .dll files are scanned; subfolders are never searched.
                var files = Directory.EnumerateFiles(directory, "*.dll", SearchOption.TopDirectoryOnly);

                this._catalog = new AggregateCatalog();

                foreach (var file in files)
                {
                    try
                    {
                        var asmCat = new AssemblyCatalog(file);

                        // Assemblies with no parts are left out of the aggregate.
                        if (asmCat.Parts.ToList().Count > 0)
                        {
                            UtilitiesModule.Trace.TraceVerbose("Adding catalog for file '{0}'", file);
                            this._catalog.Catalogs.Add(asmCat);
                        }
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        // A type load failure skips only this file; each loader exception is
                        // traced to show the cause.
                        UtilitiesModule.Trace.TraceWarning(String.Format("Cannot aggregate file '{0}' in SessionProviderCatalog. Ignoring file!", file), ex);
                        if (ex.LoaderExceptions != null)
                        {
                            foreach (var loaderEx in ex.LoaderExceptions)
                            {
                                if (loaderEx != null)
                                {
                                    UtilitiesModule.Trace.TraceWarning(loaderEx);
                                }
                            }
                        }
                        
                    }
                    catch (TypeLoadException ex)
                    {
                        UtilitiesModule.Trace.TraceWarning(String.Format("Cannot aggregate file '{0}' in SessionProviderCatalog. Ignoring file!", file), ex);
                        // if we couldn't load the type, ignore the file.
                    }
                    catch (BadImageFormatException ex)
                    {
                        // Non-.NET or wrong-architecture DLLs end up here and are skipped.
                        UtilitiesModule.Trace.TraceWarning(String.Format("Cannot aggregate file '{0}' in SessionProviderCatalog. Ignoring file!", file), ex);
                        // if we received a bad image format, ignore the file.
                    }
                    catch (FileLoadException ex)
                    {
                        UtilitiesModule.Trace.TraceWarning(String.Format("Cannot aggregate file '{0}' in SessionProviderCatalog. Ignoring file!", file), ex);
                        // if the file could not be loaded, ignore the file.
                    }
                }
            }
            catch (Exception ex)
            {
                UtilitiesModule.Trace.TraceError(ex);
                // Errors outside the per-file handlers, such as a missing directory, are traced
                // and rethrown.
                throw;
            }
        }

        public override IQueryable<ComposablePartDefinition> Parts
        {
            // Parts are read from the aggregate each time, so only the files that loaded
            // contribute.
            get { return this._catalog.Parts; }
        }
    }
}
