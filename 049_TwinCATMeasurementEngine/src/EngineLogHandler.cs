/*
 * Static helpers link engine log text to engine members and map log severities to message types.
 * FindLogReplacements yields each "{{...}}" placeholder found in a message. FindFromLogReplacement
 * takes one such placeholder, reads the hex object id after its '|' and searches a member sequence
 * for a matching Id. SeverityTypeToMessageType is independent of the other two. The only shared
 * state is the two read-only regex patterns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public static class EngineLogHandler
    {
        /// <summary>
        /// The lazy ".*?" stops at the first closing "}}", so "{{a}} and {{b}}" gives two matches
        /// rather than one spanning both.
        /// </summary>
        private static readonly string RESOLVE_PATTERN = @"\{\{.*?\}\}";
        /// <summary>
        /// Requires the "0x" or "0X" prefix and word boundaries, so "0x1A" matches but a bare "1A"
        /// does not.
        /// </summary>
        private static readonly string OBJECTID_PATTERN = @"\b0[xX][0-9a-fA-F]+\b";

        public static IEnumerable<string> FindLogReplacements(string message)
        {
            // A null message yields an empty sequence rather than throwing.
            if (message != null)
            {
                var matchCollection = Regex.Matches(message, RESOLVE_PATTERN);
                foreach(var match in matchCollection.Cast<Match>())
                {
                    yield return match.Value;
                }
            }
        }

        public static IEngineMember FindFromLogReplacement(string logReplacement, IEnumerable<IEngineMember> submemberRecursive)
        {
            // The text must hold exactly one '|'. For "{{name|0x10}}" this gives "{{name" and
            // "0x10}}", and the braces do not block the hex match.
            var parts = logReplacement.Split('|', StringSplitOptions.None);
            if (parts.Length != 2)
            {
                return null;
            }

            var matches = Regex.Matches(parts[1], OBJECTID_PATTERN);
            if (matches.Count == 0)
            {
                return null;
            }

            // Only the first hex match is used: "0x10" gives 16. Convert.ToUInt32 accepts the
            // prefix but throws OverflowException for values above uint.MaxValue.
            var objectId = ConvertToUint(matches[0].Value);
            
            foreach (var member in submemberRecursive)
            {
                // Returns the first member in enumeration order whose type is one of the listed
                // EngineMember<T> forms and whose Id matches. Members of any other type are
                // skipped.
                switch (member)
                {
                    case EngineMember<MeasurementObjectContent> mocMember when mocMember.Id == objectId:
                    case EngineMember<MOC_DataContext> mocMemberDataContext when mocMemberDataContext.Id == objectId:
                    case EngineMember<MOC_DataPool> mocMemberDataPool when mocMemberDataPool.Id == objectId:
                    case EngineMember<MOC_InputMapping> mocMemberInputMapping when mocMemberInputMapping.Id == objectId:
                    case EngineMember<MOC_JobPool> mocMemberJobPool when mocMemberJobPool.Id == objectId:
                    case EngineMember<MOC_Module> mocMemberModule when mocMemberModule.Id == objectId:
                    case EngineMember<MOC_Pipeline> mocMemberPipeline when mocMemberPipeline.Id == objectId:
                    case EngineMember<MOC_Logger_MQTT> mocMemberLogger_MQTT when mocMemberLogger_MQTT.Id == objectId:
                    case EngineMember<MOC_Logger_AnalyticsFile> mocMemberLogger_Analytics when mocMemberLogger_Analytics.Id == objectId:
                    case EngineMember<MOC_Stage> mocMemberStage when mocMemberStage.Id == objectId:
                    case EngineMember<MOC_VirtualMachine> mocMemberVirtualMachine when mocMemberVirtualMachine.Id == objectId:
                        return member;
                }
            }

            return null;
        }

        private static uint ConvertToUint(string hexValue)
        {
            return Convert.ToUInt32(hexValue, 16);
        }

        public static MessageEventArgs.MessageType SeverityTypeToMessageType(SeverityType severity)
        {
            switch (severity)
            {
                case SeverityType.Error:
                    return MessageEventArgs.MessageType.Error;
                case SeverityType.Warning:
                    return MessageEventArgs.MessageType.Warning;
                case SeverityType.Normal:
                case SeverityType.Verbose:
                    return MessageEventArgs.MessageType.Message;
                default:
                    break;
            }

            // Severities outside the four handled values fall through to Error.
            return MessageEventArgs.MessageType.Error;
        }
    }
}
