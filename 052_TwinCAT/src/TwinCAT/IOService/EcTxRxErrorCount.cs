namespace TwinCAT.IOService
{
    /// <summary>
    /// TX/RX error count of EtherCAT terminals
    /// </summary>
    public struct EcTxRxErrorCount
    {
        /// <summary>
        /// The number of TX errors
        /// </summary>
        public long TxErrorCount;
        /// <summary>
        /// The number of RX errors
        /// </summary>
        public long RxErrorCount;
    }
}
