namespace TwinCAT.Ads
{
    /// <summary>
    /// AMS ports of the system's servers that <see cref="AmsPort"/> does not name: the TCOM object
    /// server (10) and, for the callers that use this name, the system service.
    /// </summary>
    public enum AmsPorts
    {
        TCComSys = 10,
        TCSysService = AmsPort.SystemService,
    }
}
