/*
 * Response-style event data with a result topic, a restart timestamp and a user sample time for
 * restarting a historical stream.
 */
namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs
{
    public class RestartHistoricalStreamEventArgs : ASPInternalComm_EventArgs
    {
        /// <summary>
        /// The two long values are stored without unit conversion or range checks.
        /// </summary>
        public RestartHistoricalStreamEventArgs(string resultTopic, long restartTimeStamp, long userSampleTime) : base(isRequest: false)
        {
            this.ResultTopic = resultTopic;
            this.RestartTimeStamp = restartTimeStamp;
            this.UserSampleTime = userSampleTime;
        }

        public string ResultTopic { get; set; }

        public long RestartTimeStamp { get; set; }

        public long UserSampleTime { get; set; }

    }
}
