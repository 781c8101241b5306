/*
 * JSON payload that wraps a cleanup control command for updating a cleanup, together with internal
 * command info. It is built the same way as the start command: defaults are set first, and the
 * byte-array constructor then hands the data to Init. Disposing disposes only the wrapped command.
 */
using System.ComponentModel;

using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

using JsonProperty = Newtonsoft.Json.JsonPropertyAttribute;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos
{
    public class TcIoTAlySPInternal_UpdateCleanup_Cmd : JsonPayload
    {
        [ReadOnly(true)]
        [JsonProperty("updateCmd")]
        public TcIoTAlySPCleanupControl_Cmd UpdateCmd;

        public TcIoTAlySPInternal_UpdateCleanup_Cmd(bool encrypted = false) : base(encrypted)
        {
            this.UpdateCmd = new TcIoTAlySPCleanupControl_Cmd();
            this.InternalInfo = new CleanupInternalCmdInfo();
        }

        public TcIoTAlySPInternal_UpdateCleanup_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        public TcIoTAlySPInternal_UpdateCleanup_Cmd(TcIoTAlySPCleanupControl_Cmd cmd, CleanupInternalCmdInfo internalInfo, bool encrypted = false) : this(encrypted)
        {
            this.UpdateCmd = cmd;
            // A null internal info is replaced by an empty one, keeping the field non-null.
            this.InternalInfo = internalInfo ?? new CleanupInternalCmdInfo();
        }

        [JsonProperty("internalInfo")]
        public CleanupInternalCmdInfo InternalInfo { get; set; }

        /// <summary>
        /// Never returns null, even if InternalInfo was set to null after construction.
        /// </summary>
        public CleanupInternalCmdInfo ToInternalInfo() => InternalInfo ?? new CleanupInternalCmdInfo();

        /// <summary>
        /// InternalInfo is left as it is; only the command is disposed and dropped.
        /// </summary>
        protected override void OnDispose()
        {
            this.UpdateCmd?.Dispose();
            this.UpdateCmd = null;
        }
    }
}
