using System;
using System.Net.Security;

namespace TwinCAT.IoT.MQTT
{
    public enum MqttSslProtocols
    {
        None = 0,
        //
        // Summary:
        //     Specifies the Secure Sockets Layer (SSL) 3.0 security protocol.
        SSLv3 = 1,
        //
        // Summary:
        //     Specifies the Transport Layer Security (TLS) 1.0 security protocol.
        TLSv1_0 = 2,
        //
        // Summary:
        //     Specifies the Transport Layer Security (TLS) 1.1 security protocol.
        TLSv1_1 = 3,
        //
        // Summary:
        //     Specifies the Transport Layer Security (TLS) 1.2 security protocol.
        TLSv1_2 = 4,
    }
    /// <summary>
    /// Outcome of a certificate check; the date fields are only meaningful when Error is false.
    /// </summary>
    public struct CertificateCheckResult
    {
        public DateTime EffectiveDT;
        public DateTime ExperationDT;
        //
        // Summary:
        //     Certificate issuer name and information.
        public string IssuerName;
        //
        // Summary:
        //     Certificate check result.
        public bool Error;
        //
        // Summary:
        //     Certificate check result.
        public string ValidateResult;
        //
        // Summary:
        //     Corresponding exception message.
        public string ExceptionMsg;
        public CertificateCheckResult(DateTime effective, DateTime experation, string issuer, bool err, string validateRes, string msg)
        {
            EffectiveDT=effective;
            ExperationDT=experation;
            IssuerName=issuer;
            Error=err;
            ValidateResult=validateRes;
            // Null is normalised to empty so callers can rely on string.IsNullOrEmpty without
            // extra null handling.
            if (ValidateResult == null)
            {
                ValidateResult = string.Empty;
            }
            ExceptionMsg=msg;
        }
    }

    /// <summary>
    /// Thin public wrapper that forwards certificate checks to CertificationHelper.
    /// </summary>
    public class MqttSecurity
    {
        public static CertificateCheckResult CheckCACertificate(string caCert)
        {
            return CertificationHelper.CheckCertificateAuthority(caCert);
        }

        /// <summary>
        /// An empty keyPwd is passed on unchanged for keys without a password.
        /// </summary>
        public static CertificateCheckResult CheckClientCertificate(string certPath, string keyPath, string keyPwd = "")
        {
            return CertificationHelper.CheckClientCertificate(certPath, keyPath, keyPwd);
        }
    }
}
