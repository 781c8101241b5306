/*
 * Finds and loads managed and native dependency libraries from a directory and its runtimes
 * subfolders, and answers assembly resolve requests for the current app domain. The static
 * AssemblyResolver holds one shared resolver, created under a lock by Initialize; a repeated
 * Initialize only changes that resolver's directory. CreateInstance picks an OS folder name and a
 * file extension from the running platform. The base constructor hooks the resolve event at once.
 * LoadAllDependencies has to come after Initialize, since it calls through the shared instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public abstract class AssemblyResolverBase
    {
        /// <summary>
        /// The handler is attached here, so resolving works as soon as an instance exists.
        /// </summary>
        protected AssemblyResolverBase(string path)
        {
            DirectoryPath = path;
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        public string DirectoryPath { get; private set; }

        protected abstract string OS { get; }

        protected abstract string FileExtension { get; }
        /// <summary>
        /// Folder name for 64-bit files: with OS "linux" it is "linux-x64", and with an empty OS it
        /// is just "x64".
        /// </summary>
        protected virtual string RuntimeFolder_x64 => string.IsNullOrEmpty(OS) ? "x64" : $"{OS}-x64";

        protected virtual string RuntimeFolder_x86 => string.IsNullOrEmpty(OS) ? "x86" : $"{OS}-x86";

        public string SearchPath => Path.Combine(DirectoryPath, "runtimes", OS);
        public string SearchPath_x64 => Path.Combine(DirectoryPath, "runtimes", RuntimeFolder_x64);
        public string SearchPath3_x86 => Path.Combine(DirectoryPath, "runtimes", RuntimeFolder_x86);

        /// <summary>
        /// Only the directory changes. The event subscription and files already loaded stay as they
        /// are, and later searches and resolves use the new path.
        /// </summary>
        public virtual void UpdateAssemblyLocation(string assemblyLocation)
        {
            DirectoryPath = assemblyLocation;
        }

        /// <summary>
        /// Loads the OS folder first, then exactly one architecture folder chosen by the bitness of
        /// the process, e.g. runtimes/win and then runtimes/win-x64 in a 64-bit process on Windows.
        /// </summary>
        public virtual void LoadAllDependencies()
        {
            LoadDependencies(SearchPath);
            if (Environment.Is64BitProcess)
                LoadDependencies(SearchPath_x64);
            else
                LoadDependencies(SearchPath3_x86);
        }

        private void LoadDependencies(string path)
        {
            // A missing folder is skipped silently.
            if (Directory.Exists(path))
            {
                // Recurses into subfolders and matches the platform extension only, so on Linux
                // only .so files are tried.
                foreach (var dependency in Directory.EnumerateFiles(path, "*" + FileExtension, SearchOption.AllDirectories))
                {
                    try
                    {
                        // Each file is first tried as a managed assembly. A file that is not one
                        // throws BadImageFormatException and goes to LoadNative instead.
                        Assembly.LoadFrom(dependency);
                    }
                    catch (BadImageFormatException)
                    {
                        // LoadNative swallows its own failures, and the next catch ignores any
                        // other load error, so one bad file does not stop the loop.
                        LoadNative(dependency);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void LoadNative(string dll)
        {
            try
            {
                NativeLibrary.Load(dll);
            }
            catch (Exception)
            {
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // An already loaded assembly with exactly the requested full name (name, version,
            // culture, key) is returned first, so no second copy is loaded.
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == args.Name);

            if (assembly != null)
                return assembly;

            // Parses the display name so that the simple name and the version can be used
            // separately.
            var assemblyName = new AssemblyName(args.Name);
            return LoadFromGlobalFolder(assemblyName);
        }

        private Assembly LoadFromGlobalFolder(AssemblyName assemblyName)
        {
            // Probes only the top directory, by simple name plus ".dll" whatever the platform
            // extension is; the runtimes subfolders are not searched here.
            var assemblyFile = Path.Combine(DirectoryPath, assemblyName.Name + ".dll");

            if (File.Exists(assemblyFile))
            {
                var potentialAssembly = Assembly.LoadFrom(assemblyFile);

                // If the version does not match, null is returned even though the file has already
                // been loaded, so this handler leaves the request unresolved.
                if (potentialAssembly != null && potentialAssembly.GetName().Version == assemblyName.Version)
                    return potentialAssembly;
            }

            return null;
        }

        /// <summary>
        /// On other platforms OS and extension stay empty. The resolver then searches runtimes,
        /// runtimes/x64 or runtimes/x86, and enumerates with the pattern "*", which matches every
        /// file.
        /// </summary>
        public static AssemblyResolverBase CreateInstance(string path)
        {
            var FileExtension = "";
            var OS = "";

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                OS = "win";
                FileExtension = ".dll";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                OS = "linux";
                FileExtension = ".so";
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                OS = "freebsd";
                FileExtension = ".so";
            }

            return new MyAssemblyResolver(path, OS, FileExtension);
        }
    }

    internal class MyAssemblyResolver : AssemblyResolverBase
    {
        public MyAssemblyResolver(string path, string os = "", string extension = ".dll")
            : base(path)
        {
            this.OS = os;
            this.FileExtension = extension;
        }

        protected override string OS { get; }

        protected override string FileExtension { get; }
    }

    public class AssemblyResolver
    {
        /// <summary>
        /// Guards Initialize so that concurrent first callers create only one instance.
        /// </summary>
        private static readonly object SYNC_ROOT = new object();

        private static AssemblyResolverBase Instance { get; set; }

        internal static bool IsInitialized { get; private set; }

        //for debugging purposes
        internal static string InstancePath => Instance == null ? null : Instance.DirectoryPath;

        public static void Initialize(string assemblyLocation = null)
        {
            lock (SYNC_ROOT)
            {
                // A repeated call only moves the directory of the existing instance; without a
                // location, the folder that contains this assembly is used.
                if (IsInitialized && Instance != null)
                {
                    Instance.UpdateAssemblyLocation(string.IsNullOrEmpty(assemblyLocation)
                        ? Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location)
                        : assemblyLocation);
                    return;
                }

                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    var assemblyLocationContainer =
                        Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
                    Instance = AssemblyResolverBase.CreateInstance(assemblyLocationContainer);
                }
                else
                {
                    Instance = AssemblyResolverBase.CreateInstance(assemblyLocation);
                }

                IsInitialized = true;
            }
        }


        /// <summary>
        /// Requires an earlier Initialize, because Instance is null until then.
        /// </summary>
        public static void LoadAllDependencies()
        {
            Instance.LoadAllDependencies();
        }
    }
}
