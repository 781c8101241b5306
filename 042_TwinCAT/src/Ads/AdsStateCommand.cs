namespace TwinCAT.Ads
{
    /// <summary>
    /// Contains the state commands which may be issued to devices
    /// </summary>
    public enum AdsStateCommand : ushort
    {
        /// <summary>
        /// The none
        /// </summary>
        None = 0,

        /// <summary>
        /// ADS state command ADSSRVSTATCMD_RESET, the PLC program will halt
        /// </summary>
        Reset = 0x0002,

        /// <summary>
        /// ADS state command ADSSRVSTATCMD_START, the PLC program will run
        /// </summary>
        Start = 0x0004,

        /// <summary>
        /// ADS state command ADSSRVSTATCMD_STOP, the PLC program will stop (same as <see cref="Reset" />)
        /// </summary>
        Stop = 0x0006,

        /// <summary>
        /// ADS state command <c>ADSSRVSTATCMD_RECONFIG, which initiates the offline download process</c>.
        /// </summary>
        Reconfig = 0x0010,

        /// <summary>
        /// ADS state command <c>ADSSRVSTATCMD_RUN</c>.
        /// </summary>
        Run = 0x0005,
    };
}
