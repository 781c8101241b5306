/*
 * Event arguments for a recording state check: they carry the recording GUIDs and a wait time,
 * with a settable list of failed items and a settable result code.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;
using TwinCAT.IoT.Communication;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Measurement.Server.Client;
using System.Runtime.CompilerServices;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    class CheckRecordStateEventArgs : EventArgs
    {
        /// <summary>
        /// Both lists start empty rather than null, so callers can add items without creating a
        /// list first.
        /// </summary>
        public List<Guid> Recordings { get; set; } = new List<Guid>();
        public List<Guid> FailedItems { get; set; } = new List<Guid>();
        /// <summary>
        /// Defaults to five seconds.
        /// </summary>
        public int WaitTimeInSec { get; set; } = 5;
        /// <summary>
        /// Holds the enum's zero value until it is set.
        /// </summary>
        public RULE_ENGINE_ERROR Result { get; set; }
     }
}
