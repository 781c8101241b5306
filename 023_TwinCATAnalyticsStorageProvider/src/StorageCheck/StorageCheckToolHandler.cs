/*
 * Launches an external storage-check tool as hidden child processes and relays its status lines as
 * events. Init groups the settings so that all AnalyticsFile and CSVFile entries share one
 * process, while each other store type gets a process of its own. Each group is serialized to
 * JSON, Base64-encoded and passed on the command line. Start clears the check log and launches
 * every prepared process with asynchronous output reading. Output lines starting with "StatusMsg:
 * " are parsed and raised through StatusMessageReceived. Close cancels the reads, unhooks the
 * handler and disposes each process, so the calls must run in the order Init, Start, Close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Storage.Settings;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    public class StorageCheckToolHandler
    {
        #region Constructor, Destructor & Variables

        /// <summary>
        /// The tool's file name; on Windows it is combined with the storage-check folder to form
        /// the launch path.
        /// </summary>
        private const string StorageCheckToolExe = "TwinCAT.Analytics.StorageProvider.StorageCheckTool.exe";
        /// <summary>
        /// Holds the process that AddNewProcessToList is currently configuring; CheckProcesses
        /// keeps every finished one.
        /// </summary>
        private Process CheckProcess = null;

        /// <summary>
        /// Every process prepared by Init, in creation order; Start and Close both walk this list.
        /// </summary>
        private List<Process> CheckProcesses { get; set; } = new List<Process>();

        /// <summary>
        /// Stores the list as given; nothing is validated or launched until Init runs.
        /// </summary>
        public StorageCheckToolHandler(List<StorageCheckSettings> settings)
        {
            StorageCheckSettingsList = settings;
        }

        #endregion

        #region Events

        /// <summary>
        /// Occurs when [status message received].
        /// </summary>
        public event EventHandler<StorageCheckStatusMessageEventArgs> StatusMessageReceived;

        #endregion

        #region Properties

        private List<StorageCheckSettings> StorageCheckSettingsList { get; set; }

        #endregion

        #region Interaction Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init()
        {
            // File-based stores are grouped into one process, so two CSV settings and one Aly
            // setting produce a single process that checks all three.
            List<StorageCheckSettings> firstToBeAdded = StorageCheckSettingsList.Where(e => e.StoreType == eStoreType.AnalyticsFile || e.StoreType == eStoreType.CSVFile).ToList();
            if (firstToBeAdded.Count > 0)
                AddNewProcessToList(firstToBeAdded);

            // Every other store type gets a one-element list and its own process. Settings [CSV,
            // AzureBlob, IoTDB] therefore give three processes: one for CSV, then one each for
            // AzureBlob and IoTDB.
            foreach (var settings in StorageCheckSettingsList.Where(e => e.StoreType != eStoreType.AnalyticsFile && e.StoreType != eStoreType.CSVFile))
            {
                List<StorageCheckSettings> newList = new List<StorageCheckSettings>() { settings };
                AddNewProcessToList(newList);
            }
        }

        /// <summary>
        /// Builds and registers a process for one group of settings without starting it;
        /// configuration errors are reported through StatusMessageReceived instead of being thrown.
        /// </summary>
        private void AddNewProcessToList(List<StorageCheckSettings> settings)
        {
            // Convert JSON SrtingSettings to Base64 to avoid escaping issues
            string serializedJsonSettings = Newtonsoft.Json.JsonConvert.SerializeObject(settings);
            var originalData = Encoding.UTF8.GetBytes(serializedJsonSettings);
            // Base64 output contains only letters, digits, '+', '/' and '=', so the JSON travels
            // as one command-line token without quote escaping.
            string base64Settings = Convert.ToBase64String(originalData);

            // Combind command line arg to pass the JSON Settings
            string processCommand = $"-getuiinfo -jsonsettingsencoded {base64Settings}";

            try
            {
                CheckProcess = new Process();
                // The file name and hidden-window options are set only when running on Windows.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    CheckProcess.StartInfo.FileName = Path.Combine(ASPDefinitions.sStorageCheckFolder, StorageCheckToolExe);
                    CheckProcess.StartInfo.Arguments = processCommand;
                    CheckProcess.StartInfo.CreateNoWindow = true;
                    CheckProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                }

                // Shell execute must be off for stream redirection; the redirected output is what
                // feeds CheckProcess_OutputDataReceived.
                CheckProcess.StartInfo.UseShellExecute = false;
                CheckProcess.StartInfo.RedirectStandardInput = true;
                CheckProcess.StartInfo.RedirectStandardOutput = true;
                CheckProcess.StartInfo.RedirectStandardError = true;
                // Only standard output has a handler. Error output is redirected and read in
                // Start, but nothing consumes it.
                CheckProcess.OutputDataReceived += CheckProcess_OutputDataReceived;

                CheckProcesses.Add(CheckProcess);
            }
            catch (Exception ex)
            {
                CheckProcess.OutputDataReceived -= CheckProcess_OutputDataReceived;
                // The failed process is never added to CheckProcesses, so Start and Close skip it.
                StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs("CheckToolHandler", StorageCheckStatus.Error, "Error while intiializing the process: " + ex.Message));
            }
        }

        /// <summary>
        /// Starts this instance.
        /// </summary>
        public void Start()
        {
            // The log file is deleted before each run so that it holds only the current checks.
            string LogFileCurrent = Path.Combine(ASPDefinitions.sLogFileFolder, "StoreCheckLog.txt");
            if (!Directory.Exists(ASPDefinitions.sLogFileFolder))
            {
                Directory.CreateDirectory(ASPDefinitions.sLogFileFolder);
            }
            if (File.Exists(LogFileCurrent)) File.Delete(LogFileCurrent);

            foreach (var checkProcess in CheckProcesses)
            {
                if (checkProcess != null)
                {
                    // The process must be running before BeginOutputReadLine and
                    // BeginErrorReadLine are called, because both need a started process with
                    // redirected streams.
                    checkProcess.Start();
                    checkProcess.BeginOutputReadLine();
                    checkProcess.BeginErrorReadLine();
                }
            }
        }
        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            foreach (var checkProcess in CheckProcesses)
            {
                if (checkProcess != null)
                {
                    // The cancel calls throw InvalidOperationException when no asynchronous read
                    // was begun, for example if Start never ran. These are ignored so that every
                    // process still gets closed and disposed.
                    try { checkProcess.CancelErrorRead(); } catch (InvalidOperationException) { }
                    try { checkProcess.CancelOutputRead(); } catch (InvalidOperationException) { }
                    checkProcess.OutputDataReceived -= CheckProcess_OutputDataReceived;
                    // Close and Dispose release this object's resources; they do not end the child
                    // process itself.
                    checkProcess.Close();
                    checkProcess.Dispose();
                }
            }
        }

        #endregion

        #region Event Handler

        /// <summary>
        /// Called once per output line on a background thread; e.Data is null when the stream ends.
        /// Lines that do not begin with "StatusMsg: " are dropped.
        /// </summary>
        private void CheckProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                if (e.Data.StartsWith("StatusMsg: "))
                    OnStatusMessageReceived(e.Data);
            }
        }

        #endregion

        #region Processing Methods

        /// <summary>
        /// Called when [status message].
        /// </summary>
        /// <param name="data">The data.</param>
        protected void OnStatusMessageReceived(string data)
        {
            // The whole line, prefix included, is handed to Parse, and subscribers run on the
            // output-reading thread.
            StatusMessageReceived?.Invoke(this, StorageCheckStatusMessageEventArgs.Parse(data));
        }

        #endregion
    }
}
