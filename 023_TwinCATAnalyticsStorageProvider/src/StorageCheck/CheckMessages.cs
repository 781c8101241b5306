using System;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck;

public struct StatusMessage
{
    public StatusMessage(StorageCheckStatus status, string message)
    {
        Status = status;
        Message = message;
    }
    public StorageCheckStatus Status { get; }
    public string Message { get; }
}

public class StorageCheckStatusEventArgs : EventArgs
{
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="targetStage">Describing the stage of the health check</param>
    /// <param name="status">Describing the current status of the health check</param>
    public StorageCheckStatusEventArgs(string targetName, CheckStages targetStage, StorageCheckStatus status)
    {
        Status = status;
        TargetName = targetName;
        TargetStage = targetStage;
    }
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="targetStage">Describing the stage of the health check</param>
    /// <param name="status">Describing the current status of the health check</param>
    public StorageCheckStatusEventArgs(Guid targetId, CheckStages targetStage, StorageCheckStatus status)
    {
        Status = status;
        TargetID = targetId;
        TargetStage = targetStage;
    }

    /// <summary>
    /// Status message on the health of the overall checks
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="status">Describing the current status of the health check</param>
    public StorageCheckStatusEventArgs(Guid targetId, StorageCheckStatus status) 
    {
        Status = status;
        TargetID = targetId;
    }
    /// <summary>
    /// Status message on the health of the overall checks
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="status">Describing the current status of the health check</param>
    public StorageCheckStatusEventArgs(string targetName, StorageCheckStatus status)
    {
        Status = status;
        TargetName = targetName;
    }

    /// <summary>
    /// Store id of the target of this message
    /// </summary>
    public Guid TargetID { get; } = Guid.Empty;
    /// <summary>
    /// Current status of the connection-check
    /// </summary>
    public StorageCheckStatus Status { get; }
    /// <summary>
    /// Target of the check - Table/Server/Database-name
    /// </summary>
    public string TargetName { get; }

    /// <summary>
    /// Stage which the check is currently in
    /// </summary>
    public CheckStages TargetStage { get; }

    /// <summary>
    /// The Guid decides the format: an empty TargetID means the name form is written, so an object
    /// built with Guid.Empty is serialized as a name, possibly null.
    /// </summary>
    public override string ToString()
    {
        if (TargetID == Guid.Empty)
            return $"Status: Name|{TargetName}|{TargetStage}|{Status}";

        return $"Status: ID|{TargetID}|{TargetStage}|{Status}";
    }
    /// <summary>
    /// Expects text produced by ToString: the first 8 characters are the "Status: " prefix. Fields
    /// are then split on '|', giving kind, target, stage and status. A target name containing '|'
    /// shifts the fields and breaks the stage and status parsing. Enum.Parse throws on unknown
    /// names, and a missing field throws IndexOutOfRange.
    /// </summary>
    public static StorageCheckStatusEventArgs Parse(string msg)
    {
        var s = msg.Substring(8);
        var args = s.Split('|');
        StorageCheckStatus status = (StorageCheckStatus)Enum.Parse(typeof(StorageCheckStatus), args[3]);
        CheckStages stage = (CheckStages)Enum.Parse(typeof(CheckStages), args[2]);
        // When the kind is "ID" but the text is not a valid Guid, this falls back to treating it
        // as a name rather than failing.
        if(args[0] == "ID" && Guid.TryParse(args[1], out var r))
            return new StorageCheckStatusEventArgs(r, stage, status);
        else
            return new StorageCheckStatusEventArgs(args[1], stage, status);
    }
    

}
public class ConnectionCheckErrorEventArgs : EventArgs
{
    internal ConnectionCheckErrorEventArgs(int errorCode, string errMsg)
    {
        ErrorCode = errorCode;
        ErrorMessage = errMsg;
    }

    public int ErrorCode { get; }
    public string ErrorMessage { get; }

    public override string ToString()
    {
        return $"Error: {ErrorCode} | {ErrorMessage}";
    }

    /// <summary>
    /// Skips the 7-character "Error: " prefix. ToString writes " | " with spaces, so args[0] is "42
    /// " (int.Parse tolerates the trailing space). The message keeps its leading space, and a
    /// message containing '|' is cut at the first one.
    /// </summary>
    public static ConnectionCheckErrorEventArgs Parse(string msg)
    {
        var s = msg.Substring(7);
        var args = s.Split('|');
        return new ConnectionCheckErrorEventArgs(int.Parse(args[0]), args[1]);
    }
}

public class ConnectionCheckMessageEventArgs : EventArgs
{
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="msg">Message for connection check</param>
    public ConnectionCheckMessageEventArgs(string targetName, string msg)
    {
        TargetName = targetName;
        Message = msg;
    }
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="msg">Message for connection check</param>
    public ConnectionCheckMessageEventArgs(Guid targetId, string msg)
    {
        TargetID = targetId;
        Message = msg;
    }
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="targetStage">Stage the check is currently in</param>
    /// <param name="msg">Message for connection check</param>
    public ConnectionCheckMessageEventArgs(string targetName, CheckStages targetStage, string msg)
    {
        TargetName = targetName;
        Message = msg;
        TargetStage = targetStage;
    }
    /// <summary>
    /// Status message on the health of a single storage check
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="targetStage">Stage the check is currently in</param>
    /// <param name="msg">Message for connection check</param>
    public ConnectionCheckMessageEventArgs(Guid targetId, CheckStages targetStage, string msg)
    {
        TargetID = targetId;
        Message = msg;
        TargetStage = targetStage;
    }
    public Guid TargetID { get; } = Guid.Empty;

