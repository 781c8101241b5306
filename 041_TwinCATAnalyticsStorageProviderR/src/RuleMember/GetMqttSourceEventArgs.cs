/*
 * Event arguments that return an external MQTT source and its inputs for the pipeline given by
 * GUID; Inputs stays null until assigned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using TwinCAT.Measurement.Engine;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
   class GetMqttSourceEventArgs : EventArgs
    {
        public IExternalSource MqttSource { get; set; }
        public List<IInput> Inputs { get; set; }
        public Guid Pipeline { get; set; }
    }
}
