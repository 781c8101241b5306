/*
 * Implements an output-message consumer that forwards each message straight to Report.ShowMessage.
 * Every Add method checks its argument and then funnels into the three-argument AddMessage, which
 * is the only place messages are shown. Nothing is stored, so Clear has nothing to do.
 */
using System;
using TwinCAT.Services;

namespace TwinCAT.Utilities
{
    public class ReportMessageConsumer : IOutputMessageConsumer
    {
        /// <summary>
        /// Empty because the class keeps no messages, so there is nothing to clear.
        /// </summary>
        public void Clear()
        {
        }

        public void AddMessage(string message, MessageType messageType)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentOutOfRangeException("message");
            }
            AddMessage(message, messageType, false);
        }

        public void AddMessage(string message, MessageType messageType, bool nonBlocking)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentOutOfRangeException("message");
            }
            // A non-blocking request is dropped rather than shown, so only blocking calls reach
            // Report.ShowMessage.
            if (!nonBlocking)
            {
                Report.ShowMessage(message, messageType);
            }
        }

        public void AddError(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            // An exception whose Message is empty is rejected by AddMessage with
            // ArgumentOutOfRangeException, even though ex itself was not null.
            AddMessage(ex.Message, MessageType.Error);
        }

        public void AddError(Exception ex, bool nonBlocking)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            AddMessage(ex.Message, MessageType.Error, nonBlocking);
        }

        /// <summary>
        /// Null or empty text throws ArgumentOutOfRangeException rather than ArgumentNullException,
        /// matching the other string overloads.
        /// </summary>
        public void AddError(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentOutOfRangeException("message");
            }
            AddMessage(message, MessageType.Error);
        }

        public void AddWarning(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }
            AddMessage(ex.Message, MessageType.Warning);
        }

        public void AddWarning(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentOutOfRangeException("message");
            }
            AddMessage(message, MessageType.Warning);
        }

        public void AddInformation(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                throw new ArgumentOutOfRangeException("message");
            }
            AddMessage(message, MessageType.Info);
        }
    }
}
