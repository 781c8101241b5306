using System.Threading;
using System.Threading.Tasks;

namespace TwinCAT.Ads;

/// <summary>
/// Defines a TwinCAT ADS connection interface.
/// </summary>
public interface IAdsConnection : IConnection, IConnectionStateProvider, IAdsNotifications, IAdsSymbolicAccess, IAdsAnyAccess, IAdsHandle, IAdsReadWrite2, IAdsStateProvider, IAdsStateControl, IAdsSymbolChangedProvider, IAdsRpcInvoke, IAdsInjectAcceptor
{
    /// <summary>
    /// The <see cref="ChannelProtocol"/>
    /// </summary>
    ChannelProtocol ChannelProtocol { get; }

    /// <summary>
    /// The <see cref="ChannelPortType"/>
    /// </summary>
    ChannelPortType ChannelPortType { get; }

    /// <summary>
    /// The client address.
    /// </summary>
    AmsAddress ClientAddress { get; }

    /// <summary>
    /// Is connection to local TwinCAT system.
    /// </summary>
    bool IsLocal { get; }

    /// <summary>
    /// Address of the target device
    /// </summary>
    AmsAddress Address { get; }

    /// <summary>
    /// Reads the device information.
    /// </summary>
    /// <returns>DeviceInfo</returns>
    DeviceInfo ReadDeviceInfo();

    /// <summary>
    /// Reads the device information.
    /// </summary>
    /// <param name="cancel">The cancel token.</param>
    /// <returns></returns>
    Task<ResultDeviceInfo> ReadDeviceInfoAsync(CancellationToken cancel);
}
