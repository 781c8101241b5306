using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client;

/// <summary>
/// Diagnosis outputs of a logger (data area 0x10 of a logger object).
/// </summary>
public class LoggerDiagnosis : PayloadContent
{
    [PropertyOrder(1)]
    public uint State { get; set; }

    [PropertyOrder(2)]
    public uint ErrorCode { get; set; }
}

/// <summary>
/// Statistics outputs of a logger (data area 0x11 of a logger object).
/// </summary>
public class LoggerStatistics : PayloadContent
{
    [PropertyOrder(1)]
    public ulong SamplesWritten { get; set; }

    [PropertyOrder(2)]
    public ulong SamplesLost { get; set; }
}
