/*
 * Pairs a cleanup description with the internal cleanup info in one JSON payload, using the keys
 * cleanupDesc and internalInfo. It can be built empty, from received bytes, or from an existing
 * description and info, and dispose releases only the description.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    public class AlySPCleanup_InternalDesc: JsonPayload
    {
        public AlySPCleanup_InternalDesc(bool encrypted = false)
            : base(encrypted)
        {
            this.CleanupDesc = new TcIoTAlySPCleanup_Desc();
            this.InternalInfo = new CleanupInternalDescInfo();
        }

        public AlySPCleanup_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        public AlySPCleanup_InternalDesc(TcIoTAlySPCleanup_Desc desc, CleanupInternalDescInfo internalInfo, bool encrypted = false) : this(encrypted)
        {
            this.CleanupDesc = desc;
            // A null internalInfo is replaced by a fresh instance, while a null desc is stored as
            // null.
            this.InternalInfo = internalInfo ?? new CleanupInternalDescInfo();
        }

        [JsonProperty(PropertyName = "cleanupDesc")]
        public TcIoTAlySPCleanup_Desc CleanupDesc { get; set; }

        [JsonProperty(PropertyName = "internalInfo")]
        public CleanupInternalDescInfo InternalInfo { get; set; }

        /// <summary>
        /// Returns a new default info when InternalInfo is null, without storing it, so repeated
        /// calls on such a payload give separate objects.
        /// </summary>
        public CleanupInternalDescInfo ToInternalInfo() => InternalInfo ?? new CleanupInternalDescInfo();

        /// <summary>
        /// InternalInfo is neither disposed nor cleared here.
        /// </summary>
        protected override void OnDispose()
        {
            CleanupDesc?.Dispose();
            CleanupDesc = null;
        }

    }
}
