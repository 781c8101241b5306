/*
 * Read-only dictionary view over a map of CallbackType slots that exposes each slot's Response
 * instead of the slot. It keeps the map itself rather than a copy, so values are read at access
 * time and reflect responses stored after the view was created.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TwinCAT.Measurement.Engine
{
    internal class CallbackResponseCollection : IReadOnlyDictionary<string, object>, IEnumerable<KeyValuePair<string, object>>, IEnumerable, IReadOnlyCollection<KeyValuePair<string, object>>
    {
        private readonly IDictionary<string, CallbackType> _Result;

        public CallbackResponseCollection(IDictionary<string, CallbackType> result)
        {
            this._Result = result;
        }

        /// <summary>
        /// A missing key throws from the underlying dictionary's indexer; TryGetValue avoids that.
        /// </summary>
        public object this[string key] => this._Result[key].Response;

        public IEnumerable<string> Keys => this._Result.Keys;

        public IEnumerable<object> Values => this._Result.Values.Select((CallbackType x) => x.Response);

        public int Count => this._Result.Count;

        public bool ContainsKey(string key)
        {
            return this._Result.ContainsKey(key);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            foreach (KeyValuePair<string, CallbackType> item in this._Result)
            {
                yield return new KeyValuePair<string, object>(item.Key, item.Value.Response);
            }
        }

        public bool TryGetValue(string key, out object value)
        {
            // value stays null when the key is missing, and also when the slot exists but holds no
            // response yet.
            value = null;
            if (!this._Result.TryGetValue(key, out CallbackType value2))
            {
                return false;
            }
            value = value2.Response;
            return true;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
