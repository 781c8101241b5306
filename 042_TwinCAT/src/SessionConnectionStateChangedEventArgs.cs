namespace TwinCAT;

using System;

/// <summary>
/// Event arguments for connection state change of the communication
/// connection to a TwinCAT ADS device.
/// </summary>
public class SessionConnectionStateChangedEventArgs : ConnectionStateChangedEventArgs
{
    /// <summary>
    /// Session and connection are stored as passed, and null is not rejected.
    /// </summary>
    private ISession _session;
    private IConnection _connection;

    /// <summary>
    /// Gets the session that caused the state change.
    /// </summary>
    public ISession Session
    {
        get { return _session; }
    }

    /// <summary>
    /// Gets the communication connection that caused the state change.
    /// </summary>
    public IConnection Connection
    {
        get { return _connection; }
    }

    /// <summary>
    /// Creates a new <see cref="SessionConnectionStateChangedEventArgs"/> instance.
    /// </summary>
    /// <param name="reason">Event reason</param>
    /// <param name="newState">New connection state</param>
    /// <param name="oldState">Old connection state</param>
    /// <param name="e">Connection exception</param>
    /// <param name="session">Session</param>
    /// <param name="connection">Connection</param>
    public SessionConnectionStateChangedEventArgs(ConnectionStateChangedReason reason, ConnectionState newState, ConnectionState oldState, ISession session, IConnection connection, Exception e)
        : base(reason, newState, oldState, e)
    {
        // The base class stores the reason, the states and the exception. Only the session and the
        // connection are kept here.
        _session = session;
        _connection = connection;
    }

    /// <summary>
    /// Creates a new <see cref="SessionConnectionStateChangedEventArgs"/> instance.
    /// </summary>
    /// <param name="reason">Event reason</param>
    /// <param name="newState">New connection state</param>
    /// <param name="oldState">Old connection state</param>
    /// <param name="session">Session</param>
    /// <param name="connection">Connection</param>
    public SessionConnectionStateChangedEventArgs(ConnectionStateChangedReason reason, ConnectionState newState, ConnectionState oldState, ISession session, IConnection connection)
        : this(reason, newState, oldState, session, connection, null)
    {
    }
}
