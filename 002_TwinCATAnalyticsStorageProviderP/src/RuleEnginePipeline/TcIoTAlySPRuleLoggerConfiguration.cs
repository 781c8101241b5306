using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// This config represents the serialized version of a rule logger node of the rule
    /// engine pipeline.
    /// </summary>
    public class TcIoTAlySPRuleLoggerConfiguration
    {
        /// <summary>
        /// Last '/'-separated segment of this topic is parsed as the logger ID by GetLoggerID, so
        /// it must end in an integer.
        /// </summary>
        public string Topic { get; set; } = "";

        /// <summary>
        /// Keyed by node ID; GetHistoricalSymbols expects exactly one symbol per entry.
        /// </summary>
        [JsonProperty(PropertyName = "InputOutputMappings")]
        public Dictionary<int, List<TcIoTAlySPSymbolConfiguration>> InputOutputMappings;

        public List<int> ParentNodes { get; set; } = new List<int> ();
        public string Position { get; set; } = "";
        /// <summary>
        /// In 100 ns ticks when CustomIntervalUnit is Undefined, otherwise a count of that unit.
        /// </summary>
        public ulong CycleTimeTcBase { get; set; }
        public TcIoTAlySPTimeIntervals CustomIntervalUnit { get; set; }
        public bool IsEventbased { get; set; }

        [JsonIgnore]
        private ulong _TCBaseToDcBaseFactor = 100;

        public TcIoTAlySPRuleLoggerConfiguration ()
        {
            InputOutputMappings = new Dictionary<int, List<TcIoTAlySPSymbolConfiguration>> ();
        }

        /// <summary>
        /// Returns the cycle time in ns. Undefined (ticks): 5 ticks * 100 = 500 ns. Other units go through
        /// Converter, so the value is cast to int and must fit.
        /// </summary>
        public ulong GetLoggerCycleTimeNS ()
        {
            if (CustomIntervalUnit == TcIoTAlySPTimeIntervals.Undefined)
            {
                return CycleTimeTcBase * _TCBaseToDcBaseFactor;
            }
            else
            {
                return Converter.GetIntervalTimeNs ((int) CycleTimeTcBase, CustomIntervalUnit);

            }
        }

        /// <summary>
        /// Throws if the topic's last segment is empty or not an integer, e.g. "a/b/" or "a/b".
        /// </summary>
        public int GetLoggerID ()
        {
            string[] parts = Topic.Split ('/');
            return int.Parse (parts.LastOrDefault ());

        }

        /// <summary>
        /// Returns null, not a partial list, as soon as any mapping holds other than exactly one
        /// symbol; an empty or null mapping set yields an empty list.
        /// </summary>
        public List<HistoricalSymbol> GetHistoricalSymbols ()
        {

            List<HistoricalSymbol> historicalsymbols = new List<HistoricalSymbol> ();

            if (this.InputOutputMappings != null)
            {
                foreach (var item in this.InputOutputMappings)
                {

                    if (item.Value.Count == 1)
                    {
                        historicalsymbols.Add (new HistoricalSymbol (item.Value.FirstOrDefault ().VarShortName, item.Value.FirstOrDefault ().VarType, 0, 0));
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return historicalsymbols;
        }
    }
}
