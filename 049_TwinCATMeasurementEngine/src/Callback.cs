/*
 * Callback metadata shared by the subclasses: a name, a numeric id, display text, an argument map
 * and a map of named result slots, each a CallbackType. ExpectedSize estimates a buffer size from
 * the result slot types and caches it. ToString renders every field on one line or on indented
 * lines.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using TwinCAT.Measurement.Engine.Definition;

namespace TwinCAT.Measurement.Engine
{
    internal abstract class Callback
    {
        private uint? _ExpectedSize;

        public Callback() { }

        /// <summary>
        /// Copies the descriptive fields. Arguments and Result are assigned by reference, so the
        /// copy and the source share the same dictionaries, and a response stored in a result slot
        /// is seen through both. The cached size is not copied, so the copy computes its own.
        /// </summary>
        internal Callback(Callback callback)
        {
            this.Name = callback.Name;
            this.Id = callback.Id;
            this.Description = callback.Description;
            this.DisplayName = callback.DisplayName;
            this.Arguments = callback.Arguments;
            this.Result = callback.Result;
        }

        public string Name { get; set; }
        public uint Id { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public Dictionary<string, string> Arguments { get; set; }
        public Dictionary<string, CallbackType> Result { get; set; }

        [JsonIgnore]
        internal uint ExpectedSize
        {
            // Sums a fixed estimate per result slot and keeps the total after the first read, even
            // if Result changes later. For a BMP image slot, a String slot and one other slot, the
            // sum is the byte count of DataSize.FromKB(2) plus 256 plus 128. Result must be
            // non-null on the first read.
            get
            {
                if (!this._ExpectedSize.HasValue)
                {
                    uint value = 0;
                    foreach (KeyValuePair<string, CallbackType> kvp in this.Result)
                    {
                        if (kvp.Value.Type == "BMP image")
                        {
                            value += (uint)DataSize.FromKB(2).Bytes;
                        }
                        else if (kvp.Value.Type == "String")
                        {
                            value += 256;
                        }
                        else
                        {
                            value += 128;
                        }
                    }
                    this._ExpectedSize = value;
                }
                return this._ExpectedSize.Value;
            }
            // Lets subclasses replace the cached estimate, for example with a measured response
            // length.
            private protected set
            {
                this._ExpectedSize = value;
            }
        }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public virtual string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t" : " ";

            string res = "SingleCallback";
            res += sep + "Name: " + this.Name;
            res += $"{sep}Id: {this.Id}";
            res += sep + "DisplayName: " + this.DisplayName;
            res += sep + "Description: " + this.Description;
            res += sep + "Arguments:";
            foreach (KeyValuePair<string, string> item in this.Arguments)
            {
                res += $"{sep} {item.Key}: {item.Value.ToString()}";
            }
            res += sep + "Result:";
            foreach (KeyValuePair<string, CallbackType> item in this.Result)
            {
                res += $"{sep} {item.Key}: {item.Value.ToString(lineFeed)}";
            }
            return res;
        }
    }
}
