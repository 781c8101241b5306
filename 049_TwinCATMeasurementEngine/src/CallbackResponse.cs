/*
 * Holds a JSON callback reply as a map from result names to values. SingleCallback deserializes
 * replies into it, and ToString lists each pair on one line or on indented lines.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    public class CallbackResponse
    {
        public CallbackResponse() { }

        public Dictionary<string, object> Result { get; set; }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t\t" : " ";

            string res = "Result";
            foreach (KeyValuePair<string, object> item in this.Result)
            {
                res += $"{sep}{item.Key}: {item.Value}";
            }

            return res;
        }
    }
}
