namespace TwinCAT.Measurement.Server.Common;

/// <summary>
/// Kind of a pipeline (<see cref="Client.Pipeline.Type"/>); a multi-task pipeline runs on a task of its own.
/// </summary>
public enum PipelineType : uint
{
    MultiTask = 5,
}
