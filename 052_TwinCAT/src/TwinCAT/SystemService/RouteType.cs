namespace TwinCAT.SystemService
{
    /// <summary>Which route table of a system is meant: the actual routes, which its system service lists at run time.</summary>
    public enum RouteType
    {
        Actual
    }
}
