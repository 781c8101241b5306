/*
 * Event arguments for a service command received by TcIoTAlySPInstanceServer. They carry the full
 * topic, the ServiceType the server picked from the topic suffix, and the raw command payload,
 * which handlers must parse themselves.
 */
using System;
using TwinCAT.IoT.Communication.Client;

namespace TwinCAT.IoT.Communication
{
    public class TcIotAlySPInstanceServiceEventArgs : TcIoTNotificationEventArgs
    {
        /// <summary>
        /// One value per command suffix matched in TcIoTAlySPInstanceServer.OnBytesReceived; a new
        /// service needs a value here and a matching branch there.
        /// </summary>
        public enum ServiceType
        {
            Service_RecordData,
            Service_GetHistoricalData,
            Service_Configuration,
            Service_Reset,
            Service_Messages,
            Service_Info,
            Service_Delete,
            Service_Logger,
            Service_Cancel,
            Service_ReadStreamRecords,
            Service_ReadHistoricalStreams,
            Service_SetGetHistoricalDataState,
            Service_ReloadHistStreams
        }
        public TcIotAlySPInstanceServiceEventArgs(string sender, ServiceType type, byte[] data) : base(sender, data)
        { 
            Type = type; 
        }

        public ServiceType Type { get; }
    }
}
