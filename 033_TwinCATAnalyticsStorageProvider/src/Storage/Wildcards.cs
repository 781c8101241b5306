/*
 * Expands name templates. CheckAndReplace swaps each {…} token for a value from its arguments or a
 * stream description, formats an {RS-"fmt"} token with the record start time, and then can strip
 * characters unsuitable for names. RemoveWildCards deletes tokens instead, except those listed.
 * ContainsUniqueWildCards tells whether a template holds a token tied to the auto ID or the record
 * start.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TwinCAT.IoT.Communication.PayLoad;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public static class Wildcards
    {
        public const string Wildcard_AutoID = "{AutoID}";
        public const string Wildcard_Topic = "{Topic}";
        public const string Wildcard_SystemID = "{SystemID}";
        public const string Wildcard_Layout = "{Layout}";
        public const string Wildcard_CycleTime = "{CycleTime}";
        public const string Wildcard_SampleSize = "{SampleSize}";
        public const string Wildcard_RecordStart = "{RecordStart}";

        /// <summary>
        /// Only the opening of a custom-format token, so Contains checks match it even when the
        /// token is never closed.
        /// </summary>
        public const string Wildcard_RS_Format = "{RS-\"";

        public static string CheckAndReplace(string wildcardString, long autoID, string topic, TcIoTStream_Desc desc, bool fixSpecialCharacter = true)
        {
            // The record start here is the current UTC time, not a value from the description.
            return CheckAndReplace(wildcardString, autoID, topic, desc.SystemID, desc.Layout, desc.CycleTime, desc.DataSize, DateTime.UtcNow, fixSpecialCharacter);
        }

        public static string CheckAndReplace(string wildcardString, long autoID, string topic, Guid systemID, Guid layout, uint cycleTime, uint dataSize, DateTime recordStart, bool fixSpecialCharacter = true)
        {
            // Without any '{' no token can be present, so only the cleanup step runs.
            if (wildcardString.Contains("{"))
            {
                // autoID
                if (wildcardString.Contains(Wildcard_AutoID))
                {
                    // An autoID of zero or less removes the token and then the trailing spaces of
                    // the whole string, e.g. "Data {AutoID}" → "Data"; a token in the middle keeps
                    // its surrounding spaces.
                    if (autoID > 0)
                    {
                        wildcardString = wildcardString.Replace(Wildcard_AutoID, autoID.ToString());
                    }
                    else
                    {
                        wildcardString = wildcardString.Replace(Wildcard_AutoID, "");
                        wildcardString = wildcardString.TrimEnd(' ');
                    }
                }
                // topic
                wildcardString = wildcardString.Replace(Wildcard_Topic, topic);
                // systemID
                wildcardString = wildcardString.Replace(Wildcard_SystemID, systemID.ToString());
                // layout
                wildcardString = wildcardString.Replace(Wildcard_Layout, layout.ToString());
                // cycletime
                wildcardString = wildcardString.Replace(Wildcard_CycleTime, cycleTime.ToString());
                // sample size
                wildcardString = wildcardString.Replace(Wildcard_SampleSize, dataSize.ToString());
                // record start
                wildcardString = wildcardString.Replace(Wildcard_RecordStart, recordStart.ToString("yyyyMMdd_HHmmssfff"));
                //RegEx Formated                
                if (wildcardString.Contains(Wildcard_RS_Format))
                {
                    // {RecordStart} has already become yyyyMMdd_HHmmssfff. A custom token uses its
                    // own .NET format string, and an invalid format makes ToString throw a
                    // FormatException out of this method.
                    wildcardString = DateIntoRegex(wildcardString, recordStart);
                }
            }

            // cleaning special signs
            if (fixSpecialCharacter)
            {
                // Runs after all substitution, so topics and formatted dates are cleaned too:
                // spaces become underscores and . , ' " ? ! are removed, which drops, e.g., a dot
                // written into a custom date format.
                wildcardString = wildcardString.Replace(" ", "_").Replace(".", "").Replace(",", "").Replace("'", "").Replace("\"", "").Replace("?", "").Replace("!", "");
            }
            return wildcardString;
        }

        /// <summary>
        /// Each token is removed unless its constant is passed in exclude, compared as an exact
        /// string; to keep custom-format tokens, exclude Wildcard_RS_Format.
        /// </summary>
        public static string RemoveWildCards(string wildcardString, params string[] exclude)
        {
            // autoID
            if (!exclude.Contains(Wildcard_AutoID))
            {
                wildcardString = wildcardString.Replace(Wildcard_AutoID, "");
            }
            // topic
            if (!exclude.Contains(Wildcard_Topic))
            {
                wildcardString = wildcardString.Replace(Wildcard_Topic, "");
            }
            // systemID
            if (!exclude.Contains(Wildcard_SystemID))
            {
                wildcardString = wildcardString.Replace(Wildcard_SystemID, "");
            }
            // layout
            if (!exclude.Contains(Wildcard_Layout))
            {
                wildcardString = wildcardString.Replace(Wildcard_Layout, "");
            }
            // cycletime
            if (!exclude.Contains(Wildcard_CycleTime))
            {
                wildcardString = wildcardString.Replace(Wildcard_CycleTime, "");
            }
            // sample size
            if (!exclude.Contains(Wildcard_SampleSize))
            {
                wildcardString = wildcardString.Replace(Wildcard_SampleSize, "");
            }
            // record start
            if (!exclude.Contains(Wildcard_RecordStart))
            {
                wildcardString = wildcardString.Replace(Wildcard_RecordStart, "");
            }
            //RegEx Formated                
            if (!exclude.Contains(Wildcard_RS_Format))
            {
                // Only the first custom-format match is looked up. Its exact text is removed
                // everywhere, but a second token with a different format stays.
                var cFormated = System.Text.RegularExpressions.Regex.Match(wildcardString, @"\{RS-""([^}]*)""\}");
                if (cFormated.Success)
                {
                    wildcardString = wildcardString.Replace(cFormated.Value, "");
                }
            }
            return wildcardString;
        }

        /// <summary>
        /// True for the tokens whose value comes from autoID or the record start rather than from
        /// the topic or the description fields.
        /// </summary>
        public static bool ContainsUniqueWildCards(string wildcardString)
        {
            // autoID
            if (wildcardString.Contains(Wildcard_AutoID))
            {
                return true;
            }
            // record start
            if (wildcardString.Contains(Wildcard_RecordStart))
            {
                return true;
            }
            //RegEx Formated                
            if (wildcardString.Contains(Wildcard_RS_Format))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Group 1 is the text between the quotes, with no '}' allowed, e.g. {RS-"HHmm"} becomes
        /// the hour and minute digits. A malformed token leaves the string unchanged.
        /// </summary>
        static string DateIntoRegex(string wildcardString, DateTime dateTime)
        {
            // Regex search
            var cFormated = System.Text.RegularExpressions.Regex.Match(wildcardString, @"\{RS-""([^}]*)""\}");
            if (cFormated.Success)
            {
                // extracting format
                var format = dateTime.ToString(cFormated.Groups[1].Value);
                return wildcardString.Replace(cFormated.Value, format);
            }
            return wildcardString;
        }

    }
}
