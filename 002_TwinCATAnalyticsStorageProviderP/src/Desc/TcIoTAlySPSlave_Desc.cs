/*
 * Defines the common shape of a slave description payload: timestamp, online flag, name and a
 * free-form string dictionary. AlySPSlave_DescBase exposes its info object only through the
 * abstract InfoBase. AlySPSlave_Desc<TInfo> supplies that object as a strongly typed Info
 * serialized under "info", and InfoBase is JsonIgnore so the object is not written twice. Both
 * levels offer a default constructor and one that takes all values. OnDispose in the base clears
 * the shared values and disposes whatever InfoBase returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;

using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public abstract class AlySPSlave_DescBase : JsonPayload
    {
        [ReadOnly(true), JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "online")]
        public bool Online { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [ReadOnly(true), JsonProperty(PropertyName = "additionalInformation")]
        public Dictionary<string, string> AdditionalInformation { get; set; }
        [JsonIgnore]
        public abstract SlaveInfoBase InfoBase { get; }

#pragma warning disable CS8618
        protected AlySPSlave_DescBase(bool encrypted = false) : base(encrypted)
        {
            Timestamp = DateTime.MinValue;
            AdditionalInformation = new Dictionary<string, string>();
            Online = false;
            Name = string.Empty;
        }
#pragma warning disable CS8618

        /// <summary>
        /// A null additionalInformation becomes an empty dictionary; a non-null one is stored as
        /// the caller's own instance.
        /// </summary>
        protected AlySPSlave_DescBase(DateTime timeStamp, bool online, string name, Dictionary<string, string>? additionalInformation = null, bool encrypted = false) : base(encrypted)
        {
            Timestamp = timeStamp;
            AdditionalInformation = additionalInformation == null ? new Dictionary<string, string>() : additionalInformation;
            Online = online;
            Name = name;
        }

        protected override void OnDispose()
        {
            Timestamp = DateTime.MinValue;

            if (AdditionalInformation != null)
            {
                AdditionalInformation.Clear();
                AdditionalInformation = null;
            }

            Online = false;
            Name = null;
            // InfoBase is overridden in AlySPSlave_Desc<TInfo>, so this disposes the typed Info
            // there; the null-conditional skips the call when Info is null.
            InfoBase?.Dispose();
        }
    }

    public abstract class AlySPSlave_Desc<TInfo> : AlySPSlave_DescBase where TInfo : SlaveInfoBase, new()
    {

        /// <summary>
        /// Returns Info upcast to SlaveInfoBase, which is what the base class's OnDispose reaches.
        /// </summary>
        [JsonIgnore]
        public override SlaveInfoBase InfoBase 
        { 
            get 
            {
                return Info; 
            } 
        }

        [ReadOnly(true), TypeConverter(typeof(ExpandableObjectConverter)), JsonProperty(PropertyName = "info")]
        public TInfo Info { get; set; }

#pragma warning disable CS8618
        protected AlySPSlave_Desc(bool encrypted = false) : base(encrypted)
        {
            // new TInfo() is allowed by the new() constraint, so Info is never null after this
            // constructor.
            Info = new TInfo();
        }
#pragma warning disable CS8618

        protected AlySPSlave_Desc(DateTime timeStamp, bool online, string name, TInfo info, Dictionary<string, string>? additionalInformation = null, bool encrypted = false) : base(timeStamp, online, name, additionalInformation, encrypted)
        {
            // info is stored as passed and may be null, which the null-conditional in OnDispose
            // tolerates.
            Info = info;
        }
    }
}
