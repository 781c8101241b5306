/*
 * Holds mutable startup settings for the engine: work directory, runtime config as a path or JSON,
 * an extra repository path, the server port (default 14002), x86 and auto-disconnect flags, and an
 * optional callback to start a local server.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    public class EnvironmentConfig
    {
        public string         WorkDir = null;
        public string         RuntimeConfigPath = null;
        public string         RuntimeConfigJson = null;
        public string         AdditionalRepositoryPath = null;
        public bool           UseAutoDisconnect = true;
        public int            ServerPort = 14002;
        public bool           UseX86 = false;
        public Action         StartLocalServer = null;

        internal ILogHandler  EnvLogHandler { get; set; }
    }
}
