using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;

namespace TwinCAT.Analytics.StorageProvider.DataImport
{
    /// <summary>
    /// DataImportHandler handles the import process as process in the background.
    /// </summary>
    public class DataImportToolHandler
    {
        /// <summary>
        /// Event for progress changes
        /// </summary>
        public event EventHandler<DataImportProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Event for status changes
        /// </summary>
        public event EventHandler<DataImportStatusEventArgs> StatusChanged;
        /// <summary>
        /// Event for occured errors
        /// </summary>
        public event EventHandler<DataImportErrorEventArgs> ErrorOccured;
        /// <summary>
        /// Event for occuring messages.
        /// </summary>
        public event EventHandler<DataImportMessageEventArgs> MessageReceived;
        /// <summary>
        /// Event when occuring errors in the import process
        /// </summary>
        public event EventHandler<DataReceivedEventArgs> ProcessErrorOccured;


        private const string ImportToolExe = "TwinCAT.Analytics.StorageProvider.ImportTool.exe";
        /// <summary>
        /// Null until Init and again after Close; IsActive and PID both treat null as not running.
        /// </summary>
        private Process ImportProcess = null;
        private bool ReadingStarted = false;

        /// <summary>
        /// Returns true when the import process is still running
        /// </summary>
        public bool IsActive
        {
            get
            {
                // HasExited throws InvalidOperationException when the process was never started,
                // which counts as inactive.
                try
                {
                    return ImportProcess != null && !ImportProcess.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the process id of the interface process. -1 if not running
        /// </summary>
        public int PID
        {
            get
            {
                if (ImportProcess != null) return ImportProcess.Id;
                return -1;
            }
        }

        /// <summary>
        /// Initialize and start the import process.
        /// </summary>
        public void Init(DataImportSettings settings)
        {
            ImportProcess = new Process();
            // Windows runs the tool exe directly; Linux and FreeBSD run its dll through dotnet. On
            // any other platform FileName stays empty.
            if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ImportProcess.StartInfo.FileName = Path.Combine(ASPDefinitions.sDataImportFolder, ImportToolExe);
                ImportProcess.StartInfo.Arguments = settings.ToArguments();
                ImportProcess.StartInfo.CreateNoWindow = true;
                ImportProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            }
            else if(RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                ImportProcess.StartInfo.FileName = "/usr/bin/dotnet"; //In docker linux environment the dotnet executable path is at this point
                ImportProcess.StartInfo.Arguments = Path.Combine(ASPDefinitions.sDataImportFolder, "TwinCAT.Analytics.StorageProvider.ImportTool.dll") + " " + settings.ToArguments();
            }
            else if(RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                ImportProcess.StartInfo.FileName = "/usr/local/bin/dotnet";
                ImportProcess.StartInfo.Arguments = Path.Combine(ASPDefinitions.sDataImportFolder, "TwinCAT.Analytics.StorageProvider.ImportTool.dll") + " " + settings.ToArguments();
            }
            // Redirection requires UseShellExecute false; stdin is redirected so Cancel can send
            // its stop key, and stdout carries the status lines parsed below.
            ImportProcess.StartInfo.UseShellExecute = false;
            ImportProcess.StartInfo.RedirectStandardInput = true;
            ImportProcess.StartInfo.RedirectStandardOutput = true;
            ImportProcess.StartInfo.RedirectStandardError = true;
            ImportProcess.OutputDataReceived += ImportProcess_OutputDataReceived;
            ImportProcess.ErrorDataReceived += ImportProcess_ErrorDataReceived;
        }

        /// <summary>
        /// Does nothing unless Init ran first.
        /// </summary>
        public void Start()
        {
            if (ImportProcess != null)
            {
                ImportProcess.Start();

                // Asynchronous reading can only begin after Start; the handlers then run on pool
                // threads, so events of this class arrive off the caller's thread.
                ImportProcess.BeginOutputReadLine();
                ImportProcess.BeginErrorReadLine();
                ReadingStarted = true;
            }
        }

        /// <summary>
        /// Cancel the import process
        /// </summary>
        public void Cancel()
        {
            if (IsActive)
            {
                // Asks the tool to stop by sending 'X' on its input, then allows 5000 ms before
                // killing it.
                ImportProcess.StandardInput.Write('X');
                ImportProcess.StandardInput.Flush();
                if (!ImportProcess.WaitForExit(5000))
                {
                    ImportProcess.Kill();
                }
            }
        }

        /// <summary>
        /// Close the handler and cleanup process resources.
        /// </summary>
        public void Close()
        {
            if (ImportProcess != null)
            {
                // Reads are cancelled and handlers detached before the process object is released;
                // afterwards Start does nothing until Init is called again.
                if (ReadingStarted)
                {
                    ImportProcess.CancelErrorRead();
                    ImportProcess.CancelOutputRead();
                    ReadingStarted = false;
                }
                ImportProcess.OutputDataReceived -= ImportProcess_OutputDataReceived;
                ImportProcess.ErrorDataReceived -= ImportProcess_ErrorDataReceived;
                ImportProcess.Close();
                ImportProcess.Dispose();
                ImportProcess = null;
            }
        }

        #region Private Event methods
        private void ImportProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Data is null when the stream closes; that end marker is not forwarded.
            if (e.Data != null)
            {
                OnProcessErrorOccured(e);
            }
        }

        private void ImportProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                // The prefixes match the ToString output of the event args, and lines with any
                // other start are dropped. A prefixed line that Parse cannot read throws inside
                // this handler.
                if (e.Data.StartsWith($"Status: "))
                {
                    OnStatusChanged(e.Data);
                }
                else if (e.Data.StartsWith($"%: "))
                {
                    OnProgresschanged(e.Data);
                }
                else if (e.Data.StartsWith($"Error: "))
                {
                    OnErrorOccured(e.Data);
                }
                else if (e.Data.StartsWith($"Msg: "))
                {
                    OnMessageReceived(e.Data);
                }
            }
        }


        #endregion

        #region OnEvents
        /// <summary>
        /// Event for status changes
        /// </summary>
        protected void OnStatusChanged(string data)
        {
            StatusChanged?.Invoke(this, DataImportStatusEventArgs.Parse(data));
        }
        /// <summary>
        /// Event for progress changes
        /// </summary>
        protected void OnProgresschanged(string data)
        {
            ProgressChanged?.Invoke(this, DataImportProgressEventArgs.Parse(data));
        }
        /// <summary>
        /// Event for occured errors
        /// </summary>
        protected void OnErrorOccured(string data)
        {
            ErrorOccured?.Invoke(this, DataImportErrorEventArgs.Parse(data));
        }
        /// <summary>
        /// Event for occured messages
        /// </summary>
        protected void OnMessageReceived(string data)
        {
            MessageReceived?.Invoke(this, DataImportMessageEventArgs.Parse(data));
        }
        /// <summary>
        /// Event for occured errors
        /// </summary>
        protected void OnProcessErrorOccured(DataReceivedEventArgs e)
        {
            ProcessErrorOccured?.Invoke(this, e);
        }
        #endregion
    }



}
