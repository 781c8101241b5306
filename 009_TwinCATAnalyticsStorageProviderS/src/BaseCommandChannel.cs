using System;
using TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;


namespace TwinCAT.Analytics.StorageProvider.StorageSlave;

public abstract class BaseCommandChannel<TComm> : IDisposable
    where TComm : InternalCommunication_ServerBase
{
    private SlaveDescEventArgs? _lastSlaveDesc;
    private readonly object _slaveDescLock = new();

    /// <summary>
    /// Erzeugt eine neue Instanz des <see cref="BaseCommandChannel{T}"/>.
    /// </summary>
    protected BaseCommandChannel(TComm comm)
    {
        Comm = comm;
        // Comm may be null even though it is typed non-nullable; the channel then never receives
        // descriptions and LastSlaveDesc stays null.
        if (Comm is not null)
        {
            Comm.ReceivedSlaveDesc += OnReceivedSlaveDesc;
        }
    }


    /// <summary>
    /// Ermöglicht den Zugriff auf den Kommunikationsserver des Channels.
    /// </summary>
    protected TComm Comm { get; }

    /// <summary>
    /// Diese Event feuert wenn eine slaveDesc empfangen worden ist.
    /// </summary>
    public event EventHandler<SlaveDescEventArgs>? SlaveDescReceived;

    /// <summary>
    /// Letzte empfangene SlaveDesc.
    /// </summary>
    public SlaveDescEventArgs? LastSlaveDesc
    {
        get
        {
            lock (_slaveDescLock)
            {
                return _lastSlaveDesc;
            }
        }
    }

    private void OnReceivedSlaveDesc(object? sender, SlaveDescEventArgs e)
    {
        lock (_slaveDescLock)
        {
            _lastSlaveDesc = e;
        }

        // Subscribers are raised outside the lock, so a slow or re-entrant handler cannot block
        // readers of LastSlaveDesc; a reader may briefly see a newer value than the one being
        // delivered.
        SlaveDescReceived?.Invoke(sender, e);
    }

    public virtual void Dispose()
    {
        if (Comm is not null)
        {
            // Detaching stops the server from holding this channel alive and calling it after
            // disposal.
            Comm.ReceivedSlaveDesc -= OnReceivedSlaveDesc;
        }
    }
}
