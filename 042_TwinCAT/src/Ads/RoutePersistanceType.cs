namespace TwinCAT.Ads
{
    /// <summary>
    /// Identifies the persistancy of a route
    /// </summary>
    public enum RoutePersistanceType
    {
        /// <summary>
        /// None and Server both equal 0, so they compare equal and a zero value cannot tell them
        /// apart.
        /// </summary>
        None = 0,
        /// <summary>
        /// The route is administrabed on an external node
        /// </summary>
        Server = 0,

        /// <summary>
        /// The route is administrated by the current process (temporary route)
        /// </summary>
        Temporary = 1,

        /// <summary>
        /// The route will be written to AMS configuration file (persistent route)
        /// </summary>
        Static = 2,

        /// <summary>
        /// Name of <see cref="Static"/> that some callers use.
        /// </summary>
        Persistent = Static,

        /// <summary>
        /// The route to a gateway that a sub route setup adds on the local system, neither temporary
        /// nor static
        /// </summary>
        Masked = 3

    }
}
