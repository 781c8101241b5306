using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using Logging;
using Logging.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck;

public class StorageCheckLogger : ILogger
{
    public bool IsOpen 
    { 
        get; private set; 
    }

    public string Name
    {
        get; private set;
    }

    public string[] Category
    {
        get; private set;
    }

    public Severity TraceLevel
    {
        get; set;
    }

    public StorageCheckLogger()
    {
    }
    /// <summary>
    /// Captured once when the type is first used, so a console colour changed later is not restored
    /// through this value.
    /// </summary>
    static ConsoleColor defaultColor = Console.ForegroundColor;
    static ConsoleColor infoColor = ConsoleColor.Blue;
    static ConsoleColor warnColorLight = ConsoleColor.Yellow;
    static ConsoleColor errorColorDark = ConsoleColor.DarkRed;
    static ConsoleColor errorColorLight = ConsoleColor.Red;
    static ConsoleColor okColor = ConsoleColor.Green;

    /// <summary>
    /// Always returns false, even after writing; Silent messages are dropped before the switch, and
    /// unknown severities are ignored.
    /// </summary>
    public bool Log(ILog msg)
    {
        if(msg.Severity == Severity.Silent)
            return false;
        switch(msg.Severity)
        {
            case Severity.Ok:
                WriteConsoleLog(msg, okColor);
                break;
            case Severity.Warning:
                WriteConsoleLog(msg, warnColorLight);
                break;
            case Severity.Error:
                WriteConsoleLog(msg, errorColorLight);
                break;
            case Severity.Exception:
                WriteConsoleLog(msg, errorColorDark);
                break;
            case Severity.Info:
                WriteConsoleLog(msg, infoColor);
                break;
            case Severity.SilentDebug:
                WriteConsoleLog(msg, defaultColor);
                break;
            default:
                break;
        }
        return false;
    }

    public bool Open()
    {
       return true;
    }
    public bool Close()
    {
        return true;
    }

    /// <summary>
    /// The colour parameter is not applied: every entry goes to the log file, not the console.
    /// </summary>
    void WriteConsoleLog(ILog msg, ConsoleColor color)
    {
        
        // Timestamp format is day-month-year followed by time with hundredths, for example
        // [05-03-2024:14:07:09:42].
        string log = $"[{msg.Timestamp:dd-MM-yyyy:HH:mm:ss:ff}] - " +
            $"[{msg.Category}] - " +
            $"[{msg.Severity}]";
        if(!string.IsNullOrWhiteSpace(msg.Message))
            log += $" - {msg.Message}";
        if(!string.IsNullOrWhiteSpace(msg.Stack))
            log += $" - [StackTrace: {msg.Stack}]";
        if(msg.Data != null)
            log += $"\nData: {msg.Data}";
        
        string path = Path.Combine(ASPDefinitions.sLogFileFolder, $"StoreCheckLog.txt");
        // Creates the folder on every call so that deleting it between writes does not make the
        // StreamWriter throw.
        Directory.CreateDirectory(ASPDefinitions.sLogFileFolder);
        // Opens in append mode and disposes after each entry, so every log call pays a file open;
        // concurrent calls from several threads may collide on the file.
        using(StreamWriter sw = new StreamWriter(path, true))
        {
            sw.Write(log + "\n");
        }
    }
}
public class StorageCheckLog : ILog
{
    /// <summary>
    /// Log message for status events during storage and connection checks.
    /// </summary>
    /// <param name="category">Describes the type of the message</param>
    /// <param name="message">Textual message</param>
    /// <param name="severity">Severity of the message, used for filtering and display (tracing when not given)</param>
    /// <param name="time">The timestamp of the message</param>
    /// <param name="stack">For exception messages this is the exception as string</param>
    /// <param name="data">Any data an object may need to communicate with another</param>
    public StorageCheckLog(string category, string message, Severity severity = Severity.Verbose, DateTime? time = null, string stack = null, object? data = null)
    {
        Category = category;
        Message = message;
        // A missing time falls back to local time at construction, not the time the entry is
        // written.
        Timestamp = time??DateTime.Now;
        Severity = severity;
        Stack = stack;
        Data = data;
    }

    public string Category { get; }

    public DateTime Timestamp { get; }

    public Severity Severity { get; }

    public string Message { get; }

    public object? Data { get; set; }

    /// <summary>
    /// The initializer is overwritten by the constructor, so Stack is null when no stack is passed.
    /// </summary>
    public string Stack { get; }= string.Empty;
}

public class DebugLog : ILog
{
    /// <summary>
    /// Log message for status events during storage and connection checks.
    /// </summary>
    /// <param name="category">Describes the type of the message</param>
    /// <param name="message">Textual message</param>
    /// <param name="time">The timestamp of the message</param>
    /// <param name="stack">For exception messages this is the exception as string</param>
    /// <param name="data">Any data an object may need to communicate with another</param>
    public DebugLog(string category, string message, DateTime? time = null, string stack = null, object? data = null)
    {
        Category = category;
        Message = message;
        Timestamp = time??DateTime.Now;
        Stack = stack;
        Data = data;
    }

    public string Category { get; }

    public DateTime Timestamp { get; }

    /// <summary>
    /// Always Silent, so StorageCheckLogger.Log discards these entries without writing them.
    /// </summary>
    public Severity Severity => Severity.Silent;

    public string Message { get; }

    public object? Data { get; set; } = null;

    public string Stack { get; } = string.Empty;
}
