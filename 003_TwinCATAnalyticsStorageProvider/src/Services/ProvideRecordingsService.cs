/*
 * Publishes a record data service description that lists the start timestamp and command of each
 * recording process. A background loop rebuilds the description every 2 seconds. It sends the
 * description only when its string form differs, ignoring case, from the last one sent
 * successfully, or when Reload or a new connection has set SendRefresh. LastDesc changes only when
 * the send returns 0, so a failed send is retried on the next pass as long as the content still
 * differs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication.Server;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.IoT.Communication.PayLoad;

using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.Services
{
	internal class ProvideRecordingsService : IProviderService
	{
        CancellationToken cancelToken;
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Holds the last description the server accepted. It is null until then, and a null string
        /// compares unequal to a non-null one, so the first pass sends.
        /// </summary>
        TcIoTAlySPRecordData_Desc LastDesc;
        Task RunTask;

        internal ProvideRecordingsService(TcIoTAlySPInstanceServer instanceServer, RecordDataProcessList recordings)
        {
            InstanceServer = instanceServer;
            RecordingList = recordings;
        }

        TcIoTAlySPInstanceServer InstanceServer { get; }
        RecordDataProcessList RecordingList { get; }
        /// <summary>
        /// Starts false, because the null LastDesc already forces the first send.
        /// </summary>
        bool SendRefresh = false;

        public void Start()
        {
            InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
            cancelToken = cancelTokenSource.Token;
            ASP_Logging.LogServerInfo("Start to provide recordings.");
            RunTask = Task.Run(Run, cancelToken);
        }

        public void Stop()
        {
            // The null check lets Stop run even when the server or its communication is missing.
            if (InstanceServer?.Communication != null)
            {
                InstanceServer.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }
            cancelTokenSource.Cancel();
            RunTask.Wait(12000);
            ASP_Logging.LogServerInfo("Provide recordings stopped.");
        }

        public void Reload()
        {
            SendRefresh = true;
        }

        private void Run()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // A new description is built on every pass, so recordings that were added or
                    // removed show up within about 2 s.
                    TcIoTAlySPRecordData_Desc desc = new TcIoTAlySPRecordData_Desc();
                    desc.Recordings = new List<TcIoTAlySPRecordData_Desc.Record>();
                    foreach (var item in RecordingList.Items)
                    {
                        desc.Recordings.Add(new TcIoTAlySPRecordData_Desc.Record(item.StartTimestamp, item.Command));
                    }

                    if (HasDescChanged(LastDesc, desc))
                    {
                        int result = InstanceServer.SendRecordDataServiceDescription(desc);
                        if (result == 0)
                        {
                            LastDesc = desc;
                        }
                        else
                        {
                            ASP_Logging.LogServerError($"Send recording description. Error Code: {result.ToString()}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("ProviderRecordings: " + ex.Message, ex.StackTrace);
                }
                Thread.Sleep(2000);
            }
        }

        private bool HasDescChanged(TcIoTAlySPRecordData_Desc desc1, TcIoTAlySPRecordData_Desc desc2)
        {
            // A forced refresh clears its flag here, before the send result is known.
            if ((SendRefresh) || (string.Compare(desc1?.ToString(), desc2?.ToString(), true) != 0))
            {
                SendRefresh = false;
                return true;
            }
            return false;
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide Recordings => Connection Established");
            SendRefresh = true;
        }
	}
}
