namespace TwinCAT.Ads
{
    /// <summary>
    /// Specifies the kind of access to the routing table
    /// </summary>
    public enum RouteAccessType : int
    {
        /// <summary>
        /// The none
        /// </summary>
        None = 0,

        /// <summary>
        /// The current routing table from ADS router
        /// </summary>
        Actual = 0x00000001,

        /// <summary>
        /// The remote id routes configured in the registry, HKLM or HKCU
        /// </summary>
        Registry = 0x00000002,

        /// <summary>
        /// The local AMS routes specified in file (Win: 'StaticRoutes.xml')
        /// </summary>
        XmlConfig = 0x00000005,


        /// <summary>
        /// The configured local routing table as determined from XML config + registry
        /// </summary>
        Configured = 0x00000003,

        /// <summary>
        /// The merged routes from XMl + Registry + Live
        /// </summary>
        Merged = 0x00000004,

        

        /// <summary>
        /// defaults to <see cref="Merged"/>
        /// </summary>
        Default = Merged,
    }
}
