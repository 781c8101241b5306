namespace TwinCAT.Ads
{
    /// <summary>
    /// Defines the reserved ams port ranges of standard ADS
    /// </summary>
    public enum AmsPortRange
    {
        /// <summary>
        /// The port first will be 1 
        /// </summary>
        PORT_FIRST = 1,

        /// <summary>
        /// The greatest possible port (excluded 0xffff)
        /// </summary>
        PORT_LAST = 65534,

        /// <summary>
        /// The first port of the S7COMM ams range
        /// </summary>
        S7COMM_FIRST = 20100,

        /// <summary>
        /// The last port of the S7COMM
        /// </summary>
        S7COMM_LAST = 20199,

        /// <summary>
        /// The first port of the customer range
        /// </summary>
        CUSTOMER_FIRST = 25000,

        /// <summary>
        /// The last port of the customer range
        /// </summary>
        CUSTOMER_LAST = 25999,

        /// <summary>
        /// The first port of the customer private range
        /// </summary>
        CUSTOMERPRIVATE_FIRST = 26000,

        /// <summary>
        /// The last port of the customer private range
        /// </summary>
        CUSTOMERPRIVATE_LAST = 26999,
    }
}
