/*
 * Answers info requests about historical streams by sending stream descriptions to the result
 * topic named in the command. Each call decodes the command and opens an IoT client on the
 * instance server's communication. It then either sends every known description one message at a
 * time or looks up a single description by topic and layout; other info types send nothing. The
 * client is disposed when the task body ends, after all sends, and errors go to the server log
 * rather than back to the caller.
 */
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class InfoService : IFunctionService
    {
        #region ctl

        internal InfoService(
            ITcAlyStorageProviderInstanceServer instanceServer,
            IStorageHandle storageHandler,
            bool crypted = false
            )
        {
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;

            Crypted = crypted;
        }

        #endregion //ctl

        #region prop

        private IStorageHandle StorageHandler { get; }
        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }

        private bool Crypted { get; set; }

        #endregion //prop

        #region met

        public Task Execute(byte[] data)
        {
            // The async lambda makes Task.Run return a task that completes only after the awaited
            // delays and sends have finished.
            return Task.Run(async () =>
            {
                try
                {
                    TcIoTAlySPInfo_Cmd cmd = new TcIoTAlySPInfo_Cmd(data, false);
                    using TcIoTClient client = new();
                    client.Init(InstanceServer.Communication);
                    int _res;

                    switch (cmd.InfoType)
                    {
                        case AlySPInfoType.GetHistoricalStreamList:
                            {
                                bool found = false;

                                // ToList materializes the stream list once, so the loop with its
                                // delays works on a fixed list.
                                foreach (var item in StorageHandler.GetHistoricalStreamList().ToList())
                                {
                                    found = true;
                                    _res = client.SendData(cmd.ResultTopic, item.RawData);

                                    // Each send is followed by a 100 ms pause, so five
                                    // descriptions take at least half a second.
                                    await Task.Delay(100);

                                    // A nonzero code is only logged; the loop goes on with the
                                    // next description.
                                    if (_res != 0)
                                    {
                                        ASP_Logging.LogServerError($"Info Service: Communication ErrorCode: {_res}", "");
                                    }
                                }

                                // found stays false only when the list was empty, which is logged
                                // as an error.
                                if (!found)
                                {
                                    ASP_Logging.LogServerError($"Info Service: No Historical Stream Info found.", "");
                                }

                                break;
                            }

                        case AlySPInfoType.GetHistoricalStreamInfo:
                            {
                                // With no parameters, this case sends nothing and logs nothing.
                                if (cmd.Parameter != null)
                                {
                                    string _topic = cmd.Parameter["StreamTopic"];
                                    Guid _layout = Guid.Empty;
                                    // If StreamLayout does not parse, TryParse leaves _layout as
                                    // Guid.Empty and the lookup still runs with it.
                                    Guid.TryParse(cmd.Parameter["StreamLayout"], out _layout);

                                    TcIoTAlySPHistoricalStream_Desc? _found = StorageHandler.GetHistoricalStreamDesc(_topic, _layout);

                                    if (_found != null)
                                    {
                                        _res = client.SendData(cmd.ResultTopic, _found.RawData);

                                        await Task.Delay(100);

                                        if (_res != 0)
                                        {
                                            ASP_Logging.LogServerError($"Info Service: Communication ErrorCode: {_res}", "");
                                        }
                                    }
                                    else
                                    {
                                        ASP_Logging.LogServerError($"Info Service: No Historical Stream Info found.", "");
                                    }
                                }

                                break;
                            }

                        // Other info types are ignored without a reply or a log entry.
                        default:
                            break;
                    }

                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError($"Info Service: {ex.Message}", ex.StackTrace);
                }
            });
        }

        #endregion //met
    }
}
