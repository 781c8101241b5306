using System;

namespace TwinCAT.Utilities
{
    /// <summary>
    /// Shows messages to the user. The host program shows them in its windows; without one (as here,
    /// where no host window runs) each message is written as one line to the standard error stream.
    /// </summary>
    public static partial class Report
    {
        public static void ShowMessage(string message, MessageType messageType)
        {
            Console.Error.WriteLine($"{messageType}: {message}");
        }

        /// <summary>Shows an error: the message of <paramref name="error"/>.</summary>
        public static void ReportError(Exception error)
        {
            ShowMessage(error?.Message ?? string.Empty, MessageType.Error);
        }
    }
}
