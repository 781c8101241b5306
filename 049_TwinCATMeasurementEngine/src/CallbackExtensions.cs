/*
 * Extension methods that find a callback by exact name in a container, invoke it and pull out one
 * named result. Each step reports failure with a false return and a null out value, and
 * GetStringCallbackResult falls back to a default instead.
 */
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public static class CallbackExtensions
    {
        public static bool TryGetCallbackByName(this ICallbackContainer container, string name, out ICallback callback)
        {
            if (!container.HasCallback)
            {
                callback = null;
                return false;
            }

            // The first callback whose Name matches exactly is used; later callbacks with the same
            // name are never reached.
            callback = container.Callbacks.FirstOrDefault(x => x.Name == name);
            return callback != null;
        }

        public static bool TryCallCallbackByName(this ICallbackContainer container, string name, out IReadOnlyDictionary<string, object> result)
        {
            if (!container.TryGetCallbackByName(name, out ICallback callback))
            {
                result = null;
                return false;
            }

            // Every successful lookup invokes the callback, so its side effects run on each call.
            result = callback.Call();
            return true;
        }

        public static bool TryGetCallbackResultByName(this ICallbackContainer container, string name, string resultName, out object result)
        {
            if (!container.TryCallCallbackByName(name, out IReadOnlyDictionary<string, object> callbackResult))
            {
                result = null;
                return false;
            }

            // False here means the callback exists and was called but has no result with that
            // name.
            return callbackResult.TryGetValue(resultName, out result);
        }

        public static string GetStringCallbackResult(this ICallbackContainer container, string name, string resultName, string defaultValue)
        {
            if (!container.TryGetCallbackResultByName(name, resultName, out object result))
            {
                return defaultValue;
            }

            return result.ToString();
        }
    }
}
