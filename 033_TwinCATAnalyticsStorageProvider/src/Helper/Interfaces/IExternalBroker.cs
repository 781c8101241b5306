/*
 * Gives every broker its connection settings in the provider's own ASPMqttConnectionSettings type,
 * converted from MqttBrokerSettings through default interface members.
 */
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    public partial interface IExternalBroker
    {
        List<string> ReachableTopics { get; }
        /// <summary>
        /// Builds a new settings object on every read, so changes to the returned object's
        /// properties are not written back to MqttBrokerSettings.
        /// </summary>
        public ASPMqttConnectionSettings ConnSettings { get { return toConnectionSettings( MqttBrokerSettings); } }
        public System.Guid BrokerGuid { get { return MqttBrokerSettings.BrokerGuid; } }
        /// <summary>
        /// Copies the listed properties one by one, including both the plain and crypted password
        /// fields; any other property keeps its value from the parameterless constructor, and a
        /// null argument throws on the first read.
        /// </summary>
        protected ASPMqttConnectionSettings toConnectionSettings(IMqttConnectionSettings iMqttConnectionSettings)
        {
            var ret = new ASPMqttConnectionSettings();
            ret.Broker = iMqttConnectionSettings.Broker;
            ret.BrokerPort = iMqttConnectionSettings.BrokerPort;
            ret.CA_Certificate = iMqttConnectionSettings.CA_Certificate;
            ret.Cert_Certificate = iMqttConnectionSettings.Cert_Certificate;
            ret.CommunicationTimeout = iMqttConnectionSettings.CommunicationTimeout;
            ret.KeepAlivePeriod = iMqttConnectionSettings.KeepAlivePeriod;
            ret.Key_Certificate = iMqttConnectionSettings.Key_Certificate;
            ret.Key_Pwd = iMqttConnectionSettings.Key_Pwd;
            ret.Key_PwdCrypted = iMqttConnectionSettings.Key_PwdCrypted;
            ret.Password = iMqttConnectionSettings.Password;
            ret.PasswordCrypted = iMqttConnectionSettings.PasswordCrypted;
            ret.TcpBufferSize = iMqttConnectionSettings.TcpBufferSize;
            ret.UserID = iMqttConnectionSettings.UserID;
            ret.WithCertificates = iMqttConnectionSettings.WithCertificates;
            return ret;
        }
    }
}
