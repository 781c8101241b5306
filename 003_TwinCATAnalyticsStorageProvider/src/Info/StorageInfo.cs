/*
 * Describes one storage by GUID, name, type, comment and optional storage-specific values, for use
 * in JSON and in bound views. Setting the GUID, name or comment raises PropertyChanged, while the
 * type and the specific info do not. Clone builds a new instance, and ToString prefers the comment
 * as display text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class StorageInfo : IDisposable, INotifyPropertyChanged
    {
        public StorageInfo()
        {
            StorageGUID = Guid.Empty;
            StorageName = String.Empty;
            DataStorageType = eStoreType.empty;
            Comment = String.Empty;
        }

        /// <summary>
        /// Values go through the setters, but no handler can be attached yet, so no events fire
        /// during construction.
        /// </summary>
        public StorageInfo(eStoreType storageType, Guid storageGUID, string storageName, string comment)
        {
            StorageGUID = storageGUID;
            StorageName = storageName;
            DataStorageType = storageType;
            Comment = comment;
        }

        private Guid _StorageGUID;
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storageGuid")]
        public Guid StorageGUID
        {
            get
            {
                return _StorageGUID;
            }
            // Raises the event even when the new value equals the old one.
            set
            {
                _StorageGUID = value;
                NotifyPropertyChanged("StorageGUID");
            }
        }

        private string _StorageName;

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storageName")]
        public string StorageName
        {
            get
            {
                return _StorageName;
            }
            set
            {
                _StorageName = value;
                NotifyPropertyChanged("StorageName");
            }
        }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "dataStorageType")]
        public eStoreType DataStorageType { get; set; }

        private string _Comment;

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "comment")]
        public string Comment
        {
            get
            {
                return _Comment;
            }
            set
            {
                _Comment = value;
                NotifyPropertyChanged("Comment");
            }
        }

        #region storage specific storage info

        /// <summary>
        /// XmlSerializer cannot handle a Dictionary, so XmlIgnore keeps XML serialization of this
        /// class working. In JSON, a null dictionary is left out.
        /// </summary>
        [XmlIgnore]
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storageSpecificInfo", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> StorageSpecificInfo
        {
            get; set;
        }

        #endregion

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Handlers run synchronously on the thread that sets the property.
        /// </summary>
        protected void NotifyPropertyChanged(string property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(property));
            }
        }

        #region Clone

        /// <summary>
        /// The dictionary reference is shared rather than copied, so changes to its entries show in
        /// both instances. Event handlers are not carried over to the clone.
        /// </summary>
        public StorageInfo Clone()
        {
            try
            {
                return new StorageInfo(DataStorageType, StorageGUID, StorageName, Comment)
                {
                    StorageSpecificInfo = StorageSpecificInfo
                };
            }
            catch
            {
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Example: with Comment "Line A" the result is "Line A". With an empty comment, name "S1"
        /// and type empty, the result is "TcAnalyticsStorageProvider [S1 | empty]".
        /// </summary>
        public override string ToString()
        {
            return ToString(!string.IsNullOrEmpty(Comment));
        }

        public string ToString(bool comment)
        {
            if (comment && !string.IsNullOrEmpty(Comment))
            {
                return Comment;
            }
            else
            {
                return $"TcAnalyticsStorageProvider [{StorageName} | {DataStorageType}]";
            }
        }

        #region IDisposable Support
        /// <summary>
        /// Holds nothing to release, so it does nothing.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion IDisposable Support
    }
}
