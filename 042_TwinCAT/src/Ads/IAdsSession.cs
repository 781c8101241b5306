namespace TwinCAT.Ads;

/// <summary>
/// Holds ADS specific session information.
/// </summary>
public interface IAdsSession : ISession, IConnectionStateProvider, ISymbolServerProvider
{
    /// <summary>
    /// The <see cref="AmsNetId"/> of the connection target.
    /// </summary>
    AmsNetId NetId { get; }

    /// <summary>
    /// The transport port number of the connection target.
    /// </summary>
    int Port { get; }

    /// <summary>
    /// The owner of this session.
    /// </summary>
    new object Owner { get; }

    /// <summary>
    /// The <see cref="AmsAddress"/> 
    /// </summary>
    AmsAddress Address { get; }
}
