/*
 * Renames symbols so that no two names are equal ignoring case and no name is a path parent of
 * another. Symbols are processed in descending name order. A name that is already taken gets "_n"
 * appended to its base. A name that is the parent of a taken name gets ".Value" appended. Each
 * symbol is rechecked until it no longer clashes, with guards against names that do not change and
 * against endless renaming.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine.Helper;

public class SymbolNameUpdater
{
    private class SymbolReverseComparer : IComparer<Symbol>
    {
        /// <summary>
        /// Sorts descending, ignoring case, so "A.B" comes before "A". Children are registered
        /// first, which lets the parent check see them when the parent comes later.
        /// </summary>
        public int Compare(Symbol x, Symbol y)
        {
            return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase) * -1;
        }
    }

    internal const int MAX_ITERATIONS = 1000;
    public static readonly IComparer<Symbol> REVERSE_COMPARER = new SymbolReverseComparer();

    /// <summary>
    /// True only when y extends x, ignoring case, and the next character is neither a letter, a
    /// digit nor '_'. For example, ("Motor", "Motor.Speed") is true, but ("Motor", "Motor1") and
    /// ("Motor", "Motor") are false.
    /// </summary>
    public static bool IsSubSymbol(string x, string y)
    {
        if (!y.StartsWith(x, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (y.Length <= x.Length)
        {
            return false;
        }

        char c = y[x.Length];
        if (char.IsLetterOrDigit(c) || c == '_')
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A taken name "A" becomes "A_1", then "A_2" if that is also taken. When ".Value" is appended,
    /// the counter and base reset, so later suffixes build on "A.Value". True means the name
    /// changed and must be checked again.
    /// </summary>
    private static bool UpdateSymbolNames(ISet<string> used, Symbol symbol, ref string orgName, ref int count)
    {
        if (used.Contains(symbol.Name))
        {
            symbol.Name = orgName + "_" + ++count;
            return true;
        }

        if (used.Any((string x) => IsSubSymbol(symbol.Name, x)))
        {
            symbol.Name += ".Value";
            count = 0;
            orgName = symbol.Name;
            return true;
        }

        return false;
    }

    public static void UpdateDuplication(List<Symbol> symbols)
    {
        // Null entries are skipped and never renamed.
        List<Symbol> orderedSymbols = symbols.Where((Symbol x) => x != null).OrderBy((Symbol x) => x, REVERSE_COMPARER).ToList();
        SortedSet<string> sortedSet = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Symbol symbol in orderedSymbols)
        {
            string orgName = symbol.Name;
            string previousName = symbol.Name;
            int count = 0;
            int iterations = 0;
            while (UpdateSymbolNames(sortedSet, symbol, ref orgName, ref count))
            {
                // An unchanged name would mean the loop cannot make progress, so it stops with an
                // exception.
                if (symbol.Name.Equals(previousName))
                {
                    throw new InvalidOperationException("Updating symbol failed because name does not change.");
                }

                previousName = symbol.Name;
                iterations++;
                if (iterations == MAX_ITERATIONS)
                {
                    throw new InvalidOperationException($"Updating symbol failed because it could not be done in {1000} iterations.");
                }
            }

            // Only each symbol's final name is registered, so later symbols are tested against it.
            sortedSet.Add(symbol.Name);
        }
    }
}
