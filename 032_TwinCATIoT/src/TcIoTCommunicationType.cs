namespace TwinCAT.IoT
{
    /// <summary>Kind of communication object.
    /// </summary>
    public enum TcIoTCommunicationType
    {
        /// <summary>
        /// UnKnown is 0, the default of an unset field.
        /// </summary>
        UnKnown = 0,
        MQTT = 1
    }
}
