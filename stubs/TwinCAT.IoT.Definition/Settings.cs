// Stand-in for the maker's TwinCAT.IoT.Definition library (not served): interfaces, delegates and
// constants only, with the members read off the implementing classes (032, 038, 039, 003, 014) and their callers.
namespace TwinCAT.IoT.Definition
{
    public interface IConnectionSettings
    {
        IConnectionSettings Clone();
        bool IsEqualTo(IConnectionSettings x);
    }

    /// <summary>Settings of an MQTT connection (032 MQTT.ConnectionSettings); times in ticks.</summary>
    public interface IMqttConnectionSettings : IConnectionSettings
    {
        string Broker { get; }
        int BrokerPort { get; }
        string UserID { get; }
        string Password { get; }
        string PasswordCrypted { get; }
        bool WithCertificates { get; }
        string CA_Certificate { get; }
        string Cert_Certificate { get; }
        string Key_Certificate { get; }
        string Key_Pwd { get; }
        string Key_PwdCrypted { get; }
        long CommunicationTimeout { get; }
        long KeepAlivePeriod { get; }
        int TcpBufferSize { get; }
    }

    /// <summary>Password encryption (032 Encryption).</summary>
    public interface ITcIoTEncryption
    {
        string Encrypt(string value);
        string Decrypt(string value);
    }
}
