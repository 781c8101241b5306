/*
 * Watches the slave storage folder and its subfolders, and turns file creations, edits and
 * deletions into Added, Changed and Deleted events that carry the Guid parsed from the file name.
 * The constructor only configures the watcher. Init attaches the handlers and enables raising, and
 * Dispose detaches them and releases the watcher, so Init must not be called after Dispose.
 * Handlers run on FileSystemWatcher's worker threads, so subscribers can be called concurrently.
 */
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    /// <summary>
    /// Carries the Guid of the slave settings file that was created, changed or deleted.
    /// </summary>
    public class SlaveSettingsManipulatedEventArgs : EventArgs
    {
        public Guid StorageGuid;

        public SlaveSettingsManipulatedEventArgs(Guid storageGuid)
        {
            StorageGuid = storageGuid;
        }
    }

    public class SlaveSettingsWatcher
    {
        private FileSystemWatcher fileWatcher;

        public SlaveSettingsWatcher()
        {
            // The folder is not created here, so SlaveSettings.StorageFolderPath must exist before
            // construction or the FileSystemWatcher constructor throws.
            fileWatcher = new FileSystemWatcher(SlaveSettings.StorageFolderPath)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                IncludeSubdirectories = true,
            };
        }

        public event EventHandler<SlaveSettingsManipulatedEventArgs>? SlaveSettingsAdded;
        public event EventHandler<SlaveSettingsManipulatedEventArgs>? SlaveSettingsDeleted;
        public event EventHandler<SlaveSettingsManipulatedEventArgs>? SlaveSettingsChanged;

        public void Init()
        {
            fileWatcher.Changed += OnChanged;
            fileWatcher.Created += OnCreated;
            fileWatcher.Deleted += OnDeleted;
            fileWatcher.Error += OnError;

            // Set after all four handlers are attached, so every raised event reaches a handler.
            fileWatcher.EnableRaisingEvents = true;
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            // A name with an extension or a subfolder prefix fails to parse; only a bare Guid file
            // name leads to an event.
            if(Guid.TryParse(e.Name, out Guid result))
            {
                SlaveSettingsAdded?.Invoke(this, new SlaveSettingsManipulatedEventArgs(result));
            }
            else
            {
                TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogServerWarning("SlaveSettings Created, but '" + e.Name + "' is no valid Guid");
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if(Guid.TryParse(e.Name, out Guid result))
            {
                SlaveSettingsChanged?.Invoke(this, new SlaveSettingsManipulatedEventArgs(result));
            }
            else
            {
                TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogServerWarning("SlaveSettings Changed, but '" + e.Name + "' is no valid Guid");
            }
        }

        private void OnDeleted(object sender, FileSystemEventArgs e)
        {
            if (Guid.TryParse(e.Name, out Guid result))
            {
                SlaveSettingsDeleted?.Invoke(this, new SlaveSettingsManipulatedEventArgs(result));
            }
            else
            {
                TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogServerWarning("SlaveSettings Deleted, but '" + e.Name + "' is no valid Guid");
            }
        }

        private void OnError(object sender, ErrorEventArgs e)
                => Logger.ASP_Logging.LogServerWarning("Error in SettingsWatcher: " + e.GetException().Message);

        public void Dispose()
        {
            fileWatcher.Changed -= OnChanged;
            fileWatcher.Created -= OnCreated;
            fileWatcher.Deleted -= OnDeleted;
            fileWatcher.Error -= OnError;

            fileWatcher.Dispose();

        }
    }
}
