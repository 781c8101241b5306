/*
 * Keeps a cache of target-system data inside the open project store: for each AMS NetId there is
 * one current-configuration slot (.tsm) and one symbol-description slot (.tpy) per PLC runtime,
 * each backed by a file in the SystemsCache subfolder. A slot name is the NetId in bin-hex form
 * plus a fragment, and FileSlotExists compares the store's slot registration with the file on
 * disk, so that open, add, remove and export can decide whether to reuse, replace or reject a
 * slot. Download methods run a target command into a memory stream, remove any old slot, create a
 * new one and copy the data in, and delete the slot again if the copy fails. Slot changes can
 * raise SlotChanging and SlotChanged. After startup, and each time the project opens, persisted
 * data written by an older plug-in version is renamed into the current layout.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using TCatSysSrvLib;
using TwinCAT.Ads;
using TwinCAT.Utilities;
using TwinCAT.Core;
using TwinCAT.Legacy;
using TwinCAT.Persistence;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService.Commands;
using TwinCAT.SystemService.Properties;
using Microsoft.Samples;
using TwinCAT.Utilities.IO;
using System.Windows.Forms;
using TwinCAT.SystemService.IO;

namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// Singleton plug-in that owns the cache slots. All of its file and slot work goes through the
    /// persistence service's project store, which must be open for most operations.
    /// </summary>
    public class RemoteSystemCache :
        SingletonPlugIn<RemoteSystemCache>,
        IDistributedConfigurationResolver
    {
        /// <summary>
        /// Service name passed to the base plug-in; the version conversion also strips this name
        /// plus a dot from old cached file names.
        /// </summary>
        public const string ServiceName = "TwinCAT.System.RemoteSystemCache";
             
        /// <summary>
        /// Identity handed to the base plug-in constructor together with the name and version.
        /// </summary>
        public static Guid ServiceGuid = new Guid("{0044DDF3-6CF2-435e-918A-3AA3B38B6D5A}");
        public static Version ServiceVersion = new Version(2, 0, 0, 0);


        /// <summary>
        /// Cached by the PersistenceService property on first use; some methods read this field
        /// directly and assume it has already been filled.
        /// </summary>
        private XmlFilePersistenceService persistenceService;


        /// <summary>
        /// device current config fragment
        /// </summary>
        internal const string DEVICECURRENTCONFIG_FRAGMENT = "CurrentConfiguration";
        /// <summary>
        /// system manager configuration file extension
        /// system cache slot and file extension for current configuration
        /// </summary>
        internal const string SYSTEMMANAGER_CONFIGURATION_FILE_EXT = ".tsm";
        /// <summary>
        /// symbol description ext
        /// system cache slot and file extension for symbol description
        /// </summary>
        internal const string SYMBOL_DESCRIPTION_FILE_EXT = ".tpy";


        /// <summary>
        /// Pairs a registered route with a stream that belongs to it.
        /// </summary>
        class DownloadInfo
        {
            /// <summary>
            /// Stream handed in by the creator of the pair.
            /// </summary>
            public readonly Stream Stream;
            /// <summary>
            /// Route that the stream belongs to.
            /// </summary>
            public readonly RegisteredRoute Target;


            /// <summary>
            /// Stores both references as given, without checking them.
            /// </summary>
            public DownloadInfo(RegisteredRoute target, Stream stream)
            {
                Target = target;
                Stream = stream;
            }
        }

        /// <summary>
        /// Result of comparing a slot's registration with its backing file; the two bits combine,
        /// so Both has the value 3 and code tests single bits with a bitwise and.
        /// </summary>
        [Flags]
        public enum SlotConsistency
        {
            /// <summary>
            /// Neither the slot nor its file exists.
            /// </summary>
            None        = 0,
            /// <summary>
            /// The store has the slot registered, but no file was found for it.
            /// </summary>
            SlotOnly    = 1,
            /// <summary>
            /// A file was found without a registered slot.
            /// </summary>
            FileOnly    = 2,
            /// <summary>
            /// Slot and file both exist; read access and symbol caption changes need this state.
            /// </summary>
            Both        = SlotOnly | FileOnly
        }

        /// <summary>
        /// The owner subfolder the plugin is using for storing files
        /// </summary>
        public const string SubFolderName = "SystemsCache";


        /// <summary>
        /// Registers the plug-in with the base class under the fixed name, GUID and version.
        /// </summary>
        public RemoteSystemCache()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {
            // Clears the inherited selfRegistering flag for this plug-in.
            selfRegistering = false;
        }


        /// <summary>
        /// Lazily resolves the XML file persistence service by name from the service container and
        /// keeps it in the field, so later calls skip the lookup.
        /// </summary>
        private XmlFilePersistenceService PersistenceService
        {
            get
            {
                // Checks the field, so the service is resolved only once per instance.
                if (persistenceService == null)
                {
                    persistenceService = (XmlFilePersistenceService)GetService(XmlFilePersistenceService.ServiceName);
                }
                return persistenceService;
            }
        }

        /// <summary>
        /// Shortcut to the system service singleton, used for route and target lookups.
        /// </summary>
        private SystemServiceClass SystemService
        {
            get { return SystemServiceClass.Instance; }
        }


        /// <summary>
        /// Opens the current-configuration slot for netId as a stream. Reading needs a registered
        /// slot with its file. Writing reuses a complete slot, replaces an incomplete one, or
        /// creates a new one, using the caption as its hint. The caller owns the returned stream.
        /// </summary>
        private Stream OpenCachedDeviceSlot(AmsNetId netId, bool write, string caption)
        {
            // Both reading and writing go through the project store, so a closed project is
            // rejected before any slot work.
            if (!this.persistenceService.Project.IsOpen)
            {
                throw new ErrorException("Application data is not opened");
            }

            // Used only for the error message below; for example, the name is "<bin-hex
            // NetId>_CurrentConfiguration".
            string slotName = GetSlotName(netId, DEVICECURRENTCONFIG_FRAGMENT);

            // The slot info carries the SystemsCache subfolder, the .tsm extension and the caption
            // as hint.
            var slot = CreateSlotInfo(netId, DEVICECURRENTCONFIG_FRAGMENT, SYSTEMMANAGER_CONFIGURATION_FILE_EXT, caption);
            // Because FileSlotExists checks for the file only when the slot is registered, this
            // state is Both, SlotOnly or None.
            var slotState = FileSlotExists(slot);

            // for reading we need a slot that exists
            if (!write && slotState != SlotConsistency.Both)
            {
                // A registered slot whose file is missing counts as not existing for reading.
                throw new ErrorException(String.Format(CultureInfo.CurrentCulture, "Slot '{0}' doesn't exist. Cannot read!", slotName));
            }

            Stream stream = null;
            // Write path: the stream returned in each branch overwrites the cached configuration.
            if (write)
            {
                // A complete slot is reused in place rather than recreated.
                if (slotState == SlotConsistency.Both)
                {
                    // Opens the existing slot for writing; no slot events are raised.
                    stream = PersistenceService.Project.GetWriteSlotStream(slot, false);
                }
                else
                {
                    // A half-present slot would make CreateSlot throw "Slot already exists", so it
                    // is removed first, without events.
                    if(slotState != SlotConsistency.None)
                    {
                        // RemoveSlot deletes the registered slot, or deletes the stray file when
                        // no slot is registered.
                        RemoveSlot(slot, netId, false);
                    }

                    // At this point the state is None, which CreateSlot requires; events are off,
                    // so no SlotChanging or SlotChanged is raised.
                    stream = CreateSlot(slot, netId, false);                   
                }
            }
            else
            {               
                // Read path: reached only when the state is Both.
                stream = PersistenceService.Project.GetReadSlotStream(slot);
            }

            return stream;
        }

        /// <summary>
        /// Open the device current configuration slot for reading or writing.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="caption">Caption used when the slot needs to be created</param>
        /// <param name="write">Read (false) or write (true) slot</param>
        /// <param name="forceDownload">The config slot will be downloaded before it is opened if forceDownload set to true or the slot does not exist</param>
        /// <param name="progress">Download progress</param>
        /// <returns>Stream to access slot</returns>
        public Stream OpenDeviceCurrentConfigurationSlot(AmsNetId netId, string caption, bool write, bool forceDownload, IProgressProvider progress)
        {
            // Uses the cache when a slot is registered and no refresh was asked for. If the slot
            // is registered but its file is missing, reading still throws in OpenCachedDeviceSlot.
            if (!forceDownload && ContainsSlot(netId, DEVICECURRENTCONFIG_FRAGMENT))
            {
                // No network access on this path.
                return OpenCachedDeviceSlot(netId, write, caption);
            }

            // Replaces the cached slot with the target's current configuration. It throws if the
            // download fails, so the open below runs only after a successful refresh.
            DownloadCurrentConfiguration(netId, caption, progress);
            return OpenCachedDeviceSlot(netId, write, caption);
        }
        
        /// <summary>
        /// Returns the file name of the cached target systems current configuration file.
        /// </summary>
        /// <param name="netId"></param>
        public string GetCurrentConfigurationFileName(AmsNetId netId)
        {
            // Passes false, so a name is returned even if nothing is cached yet.
            return GetDeviceCurrentConfigurationFileName(netId, false);
        }
        
        /// <summary>
        /// returns the file name of the cached target system current configuration file name. <br/>
        /// If the file does not exist it returns the future name of the file.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="existingFile"></param>
        /// <returns></returns>
        public string GetDeviceCurrentConfigurationFileName(AmsNetId netId, bool existingFile)
        {
            // A registered slot has its file name taken from the store, which can differ from the
            // computed future path below.
            if (ContainsCurrentConfigurationSlot(netId))
            {
                var slotName = GetSlotName(netId, DEVICECURRENTCONFIG_FRAGMENT);
                // A plain SlotInfo is enough for the lookup; the extension and subfolder are known
                // to the store.
                var slotInfo = new SlotInfo(this, slotName);

                // The cast assumes that the project store is a FileSlotManager, which is the type
                // that can map slots to file paths.
                var systemStore = (FileSlotManager)PersistenceService.Project;
                var path = systemStore.GetSlotFileName(slotInfo);

                return path;
            }

            // When existingFile is set, a missing slot is an error instead of a predicted path.
            if (existingFile)
            {
                // The message names the NetId through its ToString form.
                throw new ErrorException(String.Format(CultureInfo.CurrentCulture, "Current configuration for NetId '{0}' doesn't exist!", netId.ToString()));
            }

            // Nothing is cached yet: the path is computed from a fresh slot info with the
            // SystemsCache subfolder and .tsm extension, giving the name the file will get once it
            // is created.
            var store = (FileSlotManager)PersistenceService.Project;
            var slot = CreateSlotInfo(netId, DEVICECURRENTCONFIG_FRAGMENT, SYSTEMMANAGER_CONFIGURATION_FILE_EXT);
            // The path is not checked on disk.
            var filePath = store.GetPath(slot);

            return filePath;
        }

        /// <summary>
        /// The fragment used for symbol slots is the runtime's short string, so each PLC runtime on
        /// a target gets its own slot name.
        /// </summary>
        private static string getSymbolDescriptionFragmentName(PlcRuntime runtimeSystem)
        {
            // Converts the runtime through PlcRuntimeConverter.
            var ret = PlcRuntimeConverter.ToShortString(runtimeSystem);
            return ret;
        }

        /// <summary>
        /// get device symbol description file name
        /// </summary>
        /// <param name="project">the plc/project info</param>
        /// <returns></returns>
        /// <remarks>the path must exist</remarks>
        public string GetDeviceSymbolDescriptionFileName(PlcInfo project)
        {
            // A null PlcInfo is rejected before the slot name is built.
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            // Builds the name from the PLC's NetId and runtime, as GetSlotName(PlcInfo) does.
            var slotName = GetSlotName(project);

            var systemStore = (FileSlotManager)PersistenceService.Project;
            var slotInfo = new SlotInfo(this, slotName);

            // Computes the path from the slot name with the SystemsCache subfolder and the .tpy
            // extension; existence is not checked here.
            var path = systemStore.GetPath(slotInfo, SubFolderName, SYMBOL_DESCRIPTION_FILE_EXT);

            return path;
        }

        /// <summary>
        /// Public so that other code can build the same name that this cache uses for a PLC's
        /// symbol slot.
        /// </summary>
        public static string GetSlotName(PlcInfo project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            var sPlcName = getSymbolDescriptionFragmentName(project.Runtime);

            // Example: for a PLC the result is "<bin-hex NetId>_<runtime short string>".
            var slotName = GetSlotName(project.NetId, sPlcName);
            return slotName;
        }

        /// <summary>
        /// Central naming rule for every slot of this cache: the NetId in bin-hex form, an
        /// underscore, then the fragment.
        /// </summary>
        private static string GetSlotName(AmsNetId netId, string endFragmentName)
        {
            // The bin-hex form of the NetId is used in place of its dotted text.
            var net = netId.ToBinHex();
            // Uses the invariant culture, so the name does not change with the machine's locale.
            var slotName = String.Format(CultureInfo.InvariantCulture, "{0}_{1}", net, endFragmentName);
            return slotName;
        }

        /// <summary>
        /// Wraps the NetId and fragment name into a plain SlotInfo for store lookups.
        /// </summary>
        private SlotInfo GetSlotInfo2(AmsNetId netId, string endFragmentName)
        {
            SlotInfo info =
                new SlotInfo(this, GetSlotName(netId, endFragmentName));
            return info;
        }

        /// <summary>
        /// Same as the overload above, with the name built from a PlcInfo.
        /// </summary>
        private SlotInfo GetSlotInfo2(PlcInfo project)
        {
            SlotInfo info =
                new SlotInfo(this, GetSlotName(project));
            return info;
        }

        /// <summary>
        /// Returns the slot's stored hint (its caption), or null when the slot is not registered.
        /// </summary>
        private string GetHintName(AmsNetId netid, string endFragmentName)
        {
            // Checks registration first, so LookupSlot is never asked for a missing slot.
            if (ContainsSlot(netid, endFragmentName))
            {
                var slot = LookupSlot(netid, endFragmentName);
                return slot.Hint;
            }

            return null;
        }

        /// <summary>
        /// Fetches the store's slot object for netId and fragment; callers check registration
        /// first.
        /// </summary>
        private Slot LookupSlot(AmsNetId netId, string slotNameFragment)
        {
            var slotInfo = GetSlotInfo2(netId, slotNameFragment);
            var slot = PersistenceService.Project.LookupSlot(slotInfo);
            return slot;
        }

        /// <summary>
        /// Writes the caption into the store as the slot's hint; callers check first that the slot
        /// exists.
        /// </summary>
        private void SetCaption(AmsNetId netId, string slotNameFragment, string hint)
        {
            var slotName = GetSlotName(netId, slotNameFragment);
            var slotInfo = new SlotInfo(this, slotName);
            PersistenceService.Project.SetCaption(slotInfo, hint);
        }

        /// <summary>
        /// Checks for the file at the path built from slot name, SystemsCache subfolder and
        /// extension, independent of slot registration.
        /// </summary>
        private bool FileExists(string slotName, string extensionName)
        {
            var systemStore = (FileSlotManager)PersistenceService.Project;
            var slotInfo = new SlotInfo(this, slotName);
            // This is the same path rule that GetDeviceSymbolDescriptionFileName uses.
            var path = systemStore.GetPath(slotInfo, SubFolderName, extensionName);
            return File.Exists(path);
        }

        /// <summary>
        /// True when the project store has a container for this plug-in, which means this plug-in
        /// already wrote data to the project.
        /// </summary>
        private bool hasPersistedData()
        {
            var sm = (SlotManager)this.PersistenceService.Project;
            // The container is looked up by plug-in name.
            var container = sm.LookupContainer(this.PlugInName);
            return container != null;
        }

        /// <summary>
        /// Reads the service version stored with this plug-in's container in the project.
        /// </summary>
        private Version getSerializedPlugInVersion()
        {
            var store = (FileSlotManager)PersistenceService.Project;
            var container = store.LookupContainer(this.PlugInName);
            if (container != null)
            {
                // A missing container or a container without a version falls through to the
                // default.
                if (container.ServiceVersion != null)
                {
                    return container.ServiceVersion;
                }
            }

            // Data without a recorded version is treated as version 1.0, which the conversion
            // handles as the oldest layout.
            return new Version(1, 0);
        }

        /// <summary>
        /// Classifies a slot by registration and file presence. The file is checked only when the
        /// slot is registered, so FileOnly is never returned and the final throw is not reached.
        /// </summary>
        private SlotConsistency FileSlotExists(SlotInfo slot)
        {
            bool slotExists = false;
            bool fileExists = false;
            // Registration lookup and file check run under the instance lock used by the other
            // slot changes.
            lock(this) 
            {
                var store = (FileSlotManager)PersistenceService.Project;
                slotExists = PersistenceService.Project.ContainsSlot(slot);
                // The file path comes from the store, so it follows the store's naming.
                if(slotExists)
                {   
                    string path = store.GetSlotFileName(slot);
                    fileExists = File.Exists(path);
                }
            }

            // Both: the normal state of a usable cache entry.
            if(slotExists && fileExists)
            {
                return SlotConsistency.Both;
            }

            // Kept for completeness; fileExists cannot be true here because it is set only inside
            // the slotExists branch.
            if(!slotExists && fileExists)
            {
                return SlotConsistency.FileOnly;
            }
            
            // Registered but the file is gone, for example deleted outside the store.
            if(slotExists && !fileExists)
            {
                return SlotConsistency.SlotOnly;
            }

            // Nothing cached.
            if(!slotExists && !fileExists)
            {
                return SlotConsistency.None;
            }
            
            // Guard after all four combinations, which are all covered above.
            throw new ErrorException("Unexpected");
        }

        /// <summary>
        /// Convenience overload: builds the slot name from NetId and fragment, then classifies it.
        /// </summary>
        private SlotConsistency FileSlotExists(AmsNetId netId, string slotFragmentName)
        {
            var slotName = GetSlotName(netId, slotFragmentName);
            var slot = new SlotInfo(this, slotName);
          
            return FileSlotExists(slot);
        }

        /// <summary>
        /// Registers a new slot from an existing file, or creates an empty entry when forceAdd is
        /// set and the file is missing. Returns what the import reports, and false on the empty
        /// path.
        /// </summary>
        private bool AddSlot(StreamSlotInfo slotInfo, AmsNetId netId, bool events, string fileName, bool forceAdd, IProgressProvider progress)
        {
            if (netId == null)
            {
                throw new ArgumentNullException("routeTarget");
            }

            if (!persistenceService.Project.IsOpen)
            {
                throw new ErrorException("Application is not opened");
            }

            // Checked once here; the import below relies on this result.
            bool fileExists = File.Exists(fileName);

            // Without forceAdd, a missing source file is an error carrying the file name.
            if (!forceAdd && !fileExists)
            {
                throw new FileNotFoundException(string.Format(CultureInfo.CurrentCulture, "Cannot add slot because the file '{0}' does not exist!", fileName), fileName);
            }
                
            bool result = false;

            // Any existing part of the slot, even a slot without its file, blocks the add.
            SlotConsistency consistency = FileSlotExists(slotInfo);
            if (consistency != SlotConsistency.None)
            {
                throw new ErrorException("Slot already exists");
            }

            // Only SlotChanging is raised here.
            if (events)
            {
                OnSlotChanging(SlotChangedReason.Added, netId, slotInfo.Name);
            }

            // Store changes happen under the same lock as the lookups in FileSlotExists.
            lock (this)
            {

                // An existing source file is copied into the store as the slot's content.
                if (fileExists)
                {
                    // The store reports success through its return value, which becomes this
                    // method's result.
                    result = PersistenceService.Project.ImportFile(slotInfo, fileName, progress);
                }
                else if(forceAdd)
                {
                    // an empty config or symbol file
                    var store = (FileSlotManager)PersistenceService.Project;
                    // Path of the slot's backing file, used for the delete below.
                    var path = store.GetPath(slotInfo);
                    // Creating and opening the stream registers the slot; disposing it right away
                    // leaves no content.
                    using (PersistenceService.Project.CreateStreamAndOpen(slotInfo))
                    {
                    }
                    // Deletes the empty file created above, so result stays false on this path.
                    File.Delete(path);
                }
            }
            
            // True only when ImportFile reported success.
            return result;
        }

        /// <summary>
        /// Registers a new, empty slot and returns an open stream to its file. The caller must
        /// write the content and close the stream. The shown callers do so, and remove the slot
        /// again if writing fails.
        /// </summary>
        private Stream CreateSlot(StreamSlotInfo slotInfo, AmsNetId netId, bool events)
        {
            if (netId == null)
            {
                throw new ArgumentNullException("routeTarget");
            }

            if (!persistenceService.Project.IsOpen)
            {
                throw new ErrorException("Application is not opened");
            }

            // Requires state None; OpenCachedDeviceSlot and the download and import methods remove
            // any old slot first so this check passes.
            SlotConsistency consistency = FileSlotExists(slotInfo);
            if (consistency != SlotConsistency.None)
            {
                throw new ErrorException("Slot already exists");
            }

            Stream stream = null;

            // With events on, listeners are told before and after the store changes.
            if (events)
            {
                OnSlotChanging(SlotChangedReason.Added, netId, slotInfo.Name);
            }

            // Creation runs under the instance lock.
            lock (this)
            {
                stream = PersistenceService.Project.CreateStreamAndOpen(slotInfo);
            }

            // SlotChanged is raised after the stream is opened but before any data is written.
            if (events)
            {
                OnSlotChanged(SlotChangedReason.Added, netId, slotInfo.Name);
            }
            // Open stream; ownership passes to the caller.
            return stream;
        }

        /// <summary>
        /// Copies a cached slot's file to targetFileName. The slot is built from NetId, fragment
        /// and extension.
        /// </summary>
        private void ExportSlot(AmsNetId netId, string slotExtension, string targetFileName, string extension, IProgressProvider progress)
        {
            var slotInfo = CreateSlotInfo(netId, slotExtension, extension);
            
            var consistency = FileSlotExists(slotInfo);
            // Tests the file bit. Since FileSlotExists never returns FileOnly, only Both passes,
            // so a registered slot without its file is rejected.
            if ((consistency & SlotConsistency.FileOnly) == SlotConsistency.FileOnly)
            {
                PersistenceService.Project.ExportFile(slotInfo, targetFileName, progress);
                return;
            }

            // Reached for None and SlotOnly.
            throw new ErrorException("Wrong slot type");
        }
        
        /// <summary>
        /// removes all slots from the project database
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="proFiles"></param>
        /// <param name="events"></param>
        /// <param name="deleteUnlinkedFiles"></param>
        public void RemoveAllSlots(AmsNetId netId, 
            bool proFiles, bool events, bool deleteUnlinkedFiles)
        {
            // Removes the current-configuration entry first.
            RemoveCachedCurrentConfiguration(netId, events, deleteUnlinkedFiles);
            // Then removes the symbol entries for the four TwinCAT 2 PLC ports, and their .pro
            // files if proFiles is set.
            RemoveSymbolFiles(netId, proFiles, events, deleteUnlinkedFiles);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="events"></param>
        /// <param name="deleteUnlinkedFiles"></param>
        /// <returns>true if the slot existed</returns>
        public bool RemoveCachedCurrentConfiguration(AmsNetId netId,
            bool events, bool deleteUnlinkedFiles)
        {
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            bool exist = false;
            // The slot info uses the NetId text as caption; the caption is not used for removal.
            StreamSlotInfo slotInfo = CreateCurrentConfigurationSlotInfo(netId);

            // With deleteUnlinkedFiles, a file left without a registered slot is deleted as well.
            if (deleteUnlinkedFiles)
            {
                // True if a slot was removed or a stray file was deleted.
                exist = TryRemoveFile(slotInfo, netId, events);
            }
            else
            {
                // Only a registered slot counts; a stray file stays on disk and the result is
                // false.
                exist = TryRemoveSlot(slotInfo, netId, events);
            }
            return exist;
        }
       
        /// <summary>
        /// export current configuration
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="targetFileName"></param>
        /// <param name="progress"></param>
        public void ExportCurrentConfiguration(AmsNetId netId, string targetFileName, IProgressProvider progress)
        {
            ExportSlot(netId, DEVICECURRENTCONFIG_FRAGMENT, targetFileName, SYSTEMMANAGER_CONFIGURATION_FILE_EXT, progress);
        }

        /// <summary>
        /// 删除所有的PLC符号文件
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="proFiles"></param>
        /// <param name="events"></param>
        /// <param name="deleteUnlinkedFiles"></param>
        public void RemoveSymbolFiles(AmsNetId netId, 
            bool proFiles, bool events, bool deleteUnlinkedFiles)
        {
            // Builds the symbol slot names for the PLC ports Tc2_Plc1 to Tc2_Plc4 of this NetId.
            // The names come from each PlcInfo's runtime, and the caption is left null.
            var slotInfo1 = CreateSlotInfo(new PlcInfo(netId, AmsPort.Tc2_Plc1), null);
            var slotInfo2 = CreateSlotInfo(new PlcInfo(netId, AmsPort.Tc2_Plc2), null);
            var slotInfo3 = CreateSlotInfo(new PlcInfo(netId, AmsPort.Tc2_Plc3), null);
            var slotInfo4 = CreateSlotInfo(new PlcInfo(netId, AmsPort.Tc2_Plc4), null);

            // The per-slot results are ignored; missing entries are skipped without an error.
            if(deleteUnlinkedFiles)
            {
                TryRemoveFile(slotInfo1, netId, events);
                TryRemoveFile(slotInfo2, netId, events);
                TryRemoveFile(slotInfo3, netId, events);
                TryRemoveFile(slotInfo4, netId, events);
            }
            else
            {
                TryRemoveSlot(slotInfo1, netId, events);
                TryRemoveSlot(slotInfo2, netId, events);
                TryRemoveSlot(slotInfo3, netId, events);
                TryRemoveSlot(slotInfo4, netId, events);
            }

            // The .pro files sit next to the .tpy files with the same base name.
            if (proFiles)
            {
                TryRemoveAdditionalFile(slotInfo1, ".pro");
                TryRemoveAdditionalFile(slotInfo2, ".pro");
                TryRemoveAdditionalFile(slotInfo3, ".pro");
                TryRemoveAdditionalFile(slotInfo4, ".pro");
            }
        }

        public void ExportSymbolDescription(PlcInfo plc, string targetFileName, IProgressProvider progress)
        {
            // Both outputs share the target's base name; for example, a target "plant.xml" gives
            // "plant.pro" and "plant.tpy".
            string targetProject = Path.ChangeExtension(targetFileName, ".pro");
            // The symbol file is always written with the .tpy extension, whatever extension was
            // passed in.
            string symbolExtension = Path.ChangeExtension(targetFileName, RemoteSystemCache.SYMBOL_DESCRIPTION_FILE_EXT);

            // Cached .tpy path; its .pro sibling is the project file copied below.
            string currentProject = GetDeviceSymbolDescriptionFileName(plc);
            // Cached .pro path next to the .tpy file.
            string sourceProject = Path.ChangeExtension(currentProject, ".pro");

            var fragmentName = getSymbolDescriptionFragmentName(plc.Runtime);
            // Throws "Wrong slot type" unless the symbol slot and its file both exist, so nothing
            // is copied in that case.
            ExportSlot(plc.NetId, fragmentName, symbolExtension, RemoteSystemCache.SYMBOL_DESCRIPTION_FILE_EXT, progress);
            // The .pro file is optional; it is copied only if it is cached.
            if (File.Exists(sourceProject))
            {
                // Overwrites an existing file at the target.
                File.Copy(sourceProject, targetProject, true);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="plc"></param>
        /// <param name="proFile"></param>
        /// <param name="events"></param>
        /// <param name="deleteUnlinkedFiles"></param>
        /// <returns>true if the symbol slot does exist</returns>
        public bool RemoveCachedSymbolFile(PlcInfo plc,
            bool proFile, bool events, bool deleteUnlinkedFiles)
        {
            if (plc == null)
            {
                throw new ArgumentNullException("plc");
            }

            // A null caption is enough here, because the slot info is used only for removal.
            var slotInfo = CreateSlotInfo(plc, null);
            // The .pro file is deleted before the slot, whatever happens to the slot.
            if (proFile)
            {
                TryRemoveAdditionalFile(slotInfo, ".pro");
            }

            // With deleteUnlinkedFiles, a stray .tpy file without a registered slot also counts as
            // removed.
            if(deleteUnlinkedFiles)
            {
                return TryRemoveFile(slotInfo, plc.NetId, events);
            }

            // True only if a registered slot was removed.
            return TryRemoveSlot(slotInfo, plc.NetId, events);
        }
        
        /// <summary>
        /// Removes the slot only if the store has it registered, and reports whether it was. A
        /// registered slot whose file is missing is still removed.
        /// </summary>
        private bool TryRemoveSlot(SlotInfo slot, AmsNetId netId, bool events)
        {
            bool exist = false;
            if (ContainsSlot(slot))
            {
                RemoveSlot(slot, netId, events);
                exist = true;
            }
            return exist;
        }

        /// <summary>
        /// Removes the registered slot, or else deletes the backing file at the store path if one
        /// exists. True if either happened. The whole check runs under the instance lock.
        /// </summary>
        private bool TryRemoveFile(StreamSlotInfo slot, AmsNetId netId, bool events)
        {
            // Holds the lock so that the slot check and the file delete are not interleaved with
            // other slot changes.
            lock(this) 
            {
                // A removed slot takes its file with it, so the file path is checked only when no
                // slot was registered.
                if (!TryRemoveSlot(slot, netId, events))
                {
                    // Store path of the file that would back this slot.
                    var persistentFile = ((FileSlotManager)PersistenceService.Project).GetPath(slot);
                    if (File.Exists(persistentFile))
                    {
                        File.Delete(persistentFile);
                        return true;
                    }
                    
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Slot info without a hint, in the SystemsCache subfolder with the given extension.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(AmsNetId netId, string nameFragment, string extension)
        {
            var slotName = GetSlotName(netId, nameFragment);
            return CreateSlotInfo(slotName, extension);
        }

        /// <summary>
        /// Same as above, with the caption stored as the slot's hint.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(AmsNetId netId, string nameFragment, string extension, string caption)
        {
            var slotName = GetSlotName(netId, nameFragment);
            return CreateSlotInfo(slotName, extension, caption);
        }

        /// <summary>
        /// Current-configuration slot info (.tsm) with the given caption as hint.
        /// </summary>
        private StreamSlotInfo CreateCurrentConfigurationSlotInfo(AmsNetId netId, string caption)
        {
            return CreateSlotInfo(netId, DEVICECURRENTCONFIG_FRAGMENT, SYSTEMMANAGER_CONFIGURATION_FILE_EXT, caption);
        }

        /// <summary>
        /// Variant that uses the NetId text as the hint.
        /// </summary>
        private StreamSlotInfo CreateCurrentConfigurationSlotInfo(AmsNetId netId)
        {
            // The caption becomes the NetId's ToString form.
            return CreateSlotInfo(netId, DEVICECURRENTCONFIG_FRAGMENT, SYSTEMMANAGER_CONFIGURATION_FILE_EXT, netId.ToString());
        }
        
        /// <summary>
        /// Every slot of this cache is created in the SystemsCache subfolder.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(string slotName, string extension)
        {
            StreamSlotInfo slot = StreamSlotInfo.Create(this, slotName, SubFolderName, extension);
            return slot;
        }
        
        /// <summary>
        /// As above, and also sets the hint that later appears as the slot's caption.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(string slotName, string extension, string caption)
        {
            StreamSlotInfo slot = StreamSlotInfo.Create(this, slotName, SubFolderName, extension);
            slot.SetHint(caption);
            return slot;
        }
        
        /// <summary>
        /// Symbol-description slot info (.tpy) for a PLC, named from NetId and runtime.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(PlcInfo plc, string caption)
        {
            string slotName = GetSlotName(plc);
            StreamSlotInfo slot = CreateSlotInfo(slotName, SYMBOL_DESCRIPTION_FILE_EXT, caption);
            return slot;
        }

        /// <summary>
        /// Same as the PlcInfo overload, with the project's HintName as caption.
        /// </summary>
        private StreamSlotInfo CreateSlotInfo(PlcProjectInfo plc)
        {
            var slotName = GetSlotName(plc);
            var slot = CreateSlotInfo(slotName, SYMBOL_DESCRIPTION_FILE_EXT, plc.HintName);
            return slot;
        }

        /// <summary>
        /// Deletes a side file that shares the slot file's base name, for example the .pro file
        /// next to "&lt;slot&gt;.tpy". True if a file was deleted.
        /// </summary>
        private bool TryRemoveAdditionalFile(StreamSlotInfo slotInfo, string extension)
        {
            lock(this) 
            {
                // Only the extension of the store path is changed, so the side file lives in the
                // same folder.
                var persistentFile = Path.ChangeExtension(((FileSlotManager)PersistenceService.Project).GetPath(slotInfo), extension);
                if (File.Exists(persistentFile))
                {
                    File.Delete(persistentFile);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Removes a slot that exists in any form: a registered slot is deleted through the store,
        /// and otherwise the file is deleted directly. Events are raised only for registered slots.
        /// </summary>
        private void RemoveSlot(SlotInfo slot, AmsNetId netId, bool events)
        {
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            if (!persistenceService.Project.IsOpen)
            {
                throw new ErrorException("Application slot manager is not opened");
            }

            // None is an error, so callers check first (TryRemoveSlot) when absence is allowed.
            SlotConsistency state = FileSlotExists(slot);
            if (state == SlotConsistency.None)
            {
                throw new ErrorException(String.Format(
                    CultureInfo.CurrentCulture, "Slot '{0}' for PlugIn '{1}' does not exist",
                    slot.Name, this.PlugInName));
            }

            // Listeners are told about removals of registered slots only.
            if (events && (state & SlotConsistency.SlotOnly) > 0)
            {
                OnSlotChanging(SlotChangedReason.Removed, netId, slot.Name);
            }

            lock (this)
            {
                // Both and SlotOnly go through the store's DeleteSlot.
                if ((state & SlotConsistency.SlotOnly) > 0)
                {
                    PersistenceService.Project.DeleteSlot(slot, true, false);
                }
                else
                {
                    // Reached only for FileOnly, which FileSlotExists does not return.
                    var fs = (FileSlotManager)PersistenceService.Project;
                    var fileName = fs.GetSlotFileName(slot);
                    File.Delete(fileName);
                }
            }

            // SlotChanged follows the store change under the same condition as SlotChanging.
            if (events && (state & SlotConsistency.SlotOnly) > 0)
            {
                OnSlotChanged(SlotChangedReason.Removed, netId, slot.Name);
            }
        }

        /// <summary>
        /// Checks store registration only; the file on disk is not checked.
        /// </summary>
        private bool ContainsSlot(AmsNetId netId, string nameFragment)
        {
            bool contains = false;
          
            var slotName = GetSlotName(netId, nameFragment);
            var slot = new SlotInfo(this, slotName);
            contains = PersistenceService.Project.ContainsSlot(slot);
          
            return contains;
        }

        /// <summary>
        /// Registration check for an already built slot info.
        /// </summary>
        private bool ContainsSlot(SlotInfo slot)
        {
            return PersistenceService.Project.ContainsSlot(slot);
        }

        /// <summary>
        /// Checks for the backing file by name and extension under the instance lock, without
        /// looking at registration.
        /// </summary>
        private bool ContainsFile(AmsNetId netId, string nameFragment, string extensionName)
        {
            bool found = false;
            lock(this)
            {
                var slotName = GetSlotName(netId, nameFragment);
                found = FileExists(slotName, extensionName);
            }
            return found;
        }

        /// <summary>
        /// True when the current-configuration slot is registered, even if its file is missing.
        /// </summary>
        public bool ContainsCurrentConfigurationSlot(AmsNetId netId)
        {
            return ContainsSlot(netId, DEVICECURRENTCONFIG_FRAGMENT);
        }

        /// <summary>
        /// true if symbol description slot exist
        /// </summary>
        /// <param name="plc"></param>
        /// <param name="consistency"></param>
        /// <returns></returns>
        public bool ContainsSymbolDescriptionSlot(PlcInfo plc, SlotConsistency consistency)
        {
            // The PlcInfo is needed for its NetId and runtime.
            if (plc == null)
            {
                throw new ArgumentNullException("plc");
            }

            // The runtime's short string is the fragment that separates this PLC's slot from other
            // runtimes on the same target.
            string shortFragmentName = getSymbolDescriptionFragmentName(plc.Runtime);

            string slotName = GetSlotName(plc.NetId, shortFragmentName);

            // Either Both, SlotOnly or None.
            SlotConsistency actualConsistency = FileSlotExists(plc.NetId, shortFragmentName);

            // SlotOnly asks only about registration: true for Both and SlotOnly.
            if (consistency == SlotConsistency.SlotOnly)
            {
                return ((actualConsistency & consistency) == SlotConsistency.SlotOnly);
            }

            // FileOnly asks about the file bit; with the states FileSlotExists returns, only Both
            // satisfies it.
            if (consistency == SlotConsistency.FileOnly)
            {
                return ((actualConsistency & consistency) == SlotConsistency.FileOnly);
            }

            // Both requires slot and file.
            if (consistency == SlotConsistency.Both)
            {
                return ((actualConsistency & consistency) == SlotConsistency.Both);
            }

            // None, or any other value, is not a valid question and throws.
            throw new ArgumentException("consistency");
        }

        /// <summary>
        /// true if symbol description slot exists
        /// </summary>
        /// <param name="plc"></param>
        /// <returns></returns>
        public bool ContainsSymbolDescriptionSlot(PlcInfo plc)
        {
            // Default check: the symbol slot and its file must both exist.
            return ContainsSymbolDescriptionSlot(plc, SlotConsistency.Both);
        }


        /// <summary>
        /// Is raised before the slot state is changed in system file store
        /// </summary>
        public event EventHandler<DeviceSlotChangedArgs> SlotChanging;

        /// <summary>
        /// Raises SlotChanging with the reason, NetId and slot name when there are subscribers.
        /// </summary>
        private void OnSlotChanging(
            SlotChangedReason reason,
            AmsNetId netId,
            string slotName)
        {
            // The null check skips building the arguments when nobody listens.
            if (SlotChanging != null)
            {
                DeviceSlotChangedArgs args = new DeviceSlotChangedArgs(reason, netId, slotName);
                SlotChanging(this, args);
            }
        }

        /// <summary>
        /// Is raised after the slot state is changed in system file store
        /// </summary>
        public event EventHandler<DeviceSlotChangedArgs> SlotChanged;

        /// <summary>
        /// Raises SlotChanged with the same arguments after the store change.
        /// </summary>
        private void OnSlotChanged(
            SlotChangedReason reason,
            AmsNetId netId,
            string slotName)
        {
            if (SlotChanged != null)
            {
                DeviceSlotChangedArgs args = new DeviceSlotChangedArgs(reason, netId, slotName);
                SlotChanged(this, args);
            }
        }

        /// <summary>
        /// Uploads a stream to a file in a standard directory on the target through
        /// UploadTargetFileCommand.
        /// </summary>
        private void UploadSlotHelper(AmsNetId netId, string targetFileName, StandardDirectory path, Stream sourceFileStream, IProgressProvider progress)
        {
            // copy the file
            CommandContext context = new CommandContext();
            UploadTargetFileCommand upload = new UploadTargetFileCommand(netId, 
                targetFileName, sourceFileStream, path, context);
            // Runs the upload with the caller's progress.
            upload.Execute(progress);
            // Turns a failure recorded by the command into an exception.
            upload.ThrowError();
        }

        /// <summary>
        /// Adds a symbol description for a PLC from a local .tpy file, and optionally copies the
        /// matching .pro file into the cache. Returns false if the import reports failure, or if a
        /// .pro file was requested but is missing at the source.
        /// </summary>
        public bool AddSymbolDescription(PlcProjectInfo plc, string fileName, bool proFile,
           bool forceAdd, IProgressProvider progress)
        {
            var deviceName = "Unknown";
            // Looks up a reachable route only to name the device in the error message; "Unknown"
            // stays when no route is found.
            var route = TwinCAT.PlugInFramework.SingletonPlugIn<TwinCAT.SystemService.Services.SystemServiceClass>.Instance.LookupReachableRoute(plc.NetId);
            if (route != null)
            {
                deviceName = route.Name;
            }

            // Rejects the add when the slot and its file both exist. A registered slot without its
            // file passes here, but AddSlot still rejects it.
            if (ContainsSymbolDescriptionSlot(plc))
            {
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.RemoteSystemCache_SymbolDescriptionAlreadyExist_Error,
                    deviceName, plc.NetId.ToString(), plc.Runtime.ToString()));
            }

            string shortFragmentName = getSymbolDescriptionFragmentName(plc.Runtime);
            string hint = plc.HintName;
            if (hint == null || hint == string.Empty)
            {
                hint = Path.GetFileNameWithoutExtension(fileName);
            }

            // The slot info takes its caption from plc.HintName.
            var slotInfo = CreateSlotInfo(plc);
            var prjExists = File.Exists(fileName);

            // Events are off, so no SlotChanging is raised for this add.
            var result = AddSlot(slotInfo, plc.NetId, false, fileName, forceAdd, progress);

            // The .pro file is looked up next to the source file and copied next to the cached
            // .tpy file.
            if (proFile)
            {
                // Source .pro: the source file name with its extension changed to .pro.
                string proProject = Path.ChangeExtension(fileName, ".pro");
                // Destination .pro: the cached .tpy path with its extension changed to .pro.
                string idxProject = Path.ChangeExtension(GetDeviceSymbolDescriptionFileName(plc), ".pro");

                var pro = File.Exists(proProject);
                var fi = new FileInfo(idxProject);
                
                if (pro)
                {
                    // If the source already is the cached file (compared without case), nothing is
                    // copied.
                    if (StringComparer.OrdinalIgnoreCase.Compare(proProject, idxProject) != 0)
                    {
                        // OK when there is nothing to overwrite, so the copy goes ahead without
                        // asking.
                        var bOverWrite = DialogResult.OK;
                        // An existing cached .pro file needs the user's OK before it is replaced.
                        if (fi.Exists)
                        {
                            // Shows an OK/Cancel question with OK as the default button.
                            bOverWrite = Report.ShowMessage(string.Format(Resources.ProjectFileAlreadyExists_Message, idxProject), MessageType.Question, MessageBoxButtons.OKCancel ,MessageBoxDefaultButton.Button1, (INonModalIndicator)null);
                        }

                        if (bOverWrite == DialogResult.OK)
                        {
                            // The old file is removed first, because File.Copy is called without
                            // overwrite.
                            if (fi.Exists)
                            {
                                // Clears the read-only attribute so that the delete can go
                                // through.
                                fi.IsReadOnly = false;
                                fi.Delete();
                            }

                            // Copies the .pro file into the cache.
                            File.Copy(proProject, idxProject);
                        }
                        else
                        {
                            // Cancel aborts with an exception after the .tpy slot was already
                            // added, so that slot stays in the cache.
                            throw new ErrorException("Project file already exists!");
                        }
                    }
                }
                else
                {
                    // A .pro file was requested but not found at the source; the .tpy file stays
                    // added and the result reports false.
                    result = false;
                }
            }
            // Progress is set to 100 only on paths that reach here without throwing.
            progress.ProgressPercentage = 100;
            return result;
        }

        /// <summary>
        /// download the symbol description
        /// </summary>
        /// <param name="plc">远程的的PLC信息</param>
        /// <param name="progress"></param>
        public void DownloadSymbolDescription(PlcProjectInfo plc, IProgressProvider progress)
        {
            // Holds the failure reported by the try method; it becomes the inner exception.
            Exception ex = null;
            var tr = this.SystemService.LookupTarget(plc.NetId);
            // The target name is used only in the error message; "Unknown" stays when the target
            // is not known.
            if (!TryDownloadSymbolDescription(plc, progress, out ex))
            {
                var deviceName = "Unknown";
                if (tr != null)
                {
                    deviceName = tr.Name;
                }

                // Message from resources with device name, NetId and runtime, with the caught
                // error as inner exception.
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.RemoteSystemCache_DownloadSymbolDescription_Error,
                    deviceName, plc.NetId.ToString(), plc.Runtime.ToString()), ex);
            }
        }

        /// <summary>
        /// Downloads a PLC's symbol description from the target into the cache slot. Argument and
        /// store-state errors are thrown, while download and copy failures are returned in error.
        /// Returns true only after the data was copied and the stream closed.
        /// </summary>
        public bool TryDownloadSymbolDescription(PlcProjectInfo plc,
            IProgressProvider progress, out Exception error)
        {
            bool downloaded = false;
            if (plc == null)
            {
                throw new ArgumentNullException("plc");
            }

            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            // These checks sit outside the try, so they throw instead of being reported through
            // error.
            if (!PersistenceService.Project.IsOpen)
            {
                throw new FatalErrorException("Application Slot manager is not opened");
            }

            // Slot stream created after the download; kept outside the inner try so the failure
            // path can close it.
            Stream s = null;
            error = null;

            try
            {
                // The download lands in memory first, so the old slot is replaced only after the
                // download succeeded.
                using (MemoryStream outputStream = new MemoryStream())
                {                   
                    // download remote pro/ttp file contents
                    CommandContext context = new CommandContext();
                    // The command reads the symbol file for plc.Runtime from the target into
                    // outputStream.
                    using (DownloadSymbolsFileCommand command =
                        new DownloadSymbolsFileCommand(plc.NetId, plc.Runtime, outputStream, context))
                    {
                        // The download gets a 90 share of the progress; the copy below uses
                        // whatever GetAvailableSubProgress leaves.
                        command.Execute(progress.GetSubProgress(90));
                        // exception
                        command.ThrowError();
                    }

                    // use the remote device name as default caption 
                    // when caption was not set before
                    if (plc.HintName == null || plc.HintName == string.Empty)
                    {
                        // First fallback caption: the caption of this target's cached current
                        // configuration, which may also be null.
                        string hintName = GetCurrentConfigurationCaption(plc.NetId);
                        plc.SetHintName(hintName);
                    }

                    // when not set before use the route name as 
                    // the caption for the cache slot
                    if (plc.HintName == null || plc.HintName == string.Empty)
                    {
                        // Second fallback: the route name, or the NetId text if no route is known.
                        string hintName = getRouteName(plc.NetId);
                        plc.SetHintName(hintName);
                    }

                    // add the new ot updated pro/ttp file
                    var symbolSlotInfo = CreateSlotInfo(plc);
                    // A registered old slot is removed with events, so listeners see the
                    // replacement.
                    if (ContainsSlot(symbolSlotInfo))
                    {
                        // Removing the old slot first makes the state None, which CreateSlot
                        // requires.
                        RemoveSlot(symbolSlotInfo, plc.NetId, true);
                    }
                    else
                    {
                        // just in case, remove possible unlinked persisted file
                        string pathName = GetDeviceSymbolDescriptionFileName(plc);
                        // With no registered slot, a stray file at the target path would make
                        // CreateSlot fail, so it is deleted.
                        if (File.Exists(pathName))
                        {
                            File.Delete(pathName);
                        }
                    }
                    
                    // New, empty slot without events; the data is copied in next.
                    s = CreateSlot(symbolSlotInfo, plc.NetId, false);

                    // copy the data
                    try
                    {
                        // Copies between the slot stream and the downloaded memory stream.
                        StreamCopy copier = new StreamCopy(s, outputStream);
                        copier.Copy(null, progress.GetAvailableSubProgress());

                        s.Close();

                        // Set only after the copy finished and the stream was closed.
                        downloaded = true;
                    }
                    catch (Exception caught)
                    {
                        // A failed copy closes the stream and then removes the partly written
                        // slot, so no broken entry stays in the cache.
                        if (s != null)
                        {
                            s.Close();
                        }

                        // Removal without events, because creating the slot raised none either.
                        if(ContainsSlot(symbolSlotInfo))
                        {
                            RemoveSlot(symbolSlotInfo, plc.NetId, false);
                        }
                        // The copy failure is reported through error; the method returns false.
                        error = caught;
                    }                    
                }
            }
            catch (Exception ex)
            {
                // Any failure before the copy (download, caption lookup, removal or creation) is
                // also reported through error.
                error = ex;
            }
           
            // False on any reported failure.
            return downloaded;
        }

        /// <summary>
        /// Adds a cached configuration from a file.
        /// The file extension should be .tsm or .wsm 
        /// but the extension is not validated.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="configurationFile"></param>
        /// <param name="caption"></param>
        /// <param name="progress"></param>
        public void AddCurrentConfiguration(AmsNetId netId, string configurationFile, string caption, IProgressProvider progress)
        {
            // Checks the arguments, file presence and that no configuration is cached, and only
            // then builds a slot.
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            if (configurationFile == null)
            {
                throw new ArgumentNullException("configurationFile");
            }

            if (!File.Exists(configurationFile))
            {
                throw new FileNotFoundException(String.Format(CultureInfo.CurrentCulture,
                    "Configuration file '{0}' not found!", configurationFile), configurationFile);
            }

            // A registered slot blocks the add even if its file is missing.
            if (ContainsCurrentConfigurationSlot(netId))
            {
                throw new ErrorException(string.Format(CultureInfo.CurrentCulture,
                    Properties.Resources.RemoteSystemCache_ConfigurationAlreadyExist_Error, netId));
            }

            // Without a caption, the file name without extension is used, for example "Line3" for
            // "Line3.tsm".
            if (caption == null || caption == string.Empty)
            {
                caption = Path.GetFileNameWithoutExtension(configurationFile);
            }

            // Slot info for .tsm with the chosen caption as hint.
            var slotInfo = CreateCurrentConfigurationSlotInfo(netId, caption);
            // forceAdd is false, so the existing file is imported; no events are raised, and the
            // import result is not passed on.
            AddSlot(slotInfo, netId, false, configurationFile, false, progress);
        }

        /// <summary>
        /// Downloads the current configuration from the target system.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="progress"></param>
        public void DownloadCurrentConfiguration(AmsNetId netId, string caption, IProgressProvider progress)
        {
            // Throws when the download fails, wrapping the reported error.
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            // The empty NetId is not a target and is rejected.
            if (netId == AmsNetId.Empty)
            {
                throw new ArgumentException();
            }

            Exception error = null;

            // The try method reports download and copy failures through error instead of throwing.
            if (!TryDownloadCurrentConfiguration(netId, caption, progress, out error))
            {
                // The error goes into the message text as a format argument; it is not set as an
                // inner exception.
                ErrorException exception = new ErrorException(
                    string.Format(CultureInfo.CurrentCulture, Resources.RemoteSystemCache_DownloadCurrentConfiguration_Error, netId.ToString(), error));
                throw exception;
            }
        }

        /// <summary>
        /// Returns the caption of the current configuration cache slot.
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        public string GetCurrentConfigurationCaption(AmsNetId netId)
        {
            // Null when nothing is cached, or when the slot has no hint.
            string caption = null;

            if (ContainsCurrentConfigurationSlot(netId))
            {
                caption = GetHintName(netId, DEVICECURRENTCONFIG_FRAGMENT);
            }

            return caption;
        }

        /// <summary>
        /// Returns the caption of the symbol description cache slot.
        /// </summary>
        /// <param name="plc"></param>
        /// <returns></returns>
        public string GetSymbolDescriptionCaption(PlcInfo plc)
        {
            // Null unless the symbol slot is registered.
            string caption = null;

            // Only registration is needed here, while SetSymbolDescriptionCaption also needs the
            // file.
            if (ContainsSymbolDescriptionSlot(plc, SlotConsistency.SlotOnly))
            {
                string fragmentName = getSymbolDescriptionFragmentName(plc.Runtime);

                caption = GetHintName(plc.NetId, fragmentName);
            }

            return caption;
        }

        /// <summary>
        /// Set the caption of the symbol description cache slot.
        /// </summary>
        /// <param name="plc"></param>
        /// <param name="caption"></param>
        public void SetSymbolDescriptionCaption(PlcInfo plc, string caption)
        {
            // Does nothing unless the symbol slot and its file both exist.
            if (ContainsSymbolDescriptionSlot(plc))
            {
                string fragmentName = getSymbolDescriptionFragmentName(plc.Runtime);

                SetCaption(plc.NetId, fragmentName, caption);
            }
        }

        /// <summary>
        /// Set the caption of the current configuration cache slot.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="caption"></param>
        public void SetConfigurationCaption(AmsNetId netId, string caption)
        {
            // Does nothing unless the configuration slot is registered.
            if (ContainsCurrentConfigurationSlot(netId))
            {
                SetCaption(netId, DEVICECURRENTCONFIG_FRAGMENT, caption);
            }
        }

        /// <summary>
        /// Tries to download the current configuration from the target system.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="caption">Caption of the cache slot</param>
        /// <param name="progress"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool TryDownloadCurrentConfiguration(AmsNetId netId, string caption,
            IProgressProvider progress, out Exception error)
        {
            // Argument and store-state errors throw; download and copy failures come back through
            // error, as in TryDownloadSymbolDescription.
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            // Checked outside the try, so this throws instead of being reported.
            if (!PersistenceService.Project.IsOpen)
            {
                throw new FatalErrorException("Application Slot manager is not opened");
            }

            Stream s = null;
            bool downloaded = false;
            error = null;

            try
            {
                // The download goes into memory first, so the cached slot is replaced only after a
                // successful download.
                using (MemoryStream outputStream = new MemoryStream())
                {
                    // download remote configuration contents
                    CommandContext context = new CommandContext();
                    using (DownloadTargetConfigurationCommand command =
                        new DownloadTargetConfigurationCommand(netId, outputStream, context))
                    {
                        // The download gets a 90 share of the progress; the copy below uses the
                        // rest.
                        command.Execute(progress.GetSubProgress(90));
                        // exception
                        command.ThrowError();
                    }

                    // use the remote device name as default caption 
                    // when caption was not set before or a empty caption was passed to this method
                    if (caption == null || caption == string.Empty)
                    {
                    // use the device name as current configuration name when configuration does not exist
                        // or 
                        // empty caption was passed to this method
                        caption = GetCurrentConfigurationCaption(netId);
                        // Still no caption from the cache: the route name, or the NetId text, is
                        // used instead.
                        if (caption == null || caption == string.Empty)
                        {
                            // getRouteName never returns null, so the slot always gets a non-empty
                            // caption here.
                            caption = getRouteName(netId);
                        }
                    }

                    // add the new ot updated configuration file (*.tsm)
                    var slotInfo = CreateCurrentConfigurationSlotInfo(netId, caption);
                    // An existing slot is removed with events before the new one is created.
                    if (ContainsSlot(slotInfo))
                    {
                        RemoveSlot(slotInfo, netId, true);
                    }
                    // Looks up the target for this NetId; the result is not used further in this
                    // method.
                    RouteTarget target = SystemService.LookupTarget(netId);
                    // New, empty slot without events; the configuration is copied in next.
                    s = CreateSlot(slotInfo, netId, false);

                    // copy the data
                    try
                    {
                        // Copies between the slot stream and the downloaded memory stream.
                        StreamCopy copier = new StreamCopy(s, outputStream);
                        copier.Copy(null, progress.GetAvailableSubProgress());

                        s.Close();

                        // Success only after the copy completed and the stream closed.
                        downloaded = true;
                    }
                    catch (Exception caught)
                    {
                        // A failed copy closes the stream and then removes the new slot, so a
                        // partly written configuration is not left in the cache.
                        if (s != null)
                        {
                            s.Close();
                        }

                        // Checks registration before removing, because RemoveSlot throws for a
                        // missing slot.
                        if(ContainsSlot(slotInfo))
                        {
                            RemoveSlot(slotInfo, netId, false);
                        }
                        error = caught;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the download, the caption lookup or the slot replacement are
                // reported here.
                error = ex;
            }

            // False whenever error was set.
            return downloaded;
        }

        /// <summary>
        /// Display name for a target: the route name if the system service knows the target,
        /// otherwise the NetId text.
        /// </summary>
        private string getRouteName(AmsNetId netId)
        {
            if (SystemService != null)
            {
                var route = SystemService.LookupTarget(netId);
                if (route != null)
                {
                    return route.Name;
                }
            }

            // Fallback, so the caller always gets a string.
            return netId.ToString();
        }

        /// <summary>
        /// import current configuration from file
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="fileName"></param>
        /// <param name="hint"></param>
        /// <param name="deleteAll">删除所有的在IO树中保存的远程的系统配置信息</param>
        /// <param name="progress"></param>
        public void ImportCurrentConfiguration(AmsNetId netId, string fileName,
            string hint, bool deleteAll, IProgressProvider progress)
        {
            // Imports a local .tsm or .wsm file as the cached current configuration and replaces
            // any existing one. Failures are rethrown.
            if (netId == null)
            {
                throw new ArgumentNullException("netId");
            }

            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            if (!PersistenceService.Project.IsOpen)
            {
                throw new FatalErrorException("Application Slot manager is not opened");
            }

            // Checked before the try, so a missing file leaves progress untouched.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException();
            }

            // The finally block sets progress to 100 on success and on every failure inside the
            // try.
            try
            {
                // check file name
                StringComparer comparer = StringComparer.OrdinalIgnoreCase;
                // The extension is checked without case, so ".TSM" is accepted.
                string extension = Path.GetExtension(fileName);

                if (hint == null || hint == string.Empty)
                {
                    hint = Path.GetFileNameWithoutExtension(fileName);
                }

                // Only .tsm and .wsm files are accepted; anything else throws ArgumentException
                // before the file is opened.
                if (comparer.Compare(extension, SYSTEMMANAGER_CONFIGURATION_FILE_EXT) != 0 &&
                    comparer.Compare(extension, ".wsm") != 0)
                {
                    throw new ArgumentException("Wrong extension", "fileName");
                }

                // The source is opened read-only and stays open for the whole copy.
                using (FileStream input = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    // Slot info with the hint as caption; without a hint, the file's base name was
                    // used above.
                    var slotInfo = CreateCurrentConfigurationSlotInfo(netId, hint);
                    // deleteAll clears the configuration, the four PLC symbol slots, their .pro
                    // files and stray files, with events, before the new configuration is added.
                    if (deleteAll)
                    {
                        // 删除所有的在IO树中保存的远程的系统配置信息
                        RemoveAllSlots(netId, true, true, true);
                    }
                    else
                    {
                        // 仅删除相关的保存的文件
                        if (ContainsSlot(slotInfo))
                        {
                            // Otherwise only the configuration slot is replaced, with events.
                            RemoveSlot(slotInfo, netId, true);
                        }
                    }

                    // Either branch above leaves the state None, which CreateSlot needs.
                    Stream slotStream = CreateSlot(slotInfo, netId, false);
                    try
                    {
                        // Copies the file content into the new slot with the caller's progress.
                        StreamCopy copier = new StreamCopy(slotStream, input);
                        copier.Copy(progress);
                        slotStream.Close();
                    }
                    catch (Exception caught)
                    {
                         // On failure the stream is closed and the partial slot removed before the
                         // error is rethrown.
                         if (slotStream != null)
                        {
                            slotStream.Close();
                        }

                        // Removal only if the slot is still registered, because RemoveSlot throws
                        // otherwise.
                        if (ContainsSlot(slotInfo))
                        {
                            RemoveSlot(slotInfo, netId, false);
                        }

                        // Rethrows the copy failure to the caller.
                        throw caught;
                    }
                }
            }
            finally
            {
                // Runs after success and after failure.
                progress.ProgressPercentage = 100;
            }
        }


        /// <summary>
        /// downloads all current configurations from several target systems
        /// </summary>
        /// <param name="routeTargets"></param>
        /// <param name="progress"></param>
        /// <param name="exceptions"></param>
        /// <returns>False if not all configurations were downloaded</returns>
        public bool DownloadCurrentConfigurations(RegisteredRouteCollection routeTargets,
            IProgressProvider progress, out List<Exception> exceptions)
        {
            // Downloads every route's configuration one after the other. A failure on one route is
            // collected and the loop continues. Returns false if any route failed.
            if (routeTargets == null)
            {
                throw new ArgumentNullException("routeTargets");
            }

            // An empty collection is rejected, which also keeps the division below from dividing
            // by zero.
            if (routeTargets.Count == 0)
            {
                throw new ArgumentException();
            }

            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            bool success = true;
            // Equal progress share per route; for example 4 routes give 25.0 each and 3 routes
            // give about 33.33.
            double progressStep = 100.0 / routeTargets.Count;
            List<Exception> errors = new List<Exception>();

            progress.Status = Resources.RemoteSystemCache_DownloadCurrentConfigurations_Status;

            // Routes are processed in collection order.
            foreach (RegisteredRoute route in routeTargets)
            {
                try
                {
                    // The route's "g" format string becomes the slot caption; each download gets
                    // its own share of the progress.
                    DownloadCurrentConfiguration(route.NetId, route.ToString("g", null), progress.GetSubProgress(progressStep));
                }
                catch (Exception ex)
                {
                    // failed to download this configuration
                    errors.Add(ex);
                    // A single failure makes the whole result false, but later routes are still
                    // tried.
                    success = false;
                }
            }

            // Progress ends at 100 whether or not all downloads succeeded.
            progress.ProgressPercentage = 100;
            exceptions = errors;
            return success;
        }

        /// <summary>
        /// Operations for components of this server during OnConnection and OnDisconnection event
        /// </summary>
        /// <param name="componentContainer"></param>
        /// <param name="connectReason"></param>
        /// <param name="progress"></param>
        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            // Only delegates to the base plug-in.
            base.OnConnection(componentContainer, connectReason, progress);
        }

        /// <summary>
        /// Only delegates to the base plug-in.
        /// </summary>
        public override void OnStartupComplete(IProgressProvider progress)
        {
            base.OnStartupComplete(progress);
        }

        /// <summary>
        /// One time caller after all services are connected/created
        /// </summary>
        /// <param name="progress"></param>
        public override void OnStartupCompleted(IProgressProvider progress)
        {
            // A project that is already open when startup completes is converted at once; later
            // opens are handled by Project_Opened.
            if (PersistenceService.Project.IsOpen)
            {
                checkAndConvertSerializedVersion();
            }

            // Subscribes after the check above, so a project opened later is converted through
            // Project_Opened.
            this.PersistenceService.Project.Opened += new SlotManagerEventHandler(Project_Opened);
            this.PersistenceService.Project.Closing += new SlotManagerEventHandler(Project_Closing);
            this.PersistenceService.Project.Closed += new SlotManagerEventHandler(Project_Closed);

            // call the base
            base.OnStartupCompleted(progress);
        }

        /// <summary>
        /// Subscribed in OnStartupCompleted but does nothing.
        /// </summary>
        void Project_Closed(object sender, SlotManagerEventArgs e)
        {
        }

        /// <summary>
        /// Subscribed in OnStartupCompleted but does nothing.
        /// </summary>
        void Project_Closing(object sender, SlotManagerEventArgs e)
        {
        }

        /// <summary>
        /// Each newly opened project is checked for an older cache layout.
        /// </summary>
        void Project_Opened(object sender, SlotManagerEventArgs e)
        {
            checkAndConvertSerializedVersion();
        }

        /// <summary>
        /// Converts only if the project holds data of this plug-in with an older version. A missing
        /// stored version counts as 1.0.
        /// </summary>
        void checkAndConvertSerializedVersion()
        {
            if (hasPersistedData())
            {
                Version serializedVersion = getSerializedPlugInVersion();
                Version runtimeVersion = new Version(PlugInVersion.Major, PlugInVersion.Minor);
                if (runtimeVersion > serializedVersion)
                {
                    convert(serializedVersion, PlugInVersion);
                }
            }
        }

        void convert(Version sourceVersion, Version targetVersion)
        {
            // The 1.0 layout named slots after the route target, and placed files next to the
            // project file.
            if (sourceVersion == new Version(1, 0) && targetVersion == PlugInVersion)
            {
                Dictionary<string, string> movedSlots = new Dictionary<string, string>();
                // All slots of this plug-in in the project are visited.
                var slots = PersistenceService.Project.GetSlots(this.PlugInName);
                foreach (var slot in slots)
                {
                    string slotName = slot.Name;
                    // A position above zero means a route name precedes "_Current"; names that
                    // start with "_Current" are skipped.
                    int citem = slotName.IndexOf("_Current");
                    // Example: "Press_CurrentConfiguration" gives position 5 and source item
                    // "Press".
                    if (citem > 0)
                    {
                        // The text before "_Current" is the old target name.
                        string sourceItem = slotName.Substring(0, citem);
                        // The old name must resolve to a known route target; its NetId supplies
                        // the new name.
                        RouteTarget t = TwinCAT.PlugInFramework.SingletonPlugIn<SystemServiceClass>.Instance.LookupTarget(sourceItem);
                        // An unknown route stops the conversion with an error, leaving the slots
                        // already moved in place.
                        if (t == null)
                        {
                            throw new ErrorException(
                                string.Format(CultureInfo.CurrentCulture, "RemoteSystemCache cannot be converted. The project is using the Route Target '{0}' which is not known as actual route.\n Please add the route to your local systems first!", sourceItem));
                        }

                        // The new layout identifies the target by the bin-hex NetId, as
                        // GetSlotName does.
                        string hexItem = t.NetId.ToBinHex();

                        // Replaces every occurrence of the route name with the bin-hex NetId.
                        string targetSlotName = slotName.Replace(sourceItem, hexItem);
                        // Old PLC symbol fragments map to the new short forms, for example
                        // "Press_CurrentPlc_1" becomes "<bin-hex NetId>_Plc1".
                        targetSlotName = targetSlotName.Replace("_CurrentPlc_1", "_Plc1");
                        targetSlotName = targetSlotName.Replace("_CurrentPlc_2", "_Plc2");
                        targetSlotName = targetSlotName.Replace("_CurrentPlc_3", "_Plc3");
                        targetSlotName = targetSlotName.Replace("_CurrentPlc_4", "_Plc4");


                        // Slot infos for the old and new names, used for the store move.
                        SlotInfo sourceInfo = new SlotInfo(this, slotName);
                        SlotInfo targetInfo = new SlotInfo(this, targetSlotName);

                        // PLC symbol slots get the .tpy extension, all other slots get the .tsm
                        // extension.
                        string targetExtension = slotName.Contains("_CurrentPlc_") ? RemoteSystemCache.SYMBOL_DESCRIPTION_FILE_EXT : RemoteSystemCache.SYSTEMMANAGER_CONFIGURATION_FILE_EXT;
                        // The store moves the slot under its new name into SystemsCache, with the
                        // file name built from the new slot name and its extension.
                        PersistenceService.Project.MoveSlot(sourceInfo, targetInfo, RemoteSystemCache.SubFolderName, targetSlotName + targetExtension, new NullProgress());

                        // Old cached files are searched in the folder that holds the project file.
                        string systemCacheDir = Path.GetDirectoryName(PersistenceService.Project.FilePathName);
                        DirectoryInfo systemCacheInfo = new DirectoryInfo(systemCacheDir);
                        string targetDirectory = Path.Combine(systemCacheDir, RemoteSystemCache.SubFolderName);

                        // Search pattern for every file of the old slot, with any extension.
                        string containFileName = StreamSlotInfo.CreateFileName(this, slotName, ".*", true);
                        // Lists the matching files in the project folder.
                        FileInfo[] files = systemCacheInfo.GetFiles(containFileName);
                        foreach (FileInfo cachedFile in files)
                        {
                            string cachedFileName = cachedFile.Name;
                            // The file name gets the same route-name replacement as the slot name.
                            string targetFileName = cachedFileName.Replace(sourceItem, hexItem);
                            // Drops the service-name prefix that old file names carried.
                            targetFileName = targetFileName.Replace("TwinCAT.System.RemoteSystemCache.", "");

                            // Same fragment renaming as for the slot name, so files and slots keep
                            // matching names.
                            targetFileName = targetFileName.Replace("_CurrentPlc_1", "_Plc1");
                            targetFileName = targetFileName.Replace("_CurrentPlc_2", "_Plc2");
                            targetFileName = targetFileName.Replace("_CurrentPlc_3", "_Plc3");
                            targetFileName = targetFileName.Replace("_CurrentPlc_4", "_Plc4");

                            // The new file goes into the SystemsCache subfolder.
                            string targetFilePath = Path.Combine(targetDirectory, targetFileName);

                            // Moves the file.
                            cachedFile.MoveTo(targetFilePath);
                        }


                    }
                }

                // Stores the current plug-in state in the project after all slots were renamed.
                this.PersistenceService.Project.UpdateService(this);
                return;
            }

            if (sourceVersion.Equals(new Version(1, 1)) && targetVersion.Equals(new Version(2, 0, 0, 0)))
            {
                return;
            }


            // Any other version pair throws.
            throw new ErrorException("Conversion of RemoteSystemCache not possible!");
        }

        /// <summary>
        /// Called during OnDisconnection event
        /// </summary>
        /// <param name="progress"></param>
        public override void OnDisconnection(IProgressProvider progress)
        {
            // Only delegates to the base plug-in.
            base.OnDisconnection(progress);
        }

        /// <summary>
        /// Leaves the shutdown decision to the base plug-in.
        /// </summary>
        public override bool QueryShutdown(ShutdownReason shutdownReason, ShutDownQueryHint commandMode, IProgressProvider progress)
        {
            return base.QueryShutdown(shutdownReason, commandMode, progress);
        }
    }
}
