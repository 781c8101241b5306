/*
 * Reads storage check settings from the command line and runs a StorageCheck over them, printing
 * each status message to the console. The settings can arrive as a JSON string, a Base64-encoded
 * JSON string, a JSON file path, or plain arguments. Main first calls GetSettingsType, which
 * groups the arguments into keys and values and may clear the shared static IsStandalone flag.
 * Main then dispatches to the matching parser; the file parser reads the text and hands it to the
 * string parser. Parser failures are logged, rethrown, and turned by Main into one pipe-separated
 * "StatusMsg:" line before it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    public class Program
    {

        /// <summary>
        /// Program is standalone indicates if the app is started from a remote or local console
        /// default value is ture.
        /// If e.g true, the console will be stopped and wait for an input before exit.
        /// If not (e.g started from VS Code) the console will closed after com exit.
        /// </summary>
        private static bool IsStandalone = true;

        /// <summary>
        /// Input form detected by GetSettingsType; Main's switch picks the parser from this value.
        /// </summary>
        public enum SettingsType
        {
            XML,
            JSON_FILE,
            JSON_STRING,
            ARGS,
            JSON_STRING_ENCODED
        }

        public static async Task Main(string[] args)
        {
            // The logger is attached before anything else so that log lines written while parsing
            // the arguments are captured.
            Logging.LoggingManager.AttachLogger(new StorageCheckLogger());
            List<StorageCheckSettings> allSettings = [];
            Logging.LoggingManager.LogLine(new DebugLog(nameof(Main), $"Started with {args.Length} Args"));

            try
            {
                // GetSettingsType runs inside this try, so malformed arguments also end up in the
                // parse-error branch. It must run before IsStandalone is read further down,
                // because it can set the flag to false.
                switch (GetSettingsType(args, out string settingsString))
                {
                    case SettingsType.JSON_FILE:
                        allSettings.AddRange(ParseSettingsFromJsonFile(settingsString));
                        break;
                    case SettingsType.JSON_STRING:
                        allSettings.AddRange(ParseSettingsFromJsonString(settingsString));
                        break;
                    case SettingsType.JSON_STRING_ENCODED:
                        allSettings.AddRange(ParseSettingsFromJsonString(settingsString, true));
                        break;
                    case SettingsType.ARGS:
                        StorageCheckSettings settings = new StorageCheckSettings();
                        // FromArguments receives the raw args array, not the grouped key/value
                        // form built by GetSettingsType.
                        settings.FromArguments(args);
                        allSettings.Add(settings);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(Main), $"Error parsing settings -> Aborting!", Logging.Severity.Error, DateTime.Now));
                // Any exception from argument grouping, Base64 decoding, JSON parsing or file
                // reading arrives here. No check is run after this.
                Console.WriteLine($"StatusMsg: Name|All|None|Error|Error Parsing settings: {ex.Message}");
                return;
            }

            try
            {
                var storageCheck = new StorageCheck(allSettings);
                storageCheck.StatusMessageReceived += StorageCheck_StatusMessageReceived;
                CancellationTokenSource tokenSource = new CancellationTokenSource();

                foreach(var settings in allSettings)
                {
                    Logging.LoggingManager.LogLine(new DebugLog(nameof(Main), $"ConnCheck: {settings.StoreName}"));
                    // Only the presence of a connection string is logged, never its value.
                    if(settings.ConnectionString != null) Logging.LoggingManager.LogLine(new DebugLog(nameof(Main), "ConnectionString is set"));
                }
                Logging.LoggingManager.LogLine(new DebugLog(nameof(Main), $"Console IsStandalone: {IsStandalone}"));

                // IsStandalone is passed through to the check as well as deciding the pause below.
                await storageCheck.StartStorageCheckAsync(tokenSource.Token,IsStandalone);

                storageCheck.StatusMessageReceived -= StorageCheck_StatusMessageReceived;
                Logging.LoggingManager.LogLine(new DebugLog(nameof(Main), $"Finished Checking!", DateTime.Now));
                Console.WriteLine("\n\n\nFinished!\n");
                // Only in standalone mode does the program wait for Enter so the console window
                // stays open; with -getuiinfo it exits as soon as the check finishes.
                if (IsStandalone)
                {
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                // Failures during the check itself are reported in the same status-line format as
                // parse errors.
                Console.WriteLine($"StatusMsg: Name|All|None|Error|Error in main check execution: {ex.Message}");
            }
        }

        /// <summary>
        /// Parse the settings from json string given.
        /// Also capable to parse a plain B64 encoded string
        /// </summary>
        /// <param name="settingsString"></param>
        /// <exception cref="JsonException"></exception>
        private static List<StorageCheckSettings> ParseSettingsFromJsonString(string settingsString, bool isB64Encoded = false)
        {
            List<StorageCheckSettings> allSettings = [];
            try
            {
                // Starts empty so that a null or empty input skips decoding and reaches the
                // deserializer as empty text.
                string? jsonToParse = "";

                if (!string.IsNullOrEmpty(settingsString))
                {
                    if (isB64Encoded)
                    {
                        Logging.LoggingManager.LogLine(new DebugLog(nameof(ParseSettingsFromJsonString), $"Parsing B64String of length {settingsString.Length}"));
                        // Invalid Base64 makes FromBase64String throw a FormatException. The
                        // general catch below logs and rethrows it.
                        jsonToParse = Encoding.UTF8.GetString(Convert.FromBase64String(settingsString));
                    }
                    else
                        jsonToParse = settingsString;
                }
                
                Logging.LoggingManager.LogLine(new DebugLog(nameof(ParseSettingsFromJsonString), $"Parsing JsonString of length {jsonToParse.Length}"));
                // The top level must be a JSON array of settings objects, for example
                // [{...},{...}]. A null result from the deserializer becomes an empty list.
                allSettings = JsonConvert.DeserializeObject<List<StorageCheckSettings>>(jsonToParse) ?? [];
                foreach (var settings in allSettings)
                {
                    Logging.LoggingManager.LogLine(new DebugLog(nameof(ParseSettingsFromJsonString), $"Object From JsonString: {settings}"));
                }
                // An empty list is only logged as an error; it is still returned, so Main goes on
                // with no settings.
                if (allSettings.Count == 0)
                {
                    Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonString), $"Settings List is empty!(Due to failed reading or emtpy string)", Logging.Severity.Error));
                }
            }
            catch (JsonException ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonString), $"JSON error: {ex.Message}", Logging.Severity.Error));
                // Newtonsoft's reader and serialization exceptions derive from JsonException, so
                // malformed or wrongly shaped JSON lands here. It is rethrown for Main to report.
                throw;
            }
            catch (Exception ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonString), $"An error occurred: {ex.Message}", Logging.Severity.Error));
                throw;
            }

            return allSettings;
        }

        /// <summary>
        /// Reads the whole file as text and delegates to ParseSettingsFromJsonString; a null path
        /// returns an empty list. Each catch logs a specific message and rethrows.
        /// </summary>
        private static List<StorageCheckSettings> ParseSettingsFromJsonFile(string settingsPath)
        {
            List<StorageCheckSettings> allSettings = [];
            try
            {
                if (settingsPath is not null)
                {
                    string json = File.ReadAllText(settingsPath);
                    allSettings = ParseSettingsFromJsonString(json);

                }
            }
            catch (FileNotFoundException ex)
            {
                // FileNotFoundException derives from IOException, so this catch must stay before
                // the IOException catch or it would never be reached.
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonFile), $"File not found: {ex.Message}", Logging.Severity.Error));
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonFile), $"Access denied: {ex.Message}", Logging.Severity.Error));
                throw;
            }
            catch (IOException ex)
            {
                // Catches the remaining I/O failures, such as a missing directory.
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonFile), $"I/O error: {ex.Message}", Logging.Severity.Error));
                throw;
            }
            catch (Exception ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(ParseSettingsFromJsonFile), $"An error occurred: {ex.Message}", Logging.Severity.Error));
                throw;
            }

            return allSettings;
        }

        private static SettingsType GetSettingsType(string[] args, out string settingsString)
        {
            settingsString = string.Empty;
            Dictionary<string, string> argumentDictionary = new Dictionary<string, string>();
            // Holds the most recent key so that the value tokens that follow it are attached to
            // it.
            string lastKey = string.Empty;

            try
            {
                // 1 search for settings argument and parse the option key starting with "-".
                // If multiple parameters are given, they have to be combined, since whitespaces are eaten by Console -_-
                foreach (var arg in args)
                {
                    // Every token starting with "-" opens a new key, lower-cased so keys match
                    // regardless of case. A key given twice makes Add throw, and a value that
                    // itself starts with "-" is taken as a key.
                    if (arg.StartsWith("-"))
                    {
                        lastKey = arg.ToLower();
                        argumentDictionary.Add(lastKey, "");
                    }
                    else
                    {
                        // Value tokens are joined with single spaces. For example,
                        // "-jsonsettingspath", "C:\My", "Settings.json" gives "C:\My
                        // Settings.json". A value before any key looks up the empty key and throws
                        // KeyNotFoundException, which is logged and rethrown.
                        if (argumentDictionary[lastKey].Length > 0)
                            argumentDictionary[lastKey] += " ";
                        argumentDictionary[lastKey] += arg;
                    }
                }

                // -getuiinfo takes no value; its presence alone turns off the pause before exit.
                if (argumentDictionary.ContainsKey("-getuiinfo"))
                {
                    IsStandalone = false;
                }

                // 2 check args for given Jsonsettings string or path to file. If not found check for arguments.
                if (argumentDictionary.TryGetValue("-jsonsettings", out string? settingsJson))
                {
                    // Checks run in a fixed order: -jsonsettings wins over -jsonsettingsencoded,
                    // which wins over -jsonsettingspath. A key given with no value yields an empty
                    // settingsString.
                    settingsString = settingsJson;
                    return SettingsType.JSON_STRING;
                }
                else if (argumentDictionary.TryGetValue("-jsonsettingsencoded", out string? settingsJsonB64))
                {
                    settingsString = settingsJsonB64;
                    return SettingsType.JSON_STRING_ENCODED;
                }
                else if (argumentDictionary.TryGetValue("-jsonsettingspath", out string? settingsPath))
                {
                    settingsString = settingsPath;
                    return SettingsType.JSON_FILE;
                }
                else
                {
                    // No JSON key was found, including when args is empty, so the arguments
                    // themselves are treated as the settings.
                    return SettingsType.ARGS;
                }


            }
            catch (Exception ex)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog(nameof(GetSettingsType), $"An error occurred: {ex.Message}", Logging.Severity.Error));
                throw;
            }
        }


        /// <summary>
        /// Subscribed only while the check runs; each message is written as its ToString text.
        /// </summary>
        private static void StorageCheck_StatusMessageReceived(object? sender, StorageCheckStatusMessageEventArgs e)
        {
            Console.WriteLine(e.ToString());
        }
    }
}
