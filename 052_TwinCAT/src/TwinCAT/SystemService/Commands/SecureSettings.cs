namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Defines the type of secure connection
    /// </summary>
    public enum SecureSettings
    {
        /// <summary>
        /// Each secure kind has two names for one value: 1, 2 and 3. Because of this, Enum.ToString
        /// may return either alias. Compare values, not names. None is 0 and so is also the
        /// default.
        /// </summary>
        None = 0,
        /// <summary>
        /// Secure Channel Enabled with a Self-Signed Certificate
        /// </summary>
        SSC = 1,
        /// <summary>
        /// Secure Channel Enabled with a Self-Signed Certificate
        /// </summary>
        SelfSigned = 1,
        /// <summary>
        /// Secure Channel Enabled with a Shared Certificate (an authority like TÜV-SÜD)
        /// </summary>
        SCA = 2,
        /// <summary>
        /// Secure Channel Enabled with a Shared Certificate (an authority like TÜV-SÜD)
        /// </summary>
        SharedCertificateAuthority = 2,
        /// <summary>
        /// Secure Channel Enabled with a Pre-Shared Key
        /// </summary>
        PSK = 3,
        /// <summary>
        /// Secure Channel Enabled with a Pre-Shared Key
        /// </summary>
        PreSharedKey= 3
    }
}
