/*
 * Keeps recordings that start automatically, one entry per guid, in a concurrent dictionary that
 * is mirrored to one file per guid. Start loads the files, starts each recording through
 * RecordDataMan and subscribes to SlaveOnlineChanged, so a storage that comes online gets its
 * entries started again. Adding, updating and deleting change the dictionary and the file together
 * and raise the New, Changed or Deleted event. Close detaches the handler and clears the
 * dictionary but leaves the files, which the next Start reads again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.StorageHandler.Helper
{
    /// <summary>
    /// Recordings that start by themselves: each is kept as a file named after its Guid in
    /// ASPDefinitions.AutoStartRecording_FolderPath and started (RecordMode.AutoStart) when it is
    /// added and whenever the service starts.
    /// </summary>
    public class AutoStartRecordingHandler
    {
        private readonly IStorageHandle StorageHdl;
        private readonly IRecordDataMan RecordDataMan;
        private readonly IRecordTemplateMan RecordTemplateMan;
        /// <summary>
        /// Keyed by AutoStartGuid, which is also the file name that Save writes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TcIoTAlySPAutoStartRecording_Desc> _AutoStartRecordings = new();

        public AutoStartRecordingHandler(IStorageHandle storageHdl, IRecordDataMan recordDataMan, IRecordTemplateMan recordTemplateMan)
        {
            StorageHdl = storageHdl;
            RecordDataMan = recordDataMan;
            RecordTemplateMan = recordTemplateMan;
        }

        public event EventHandler<AutoStartRecordingEventArgs> NewAutoStartRecording;
        public event EventHandler<AutoStartRecordingEventArgs> DeletedAutoStartRecording;
        public event EventHandler<AutoStartRecordingEventArgs> ChangedAutoStartRecording;

        public IReadOnlyDictionary<Guid, TcIoTAlySPAutoStartRecording_Desc> AutoStartRecordings => _AutoStartRecordings;

        /// <summary>
        /// Reads the saved auto-start recordings and starts them; a storage that is not online yet
        /// (its slave process still starting) gets its auto-start recordings when it comes online.
        /// </summary>
        public void Start()
        {
            // The handler is attached before the folder check, so it is in place even when no file
            // exists yet; entries added later are then still started when their storage comes
            // online.
            StorageHdl.SlaveOnlineChanged += OnSlaveOnlineChanged;
            if (!Directory.Exists(ASPDefinitions.AutoStartRecording_FolderPath))
                return;
            foreach (string file in Directory.GetFiles(ASPDefinitions.AutoStartRecording_FolderPath))
            {
                // The dictionary key is taken from the file name, not from the description read
                // out of the file; files whose name is not a guid are ignored.
                if (!Guid.TryParse(Path.GetFileName(file), out Guid guid))
                    continue;
                try
                {
                    // A file that fails to parse, or a StartRecording that throws, is logged and
                    // skipped while the remaining files are still loaded. When parsing succeeds
                    // but the start throws, the entry stays in the dictionary even though the log
                    // says it could not be read.
                    var desc = new TcIoTAlySPAutoStartRecording_Desc(File.ReadAllBytes(file));
                    _AutoStartRecordings[guid] = desc;
                    StartRecording(desc);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerWarning($"AutoStart Recording [{guid}] could not be read: {ex.Message}");
                }
            }
        }

        public void Close()
        {
            StorageHdl.SlaveOnlineChanged -= OnSlaveOnlineChanged;
            // Only memory is cleared; the files remain on disk.
            _AutoStartRecordings.Clear();
        }

        private void OnSlaveOnlineChanged(object sender, SlaveOnlineChangedEventArgs e)
        {
            // Going offline does nothing here, and no recording is stopped.
            if (!e.Online)
                return;
            // Every entry for the storage is started again on each transition to online; for
            // example, two entries for storage A both start whenever A comes online.
            foreach (var desc in _AutoStartRecordings.Values.Where(a => a.Cmd.Storage == e.SlaveGuid))
                StartRecording(desc);
        }

        public void AddAutoStartRecording(TcIoTAlySPAutoStartRecording_Cmd cmd)
        {
            // An empty guid in the command creates a new entry, while a given guid replaces the
            // entry and file that have that key.
            Guid guid = cmd.AutoStartGuid == Guid.Empty ? Guid.NewGuid() : cmd.AutoStartGuid;
            // With SkipStart set, the entry is stored and announced but not started now; it still
            // starts at the next Start or when its storage comes online.
            Add(new TcIoTAlySPAutoStartRecording_Desc(guid, cmd.Cmd), !cmd.SkipStart);
        }

        public void AddAutoStartRecording(TcIoTAlySPRecordData_Cmd cmd)
        {
            // An existing entry with the same recording identity keeps its guid, so adding the
            // same recording twice overwrites that entry and its file instead of creating a second
            // one. This overload always starts the recording right away.
            var existing = _AutoStartRecordings.Values.FirstOrDefault(a => a.Cmd.MatchesRecordingIdentity(cmd));
            Add(new TcIoTAlySPAutoStartRecording_Desc(existing?.AutoStartGuid ?? Guid.NewGuid(), cmd), true);
        }

        public void DeleteAutoStartRecording(Guid autoStartGuid)
        {
            if (!_AutoStartRecordings.TryRemove(autoStartGuid, out var desc))
                return;
            // Only an IOException from deleting the file is swallowed; the event is raised after
            // the entry has already left the dictionary.
            try { File.Delete(FilePath(autoStartGuid)); } catch (IOException) { }
            DeletedAutoStartRecording?.Invoke(this, new AutoStartRecordingEventArgs(desc));
        }

        public void DeleteAutoStartRecording(TcIoTAlySPRecordData_Cmd cmd)
        {
            // ToList takes a snapshot of the matches first, so the removals do not run against the
            // live enumeration of the dictionary.
            foreach (var desc in _AutoStartRecordings.Values.Where(a => a.Cmd.MatchesRecordingIdentity(cmd)).ToList())
                DeleteAutoStartRecording(desc.AutoStartGuid);
        }

        public void UpdateAutoStartRecording(Guid autoStartGuid, TcIoTAlySPRecordData_Cmd cmd)
        {
            // An unknown guid is ignored: an update never creates an entry and never starts or
            // restarts the recording, it only replaces the entry, rewrites the file and raises the
            // Changed event.
            if (!_AutoStartRecordings.ContainsKey(autoStartGuid))
                return;
            var desc = new TcIoTAlySPAutoStartRecording_Desc(autoStartGuid, cmd);
            _AutoStartRecordings[autoStartGuid] = desc;
            Save(desc);
            ChangedAutoStartRecording?.Invoke(this, new AutoStartRecordingEventArgs(desc));
        }

        public bool HasMatchingAutoStart(TcIoTAlySPRecordData_Cmd cmd) =>
            cmd != null && _AutoStartRecordings.Values.Any(a => a.Cmd.MatchesRecordingIdentity(cmd));

        private void Add(TcIoTAlySPAutoStartRecording_Desc desc, bool start)
        {
            // The order is memory, then file, then event, then start. A failed Save is only
            // logged, so the entry is still announced and started but has no file for the next
            // Start to read.
            _AutoStartRecordings[desc.AutoStartGuid] = desc;
            Save(desc);
            NewAutoStartRecording?.Invoke(this, new AutoStartRecordingEventArgs(desc));
            if (start)
                StartRecording(desc);
        }

        private void StartRecording(TcIoTAlySPAutoStartRecording_Desc desc)
        {
            var cmd = desc.Cmd;
            // For a storage unknown to the handler the start is logged and skipped, but the entry
            // stays in the dictionary.
            if (!StorageHdl.Contains(cmd.Storage))
            {
                ASP_Logging.LogServerWarning($"AutoStart Recording [{cmd.Alias}]: storage [{cmd.Storage}] does not exist.");
                return;
            }
            // The fields of the stored command are passed one by one, with the mode fixed to
            // AutoStart whatever cmd.Recording holds.
            RecordDataMan.StartRecordData(cmd, RecordMode.AutoStart, cmd.Storage, cmd.Topic, cmd.Recorder, cmd.RecorderAlias, cmd.RecordName, cmd.Alias,
                cmd.Mode, cmd.Symbols, cmd.SymbolLayout, cmd.RingBuffer, cmd.RingBufferParameter, cmd.Duration, cmd.DurationMode, cmd.Pipeline, cmd.SubBroker);
        }

        private static string FilePath(Guid autoStartGuid) => Path.Combine(ASPDefinitions.AutoStartRecording_FolderPath, autoStartGuid.ToString());

        private static void Save(TcIoTAlySPAutoStartRecording_Desc desc)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so the first Save also
                // creates the folder that Start reads.
                Directory.CreateDirectory(ASPDefinitions.AutoStartRecording_FolderPath);
                File.WriteAllBytes(FilePath(desc.AutoStartGuid), desc.RawData);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"AutoStart Recording [{desc.AutoStartGuid}] could not be saved: {ex.Message}");
            }
        }
    }
}
