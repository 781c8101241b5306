/*
 * Holds a logger's title and task id, set by the constructor, plus a Logger_Base payload object
 * that is assigned afterwards.
 */
using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    internal class CommLoggerConfig
    {
        public CommLoggerConfig(string title, uint taskId)
        {
            TaskId = taskId;
            Title = title;
        }

        public string Title { get; private protected set; }
        public uint TaskId { get; set; }
        public Server.Client.Logger_Base LoggerPayload { get; set; }
    }
}
