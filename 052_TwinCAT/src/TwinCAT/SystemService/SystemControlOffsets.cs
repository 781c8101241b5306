namespace TwinCAT.SystemService
{
    /// <summary>
    /// Write index offsets
    /// </summary>
    internal enum SystemControlOffsets
    {
        /// <summary>
        /// Startup mode of the system service. Payload is StartupMode.
        /// </summary>
        STARTUPSTATE = 1,
        /// <summary>
        /// Registered user. Maximum length of payload are 32 characters (null-terminated).
        /// </summary>
        REGISTEREDUSER,
        /// <summary>
        /// Registered user company. Maximum length of payload are 32 characters (null-terminated).
        /// </summary>
        REGISTEREDCOMPANY,
        /// <summary>
        /// Registered user serial number. Maximum length of payload are 8 characters (null-terminated).
        /// </summary>
        REGISTEREDSERIAL,
        /// <summary>
        /// Time-limit string. Maximum length of payload are 20 characters (null-terminated).
        /// </summary>
        TIMELIMIT_STRING,
        /// <summary>
        /// TwinCAT level. Payload is TwinCATLevel.
        /// </summary>
        LEVEL,
        /// <summary>
        /// Has admin right.
        /// </summary>
        IS_TCADMIN,
        /// <summary>
        /// Operating system version.
        /// </summary>
        OSVERSIONINFO
    }
}
