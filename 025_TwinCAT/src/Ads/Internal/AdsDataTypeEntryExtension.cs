/*
 * Reads a type entry's attributes to find the interfaces it implements ("TcImplements") and the
 * base type it extends ("TcExtends"), matching attribute names case-insensitively. Both methods
 * report through out parameters and return whether anything was found.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.Internal
{
    internal static class AdsDataTypeEntryExtension
    {

        internal static bool IsImplementation(AdsDataTypeEntry entry, out string[] interfaces)
        {
            return IsImplementation(entry.Attributes, out interfaces);
        }

        /// <summary>
        /// Every matching attribute contributes. Its value is split on ';' and a trailing "..."
        /// token is dropped, so "I_A;I_B;..." yields I_A and I_B. Duplicates across attributes are
        /// kept.
        /// </summary>
        internal static bool IsImplementation(IEnumerable<ITypeAttribute> attributes, out string[] interfaces)
        {
            interfaces = null;

            List<string> allInterfaces = new List<string>();

            List<string> tcImplements = new List<string>();

            StringComparer cmp = StringComparer.OrdinalIgnoreCase;
            foreach (ITypeAttribute attr in attributes)
            {
                if (cmp.Equals(attr.Name, "TcImplements"))
                {
                    tcImplements.Add(attr.Value);
                }
            }

            foreach (string tcImplement in tcImplements)
            {
                // Split always returns at least one token, so the last-token check below cannot
                // index out of range.
                string[] tokens = tcImplement.Split(new char[] { ';' });

                if (tokens[tokens.Length - 1] == "...")
                {
                    string[] subTokens = new string[tokens.Length - 1];
                    Array.Copy(tokens, subTokens, tokens.Length - 1);
                    allInterfaces.AddRange(subTokens);
                }
                else
                {
                    allInterfaces.AddRange(tokens);
                }
            }

            // interfaces stays null when nothing was collected, so the method returns false
            // exactly when the out array is null.
            if (allInterfaces.Count > 0)
            {
                interfaces = allInterfaces.ToArray();
            }

            return (interfaces != null);
        }

        internal static bool IsDerived(AdsDataTypeEntry entry, out string baseType)
        {
            bool isDerived = false;
            baseType = null;

            ITypeAttribute attribute = null;
            StringComparer cmp = StringComparer.OrdinalIgnoreCase;
            // Only the first TcExtends attribute counts; the break skips any later ones.
            foreach (ITypeAttribute attr in entry.Attributes)
            {
                if (cmp.Equals(attr.Name, "TcExtends"))
                {
                    attribute = attr;
                    break;
                }
            }

            if (attribute != null)
            {
                baseType = attribute.Value;
                isDerived = true;
            }

            return isDerived;
        }
    }
}
