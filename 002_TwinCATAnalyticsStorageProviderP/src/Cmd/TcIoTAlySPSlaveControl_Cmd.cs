/*
 * Carries a control-mode change and the Guid of a storage provider as a JSON payload. The
 * constructors default to ControlMode.Unknown and Guid.Empty, and the byte-array constructor
 * passes the data to Init after that.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPSlaveControl_Cmd : JsonPayload
    {
        public TcIoTAlySPSlaveControl_Cmd()
            : this(false)
        {
        }

        public TcIoTAlySPSlaveControl_Cmd(bool encrypted = false)
            : base(encrypted)
        {
            // CtrlMode has no StringEnumConverter here, so Json.NET writes it as a number.
            CtrlMode = ControlMode.Unknown;
            StorageGuid = Guid.Empty;
        }

        public TcIoTAlySPSlaveControl_Cmd(byte[] data, bool encrypted = false)
          : this(encrypted)
        {
            Init(data);
        }

        /// <summary>
        /// defines the reason of the control mode change
        /// </summary>
        [JsonProperty(PropertyName = "ctrlMode")]
        public ControlMode CtrlMode { get; set; }

        /// <summary>
        /// the storage provider guid that shall be master
        /// </summary>
        [JsonProperty(PropertyName = "storageGuid")]
        public Guid StorageGuid { get; set; }

        /// <summary>
        /// Restores exactly the constructor defaults.
        /// </summary>
        protected override void OnDispose()
        {
            CtrlMode = ControlMode.Unknown;
            StorageGuid = Guid.Empty;
        }
    }
}
