/*
 * Adds the state shared by every server side to the common communication base: the storage GUID it
 * serves, a slave description event, an abstract ping and trace output tagged with that GUID.
 */
using System;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base
{
    public abstract class InternalCommunication_ServerBase : InternalCommunication_Base
    {
        public InternalCommunication_ServerBase(Guid storageGuid, ProviderSetting.DebugLogmodes logmode)
        {
            StorageGuid = storageGuid;
            // The log mode is applied here, so traces emitted by derived constructors, which run
            // after this one, already respect it.
            SetLogMode(logmode);
        }

        public Guid StorageGuid { get; protected set; }

        public event EventHandler<SlaveDescEventArgs> ReceivedSlaveDesc;

        protected void OnReceivedSlaveDesc(object sender, SlaveDescEventArgs args)
        {
            // Null arguments become a default SlaveDescEventArgs, so handlers need no null check.
            ReceivedSlaveDesc?.Invoke(sender, args ?? new SlaveDescEventArgs());
        }

        public abstract void SendPing(bool ping);

        /// <summary>
        /// All four severities route to the same service debug log call with an empty second
        /// argument; only the bracketed level tag in the message differs.
        /// </summary>
        protected override void LogTraceError(string message)
            => ASP_Logging.LogServiceDebug($"InternalMQTT Communication | Server [{this.StorageGuid}]: [Error] {message}", "");

        protected override void LogTraceWarning(string message)
            => ASP_Logging.LogServiceDebug($"InternalMQTT Communication | Server [{this.StorageGuid}]: [Warning] {message}", "");

        protected override void LogTraceDebug(string message)
            => ASP_Logging.LogServiceDebug($"InternalMQTT Communication | Server [{this.StorageGuid}]: [Debug] {message}", "");

        protected override void LogTraceInfo(string message)
            =>  ASP_Logging.LogServiceDebug($"InternalMQTT Communication | Server [{this.StorageGuid}]: [Info] {message}", "");
    }
}
