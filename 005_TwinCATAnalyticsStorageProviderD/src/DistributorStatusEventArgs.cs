using System;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    /// <summary>
    /// Defines the current status of the distributor
    /// </summary>
    public enum DistributorStatus
    {
        Unknown,
        Initialize,
        Online,
        Error,
        Cancel,
        Offline
    }

    /// <summary>
    /// Event arguments of the status change.
    /// </summary>
    public class DistributorStatusEventArgs : EventArgs
    {
        internal DistributorStatusEventArgs(DistributorStatus status, string text)
        {
            Status = status;
            Text = text;
        }

        /// <summary>
        /// Current status of the distributor while starting.
        /// </summary>
        public DistributorStatus Status { get; }

        /// <summary>
        /// Extra information added by the distributor.
        /// </summary>
        public string Text { get; }

        /// <summary>
        /// Returns a machine readable string presentation of this instance.
        /// </summary>
        /// <returns>A string which can be parsed to instance again.</returns>
        public override string ToString()
        {
            // Produces the same format that Parse reads back.
            return CreateMessage(Status, Text);
        }

        /// <summary>
        /// Creates a new instance by parsing a string.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static DistributorStatusEventArgs Parse(string msg)
        {
            // Skips the 8-character "Status: " prefix. For example, "Status: Online|ready" gives
            // Online and ready.
            string[] arr = msg.Substring(8).Split('|');
            // The status name must match a DistributorStatus member exactly, because Enum.Parse is
            // case-sensitive here. Only the text up to the next '|' is taken.
            return new DistributorStatusEventArgs((DistributorStatus)Enum.Parse(typeof(DistributorStatus), arr[0]), arr[1]);
        }

        public static string CreateMessage(DistributorStatus status, string text)
        {
            // The '|' separates the status from the text.
            return $"Status: {status}|{text}";
        }
    }

    public class DistributorErrorEventArgs : EventArgs
    {
        internal DistributorErrorEventArgs(int errorCode, string errMsg)
        {
            ErrorCode = errorCode;
            ErrorMessage = errMsg;
        }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// Returns a machine readable string presentation of this instance.
        /// </summary>
        /// <returns>A string which can be parsed to instance again.</returns>
        public override string ToString()
        {
            return CreateMessage(ErrorCode, ErrorMessage);
        }

        /// <summary>
        /// Creates a new instance by parsing a string.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static DistributorErrorEventArgs Parse(string msg)
        {
            // Skips the 7-character "Error: " prefix. For example, "Error: 5|timeout" gives 5 and
            // timeout.
            string[] arr = msg.Substring(7).Split('|');
            return new DistributorErrorEventArgs(int.Parse(arr[0]), arr[1]);
        }

        public static string CreateMessage(int errorCode, string errMsg)
        {
            // The error code is written in decimal and read back with int.Parse.
            return $"Error: {errorCode}|{errMsg}";
        }
    }

    public class DistributorMessageEventArgs : EventArgs
    {
        internal DistributorMessageEventArgs(string msg)
        {
            Message = msg;
        }
        public string Message { get; }

        /// <summary>
        /// Returns a machine readable string presentation of this instance.
        /// </summary>
        /// <returns>A string which can be parsed to instance again.</returns>
        public override string ToString()
        {
            return CreateMessage(Message);
        }

        /// <summary>
        /// Creates a new instance by parsing a string.
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static DistributorMessageEventArgs Parse(string msg)
        {
            // Skips the 5-character "Msg: " prefix. The rest, including any '|', is kept as the
            // message.
            return new DistributorMessageEventArgs(msg.Substring(5));
        }

        public static string CreateMessage(string msg)
        {
            return "Msg: " + msg;
        }
    }
}
