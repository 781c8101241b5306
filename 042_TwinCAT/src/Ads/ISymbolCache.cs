namespace TwinCAT.Ads
{
    /// <summary>
    /// The cached symbol information of a connection.
    /// </summary>
    public interface ISymbolCache
    {
    }
}
