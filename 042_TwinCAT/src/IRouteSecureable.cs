namespace TwinCAT
{
    /// <summary>
    /// Describes an addressable route which may be secured with TLS
    /// </summary>
    public interface IRouteSecureable : IIdentifiedRoute, IRoute
    {
        /// <summary>
        /// <c>true</c> if this instance route use TLS, otherwise <c>false</c>
        /// </summary>
        bool IsSecure { get; }

        /// <summary>
        /// Gets the security settings for the route.
        /// </summary>
        /// <value>
        /// The security.
        /// </value>
        AdsSecureSettings Security { get; }
    }
}
