/*
 * Descriptor payload listing storage providers. Each AnalyticsStorageProviderInfo holds a provider
 * guid, a service type, a generated data store description, a comment, license and rule engine
 * state, its storage slaves and the default storage guid. The full constructor fills its own
 * Slaves list from Clone results. Disposal runs from the outer OnDispose through each info's
 * Dispose down to each slave's Dispose. ToString gives the comment, or a fixed format, for
 * display.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySP_Desc : JsonPayload
    {
        public TcIoTAlySP_Desc(bool encrypted = false): base(encrypted)
        {
            StorageProvider = new List<AnalyticsStorageProviderInfo>();
        }

        public TcIoTAlySP_Desc(byte[] data, bool encrypted = false): this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "storageProvider")]
        public List<AnalyticsStorageProviderInfo> StorageProvider { get; set; }

        protected override void OnDispose()
        {
            // Each info is disposed before the list is cleared, so each one's Slaves are disposed
            // as well.
            if(StorageProvider != null)
            {
                foreach(var item in StorageProvider)
                {
                    item.Dispose();
                }
                StorageProvider.Clear();
                StorageProvider = null;
            }
        }

        /// <summary>
        /// It implements IDisposable directly instead of deriving from JsonPayload, so it has no
        /// byte constructor or Init.
        /// </summary>
        public class AnalyticsStorageProviderInfo: IDisposable
        {
            /// <summary>
            /// The parameterless constructor leaves Slaves null and LicenseState at the enum's
            /// default value. The property initializer, which runs before either constructor body,
            /// sets RuleEngineInfo to NotSupported. Dispose checks Slaves for null because of this.
            /// </summary>
            public AnalyticsStorageProviderInfo()
            {
                ProviderGuid = Guid.Empty;
                ServiceType = String.Empty;
                DataStoreType = String.Empty;
                Comment = String.Empty;
            }

            /// <summary>
            /// slaveInfos must not be null, because it is enumerated without a check. An empty list
            /// gives an empty Slaves list.
            /// </summary>
            public AnalyticsStorageProviderInfo(Guid provider,
                                                String service,
                                                List<StorageSlaveInfo> slaveInfos,
                                                String comment,
                                                Guid defaultStorageGuid,
                                                TcIoTAlySPRuleEngineInfo ruleEngineInfo,
                                                TcIoTAlySPLicense licenseState = TcIoTAlySPLicense.Unknown)
            {
                ProviderGuid = provider;
                ServiceType = service;
                // Double braces produce literal braces, so the text reads MultiStorageProvider
                // {DefaultStorage: x}, with x being the guid in its default hyphenated format.
                DataStoreType = $"MultiStorageProvider {{DefaultStorage: {defaultStorageGuid}}}";
                Comment = comment;
                RuleEngineInfo = ruleEngineInfo;
                LicenseState = licenseState;

                Slaves = new List<StorageSlaveInfo>();
                foreach(var slave in slaveInfos)
                {
                    // Slaves receives what Clone returns for each entry, not the caller's list
                    // itself; Dispose later disposes those returned objects.
                    Slaves.Add(slave.Clone());
                }
                DefaultStorage_Guid = defaultStorageGuid;
            }

            [ReadOnly(true)]
            [JsonProperty(PropertyName = "providerGuid")]
            public Guid ProviderGuid { get; set; }


            [ReadOnly(true)]
            [JsonProperty(PropertyName = "serviceType")]
            public String ServiceType { get; set; }


            [ReadOnly(true)]
            [JsonProperty(PropertyName = "dataStoreType")]
            public String DataStoreType { get; set; }

            [ReadOnly(true)]
            [JsonProperty(PropertyName = "comment")]
            public String Comment { get; set; }

            [ReadOnly(true)]
            [JsonConverter(typeof(StringEnumConverter))]
            [JsonProperty(PropertyName = "license")]
            public TcIoTAlySPLicense LicenseState { get; set; }

            [ReadOnly(true)]
            [JsonConverter(typeof(StringEnumConverter))]
            [JsonProperty(PropertyName = "ruleEngineInfo")]
            public TcIoTAlySPRuleEngineInfo RuleEngineInfo { get; set; } = TcIoTAlySPRuleEngineInfo.NotSupported;

            [ReadOnly(true)]
            [TypeConverter(typeof(ExpandableObjectConverter))]
            [JsonProperty(PropertyName = "dataStorages")]
            public List<StorageSlaveInfo> Slaves { get; set; }

            [ReadOnly(true)]
            [TypeConverter(typeof(ExpandableObjectConverter))]
            [JsonProperty(PropertyName = "default Storage Guid")]
            public Guid DefaultStorage_Guid { get; set; }

            public override string ToString()
            {
                // This passes true only when Comment has text, so ToString() shows the comment if
                // there is one and the formatted form otherwise.
                return this.ToString(!string.IsNullOrEmpty(Comment));
            }

            public String ToString(bool comment)
            {
                if(comment && !string.IsNullOrEmpty(Comment))
                {
                    return Comment;
                }
                // For example, ServiceType "svc" gives "TcAnalyticsStorageProvider [svc |
                // MultiStorageProvider {DefaultStorage: ...}]"; a null ServiceType prints as
                // empty.
                return string.Format("TcAnalyticsStorageProvider [{0} | {1}]", ServiceType, DataStoreType);
            }

            public void Dispose()
            {
                // Dispose sets the descriptive strings and the guid back and disposes each slave;
                // LicenseState, RuleEngineInfo and DefaultStorage_Guid keep their values.
                ProviderGuid = Guid.Empty;
                ServiceType = null;
                DataStoreType = null;
                Comment = null;
                if(Slaves != null)
                {
                    foreach(var item in Slaves)
                    {
                        item.Dispose();
                    }
                    Slaves.Clear();
                    Slaves = null;
                }
            }

            
        }
    }
}
