using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// Defines a TwinCAT ADS connection interface.
/// </summary>
public interface IAdsConnectAddress : IAdsConnection
{
    /// <summary>
    /// Connects the specified <see cref="AmsAddress"/> to this object.
    /// </summary>
    /// <param name="address">The <see cref="AmsAddress"/>.</param>
    void Connect(AmsAddress address);

    /// <summary>
    /// Connects the specified <see cref="AmsAddress"/> to this object.
    /// </summary>
    /// <param name="netId">The <see cref="AmsNetId"/>.</param>
    /// <param name="port">The port.</param>
    void Connect(AmsNetId netId, int port);

    /// <summary>
    /// Connects the specified <see cref="AmsAddress"/> to this object.
    /// </summary>
    /// <param name="port">The port.</param>
    void Connect(int port);

    /// <summary>
    /// Connects the specified <see cref="AmsAddress"/> to this object.
    /// </summary>
    /// <param name="netId"></param>
    /// <param name="port"></param>
    void Connect(string netId, int port);

    /// <summary>
    /// Connects the specified <see cref="AmsAddress"/> to this object.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task ConnectAndWaitAsync(AmsAddress address, CancellationToken cancel);

    /// <summary>
    /// Connects the address asynchronous.
    /// </summary>
    /// <param name="address">The address.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task ConnectAsync(AmsAddress address, CancellationToken cancel);
}
