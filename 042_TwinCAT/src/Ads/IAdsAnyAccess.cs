namespace TwinCAT.Ads
{
    /// <summary>
    /// Access to values as managed objects (ANY types) of an ADS connection.
    /// </summary>
    public interface IAdsAnyAccess
    {
    }
}
