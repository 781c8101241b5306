/*
 * Prompts on the console for MQTT broker connection values and returns them through out
 * parameters. The default shown in each prompt comes from a ConnectionSettings object. That object
 * is either a new one or, when mqttSettingsXml is given, one parsed from that XML.
 */
using TwinCAT.IoT;
using TwinCAT.IoT.MQTT;
using TwinCAT.Analytics.StorageProvider.Client;

namespace TwinCAT.Analytics.StorageProvider.Client
{
    internal static class HelperConsoleUI
    {
        /// <summary>
        /// Password prompts pass true as the third argument, unlike the others. The four
        /// certificate outputs stay empty strings unless the user answers yes, and only then are
        /// their prompts shown.
        /// </summary>
        internal static void InsertConnectionSettings(out string broker, out int port, out string user, out string pwd, out string ca, out string cert, out string key, out string key_pwd, string mqttSettingsXml = null)
        {
            var connSettings = new ConnectionSettings()
            {//just for setting a default ringbuffer value
                TcpBufferSize = TwinCAT.Analytics.StorageProvider.Settings.ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize
            };

            // The parsed settings replace the default object completely, so every prompt default
            // then comes from the XML.
            if (mqttSettingsXml != null)
            {//if ConnectionSettings are passed in Xml from a config file for a pipeline npde
                connSettings = ConnectionSettings.FromString(mqttSettingsXml);
            }


            broker = Output.InputString("Please enter Broker hostname/IP", "", false, connSettings.Broker);
            port = Output.InputInt("Please enter Broker Port", "", connSettings.BrokerPort.ToString());
            user = Output.InputString("Please enter Username", "", false, connSettings.UserID);
            pwd = Output.InputString("Please enter Password", "", true, connSettings.Password);
            // These are assigned up front because out parameters must be set on every path,
            // including when certificates are declined.
            ca = string.Empty;
            cert = string.Empty;
            key = string.Empty;
            key_pwd = string.Empty;
            bool useCerts = Output.InputChoiceYesNo("Use certificates for connect?", "");
            if (useCerts)
            {
                ca = Output.InputString("Please enter path of CA certificate", "", false, connSettings.CA_Certificate);
                cert = Output.InputString("Please enter path of certificate", "", false, connSettings.Cert_Certificate);
                key = Output.InputString("Please enter path of Key File", "", false, connSettings.Key_Certificate);
                key_pwd = Output.InputString("Please enter password of Key File", "", true, connSettings.Key_Pwd);
            }
        }

    }
}
