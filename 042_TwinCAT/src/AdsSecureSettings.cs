using System;
using System.ComponentModel;

namespace TwinCAT
{
    /// <summary>
    /// Defines the secure connection settings
    /// </summary>
    [Flags]
    public enum AdsSecureSettings
    {
        /// No TLS (former TC2)
        None = TC2Unencrypted,
        /// Only SOLLAVEL encypted communication
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        TC3Encrypted = SOLLAVEL,
        /// PKI based encrypted communication with self signed certificates
        SelfSigned = SSC,
        /// PKI based encrypted communication with shared or mutual CA certificates (all partners must trust the issuing CA)
        SharedCertificateAuthority = SCA,
        /// PSK (pre-shared key) based encrypted commnication at the trusting subnet level
        PreSharedKey = PSK,

        /// TwinCAT 2 port, no encryption
        TC2Unencrypted = 0x00000000,
        /// TwinCAT 2 port, symmetric encryption
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        SOLLAVEL = 0x00000001,
        /// TwinCAT 3 port, PKI secured connection where client and server have self signed certificates (which must be mutually exchanged)
        SSC = 0x00000002,
        /// TwinCAT 3 port, PKI secured connection where client and server have certificates from a shared CA which is mutually trusted
        SCA = 0x00000004,
        /// Preshared key (PSK) encryption, where it is not necessary to exchange certificates
        PSK = 0x00000008,
        /// The route may be secured by ADS secure (a found target whose security is not known yet)
        AllowAdsec = 0x00000010,
        /// The route may be an unsecured ADS route (a found target whose security is not known yet)
        AllowAdr = 0x00000020,
        /// A secured route of the older, embedded encryption (<see cref="SOLLAVEL"/>)
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        BasicEmbedd5Old = SOLLAVEL,

        // combined settings
        Default = TC2Unencrypted,
        /// <summary>
        /// Mask_TLS is 0x0E and leaves out SOLLAVEL (0x01), so masking keeps only the TLS modes. For
        /// example, SelfSigned | PreSharedKey &amp; Mask_TLS gives 0x0A, but TC3Encrypted &amp;
        /// Mask_TLS gives 0. None, Default and TC2Unencrypted all equal 0 and cannot be told apart.
        /// </summary>
        Mask_TLS = SSC | SCA | PSK
    }

}
