using System;
using TwinCAT.Core;

namespace TwinCAT.SystemService.Commands;

using PingStrategy = TwinCAT.PingStrategy;

/// <summary>
/// What a <see cref="PingCommand"/> found: target, method, command result, latency and the message
/// that describes it.
/// </summary>
public class PingResult
{
    private PingResult(IRoute target, PingStrategy method, CommandResult result, TimeSpan latency, string message)
    {
        Target = target;
        Method = method;
        Result = result;
        Latency = latency;
        Message = message;
    }

    /// <summary>Takes the result of <paramref name="command"/> as it stands.</summary>
    public static PingResult Create(PingCommand command)
        => new PingResult(command.Target, command.Method, command.ProcessingResult, command.ResultLatency, command.ResultMessage);

    public IRoute Target { get; }

    public PingStrategy Method { get; }

    public CommandResult Result { get; }

    /// <summary>Gets whether the target answered.</summary>
    public bool Succeeded => Result == CommandResult.Succeeded;

    /// <summary>Gets the round-trip time (<see cref="TimeSpan.MaxValue"/> without an answer).</summary>
    public TimeSpan Latency { get; }

    public string Message { get; }

    public override string ToString() => Message;
}
