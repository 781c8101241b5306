/*
 * Pulls out of a scope-related attribute value the bracketed parts that belong to one symbol and
 * joins them with underscores. A value that is null, empty or has no bracketed parts comes back
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TwinCAT.Measurement.Engine.Config.Modules.ModuleMember.Base;

internal static class CleanScopeRelatedData
{
    /// <summary>
    /// Matches a run of letters and pipes followed by the shortest bracketed text. In "a|b[x]c[y]"
    /// it finds "a|b[x]" and "c[y]".
    /// </summary>
    private static Regex _StructSubElementDataRegex = new Regex("[a-zA-Z|]*\\[.*?\\]");

    internal static string CutOutVariableRelatedValue(string scopeRelatedValue, string symbolName)
    {
        if (string.IsNullOrEmpty(scopeRelatedValue))
        {
            return scopeRelatedValue;
        }

        MatchCollection matchCollection = _StructSubElementDataRegex.Matches(scopeRelatedValue);
        if (matchCollection.Count <= 0)
        {
            return scopeRelatedValue;
        }

        // With "a|b[1]c[2]" and symbol "b" the result is "1", and with "c" it is "2". If matches
        // exist but none names the symbol, the result is an empty string.
        return string.Join("_", GetSymbolConnectedContent(matchCollection, symbolName));
    }

    private static IEnumerable<string> GetSymbolConnectedContent(MatchCollection matchCollection, string symbolName)
    {
        foreach (Match match in matchCollection)
        {
            string[] array = match.Value.Split('[');
            // Only matches split by exactly one '[' are used, and the names before it are compared
            // exactly and case-sensitively.
            if (array.Length == 2 && array[0].Split('|').Any((string x) => x == symbolName))
            {
                yield return array[1].Trim(']');
            }
        }
    }
}
