namespace TwinCAT.Ams
{
    /// <summary>
    /// AMS Server Error Codes
    /// </summary>
    public enum AmsServerErrorCode : uint
    {
        /// <summary>
        /// No further information available
        /// </summary>
        None = 0,
        /// <summary>
        /// Connect port failed
        /// </summary>
        ConnectPortFailed,
        /// <summary>
        /// Disconnect port failed
        /// </summary>
        DisconnectPortFailed,
        /// <summary>
        /// Receive queue overflow
        /// </summary>
        ReceiveQueueOverflow,
        /// <summary>
        /// ReceiveNotificationQueueOverflow
        /// </summary>
        ReceiveNotificationQueueOverflow
    }
}
