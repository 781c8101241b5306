namespace TwinCAT.Measurement.Engine.License
{
    /// <summary>
    /// Codes are returned by the runtime licence check; only Valid is 0.
    /// </summary>
    public enum LicenseLevel : uint
    {
        /// <summary> Valid license </summary>
        Valid = 0,
        /// <summary> Demo license </summary>
        Demo = 596,
        /// <summary> License is pending </summary>
        Pending = 515,
        /// <summary> OEM license </summary>
        ValidOem = 597,
        /// <summary> Requested license not found </summary>
        NotFound = 1828,
        /// <summary> License expired </summary>
        Expired = 1829,
        /// <summary> License parameters exceeded </summary>
        Exceeded = 1830,
        /// <summary> License invalid </summary>
        LicenseInvalid = 1831,
        /// <summary> License invalid system id </summary>
        InvalidSystemId = 1832,
        /// <summary> No time limit </summary>
        NoTimeLimit = 1833,
        /// <summary> future license issue time </summary>
        FutureIssue = 1834,
        /// <summary> time period too long </summary>
        TimeToLong = 1835,
        /// <summary> issue time violation </summary>
        Duplicated = 1837,
        /// <summary> license signature is invalid </summary>
        SignatureInvalid = 1838,
        /// <summary> license certificate is invalid </summary>
        CertificateInvalid = 1839,
        /// <summary> Required OEM key not found </summary>
        OemNotFound = 1840,
        /// <summary> The license is not intended for use with the given OEM id </summary>
        LicenseRestricted = 1841,
        /// <summary> No Demo License available </summary>
        DemoDenied = 1842,
        /// <summary> Invalid Platform Level </summary>
        InvalidPlatformLevel = 1846
    } ;
}
