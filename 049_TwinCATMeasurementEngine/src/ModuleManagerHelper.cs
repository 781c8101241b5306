/*
 * Keeps one module-class catalogue per TwinCAT target (x86 or x64), created on demand under a
 * shared static lock. On construction it gets a module class manager from the TypeSystemHelper,
 * loads .tmc module descriptions from the modules folder and any extra repository paths, and
 * builds the per-family module lists. The merged list of module infos combines the manager's
 * classes, wrapped in ModuleInfo, with the server client's logger modules. It is built lazily on
 * first read and cached in _ModuleInfos; a reload clears it, and lambda import or removal replace
 * it with a new read-only list.
 */
using Privalix.TwinCAT.TypeSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Engine.Definition;
using System.IO;

namespace TwinCAT.Measurement.Engine
{
    public class ModuleManagerHelper
    {
        private TypeSystemHelper _typeSystemHelper;
        /// <summary>
        /// Created in Init from _typeSystemHelper; every load, import and instance call goes
        /// through it, so it must exist before any of them.
        /// </summary>
        private ITcModuleClassManager _moduleClassManager;

        /// <summary>
        /// Cached merged list, where null means not built yet or cleared by a reload. It is always
        /// replaced as a whole rather than edited, so a reader holding an earlier collection keeps
        /// an unchanged snapshot.
        /// </summary>
        private IReadOnlyCollection<IModuleInfo> _ModuleInfos;

        /// <summary>
        /// One lazily created instance per target, both guarded by SYNC_ROOT.
        /// </summary>
        private static ModuleManagerHelper _instance32 = null;
        private static ModuleManagerHelper _instance64 =  null;

        /// <summary>
        /// Static, so it serializes singleton creation and list updates across both the x86 and the
        /// x64 instance.
        /// </summary>
        private static readonly object SYNC_ROOT = new object();

        /// <summary>
        /// Extra repository folders that are rescanned for .tmc files on every reload, in the order
        /// they were added.
        /// </summary>
        private List<string> _AdditionalPathes = new List<string>();

        /// <summary>
        /// Guards only the per-file import in ImportModuleClass; ImportLambdaModuleClass already
        /// holds SYNC_ROOT when it takes this lock.
        /// </summary>
        private object _locker = new object();

        internal ModuleManagerHelper(TypeSystemHelper typeSystemHelper, string additionalRepositoryPath = "")
        {
            this._typeSystemHelper = typeSystemHelper;
            // The extra path is stored before Init runs because the reload inside Init walks
            // _AdditionalPathes; adding it later would leave it unloaded until the next reload.
            if (!string.IsNullOrEmpty(additionalRepositoryPath))
            {
                this._AdditionalPathes.Add(additionalRepositoryPath);
            }

            
            // Loads module classes first, so the helper passed to the ModuleList constructors
            // below already has its class manager and loaded classes.
            Init();


            ModuleListAnalyticsKernel  = new ModuleList(this, "TcAnalyticsKernel");
            ModuleListAnalyticsVision  = new ModuleList(this, "TcAnalyticsVision");
            ModuleListFilter          = new ModuleList(this, "TcFilter");
            ModuleListCM              = new ModuleList(this, "TcCM");
            ModuleListCMAdapter       = new ModuleList(this, "TcCMAdapter");
            ModuleListMultiArray      = new ModuleList(this, "TcMultiArray");
            ModuleListPowerMonitoring = new ModuleList(this, "TcPowerMonitoring");
            ModuleListWeighing        = new ModuleList(this, "TcWeighing");
            // Unlike the other families, the logger list is taken directly from the server client
            // reflector rather than built through ModuleList.
            ModuleListLogger          = ServerClientReflector.Instance.GetLoggerModuleInfos();

        }

        /// <summary>
        /// Get the Singleton Instance of the ModulManager.
        /// To create the ModulManager, the installed TwinCAT-Version is needed.
        /// This Version is determined in the call of this method via TypeSystemHelper.
        /// </summary>
        public static ModuleManagerHelper Instance(TcTarget target)
        {
            // Local resolves to the bitness of the running process, so a 64-bit process gets the
            // x64 instance.
            if (target == TcTarget.Local)
                target = System.Environment.Is64BitProcess ? TcTarget.x64 : TcTarget.x86;
            // Check and creation happen under the lock, so concurrent first calls for the same
            // target build only one helper.
            lock (SYNC_ROOT)
            {
                if (target == TcTarget.x86)
                {
                    if (null == _instance32)
                        _instance32 = new ModuleManagerHelper(new TypeSystemHelper(TcTarget.x86));
                    return _instance32;
                }
                else if (target == TcTarget.x64)
                {
                    if (null == _instance64)
                        _instance64 = new ModuleManagerHelper(new TypeSystemHelper(TcTarget.x64));
                    return _instance64;
                }
            }

            // Reached for any target other than Local, x86 or x64.
            return null;
        }
        public static ModuleManagerHelper Instance64
        {
            get
            {
                return Instance(TcTarget.x64);
            }
        }

        public static ModuleManagerHelper Instance32
        {
            get
            {
                return Instance(TcTarget.x86);
            }
        }

