/*
 * Loads X.509 certificates from files and reports on them: the CA comes from a single file, and
 * the client certificate comes from separate PEM certificate and key files. The Check methods load
 * a certificate and hand it to Validate, which fills a CertificateCheckResult with the validity
 * window, issuer and verification outcome. Exceptions inside Validate become flags on the result,
 * while loading errors in the Check methods still propagate to the caller.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace TwinCAT.IoT.MQTT
{
    internal static class CertificationHelper
    {
        internal static X509Certificate2 LoadCertificateAuthority(string caPath)
        {
            return new X509Certificate2(caPath);
        }

        internal static X509Certificate2 LoadClientCertificate(string certPath, string keyPath, string keyPw)
        {
            using X509Certificate2 certificate = _LoadClientCertifacate(certPath, keyPath, keyPw);
            // Exporting to PFX bytes and reloading yields a new certificate carrying the private
            // key, independent of the temporary instance that the using statement disposes.
            return new X509Certificate2(certificate.Export(X509ContentType.Pfx));
        }

        private static X509Certificate2 _LoadClientCertifacate(string certPath, string keyPath, string keyPw)
        {
            // A null or empty password selects the unencrypted key path, which is the default for
            // CheckClientCertificate.
            if (string.IsNullOrEmpty(keyPw))
            {
                return X509Certificate2.CreateFromPemFile(certPath, keyPath);
            }
            return X509Certificate2.CreateFromEncryptedPemFile(certPath, keyPw, keyPath);
        }

        internal static CertificateCheckResult CheckCertificateAuthority(string caCert)
        {
            return LoadCertificateAuthority(caCert).Validate();
        }

        internal static CertificateCheckResult Validate(this X509Certificate2 certificate)
        {
            var result = new CertificateCheckResult();

            try
            {
                result.EffectiveDT = certificate.NotBefore;
                result.ExperationDT = certificate.NotAfter;
                result.IssuerName = certificate.Issuer;
                // An empty ValidateResult means Verify accepted the chain; a failure gives a
                // message rather than an exception.
                result.ValidateResult = certificate.Verify() ? "" : "Certifcate is not valid.";
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.ExceptionMsg = ex.Message;
            }
            return result;
        }


        public static CertificateCheckResult CheckClientCertificate(string certPath, string keyPath, string keyPwd = "")
        {
            return LoadClientCertificate(certPath, keyPath, keyPwd).Validate();
        }
    }

}
