namespace TwinCAT.SystemService.PlugIns
{
    using System;
    using System.Collections.Generic;
    using TwinCAT.PlugInFramework;

    /// <summary>
    /// The list of remote commands (programs to start on a system) that the context menu of a route target offers; the
    /// host registers it as "TwinCAT.StartProcessList".
    /// </summary>
    public class StartRemoteProcessService : SingletonPlugIn<StartRemoteProcessService>
    {
        public StartRemoteProcessService()
            : base("TwinCAT.StartProcessList", new Guid("{0E4D7C52-31A9-4B6E-8F20-5D9A1C3E7B64}"), new Version(1, 0))
        {
            this.selfRegistering = true;
        }

        /// <summary>Gets the stored commands.</summary>
        public IList<StartProcessCommandInfo> Commands { get; } = new List<StartProcessCommandInfo>();
    }
}
