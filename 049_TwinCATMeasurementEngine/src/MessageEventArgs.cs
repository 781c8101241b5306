namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// A message of the engine or one of its objects.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public enum MessageType
        {
            Message,
            Warning,
            Error,
        }

        public MessageEventArgs(string message, MessageType type)
        {
            Message = message;
            Type = type;
        }

        public string Message { get; }

        public MessageType Type { get; }

        public override string ToString() => $"{Type}: {Message}";
    }
}