        /// <summary>
        /// The parameterless overload always returns the x64 instance, whatever the process
        /// bitness.
        /// </summary>
        public static ModuleManagerHelper Instance()
        {
            return Instance(TcTarget.x64);
        }


        /// <summary>
        /// Gets the associated TcTarget of this Helper
        /// </summary>
        public TcTarget Target
        {
            get
            {
                return this._typeSystemHelper.Target;
            }
        }


        /// <summary>
        /// Gets a list of all UmModuleInfos
        /// </summary>
        public IReadOnlyCollection<IModuleInfo> ModuleList
        {
            get
            {
                // Builds the list on first access or after ReloadAvailableModulesForLambda has
                // cleared it.
                InitModuleList();
                return _ModuleInfos;
            }
        }

        /// <summary>
        /// Double-checked initialization: the unlocked check skips the lock once the list exists,
        /// and the second check inside the lock stops a thread that was waiting from rebuilding a
        /// list another thread has just built.
        /// </summary>
        private void InitModuleList()
        {
            if(_ModuleInfos != null)
            {
                return;
            }

            lock (SYNC_ROOT)
            {
                if (_ModuleInfos != null)
                {
                    return;
                }

                var newEmptyList = new List<IModuleInfo>();
                // Starting from an empty list means every module from both sources is added; if
                // neither source yields any, the empty list itself is stored.
                this._ModuleInfos = UpdateModulInfos(newEmptyList);
            }
        }

        /// <summary>
        /// Reloads .tmc descriptions into the class manager from the modules folder, then rescans
        /// each extra repository path, and finally clears the cached list without taking SYNC_ROOT.
        /// The list is then rebuilt on the next ModuleList read.
        /// </summary>
        public void ReloadAvailableModulesForLambda()
        {
            //Reloading TCModuleFolder
            if (DirectoryManager.ModulesFolder.Exists)
            {
                _moduleClassManager.ReLoadTmcDescs(DirectoryManager.ModulesFolder.FullName, DirectoryManager.TcInstallDir);
            }

            // reload additional RepoPathes
            foreach (var path in _AdditionalPathes)
            {
                LoadModulesFromRepository(path);
            }

            // finally invalidate the ModuleInfos, so the list is loaded new with the next call
            _ModuleInfos = null;
        }

        /// <summary>
        /// Imports every *.tmc file under path, subfolders included; a missing directory is skipped
        /// silently.
        /// </summary>
        private void LoadModulesFromRepository(string path)
        {
            if (Directory.Exists(path) == false) {
                return;
            }

            foreach (var file in System.IO.Directory.EnumerateFiles( path, "*.tmc", System.IO.SearchOption.AllDirectories))
            {
                _moduleClassManager.ImportModuleClassFromTmcFile(file);
            }
        }

        /// <summary>
        /// Ignores null, empty and already registered paths (List.Contains uses exact,
        /// case-sensitive matching). Otherwise it remembers the path for later reloads and imports
        /// its files at once, but leaves the cached list as it is until it is rebuilt or merged
        /// again.
        /// </summary>
        public void AppendModuleRepository(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return;
            }

            if (_AdditionalPathes.Contains(path))
            {
                return;
            }

            _AdditionalPathes.Add(path);
            LoadModulesFromRepository(path);
        }



        /// <summary>
        /// Returns old unchanged when neither source adds anything; otherwise returns a new
        /// read-only list with old's entries followed by the missing ones. Example: old holds Guids
        /// A and B, the manager yields B and C, and the logger yields D, so the result is A, B, C,
        /// D. Because retVal stays null until the first addition, no new list is allocated when
        /// nothing changes.
        /// </summary>
        private IReadOnlyCollection<IModuleInfo> UpdateModulInfos(IReadOnlyCollection<IModuleInfo> old)
        {

            List<IModuleInfo> retVal = null;

            // append twincat module classes
            foreach(var newMod in this._moduleClassManager.ModuleInfos.Select(x=>new ModuleInfo(x)))
            {
                AppendMissing(old, ref retVal, newMod);
            }


            // append measurement module classes
            foreach (var newMod in ServerClientReflector.Instance.GetLoggerModuleInfos())
            {
                AppendMissing(old, ref retVal, newMod);
            }



            if(retVal == null)
            {
                return old;
            }
            return retVal.AsReadOnly();

        }

        /// <summary>
        /// Adds modInfo only when no entry in old has the same Guid. The check looks at old alone,
        /// not at items added earlier in the same pass, and the copy of old is made on the first
        /// addition.
        /// </summary>
        private static void AppendMissing(IReadOnlyCollection<IModuleInfo> old, ref List<IModuleInfo> newList, IModuleInfo modInfo)
        {
            if(old.Any(mInfo => mInfo.Guid == modInfo.Guid))
            {
                return;
            }

            if(newList == null)
            {
                newList = new List<IModuleInfo>(old);
            }
            newList.Add(modInfo);
        }

