/*
 * Expands placeholder tokens in a name template, strips them, and checks for the tokens that vary
 * per record. CheckAndReplace swaps the fixed tokens by plain string replacement. It then handles
 * the {RS-"format"} token with a regex, formatting the record start with the quoted format.
 * Finally it can replace spaces and drop punctuation. RemoveWildCards deletes tokens except the
 * excluded ones, and ContainsUniqueWildCards looks for the auto id and record start forms.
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
        public const string Wildcard_SystemID = "{SystemID}"; // GUID
        public const string Wildcard_Layout = "{Layout}"; // GUID
        public const string Wildcard_CycleTime = "{CycleTime}"; // ulong
        public const string Wildcard_SampleSize = "{SampleSize}"; // uint
        public const string Wildcard_RecordStart = "{RecordStart}"; // Date
        /// <summary>
        /// Only the opening of the token; the full form is {RS-"&lt;format&gt;"} with a DateTime
        /// format between the quotes.
        /// </summary>
        public const string Wildcard_RS_Format = "{RS-\""; // Date

        public static string CheckAndReplace(string wildcardString, long autoID, string topic, TcIoTStream_Desc desc, bool fixSpecialCharacter = true)
        {
            // The record start is the current UTC time at the moment of the call.
            return CheckAndReplace(wildcardString, autoID, topic, desc.SystemID, desc.Layout, desc.CycleTime, desc.DataSize, DateTime.UtcNow, fixSpecialCharacter);
        }

        public static string CheckAndReplace(string wildcardString, long autoID, string topic, Guid systemID, Guid layout, ulong cycleTime, uint dataSize, DateTime recordStart, bool fixSpecialCharacter = true)
        {
            // A template without the CHAR.CURLY_LEFT character skips all token substitution and
            // only goes through the character cleanup below.
            if (wildcardString.Contains(CHAR.CURLY_LEFT))
            {
                if (wildcardString.Contains(Wildcard_AutoID))
                {
                    // An id of zero or less removes the token and trims trailing spaces, so "Rec
                    // {AutoID}" becomes "Rec" instead of "Rec ".
                    if(autoID > 0)
                        wildcardString = wildcardString.Replace(Wildcard_AutoID, autoID.ToString());
                    else
                    {
                        wildcardString = wildcardString.Replace(Wildcard_AutoID, "");
                        wildcardString = wildcardString.TrimEnd(' ');
                    }
                }
                wildcardString = wildcardString.Replace(Wildcard_Topic, topic);
                wildcardString = wildcardString.Replace(Wildcard_SystemID, systemID.ToString());
                wildcardString = wildcardString.Replace(Wildcard_Layout, layout.ToString());
                wildcardString = wildcardString.Replace(Wildcard_CycleTime, cycleTime.ToString());
                wildcardString = wildcardString.Replace(Wildcard_SampleSize, dataSize.ToString());
                // The pattern gives a fixed-width stamp: digits for year, month and day, an
                // underscore, then hour, minute, second and millisecond, with no separators.
                wildcardString = wildcardString.Replace(Wildcard_RecordStart, recordStart.ToString("yyyyMMdd_HHmmssfff"));

                // Runs after the fixed tokens. Only the first {RS-...} match is formatted, but
                // Replace swaps every identical copy of it.
                if (wildcardString.Contains(Wildcard_RS_Format))
                    wildcardString = DateIntoRegex(wildcardString, recordStart);
            }

            // Runs even when there was no token. It swaps the CHAR space constant for the
            // underline constant and removes the other listed CHAR characters.
            if (fixSpecialCharacter)
                wildcardString = wildcardString
                    .Replace(CHAR.SPACE, CHAR.UNDERLINE)
                    .Replace(CHAR.DOT, CHAR.EMPTY)
                    .Replace(CHAR.KOMMA, CHAR.EMPTY)
                    .Replace(CHAR.QUOTE, CHAR.EMPTY)
                    .Replace(CHAR.DOUBLE_QUOTE, CHAR.EMPTY)
                    .Replace(CHAR.QUESTION_MARK, CHAR.EMPTY)
                    .Replace(CHAR.EXCLAMATION_MARK, CHAR.EMPTY)
                    ;


            return wildcardString;
        }

        /// <summary>
        /// Each token is removed unless its constant is in exclude; with nothing excluded, all are
        /// removed.
        /// </summary>
        public static string RemoveWildCards(string wildcardString, params string[] exclude)
        {
            if (!exclude.Contains(Wildcard_AutoID))
                wildcardString = wildcardString.Replace(Wildcard_AutoID, "");
            if (!exclude.Contains(Wildcard_Topic))
                wildcardString = wildcardString.Replace(Wildcard_Topic, "");
            if (!exclude.Contains(Wildcard_SystemID))
                wildcardString = wildcardString.Replace(Wildcard_SystemID, "");
            if (!exclude.Contains(Wildcard_Layout))
                wildcardString = wildcardString.Replace(Wildcard_Layout, "");
            if (!exclude.Contains(Wildcard_CycleTime))
                wildcardString = wildcardString.Replace(Wildcard_CycleTime, "");
            if (!exclude.Contains(Wildcard_SampleSize))
                wildcardString = wildcardString.Replace(Wildcard_SampleSize, "");
            if (!exclude.Contains(Wildcard_RecordStart))
                wildcardString = wildcardString.Replace(Wildcard_RecordStart, "");
            if (!exclude.Contains(Wildcard_RS_Format))
            {
                // The format text inside may not contain '}'. Only the first match is removed,
                // together with identical copies of it.
                var match = Regex.Match(wildcardString, "\\{RS-\"([^}]*)\"\\}");
                if (match.Success)
                    wildcardString = wildcardString.Replace(match.Value, CHAR.EMPTY);
            }

            return wildcardString;
        }

        /// <summary>
        /// True as soon as any of the three forms is present; {Topic} and the other tokens do not
        /// count.
        /// </summary>
        public static bool ContainsUniqueWildCards(string wildcardString)
        {
            if (wildcardString.Contains(Wildcard_AutoID))
                return true;
            if (wildcardString.Contains(Wildcard_RecordStart))
                return true;
            if (wildcardString.Contains(Wildcard_RS_Format))
                return true;

            return false;
        }

        private static string DateIntoRegex(string wildcardString, DateTime dateTime)
        {
            var match = Regex.Match(wildcardString, "\\{RS-\"([^}]*)\"\\}");
            if (match.Success)
            {
                // Extract the matched value
                string value = match.Groups[1].Value;
                // The captured text is used as a custom DateTime format, e.g. {RS-"yyyy"} yields
                // the four-digit year. A format the runtime rejects throws FormatException.
                string formattedValue = dateTime.ToString(value);
                return wildcardString.Replace(match.Value, formattedValue);
            }
            return wildcardString;
        }
    }
}
