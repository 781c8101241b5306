/*
 * Watches the broker settings folder and its subfolders, and turns file creations, edits and
 * deletions into Added, Changed and Deleted events that carry the Guid parsed from the file name.
 * The constructor creates the folder and configures a FileSystemWatcher. Init must then be called
 * to attach the handlers and start raising events, and Dispose detaches them and releases the
 * watcher. A file whose name is not a bare Guid produces a logged warning instead of an event.
 */
namespace TwinCAT.Analytics.StorageProvider.Helper
{
    /// <summary>
    /// Carries the Guid of the broker settings file that was created, changed or deleted.
    /// </summary>
    public class BrokerSettingsManipulatedEventArgs : EventArgs
    {
        public Guid BrokerGuid;

        public BrokerSettingsManipulatedEventArgs(Guid brokerGuid)
        {
            BrokerGuid = brokerGuid;
        }
    }

    public class BrokerSettingsWatcher
    {
        private FileSystemWatcher fileWatcher;

        public BrokerSettingsWatcher()
        {

            // FileSystemWatcher throws when its path does not exist, so the folder is created
            // first; CreateDirectory does nothing if it is already there.
            Directory.CreateDirectory(Settings.ASPMqttConnectionSettings.sBrokerFolderPath);

            // LastWrite drives Changed and FileName drives Created and Deleted; one save can raise
            // Changed more than once, so subscribers may see repeats for the same Guid.
            fileWatcher = new FileSystemWatcher(Settings.ASPMqttConnectionSettings.sBrokerFolderPath)
            {
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName,
                IncludeSubdirectories = true,
            };
        }

        public event EventHandler<BrokerSettingsManipulatedEventArgs>? BrokerSettingsAdded;
        public event EventHandler<BrokerSettingsManipulatedEventArgs>? BrokerSettingsDeleted;
        public event EventHandler<BrokerSettingsManipulatedEventArgs>? BrokerSettingsChanged;

        public void Init()
        {
            fileWatcher.Changed += OnChanged;
            fileWatcher.Created += OnCreated;
            fileWatcher.Deleted += OnDeleted;
            fileWatcher.Error += OnError;

            fileWatcher.EnableRaisingEvents = true;
        }

        private void OnCreated(object sender, FileSystemEventArgs e)
        {
            // e.Name is relative to the watched folder, so a file named with an extension, or one
            // inside a subfolder, fails to parse and is only logged.
            if (Guid.TryParse(e.Name, out Guid result))
            {
                BrokerSettingsAdded?.Invoke(this, new BrokerSettingsManipulatedEventArgs(result));
            }
            else
            {
                TwinCAT.Analytics.StorageProvider.Logger.ASP_Logging.LogServerWarning("SlaveSettings Created, but '" + e.Name + "' is no valid Guid");
            }
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            if (Guid.TryParse(e.Name, out Guid result))
            {
                BrokerSettingsChanged?.Invoke(this, new BrokerSettingsManipulatedEventArgs(result));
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
                BrokerSettingsDeleted?.Invoke(this, new BrokerSettingsManipulatedEventArgs(result));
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
