/*
 * Splits and builds RPC access paths, in which an instance path and a method name are joined by
 * '#'. GetInstancePath splits a full path. GetRpcMethodAccessPath rebuilds a path and turns
 * property accessor names into the bare property name. TryGetRpcMethod looks a name up in the
 * instance's RpcMethods.
 */
namespace TwinCAT.TypeSystem
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Parser for RPC method calls
    /// </summary>
    public static class RpcInvokeParser
    {
        public static bool TryGetRpcMethod(
            IRpcCallableInstance rpcType,
            string methodName,
            [NotNullWhen(true)] out IRpcMethod? method)
        {
            if (String.IsNullOrEmpty(methodName)) throw new ArgumentOutOfRangeException(nameof(methodName));

            return rpcType.RpcMethods.TryGetMethod(methodName, out method);

        }

        public static void GetInstancePath(string fullPath, out string instancePath, out string? methodName)
        {
            if (String.IsNullOrEmpty(fullPath)) throw new ArgumentNullException(nameof(fullPath));

            // The count of 2 splits only at the first '#', so "A.fb#M#x" gives "A.fb" and "M#x". A
            // path without '#' gives a null method name.
            var split = fullPath.Split(new char[] { '#' }, 2);
            instancePath = split[0];
            methodName = split.Length > 1 ? split[1] : null;

        }

        public static string GetRpcMethodAccessPath(string symbolPath, string? methodName, out bool isProp)
        {
            if (String.IsNullOrEmpty(symbolPath)) throw new ArgumentException(nameof(symbolPath));

            var result = symbolPath;
            isProp = false;

            // With a null or empty method name, the symbol path is returned unchanged and isProp
            // stays false.
            if (!String.IsNullOrEmpty(methodName))
            {
                var cmp = StringComparison.OrdinalIgnoreCase;
                // The prefix test ignores case. The five-character prefix is removed, so
                // "__getValue" on "MAIN.fb" yields "MAIN.fb#Value" with isProp true.
                var isPropGet = methodName.StartsWith("__get", cmp);
                var isPropSet = methodName.StartsWith("__set", cmp);

                if (isPropGet || isPropSet)
                {
                    result = symbolPath + "#" + methodName.Substring(5);
                    isProp = true;
                }
                else
                {
                    result = symbolPath + "#" + methodName;
                    isProp = false;
                }

            }

            return result;

        }

        public static string GetRpcMethodAccessPath(IRpcCallableInstance instance, IRpcMethod method, out bool isProp)
        {
            if (instance == null) throw new ArgumentNullException(nameof(instance));
            if (method == null) throw new ArgumentNullException(nameof(method));

            return GetRpcMethodAccessPath(((IInstance)instance).InstancePath, method.Name, out isProp);
        }
    }

}
