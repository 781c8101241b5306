namespace TwinCAT;

using System;

/// <summary>
/// Event arguments for connection state change of the communication
/// connection to a TwinCAT ADS device.
/// </summary>
public class ConnectionStateChangedEventArgs : EventArgs
{
    /// <summary>
    /// The fields are set once in the constructor and exposed read-only, so an instance does not
    /// change after it is raised.
    /// </summary>
    private ConnectionStateChangedReason _reason;
    private Exception _exception;
    private ConnectionState _oldState;
    private ConnectionState _newState;

    /// <summary>
    /// Gets the state change reason.
    /// </summary>
    public ConnectionStateChangedReason Reason
    {
        get { return _reason;}
    }

    /// <summary>
    /// Gets an exception of the state is ConnectionStateChangedReason.DataError
    /// </summary>
    public Exception Exception
    {
        get { return _exception;}
    }

    /// <summary>
    /// Gets the old communication state
    /// </summary>
    public ConnectionState OldState
    {
        get { return _oldState;}
    }

    /// <summary>
    /// Gets the new communication state
    /// </summary>
    public ConnectionState NewState
    {
        get { return _newState;}
    }

    /// <summary>
    /// Creates a new <see cref="ConnectionStateChangedEventArgs"/> instance
    /// </summary>
    /// <param name="reason">Event reason</param>
    /// <param name="newState">New connection state</param>
    /// <param name="oldState">Old connection state</param>
    /// <param name="e">Connection exception</param>
    public ConnectionStateChangedEventArgs(ConnectionStateChangedReason reason, ConnectionState newState, ConnectionState oldState, Exception e)
    {
        // The constructor takes newState before oldState, while the fields are listed old first.
        // Callers must pass the arguments in the parameter order.
        _reason = reason;
        _oldState = oldState;
        _newState = newState;
        // The exception may be null. The three-argument constructor always passes null.
        _exception = e;
    }

    /// <summary>
    /// Creates a new <see cref="ConnectionStateChangedEventArgs"/> instance
    /// </summary>
    /// <param name="reason">Event reason</param>
    /// <param name="newState">New connection state</param>
    /// <param name="oldState">Old connection state</param>
    public ConnectionStateChangedEventArgs(ConnectionStateChangedReason reason, ConnectionState newState, ConnectionState oldState)
        : this(reason, newState, oldState, null)
    {
    }
}
