/*
 * Stores each recording-scoped cleanup definition as a JSON file named after its CleanupKey, in a
 * folder per storage Guid, and reports changes to that folder made by anything other than this
 * class. LoadPersistedSettings reads the existing files at startup, and Sync and Delete write or
 * delete single files through Persist and Remove. StartWatching hooks a FileSystemWatcher whose
 * handlers run on watcher threads. They compare each file's content with _lastWrittenContent and
 * consult _pendingSelfDelete, which lets them drop events caused by this class's own writes and
 * deletes before raising ExternalFileAddedOrChanged or ExternalFileDeleted. Dispose unhooks and
 * releases the watcher.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup
{
    /// <summary>
    /// Persists recording-scoped, autostartable cleanup definitions to the storage slave's own
    /// disk (one JSON file per cleanup, keyed by CleanupKey, in a per-storage folder under
    /// ASPDefinitions.AutoStartCleanup_FolderPath) and observes that folder so adding, changing
    /// or removing a file externally is reported.
    /// </summary>
    internal sealed class CleanupAutoStartStore : IDisposable
    {
        /// <summary>
        /// The JSON shape of one persisted file. The string and list properties start out empty, so
        /// a file that omits those keys deserializes to empty values instead of null.
        /// </summary>
        private sealed class PersistedCleanup
        {
            public Guid CleanupKey { get; set; }
            public CleanupMode Mode { get; set; }
            public long ModeParameter { get; set; }
            public int CheckInterval { get; set; }
            public CleanupPublishMode Publish { get; set; }
            public string ResultTopic { get; set; } = string.Empty;
            public string ConnSettings { get; set; } = string.Empty;
            public string BrokerAlias { get; set; } = string.Empty;
            public List<long> RetainRecords { get; set; } = new List<long>();
            public bool AutoStart { get; set; }
            public CleanupScope Scope { get; set; }
            public long TargetID { get; set; }
            public CleanupReferenceTime ReferenceTime { get; set; }
            public long Lifetime { get; set; }
            public string Alias { get; set; } = string.Empty;
        }

        private readonly Guid _storageGuid;
        /// <summary>
        /// The folder is ASPDefinitions.AutoStartCleanup_FolderPath plus the storage Guid's default
        /// string form. Each file inside it is named by a bare CleanupKey string with no extension.
        /// </summary>
        private readonly string _storageFolder;
        private FileSystemWatcher _watcher;

        // Content last read from a persisted file (by CleanupKey) -- lets the watcher tell our
        // own writes apart from genuinely external edits, and keeps FileSystemWatcher's repeated
        // event delivery idempotent for the same content.
        private readonly ConcurrentDictionary<Guid, string> _lastWrittenContent = new ConcurrentDictionary<Guid, string>();

        // CleanupKeys whose file was deleted by OUR OWN Remove() (clean self-stop/self-delete),
        // so the resulting file-deleted event can be ignored rather than treated as an external
        // deletion.
        private readonly ConcurrentDictionary<Guid, byte> _pendingSelfDelete = new ConcurrentDictionary<Guid, byte>();

        internal CleanupAutoStartStore(Guid storageGuid)
        {
            _storageGuid = storageGuid;
            _storageFolder = Path.Combine(ASPDefinitions.AutoStartCleanup_FolderPath, storageGuid.ToString());
        }

        /// <summary>
        /// Returns an empty list when the folder does not exist. A file whose name is not a Guid,
        /// or that cannot be read or parsed, is logged and skipped. If enumerating the folder
        /// fails, the error is logged and whatever was collected so far is returned.
        /// </summary>
        internal IEnumerable<CleanupSettings> LoadPersistedSettings()
        {
            List<CleanupSettings> result = new List<CleanupSettings>();
            try
            {
                if (!Directory.Exists(_storageFolder))
                {
                    return result;
                }

                foreach (string filePath in Directory.EnumerateFiles(_storageFolder))
                {
                    string fileName = Path.GetFileName(filePath);
                    // Persist writes names without an extension, so a file such as "<guid>.json"
                    // fails this parse and is ignored.
                    if (!Guid.TryParse(fileName, out Guid cleanupKey))
                    {
                        ASP_Logging.LogCleanupSpecificWarning($"AutoStart cleanup file name '{fileName}' is not a Guid, ignored.", _storageGuid, Guid.Empty, string.Empty);
                        continue;
                    }

                    try
                    {
                        string content = File.ReadAllText(filePath);
                        PersistedCleanup dto = JsonConvert.DeserializeObject<PersistedCleanup>(content);
                        // A null result, for example from a file that holds only the JSON literal
                        // null, is skipped without a warning.
                        if (dto != null)
                        {
                            result.Add(ToSettings(dto));
                            // Seeding the cache here means that later watcher events reporting
                            // these unchanged files are suppressed. The entry is keyed by the
                            // CleanupKey inside the JSON, not by the file name.
                            _lastWrittenContent[dto.CleanupKey] = content;
                        }
                    }
                    catch (Exception e)
                    {
                        ASP_Logging.LogCleanupSpecificWarning($"AutoStart cleanup file '{filePath}' could not be read: {e.Message}", _storageGuid, Guid.Empty, string.Empty);
                    }
                }
            }
            catch (Exception e)
            {
                ASP_Logging.LogCleanupSpecificWarning($"AutoStart cleanup folder could not be enumerated: {e.Message}", _storageGuid, Guid.Empty, string.Empty);
            }
            return result;
        }

        /// <summary>
        /// Writes the file for a Scope=Recording cleanup (AutoStart supported), or removes the
        /// file for a Scope=Record one (AutoStart not supported there).
        /// </summary>
        internal void Sync(CleanupSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            try
            {
                // Any Recording-scoped cleanup is written whether or not AutoStart is set; the
                // flag itself is stored in the file.
                if (settings.Scope == CleanupScope.Recording)
                {
                    Persist(settings);
                }
                else
                {
                    // The warning is logged only when AutoStart was requested. Either way, any
                    // existing file for this key is removed.
                    if (settings.AutoStart)
                    {
                        ASP_Logging.LogCleanupSpecificWarning("AutoStart is only supported for Scope=Recording cleanups - not persisted for this Scope=Record instance (a record-coupled cleanup already restarts automatically as part of its own AutoStart-Recording, no separate persistence needed).", _storageGuid, settings.CleanupKey, string.Empty);
                    }
                    Remove(settings.CleanupKey);
                }
            }
            catch (Exception e)
            {
                // Failures from Persist or Remove are logged here and not rethrown to the caller.
                ASP_Logging.LogCleanupSpecificError($"Error syncing cleanup persistence: {e.Message}", _storageGuid, settings.CleanupKey, string.Empty, string.Empty);
            }
        }

        /// <summary>
        /// Removes the persisted file for a cleanup; the resulting file-deleted notification is
        /// recognized as a self-delete.
        /// </summary>
        internal void Delete(Guid cleanupKey)
        {
            // Unlike Sync, this applies no scope check, and exceptions from Remove other than
            // IOException reach the caller.
            Remove(cleanupKey);
        }

        private void Persist(CleanupSettings settings)
        {
            if (!Directory.Exists(_storageFolder))
            {
                Directory.CreateDirectory(_storageFolder);
            }

            string filePath = Path.Combine(_storageFolder, settings.CleanupKey.ToString());
            string content = JsonConvert.SerializeObject(ToDto(settings));
            // The content is cached before the file is written. The Created or Changed event
            // raised by the write can then compare equal and be suppressed, even if it arrives
            // while the write is still in progress.
            _lastWrittenContent[settings.CleanupKey] = content;

            // FileMode.Create creates the file or truncates an existing one. FileShare.Read lets
            // the watcher handler read the file while this writer holds it open.
            using (StreamWriter writer = new StreamWriter(File.Open(filePath, FileMode.Create, FileAccess.Write, FileShare.Read)))
            {
                writer.BaseStream.SetLength(0);
                writer.Write(content);
                writer.Close();
            }
        }

        private void Remove(Guid cleanupKey)
        {
            string filePath = Path.Combine(_storageFolder, cleanupKey.ToString());
            if (File.Exists(filePath))
            {
                // The flag is set before deleting, so OnFileDeleted, which may run on another
                // thread as soon as the file disappears, recognizes the deletion as this class's
                // own.
                _pendingSelfDelete[cleanupKey] = 0;
                // Trace: an IOException on attempt 1 or 2 sleeps 2 s and retries. On attempt 3 it
                // is logged as "after 3 attempts" and the loop ends. A successful delete breaks
                // out at once, so a file that stays locked blocks the caller for about 4 s.
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (IOException) when (attempt < 3)
                    {
                        Thread.Sleep(2000);
                        continue;
                    }
                    catch (IOException ioEx)
                    {
                        ASP_Logging.LogCleanupSpecificWarning($"AutoStart cleanup file '{filePath}' could not be deleted after {attempt} attempts: {ioEx.Message}", _storageGuid, cleanupKey, string.Empty);
                        continue;
                    }
                    break;
                }
            }

            // The cache is dropped even when no file existed. A later file with the same content
            // is then treated as new.
            _lastWrittenContent.TryRemove(cleanupKey, out string _);
        }

        private static PersistedCleanup ToDto(CleanupSettings settings)
        {
            // RetainRecords is copied into a new list, so the object being serialized does not
            // share the settings' list.
            return new PersistedCleanup
            {
                CleanupKey = settings.CleanupKey,
                Mode = settings.Mode,
                ModeParameter = settings.ModeParameter,
                CheckInterval = settings.CheckInterval,
                Publish = settings.Publish,
                ResultTopic = settings.ResultTopic,
                ConnSettings = settings.ConnSettings,
                BrokerAlias = settings.BrokerAlias,
                RetainRecords = new List<long>(settings.RetainRecords),
                AutoStart = settings.AutoStart,
                Scope = settings.Scope,
                TargetID = settings.TargetID,
                ReferenceTime = settings.ReferenceTime,
                Lifetime = settings.Lifetime,
                Alias = settings.Alias,
            };
        }

        private static CleanupSettings ToSettings(PersistedCleanup dto)
        {
            // The arguments are positional and must follow the CleanupSettings constructor's
            // parameter order. Several of them are long values (ModeParameter, TargetID,
            // Lifetime), so swapping them would still compile.
            return new CleanupSettings(
                dto.CleanupKey,
                dto.Mode,
                dto.ModeParameter,
                dto.CheckInterval,
                dto.Publish,
                dto.ResultTopic,
                dto.ConnSettings,
                dto.BrokerAlias,
                dto.RetainRecords,
                dto.AutoStart,
                dto.Scope,
                dto.TargetID,
                dto.ReferenceTime,
                dto.Lifetime,
                dto.Alias);
        }

        /// <summary>
        /// Raised on a watcher thread with the parsed settings whenever a file's content differs
        /// from the last content seen for its key.
        /// </summary>
        internal event EventHandler<CleanupSettings> ExternalFileAddedOrChanged;

        /// <summary>
        /// Raised on a watcher thread with the key of a deleted file that Remove did not delete.
        /// </summary>
        internal event EventHandler<Guid> ExternalFileDeleted;

        internal void StartWatching()
        {
            // The FileSystemWatcher constructor throws if the directory is missing, so the folder
            // is created first.
            if (!Directory.Exists(_storageFolder))
            {
                Directory.CreateDirectory(_storageFolder);
            }

            _watcher = new FileSystemWatcher(_storageFolder)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
            };
            _watcher.Created += OnFileCreatedOrChanged;
            _watcher.Changed += OnFileCreatedOrChanged;
            _watcher.Deleted += OnFileDeleted;
            _watcher.Error += OnWatcherError;
            // Events are enabled only after all handlers are attached, so no early notification is
            // missed by a handler that is not yet attached.
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Flow: parse the key from the name, read the file with retries, drop it if it matches the
        /// cached content, then deserialize, update the cache and raise the event. Any unexpected
        /// exception is logged and never escapes to the watcher.
        /// </summary>
        private void OnFileCreatedOrChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (!Guid.TryParse(Path.GetFileName(e.Name), out Guid cleanupKey))
                {
                    ASP_Logging.LogCleanupSpecificWarning($"File '{e.Name}' added/changed in the AutoStart Cleanup folder is not a Guid; ignored.", _storageGuid, Guid.Empty, string.Empty);
                    return;
                }

                // A file that cannot be read, for example because it vanished, is dropped without
                // logging.
                if (!TryReadFileWithRetry(e.FullPath, out string content))
                {
                    return;
                }

                // Suppress the event raised for our own write.
                if (_lastWrittenContent.TryGetValue(cleanupKey, out string lastWritten) && lastWritten == content)
                {
                    return;
                }

                PersistedCleanup dto;
                try
                {
                    dto = JsonConvert.DeserializeObject<PersistedCleanup>(content);
                }
                catch (Exception e2)
                {
                    ASP_Logging.LogCleanupSpecificWarning($"File '{e.Name}' added/changed in the AutoStart Cleanup folder is not a valid cleanup definition: {e2.Message}", _storageGuid, cleanupKey, string.Empty);
                    return;
                }

                if (dto == null)
                {
                    ASP_Logging.LogCleanupSpecificWarning($"File '{e.Name}' added/changed in the AutoStart Cleanup folder is empty/invalid; ignored.", _storageGuid, cleanupKey, string.Empty);
                    return;
                }

                // The cache is updated before raising the event, so repeated Changed notifications
                // for the same write are ignored.
                _lastWrittenContent[cleanupKey] = content;
                ExternalFileAddedOrChanged?.Invoke(this, ToSettings(dto));
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning($"Error handling an added/changed file in the AutoStart Cleanup folder: {ex.Message}", _storageGuid, Guid.Empty, string.Empty);
            }
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            try
            {
                if (!Guid.TryParse(Path.GetFileName(e.Name), out Guid cleanupKey))
                {
                    ASP_Logging.LogCleanupSpecificWarning($"File '{e.Name}' deleted from the AutoStart Cleanup folder is not a Guid; ignored.", _storageGuid, Guid.Empty, string.Empty);
                    return;
                }

                // Cached content is dropped for every deletion, so a file re-created later with
                // identical content is reported rather than suppressed.
                _lastWrittenContent.TryRemove(cleanupKey, out string _);

                // Each Remove sets the flag once, and this consumes it once. Only the first
                // deletion event for that key is treated as a self-delete.
                if (_pendingSelfDelete.TryRemove(cleanupKey, out _))
                {
                    return; // our own Remove() deleting the file - the clean self-delete case
                }

                ExternalFileDeleted?.Invoke(this, cleanupKey);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogCleanupSpecificWarning($"Error handling a deleted file in the AutoStart Cleanup folder: {ex.Message}", _storageGuid, Guid.Empty, string.Empty);
            }
        }

        /// <summary>
        /// The error is only logged. Nothing is restarted or rescanned here, so changes the watcher
        /// missed are not recovered.
        /// </summary>
        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            ASP_Logging.LogCleanupSpecificWarning($"Error observing the AutoStart Cleanup folder: {e.GetException()?.Message}", _storageGuid, Guid.Empty, string.Empty);
        }

        /// <summary>
        /// Makes up to 3 read attempts, sleeping 50 ms after each one that fails or yields blank
        /// text. FileNotFoundException stops at once with false; it is caught before IOException
        /// because it derives from it. Other IOExceptions, such as a writer's lock, lead to a
        /// retry. Example: a file that is still empty on all 3 reads returns true with "", and the
        /// caller then logs it as empty or invalid.
        /// </summary>
        private static bool TryReadFileWithRetry(string fullPath, out string content)
        {
            content = null;
            const int maxAttempts = 3;
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // Sharing Read, Write and Delete lets this read proceed while Persist's writer
                    // or Remove's delete is active.
                    using (StreamReader reader = new StreamReader(File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete)))
                    {
                        content = reader.ReadToEnd();
                    }
                }
                catch (FileNotFoundException)
                {
                    content = null;
                    break;
                }
                catch (IOException)
                {
                    content = null;
                }

                if (!string.IsNullOrWhiteSpace(content))
                {
                    return true;
                }

                Thread.Sleep(50);
            }
            return content != null;
        }

        /// <summary>
        /// Does nothing if StartWatching was never called. The handlers are detached before
        /// disposing, and the field is nulled so a second Dispose also does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_watcher == null)
            {
                return;
            }

            _watcher.Created -= OnFileCreatedOrChanged;
            _watcher.Changed -= OnFileCreatedOrChanged;
            _watcher.Deleted -= OnFileDeleted;
            _watcher.Error -= OnWatcherError;
            _watcher.Dispose();
            _watcher = null;
        }
    }
}
