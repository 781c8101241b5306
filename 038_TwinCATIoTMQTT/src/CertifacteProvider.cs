/*
 * Supplies MQTTnet with client certificates by loading a CA certificate and a client certificate
 * with its PEM key once in the constructor, then returning that same collection on every request.
 */
using MQTTnet;
using System.Security.Cryptography.X509Certificates;

namespace TwinCAT.IoT.MQTT
{
    internal class CertifacteProvider : IMqttClientCertificatesProvider
    {
        X509CertificateCollection Certifactes = new X509CertificateCollection();

        public CertifacteProvider(string ca, string cert, string key, string key_pwd)
        {
            var caCertificate = CertificationHelper.LoadCertificateAuthority(ca);

            // A null or empty key_pwd loads the key file as unencrypted PEM; otherwise the
            // password decrypts it.
            var clientCertificate = CertificationHelper.LoadClientCertificate(cert, key, key_pwd);

            Certifactes.Add(caCertificate);
            Certifactes.Add(clientCertificate);
        }

        public X509CertificateCollection GetCertificates()
        {
            return Certifactes;
        }
    }
}
