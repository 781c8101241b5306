namespace TwinCAT.Measurement.Engine.License
{
    /// <summary>
    /// Values follow the E_TCDONGLEDISP codes, in order from 0.
    /// </summary>
    public enum DongleDisposition : uint
    {
        /// <summary> dongle disposition not obtained yet </summary>
        Unknown = 0, //E_TCDONGLEDISP_UNKNOWN
        /// <summary> license gets logically invalid when dongle gets unplugged </summary>
        Invalid, //E_TCDONGLEDISP_INVALID
        /// <summary> license not related to dongle </summary>
        NotNeeded, //E_TCDONGLEDISP_NOTNEEDED
        /// <summary> dongle is still requested </summary>
        Pending, //E_TCDONGLEDISP_PENDING
        /// <summary> license is tied with a dongle serial number that was found and checked ok </summary>
        Valid //E_TCDONGLEDISP_VALID     
    } ;
}
