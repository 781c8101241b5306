namespace EtherCAT
{
    /// <summary>
    /// Values are byte addresses in the slave controller register space; multi-byte registers leave
    /// gaps, e.g. AlStatus at 0x0130 and AlStatusCode at 0x0134.
    /// </summary>
    internal enum EscRegisterAddress : ushort
    {
        // ESC Information
        Type = 0x0000,
        /// <summary>
        /// Revision, Build and the following one-byte registers sit inside the space a wider read
        /// from Type would cover.
        /// </summary>
        Revision = 0x0001,
        Build = 0x0002,
        FMMUsSupported = 0x0004,
        SyncManagersSupported = 0x0005,
        RamSize = 0x0006,
        PortDescriptor = 0x0007,
        FeaturesSupported = 0x0008,

        // Station Address
        StationAddress = 0x0010,
        StationAlias = 0x0012,

        // ESC write protection

        /// <summary>
        /// Write register enable
        /// obsolete (use also 0x0030)
        /// </summary>
        WriteRegisterEnable = 0x0020,

        // now ESCwrite protection via 0x0030/0x0031
        /// <summary>
        /// Write register protection
        /// 0 - Register write protection enabled
        ///     Write accesses to registers 0x100 - 0xEFF are protected;
        ///     see ESC documentation for exceptions (Reserved registers do not have write protection)
        /// 1 - Register write protection disabled
        /// </summary>
        WriteRegisterProtection = 0x0021,

        /// <summary>
        /// Register write enable
        /// 0: Write protected
        /// 1: Write enabled
        /// Resets register 0x0021 - See 48.2
        /// </summary>
        EscWriteEnable = 0x0030,

        /// <summary>
        /// ESC write protection
        /// 0: Register write protection enabled
        ///     Write accesses to registers 0x100 - 0xEFF are protected see ESC documentation for exceptions
        ///     (Reserved registers do not have write protection)
        /// 1: Register write protection disabled
        /// Register settings can only be changed if 0x0030 is written prior or simultaneously with the same value
        /// </summary>
        EscWriteProtection = 0x0031,

        // ESC Reset
        EscResetECAT = 0x0040,
        EscResetPdi = 0x0041,

        // Distributed clocks
        DELAY_B = 0x0042,
        /// <summary>
        /// Delay registers are 16 bits each, hence the step of 2.
        /// </summary>
        DELAY_C = 0x0044,
        DELAY_D = 0x0046,

        // Fieldbus data link (Process bus) control and status
        EscDlControl = 0x0100,
        /// <summary>
        /// EscDlControl is 32 bits; the 2 to 4 entries address its individual bytes.
        /// </summary>
        EscDlControl2 = 0x0101,
        EscDlControl3 = 0x0102,
        EscDlControl4 = 0x0103,
        PhysicalReadWriteOffset = 0x0108,

        Status = 0x0110,
        Status2 = 0x0111,

        AlControl = 0x0120,
        AlStatus = 0x0130,
        AlStatusCode = 0x0134,

        ErrLedOverride = 0x0139,

        // PDI control (the order of PDI registers can be changed)
        PdiControl = 0x0140,
        EscConfiguration = 0x0141,

        PdiConfiguration = 0x0150,

        #region Interrupt control

        /// <summary>
        /// ECAT event mask
        /// 32 bit. With a write access of 16 bit or less, the remaining higher bytes will be set
        /// to zero and all interrupt bits written previously will be overwritten.
        /// </summary>
        EcatEventMask = 0x0200,
        /// <summary>
        /// AL event mask
        /// </summary>
        AlEventMask = 0x0204,
        /// <summary>
        /// ECAT event request
        /// </summary>
        ECatEventRequest = 0x0210,
        /// <summary>
        /// AL event request
        /// </summary>
        AlEventRequest = 0x0220,
        /// <summary>
        /// 0x0222, the upper half of the AL event request word.
        /// </summary>
        PDI_EX_IRQ_REQ = AlEventRequest + 2,

        #endregion

        #region Error counters

        // Rx error counters
        RxErrorCounter = 0x0300,
        /// <summary>
        /// Alias of RxErrorCounter; per-port counters are two bytes apart.
        /// </summary>
        RxErrorCounterA = 0x0300,
        RxErrorCounterB = 0x0302,
        RxErrorCounterC = 0x0304,
        RxErrorCounterD = 0x0306,

        // Forwarded Rx error counter
        RxErrorCounterForwarded = 0x0308,

        #endregion

        #region Watchdogs

        // Watchdogs
        WatchdogDivider = 0x0400,
        WatchdogTimePdi = 0x0410,
        WatchdogTimeProcessData = 0x0420,
        /// <summary>
        /// 0x0420 + 0x1E = 0x043E.
        /// </summary>
        WATCHDOG_TIME15 = WatchdogTimeProcessData + 0x1E,

        // Watchdog status and counters
        WatchdogStatusProcessData = 0x0440,
        WatchdogCounterProcessData = 0x0442,
        /// <summary>
        /// Counters are one byte each, so Pdi directly follows ProcessData.
        /// </summary>
        WatchdogCounterPdi = 0x0443,

        #endregion Watchdogs

        #region EEPROM

        // EEPROM interface
        EsiEepromInterface = 0x0500,
        EsiEepromPdiAccessState = 0x0501,
        EsiEepromControlStatus = 0x0502,
        EsiEepromAddressRegister = 0x0504,

        #endregion
    }


}