        public IEnumerable<IModuleInfo> ModuleListAnalyticsKernel { get; }
        public IEnumerable<IModuleInfo> ModuleListAnalyticsVision { get; }
        public IEnumerable<IModuleInfo> ModuleListFilter { get; }
        public IEnumerable<IModuleInfo> ModuleListCM { get; }
        public IEnumerable<IModuleInfo> ModuleListCMAdapter { get; }
        public IEnumerable<IModuleInfo> ModuleListMultiArray { get; }
        public IEnumerable<IModuleInfo> ModuleListPowerMonitoring { get; }
        public IEnumerable<IModuleInfo> ModuleListWeighing { get; }
        public IEnumerable<IModuleInfo> ModuleListLogger { get; }

        /// <summary>
        /// Evaluated again on every enumeration. It keeps modules whose class factory is a known
        /// one or that carry an AnalyticsWorkbenchSupport property.
        /// </summary>
        public IEnumerable<IModuleInfo> ModuleListWorkbenchSupport
        {
            get
            {
                return this.ModuleList.Where(mi=>Definition.Constants.ClassFactory.IsKnown(mi.ClassFactory) ||
                mi.Properties.LookupItemByName("AnalyticsWorkbenchSupport",true) != null);
            }
        }

        /// <summary>
        /// Matches by Clsid among workbench-supported modules only, and returns null when none
        /// matches.
        /// </summary>
        public IModuleInfo ModuleInfoForCLSID(Guid CLSID)
        {
            return ModuleListWorkbenchSupport.FirstOrDefault(x => x.Clsid == CLSID);
        }

        /// <summary>
        /// Runs once from the constructor. Errors while reading module folders are caught in
        /// InitModuleClasses, so construction continues with whatever was loaded.
        /// </summary>
        private void Init()
        {
            this._moduleClassManager = this._typeSystemHelper.CreateModuleClassManager();
            InitModuleClasses();
        }

        internal void ImportModuleClass(string path)
        {
            lock(this._locker)
            {
                var file = new System.IO.FileInfo(path);
                // Files that are missing, or whose extension is not exactly .tmc (the comparison
                // is case-sensitive), are skipped without error.
                if (file.Exists && file.Extension == ".tmc")
                {
                    _moduleClassManager.ImportModuleClassFromTmcFile(path);
                }
            }
        }

        /// <summary>
        /// Returns true even when ImportModuleClass skipped the file. Any exception is written to
        /// the console and reported as false.
        /// </summary>
        public bool ImportLambdaModuleClass(string path)
        {
            try
            {
                // SYNC_ROOT is held across both the import and the merge, so no other list update
                // can interleave; _locker is taken inside it.
                lock (SYNC_ROOT)
                {
                    ImportModuleClass(path);
                    // Merges the new classes into the current list; if the list was never built,
                    // it is built from an empty list here.
                    this._ModuleInfos = UpdateModulInfos(_ModuleInfos ?? new List<IModuleInfo>());
                    return true;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Error import module class from path '{path}': {e}");                
            }

            return false;
        }


        /// <summary>
        /// Removes by Clsid from the cached list only, leaving the class manager unchanged. Returns
        /// false when no entry has that Clsid.
        /// </summary>
        public bool RemoveLambdaModuleClass(Guid clsId)
        {
            InitModuleList();
            lock (SYNC_ROOT)
            {

                // If the list was cleared between InitModuleList and taking the lock, this read
                // rebuilds it; SYNC_ROOT is reentrant for the thread that already holds it.
                var modInfo = this.ModuleList.FirstOrDefault(x => x.Clsid.Equals(clsId));
                if (modInfo == null)
                {
                    return false;
                }

                // Copies and replaces rather than editing in place, so collections already handed
                // out stay unchanged.
                var newList = new List<IModuleInfo>(this._ModuleInfos);
                newList.Remove(modInfo);

                this._ModuleInfos = newList.AsReadOnly();
            }
            return true;
        }

        internal void InitModuleClasses()
        {
            try
            {
                ReloadAvailableModulesForLambda();
            }
            catch (Exception ex)
            {
                // Failures are only logged, and _ModuleInfos stays null, so the list is still
                // built on first read.
                Console.WriteLine("Error reading TCModuleFolders: " + ex.ToString());
            }
        }

        /// <summary>
        /// Drops the first 180 bytes of the init stream and returns the rest. The stream must be at
        /// least 180 bytes long, because a shorter one gives a negative array size and throws.
        /// Example: a 200-byte stream yields a 20-byte result holding bytes 180 to 199.
        /// </summary>
        internal byte[] GetInitData(ITcModuleInst modInst)
        {
            byte[] bytesWithInit = modInst.CreateInitStream();
            byte[] bytesWithoutInit = new byte[bytesWithInit.Length - 180];
            Array.Copy(bytesWithInit, 180, bytesWithoutInit, 0, bytesWithoutInit.Length);
            return bytesWithoutInit;
        }

        /// <summary>
        /// Loads an instance of the class behind modInfo.Raw, with the given object id and name,
        /// through the class manager.
        /// </summary>
        internal ITcModuleInst GetInstance(ModuleInfo modInfo, uint objectId, string instanceName)
        {
            return this._moduleClassManager.LoadModuleInstance(modInfo.Raw, objectId, instanceName, false);
        }





    }
}
