using System;

namespace TwinCAT.Analytics.StorageProvider.DataImport
{
    /// <summary>
    /// DataImport status enum
    /// </summary>
    public enum DataImportStatus
    {
        /// <summary>
        /// Member names travel as text through the tool's output and are read back with Enum.Parse,
        /// so renaming one breaks both sides unless they change together.
        /// </summary>
        Initialize,
        Converting,
        Storing,
        Error,
        Cancel,
        Done,
    }
    /// <summary>
    /// Progress event args
    /// </summary>
    public class DataImportProgressEventArgs : EventArgs
    {
        internal DataImportProgressEventArgs(int progress)
        {
            Progress = progress;
        }
        /// <summary>
        /// Progress value
        /// </summary>
        public int Progress { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            // The "%: " prefix is what the tool handler matches and Parse strips; keep them in
            // step.
            return $"%: {Progress}";
        }

        /// <summary>
        /// Parse the progress message to the event args
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>
        public static DataImportProgressEventArgs Parse(string msg)
        {
            // Skips the 3-character "%: " prefix: "%: 55" gives 55. A rest that is not an integer
            // throws FormatException.
            return new DataImportProgressEventArgs(int.Parse(msg.Substring(3)));
        }
    }

    /// <summary>
    /// Status event args
    /// </summary>
    public class DataImportStatusEventArgs : EventArgs
    {
        internal DataImportStatusEventArgs(DataImportStatus status, string text)
        {
            Status = status;
            Text = text;
        }
        /// <summary>
        /// DataImport process status
        /// </summary>
        public DataImportStatus Status { get; }

        /// <summary>
        /// Additional status text
        /// </summary>
        public string Text { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"Status: {Status}|{Text}";
        }

        /// <summary>
        /// Parse the progress message to the event args
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>

        public static DataImportStatusEventArgs Parse(string msg)
        {
            // Skips the 8-character "Status: " prefix: "Status: Done|Done" gives Done with text
            // "Done".
            string[] parts = msg.Substring(8).Split('|');
            // The text is only what lies between the first and second '|'; a line without '|'
            // throws IndexOutOfRangeException, and an unknown status name throws
            // ArgumentException.
            return new DataImportStatusEventArgs((DataImportStatus)Enum.Parse(typeof(DataImportStatus), parts[0]), parts[1]);
        }
    }

    /// <summary>
    /// Error event args
    /// </summary>
    public class DataImportErrorEventArgs : EventArgs
    {
        internal DataImportErrorEventArgs(int errorCode, string errMsg)
        {
            ErrorCode = errorCode;
            ErrorMessage = errMsg;
        }
        /// <summary>
        /// Provided error code 
        /// </summary>
        public int ErrorCode { get; }

        /// <summary>
        /// Cause of Error
        /// </summary>
        public string ErrorMessage { get; }


        /// <inheritdoc/>
        public override string ToString()
        {
            return $"Error: {ErrorCode}|{ErrorMessage}";
        }

        /// <summary>
        /// Parse the progress message to the event args
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>

        public static DataImportErrorEventArgs Parse(string msg)
        {
            // Skips the 7-character "Error: " prefix: "Error: 1|No symbol info found" gives code 1
            // and that message.
            string[] parts = msg.Substring(7).Split('|');
            // As with status, text after a second '|' is dropped and a line without '|' throws.
            return new DataImportErrorEventArgs(int.Parse(parts[0]), parts[1]);
        }
    }

    /// <summary>
    /// Message event args
    /// </summary>
    public class DataImportMessageEventArgs : EventArgs
    {
        internal DataImportMessageEventArgs(string msg)
        {
            Message = msg;
        }
        /// <summary>
        /// Message string
        /// </summary>
        public string Message { get; }

        /// <inheritdoc/>
        public override string ToString()
        {
            return $"Msg: " + Message;
        }

        /// <summary>
        /// Parse the progress message to the event args
        /// </summary>
        /// <param name="msg"></param>
        /// <returns></returns>

        public static DataImportMessageEventArgs Parse(string msg)
        {
            // Skips the 5-character "Msg: " prefix; the rest is kept as it is, '|' included.
            return new DataImportMessageEventArgs(msg.Substring(5));
        }
    }
}
