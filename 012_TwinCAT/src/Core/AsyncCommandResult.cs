/*
 * Immutable result holder that pairs a CommandResult with an optional exception and a value of
 * reference type T. Failed and Succeeded test only for Failed and Ok, so results such as Canceled
 * or Timeout make both false.
 */
using System;

namespace TwinCAT.Core;

public class AsyncCommandResult<T> where T : class
{
    public readonly CommandResult CommandResult;
    public readonly Exception Exception;
    public readonly T Value;

    public AsyncCommandResult(CommandResult commandResult, Exception exception, T result)
    {
        CommandResult = commandResult;
        Exception = exception;
        Value = result;
    }
    public AsyncCommandResult(CommandResult commandResult, T result)
        : this(commandResult, null, result)
    {
    }

    /// <summary>
    /// Since T is constrained to a class, default(T) leaves Value null.
    /// </summary>
    public AsyncCommandResult(CommandResult commandResult, Exception ex)
        : this(commandResult, ex, default(T))
    {
    }

    public bool Failed
    {
        get
        {
            return (CommandResult == CommandResult.Failed);
        }
    }

    public bool Succeeded
    {
        get
        {
            return (CommandResult == CommandResult.Ok);
        }
    }
}
