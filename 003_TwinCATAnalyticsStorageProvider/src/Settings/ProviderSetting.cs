using System;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// Provider part of the ASP settings (ASPConfigSettings_V2.ProviderSettings), with the debug
    /// log modes that the service hands to its slaves and internal communications.
    /// </summary>
    [Serializable]
    public class ProviderSetting
    {
        /// <summary>
        /// What is written to the debug log; the slaves test single flags with HasFlag.
        /// </summary>
        [Flags]
        public enum DebugLogmodes : uint
        {
            None = 0,
            OnlyMessages = 1 << 0,
            LMQTT = 1 << 1,
            Notification = 1 << 2,
            NotificationEvents = 1 << 3,
            SenddataEvents = 1 << 4,
            SendDataMessagesToLogger = 1 << 5,
            ServicesToLogger = 1 << 6,
            All = uint.MaxValue
        }

        public string ProviderMainTopic { get; set; }

        public string ProviderComment { get; set; }

        public Guid ProviderGuid { get; set; }

        public bool TraceEventLogs { get; set; }

        public bool DebugLog { get; set; }

        public DebugLogmodes DebugLogmode { get; set; }
    }
}
