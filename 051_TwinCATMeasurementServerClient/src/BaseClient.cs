using System.Collections.Concurrent;
using TwinCAT.Measurement.Server.Client.Properties;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Severity of a message or log line of a client or server node.
/// </summary>
public enum SeverityType : uint
{
    Not_in_use = 0,
    Error = 1,
    Warning = 2,
    Info = 3,
    Subtle = 4,
    /// <summary>The normal lines are the info lines, the verbose ones the subtle lines (the severities the engine's LogHandler queues).</summary>
    Normal = Info,
    Verbose = Subtle,
}

/// <summary>
/// Connection state of a client.
/// </summary>
public enum ClientState
{
    Disconnected,
    Starting,
    Connected,
    /// <summary>The node did not answer in time.</summary>
    Timeout,
    Disposed,
}

/// <summary>
/// A message of a client (an error of a request, a state it reports).
/// </summary>
public class ClientMessageEventArgs : EventArgs
{
    public ClientMessageEventArgs(string message, SeverityType severity)
    {
        Message = message;
        Severity = severity;
    }

    public string Message { get; }

    public SeverityType Severity { get; }
}

/// <summary>
/// A log line the node sent to a client with logging switched on.
/// </summary>
public class LogEventArgs : EventArgs
{
    public LogEventArgs(string message, SeverityType type)
    {
        Message = message;
        Type = type;
    }

    public string Message { get; }

    public SeverityType Type { get; }
}

/// <summary>
/// Change of a client's <see cref="ClientState"/>.
/// </summary>
public class StateChangedEventArgs : EventArgs
{
    public StateChangedEventArgs(ClientState oldState, ClientState newState)
    {
        OldState = oldState;
        NewState = newState;
    }

    public ClientState OldState { get; }

    public ClientState NewState { get; }
}

/// <summary>
/// Base of the clients: state, messages, log lines and the error texts the server publishes.
/// </summary>
public abstract class BaseClient : IDisposable
{
    /// <summary>Error texts of the server by error code (<see cref="AddMessages"/>).</summary>
    private static readonly ConcurrentDictionary<uint, string> MESSAGES = new();

    private ClientState _State = ClientState.Disconnected;

    public event EventHandler<ClientMessageEventArgs>? MessageEvent;

    public event EventHandler<LogEventArgs>? LogEvent;

    public event EventHandler<StateChangedEventArgs>? StateChanged;

    public ClientState State => _State;

    /// <summary>Receive the node's log lines (<see cref="LogEvent"/>).</summary>
    public bool Logging { get; set; }

    /// <summary>Errors of requests are thrown only, not reported through <see cref="MessageEvent"/>.</summary>
    public bool SuppressErrorHandler { get; set; }

    /// <summary>Name of the node this client is connected to.</summary>
    public string ElementName { get; protected set; } = string.Empty;

    /// <summary>Id of the node this client is connected to.</summary>
    public uint ElementId { get; protected set; }

    /// <summary>Base time of the node in ms.</summary>
    public uint BaseTime { get; protected set; }

    protected bool IsDisposed { get; private set; }

    /// <summary>
    /// Keeps the error texts the server publishes, so that errors of requests carry them.
    /// </summary>
    public static void AddMessages(ErrorInfoResponse errors)
    {
        foreach (var error in errors.ErrorCodes)
        {
            MESSAGES[error.Value] = error.Message;
        }
    }

    /// <summary>
    /// The server's text of an error code, or null.
    /// </summary>
    public static string? GetMessage(uint errorCode) => MESSAGES.TryGetValue(errorCode, out var message) ? message : null;

    protected void SetState(ClientState state)
    {
        var old = _State;
        if (old == state) return;
        _State = state;
        StateChanged?.Invoke(this, new StateChangedEventArgs(old, state));
    }

    protected void RaiseMessage(string message, SeverityType severity) => MessageEvent?.Invoke(this, new ClientMessageEventArgs(message, severity));

    protected void RaiseLog(string message, SeverityType severity) => LogEvent?.Invoke(this, new LogEventArgs(message, severity));

    /// <summary>
    /// Reports an exception as error message; true if it counts as handled (the error handler is not suppressed
    /// and someone receives the messages), so that the caller need not throw it.
    /// </summary>
    protected bool Trace(Exception ex)
    {
        if (SuppressErrorHandler || MessageEvent is null)
            return false;
        RaiseMessage(ex.Message, SeverityType.Error);
        return true;
    }

    protected void ThrowIfDisposed()
    {
        if (IsDisposed)
            throw new ObjectDisposedException(GetType().Name, string.Format(Resources.BaseClient_Connect_Client__0__is_already_disposed_and_cannot_be_connected, ElementName));
    }

    protected virtual void Dispose(bool disposing)
    {
        if (IsDisposed) return;
        IsDisposed = true;
        SetState(ClientState.Disposed);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
