namespace TwinCAT.Tracing;

/// <summary>
/// Identifies a trace source; the value is the event id of its log entries.
/// </summary>
public enum TraceSourceIds
{
    Core = 1,
    Command = 2,
    PlugIns = 3,
    NetApiSystemService = 4,
    NetApiUtilities = 5,
    NetApiCommunication = 6,
}
