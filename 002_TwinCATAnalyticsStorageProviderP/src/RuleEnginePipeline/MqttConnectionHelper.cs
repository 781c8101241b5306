/*
 * Joins and splits "host:port" strings for broker connections. Null input gives an empty host or
 * port 0. Other input is split on every colon.
 */
using System;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public static class MqttConnectionHelper
    {
        public static string GetConnectionString(string broker, uint port)
        {
            return $"{broker}:{port}";
        }

        public static string GetBroker(string input)
        {
            if (input == null)
            {
                return "";
            }
            // For "broker:1883" this returns "broker". Input without a colon is returned whole.
            return input.Split (':')?.FirstOrDefault ();
        }

        public static uint GetPort(string input)
        {
            if (input == null)
            {
                return 0;
            }
            // For "broker:1883" the last part, "1883", is parsed. If that part is not a valid
            // number, uint.Parse throws a FormatException.
            return uint.Parse (input.Split (':')?.LastOrDefault ());
        }
    }
}
