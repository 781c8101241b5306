using System;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// A message of the engine or a log line of the measurement server, as the engine hands it to
    /// <see cref="EngineConfig.MessageHandler"/> and <see cref="EngineConfig.LogHandler"/>.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// Engine members raise Message/Warning/Error; receivers (the rule engine) switch on
        /// Info/Warning/Critical, so Info and Critical name the same values.
        /// </summary>
        public enum MessageType
        {
            Message = 0,
            Info = Message,
            Warning = 1,
            Error = 2,
            Critical = Error,
        }

        public MessageEventArgs(string message, MessageType type)
        {
            InfoText = message;
            InfoType = type;
        }

        /// <summary>The text; same as <see cref="Message"/>.</summary>
        public string InfoText { get; set; }

        /// <summary>The kind; a receiver may lower it (e.g. to a warning) before passing it on.</summary>
        public MessageType InfoType { get; set; }

        public string Message => InfoText;

        public MessageType Type => InfoType;

        public override string ToString() => $"{InfoType}: {InfoText}";
    }
}
