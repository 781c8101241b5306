namespace TwinCAT
{
    /// <summary>
    /// Defines a route reference which can be identified with a fingerprint, i.e. the hash of PKI certificate
    /// </summary>
    public interface IIdentifiedRoute : IRoute
    {
        /// <summary>
        /// Gets the finger print representing the identity of the route.
        /// </summary>
        /// <value>
        /// A fingerprint is the hash of the PKI certificate, which is used to identify 
        /// the route for SSC and SCA secure connections. As conventions both letter cases are allowed, 
        /// whereas the case insensitive comparison is prefered. The delimiter must be ':' (resp. is filted out for comparison)
        /// </value>
        string FingerPrint { get; }
    }
}
