/*
 * Reloads historical stream descriptions in the storage handler according to the reload type in
 * the command. All reloads every description, and HistStreamID reloads one by its numeric ID.
 * Specific gathers alias, topic, system ID, layout and storage GUID filters from the command
 * parameters, then reloads the matching descriptions. Each path logs what it is about to reload.
 * Unknown types do nothing, and exceptions are logged with their message only.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    /// <summary>
    /// Realizes the service which is requested by the ReloadHistStreams command.
    /// </summary>
    internal class ReloadHistStreamService : IFunctionService
    {
        #region ctl

        internal ReloadHistStreamService(
            IStorageHandle storageHandler,
            bool crypted = false)
        {
            StorageHandler = storageHandler;
            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private IStorageHandle StorageHandler { get; }
        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                try
                {
                    TcIoTAlySPReloadHistStreams_Cmd _cmd = new(data, false);

                    switch (_cmd.Type)
                    {
                        case ReloadType.All:
                            // Reload all HistStreamDesc
                            ASP_Logging.LogServerInfo("Reloading all historical stream descriptions.");
                            StorageHandler.HistStreamDesc_ReloadAll();
                            break;

                        case ReloadType.HistStreamID:
                            // Reload the HistStreamDesc for a specific HistStreamID
                            if (_cmd.HistStreamID >= 0)
                            {
                                // 0 counts as valid here: ID 0 is reloaded, while -1 only produces
                                // the warning below.
                                ASP_Logging.LogServerInfo($"Reloading Historical Stream Description for HistStreamID: {_cmd.HistStreamID}");
                                StorageHandler.HistStreamDesc_ReloadByHistStreamID(_cmd.HistStreamID);
                            }
                            else
                            {
                                ASP_Logging.LogServerWarning("ReloadHistStreams Service: HistStreamID reload requested but no valid HistStreamID provided.");
                            }
                            break;

                        case ReloadType.Specific:
                            // Reload specific HistStreamDesc
                            string? alias = null;
                            string? topic = null;
                            string? systemID = null;
                            string? layout = null;
                            // Filters that no parameter sets stay null, and the storage GUID stays
                            // Guid.Empty, when passed to HistStreamDesc_Reload.
                            Guid storageGuid = Guid.Empty;

                            if (_cmd.Parameter != null)
                            {
                                foreach (var param in _cmd.Parameter)
                                {
                                    // Keys are compared in upper case, so topic, Topic and TOPIC
                                    // all fill the same filter. When more than one such key is
                                    // present, the one enumerated last wins, and unknown keys are
                                    // ignored.
                                    switch (param.Key.ToUpper())
                                    {
                                        case "ALIAS":
                                            alias = param.Value;
                                            break;
                                        case "TOPIC":
                                            topic = param.Value;
                                            break;
                                        case "SYSTEMID":
                                            systemID = param.Value;
                                            break;
                                        case "LAYOUT":
                                            layout = param.Value;
                                            break;
                                        case "STORAGE":
                                            // If the value does not parse, TryParse sets
                                            // storageGuid to Guid.Empty, even when an earlier
                                            // STORAGE entry had parsed.
                                            Guid.TryParse(param.Value, out storageGuid);
                                            break;
                                    }
                                }
                            }

                            // Only non-empty filters appear in the message: alias A and topic T
                            // alone give "Alias: A,Topic: T," after "for ".
                            ASP_Logging.LogServerInfo($"Reloading Historical Stream Description for {(string.IsNullOrEmpty(alias) ? "" : $"Alias: {alias},")}{(string.IsNullOrEmpty(topic) ? "" : $"Topic: {topic},")}{(string.IsNullOrEmpty(systemID) ? "" : $"SystemID: {systemID},")}{(string.IsNullOrEmpty(layout) ? "" : $"Layout: {layout},")}{(storageGuid == Guid.Empty ? "" : $"StorageGuid: {storageGuid}")}");
                            StorageHandler.HistStreamDesc_Reload(alias, topic, systemID, layout, storageGuid);
                            break;

                        // Unknown reload types are ignored without a log entry.
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged; the stack trace argument is left
                    // empty.
                    ASP_Logging.LogServerError($"ReloadHistStreams Service: {ex.Message}", "");
                }
            });
        }
        #endregion //met
    }
}