    /// <summary>
    /// Target of the check - Table/Server/Database-name
    /// </summary>
    public string TargetName { get; }

    /// <summary>
    /// Stage which the check is currently in
    /// </summary>
    public CheckStages TargetStage { get; }

    /// <summary>
    /// Message for status change
    /// </summary>
    public string Message { get; }

    /// <summary>
    /// Constructors without a stage leave TargetStage at its default value, which is still written
    /// here and must parse back as a CheckStages name.
    /// </summary>
    public override string ToString()
    {
        if(TargetID == Guid.Empty)
            return $"Msg: Name|{TargetName}|{TargetStage}|{Message}";
        return $"Msg: ID|{TargetID}|{TargetStage}|{Message}";
    }
    /// <summary>
    /// Skips the 5-character "Msg: " prefix. Only args[3] is taken as the message, so a message
    /// containing '|' is truncated at its first '|'.
    /// </summary>
    public static ConnectionCheckMessageEventArgs Parse(string msg)
    {
        var s = msg.Substring(5);
        var args = s.Split('|');
        var stage = (CheckStages)Enum.Parse(typeof(CheckStages), args[2]);
        if(args[0] == "ID" && Guid.TryParse(args[1], out var r))
            return new ConnectionCheckMessageEventArgs(r, stage, args[3]);
        else
            return new ConnectionCheckMessageEventArgs(args[1], stage, args[3]);
    }
}

public class StorageCheckStatusMessageEventArgs : EventArgs
{
    /// <summary>
    /// Status and message message on the health of a single storage check
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="status">Current status of the connection-check</param>
    /// <param name="msg">Message for status change</param>
    public StorageCheckStatusMessageEventArgs(Guid targetId, StorageCheckStatus status, string msg) 
    {
        TargetID = targetId;
        Status = status;
        Message = msg;
    }
    /// <summary>
    /// Status and message message on the health of a single storage check
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="status">Current status of the connection-check</param>
    /// <param name="msg">Message for status change</param>
    public StorageCheckStatusMessageEventArgs(string targetName, StorageCheckStatus status, string msg)
    {
        TargetName = targetName;
        Status = status;
        Message = msg;
    }
    /// <summary>
    /// Status and message message on the health of a single storage check
    /// </summary>
    /// <param name="targetName">Server/Table/Storage name targeted in the health check</param>
    /// <param name="targetStage">Stage the check is currently in</param>
    /// <param name="status">Current status of the connection-check</param>
    /// <param name="msg">Message for status change</param>
    public StorageCheckStatusMessageEventArgs(string targetName, CheckStages targetStage, StorageCheckStatus status, string msg)
    {
        TargetName = targetName;
        Status = status;
        Message = msg;
        TargetStage = targetStage;
    }
    /// <summary>
    /// Status and message message on the health of a single storage check
    /// </summary>
    /// <param name="targetId">Server/Table/Storage id targeted in the health check</param>
    /// <param name="targetStage">Stage the check is currently in</param>
    /// <param name="status">Current status of the connection-check</param>
    /// <param name="msg">Message for status change</param>
    public StorageCheckStatusMessageEventArgs(Guid targetId, CheckStages targetStage, StorageCheckStatus status, string msg)
    {
        TargetID = targetId;
        Status = status;
        Message = msg;
        TargetStage = targetStage;
    }
    /// <summary>
    /// Store id of the target of this message
    /// </summary>
    public Guid TargetID { get; } = Guid.Empty;
    /// <summary>
    /// Target of the check - Table/Server/Database-name
    /// </summary>
    public string TargetName { get; }

    /// <summary>
    /// Stage which the check is currently in
    /// </summary>
    public CheckStages TargetStage { get; }
    /// <summary>
    /// Current status of the connection-check
    /// </summary>
    public StorageCheckStatus Status { get; }

    /// <summary>
    /// Message for status change
    /// </summary>
    public string Message { get; }
    /// <summary>
    /// Same layout as the status message, with the message appended as a fifth field, so Parse must
    /// read status before message.
    /// </summary>
    public override string ToString()
    {
        if(TargetID == Guid.Empty)
            return $"StatusMsg: Name|{TargetName}|{TargetStage}|{Status}|{Message}";
        return $"StatusMsg: ID|{TargetID}|{TargetStage}|{Status}|{Message}";
    }
    /// <summary>
    /// Skips the 11-character "StatusMsg: " prefix; the fields are kind, target, stage, status and
    /// message, in that order. Any '|' inside the message truncates it.
    /// </summary>
    public static StorageCheckStatusMessageEventArgs Parse(string msg)
    {
        var s = msg.Substring(11);
        var args = s.Split('|');
        var stage = (CheckStages)Enum.Parse(typeof(CheckStages), args[2]);
        StorageCheckStatus status = (StorageCheckStatus)Enum.Parse(typeof(StorageCheckStatus), args[3]);
        if(args[0] == "ID" && Guid.TryParse(args[1], out var r))
            return new StorageCheckStatusMessageEventArgs(r, stage, status, args[4]);
        else
            return new StorageCheckStatusMessageEventArgs(args[1], stage, status, args[4]);
    }
}
