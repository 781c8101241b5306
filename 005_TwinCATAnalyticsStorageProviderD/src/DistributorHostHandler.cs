using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    /// <summary>
    /// Implements a class to control the distributor host process.
    /// </summary>
    public class DistributorHostHandler
    {
        /// <summary>
        /// Gets the distributor host executable.
        /// </summary>
        public const string DistributorHostExe = "TwinCAT.Analytics.StorageProvider.DistributorHost.exe";

        /// <summary>
        /// Codes for errors this handler raises itself, as opposed to "Error: " lines parsed from
        /// the host output.
        /// </summary>
        public const int ErrorCodeRestartNotInitialized = 1;
        public const int ErrorCodeRestartCleanupFailed = 2;
        public const int ErrorCodeRestartFailed = 3;
        public const int ErrorCodeProcessExitedUnexpectedly = 4;

        /// <summary>
        /// Defines the distributor host process.
        /// </summary>
        private System.Diagnostics.Process? DistributorHostProcess;

        /// <summary>
        /// Holds the settings to start the distributor host process.
        /// </summary>
        private DistributorSettings? _settings;

        /// <summary>
        /// Holds the path of the distributor host process.
        /// </summary>
        private string? _hostPath;

        /// <summary>
        /// Holds the restart guard flag.
        /// </summary>
        private int _restarting;

        /// <summary>
        /// Holds the stopping flag.
        /// </summary>
        private int _stopping;

        /// <summary>
        /// Triggered if a valid status message is received from the distributor host.
        /// </summary>
        public event EventHandler<DistributorStatusEventArgs>? StatusChanged;

        /// <summary>
        /// Triggered if a valid error message is received from the distributor host.
        /// </summary>
        public event EventHandler<DistributorErrorEventArgs>? ErrorOccured;

        /// <summary>
        /// Triggered if a valid message is received from the distributor host.
        /// </summary>
        public event EventHandler<DistributorMessageEventArgs>? MessageReceived;

        /// <summary>
        /// Triggered if an error is received from the distributor host process.
        /// </summary>
        public event EventHandler<DataReceivedEventArgs>? ProcessErrorOccured;

        /// <summary>
        /// Triggered when the distributor host process exits.
        /// </summary>
        public event EventHandler? ProcessExited;

        /// <summary>
        /// Gets a <see cref="bool"/> value that indicates if the process is active.
        /// </summary>
        public bool IsActive
        {
            get
            {
                // Read into a local so the property does not re-read the field while a close sets
                // it to null. HasExited throws InvalidOperationException when no process has been
                // started, which counts as inactive.
                var process = DistributorHostProcess;
                try
                {
                    return process != null && !process.HasExited;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the process id of the process.
        /// </summary>
        public int PID
        {
            get
            {
                // Id throws InvalidOperationException when no process is associated. Like a
                // missing process, this yields -1.
                var process = DistributorHostProcess;
                try
                {
                    return process?.Id ?? -1;
                }
                catch (InvalidOperationException)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Initializes the distributor host process.
        ///
        /// On Windows the distributor host executable is started directly. On FreeBSD and
        /// Linux the managed DLL is started with the <c>dotnet</c> runtime:
        /// <c>dotnet TwinCAT.Analytics.StorageProvider.DistributorHost.dll &lt;args&gt;</c>.
        /// </summary>
        /// <param name="settings">The settings to set.</param>
        /// <param name="hostPath">The path of the distributor host executable.</param>
        public void Init(DistributorSettings settings, string hostPath)
        {
            // Kept so Restart can rebuild the process with the same configuration.
            _settings = settings;
            _hostPath = hostPath;
            // Clearing the stop flag lets Restart work again after an earlier Cancel or Close.
            Interlocked.Exchange(ref _stopping, 0);

            DistributorHostProcess = new System.Diagnostics.Process();
            DistributorHostProcess.StartInfo.CreateNoWindow = true;
            DistributorHostProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

            // On FreeBSD and Linux the managed DLL runs through dotnet at a fixed path, for
            // example "Host.exe" becomes "Host.dll". ArgumentList passes each setting as a
            // separate argument, so no quoting is needed.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                DistributorHostProcess.StartInfo.FileName = "/usr/local/bin/dotnet";
                DistributorHostProcess.StartInfo.ArgumentList.Add(hostPath.Replace(".exe", ".dll"));
                foreach (var item in settings.ToArgumentList(null))
                {
                    DistributorHostProcess.StartInfo.ArgumentList.Add(item);
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                DistributorHostProcess.StartInfo.FileName = "/usr/bin/dotnet";
                DistributorHostProcess.StartInfo.ArgumentList.Add(hostPath.Replace(".exe", ".dll"));
                foreach (var item in settings.ToArgumentList(null))
                {
                    DistributorHostProcess.StartInfo.ArgumentList.Add(item);
                }
            }
            else
            {
                // On Windows the settings are passed as one argument string.
                DistributorHostProcess.StartInfo.FileName = hostPath;
                DistributorHostProcess.StartInfo.Arguments = settings.ToArguments(null);
            }
            // Redirection requires UseShellExecute to be false. Stdin carries the stop request
            // from Cancel, stdout carries the status lines and stderr is forwarded as is.
            DistributorHostProcess.StartInfo.UseShellExecute = false;
            DistributorHostProcess.StartInfo.RedirectStandardInput = true;
            DistributorHostProcess.StartInfo.RedirectStandardOutput = true;
            DistributorHostProcess.StartInfo.RedirectStandardError = true;
            DistributorHostProcess.OutputDataReceived += ImportProcess_OutputDataReceived;
            DistributorHostProcess.ErrorDataReceived += ImportProcess_ErrorDataReceived;
            // Without EnableRaisingEvents the Exited event is never raised.
            DistributorHostProcess.EnableRaisingEvents = true;
            DistributorHostProcess.Exited += DistributorHostProcess_Exited;
        }

        /// <summary>
        /// Starts the distributor host process.
        /// </summary>
        public void Start(bool killExistingProcesses = true)
        {
            // Stray host instances are killed before the new one starts.
            if (killExistingProcesses)
            {
                CheckOldProcess();
            }

            // The field is null before Init and after Close, and then Start does nothing.
            if (DistributorHostProcess != null)
            {
                DistributorHostProcess.Start();
                // Asynchronous reading can only begin after Start. Calling it earlier throws
                // InvalidOperationException.
                DistributorHostProcess.BeginOutputReadLine();
                DistributorHostProcess.BeginErrorReadLine();
            }
        }

        /// <summary>
        /// Checks for already running distributor host processes.
        /// If a process are running, it will be killed.
        /// </summary>
        private void CheckOldProcess()
        {
            // Process names carry no extension. Command lines are only inspected on Windows, so
            // elsewhere every process with this name is killed.
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(DistributorHostExe.Replace(".exe", "")))
            {
                if (process != null
                    && (!OperatingSystem.IsWindows() || IsBoundToOwnPort(process)))
                {
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// Checks whether the running instance of the distributor host listens on the port this
        /// instance has been configured to use, so instances on other ports are not killed.
        /// </summary>
        /// <param name="process">The process to check.</param>
        /// <returns>true, if the process uses the configured server port; otherwise false.</returns>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private bool IsBoundToOwnPort(System.Diagnostics.Process process)
        {
            // Without settings there is no port to compare, so every process with the host name
            // counts as its own.
            if (_settings == null)
            {
                return true;
            }

            string? commandLine = GetCommandLine(process);
            if (commandLine == null)
            {
                // In case the command line cannot be read (e.g. due to missing permissions),
                // do not risk to kill an unrelated instance.
                return false;
            }

            // Splits on whitespace and drops empty entries. For "Host.exe -serverport 1883", the
            // process matches when ServerPort is 1883. The loop stops one entry early so
            // arguments[i + 1] always exists, and a trailing "-serverport" never matches.
            string[] arguments = commandLine.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < arguments.Length - 1; i++)
            {
                if (arguments[i] == "-serverport")
                {
                    if (arguments[i + 1] == _settings.ServerPort.ToString())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Retrieves the command line a process has been started with.
        /// </summary>
        /// <param name="process">The process to inspect.</param>
        /// <returns>The command line of the process; null, if the command line cannot be read.</returns>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static string? GetCommandLine(System.Diagnostics.Process process)
        {
            try
            {
                // Looks up the command line by the PID. The first row found is returned.
                using var searcher = new ManagementObjectSearcher($"SELECT CommandLine FROM Win32_Process WHERE ProcessId = {process.Id}");
                foreach (ManagementObject managementObject in searcher.Get())
                {
                    using (managementObject)
                    {
                        // A missing command line comes back as null, and the caller then leaves
                        // that process running.
                        return managementObject["CommandLine"] as string;
                    }
                }
            }
            catch (Exception ex) when (ex is ManagementException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                // The command line cannot be retrieved.
            }

            return null;
        }

        /// <summary>
        /// Stops the distributor host process.
        /// </summary>
        public void Cancel()
        {
            // Set first so a Restart running at the same time gives up.
            Interlocked.Exchange(ref _stopping, 1);

            if (DistributorHostProcess != null)
            {
                // Unsubscribed before stopping so the intended exit is not reported as unexpected.
                DistributorHostProcess.Exited -= DistributorHostProcess_Exited;
                if (IsActive)
                {
                    // "X" on stdin asks the host to stop. The host gets 5000 ms to exit and is
                    // then killed. The Process object is kept; only Close releases it.
                    DistributorHostProcess.StandardInput.Write("X");
                    DistributorHostProcess.StandardInput.Flush();
                    if (!DistributorHostProcess.WaitForExit(5000))
                    {
                        DistributorHostProcess.Kill();
                    }
                }
            }
        }

        /// <summary>
        /// Closes the process and clean up.
        /// </summary>
        public void Close()
        {
            // Blocks further restarts before the process object is released.
            Interlocked.Exchange(ref _stopping, 1);
            CloseProcess();
        }

        /// <summary>
        /// Closes the process and cleans up the process object.
        /// </summary>
        private void CloseProcess()
        {
            if (DistributorHostProcess != null)
            {
                try
                {
                    // Reading is cancelled before the handlers are removed so no more lines arrive
                    // during cleanup. It throws when reading never began, for example when Start
                    // was not called.
                    DistributorHostProcess.CancelErrorRead();
                    DistributorHostProcess.CancelOutputRead();
                }
                catch (InvalidOperationException)
                {
                    // The asynchronous read may not be active; cleanup continues.
                }
                DistributorHostProcess.OutputDataReceived -= ImportProcess_OutputDataReceived;
                DistributorHostProcess.ErrorDataReceived -= ImportProcess_ErrorDataReceived;
                DistributorHostProcess.Exited -= DistributorHostProcess_Exited;
                // After this IsActive reports false and PID reports -1.
                DistributorHostProcess.Close();
                DistributorHostProcess.Dispose();
                DistributorHostProcess = null;
            }
        }

        /// <summary>
        /// Restarts the distributor host process with the previously configured settings.
        /// </summary>
        /// <returns>true, if the process has been restarted; otherwise false.</returns>
        public bool Restart()
        {
            // Restart needs the settings and path stored by an earlier Init.
            if (_settings == null || string.IsNullOrWhiteSpace(_hostPath))
            {
                OnErrorOccured(DistributorErrorEventArgs.CreateMessage(ErrorCodeRestartNotInitialized, "Distributor host restart requested before initialization."));
                return false;
            }

            // Once Cancel or Close has run, no restart takes place.
            if (Volatile.Read(ref _stopping) != 0)
            {
                return false;
            }

            // Avoid concurrent restarts of the distributor host process.
            if (Interlocked.CompareExchange(ref _restarting, 1, 0) != 0)
            {
                return false;
            }

            try
            {
                try
                {
                    // A cleanup failure is reported but does not stop the restart. The finally
                    // block drops the reference in every case so Init creates a fresh process.
                    CloseProcess();
                }
                catch (Exception ex)
                {
                    OnErrorOccured(DistributorErrorEventArgs.CreateMessage(ErrorCodeRestartCleanupFailed, "Cleanup of the old distributor host process failed: " + ex.Message));
                }
                finally
                {
                    DistributorHostProcess = null;
                }

                try
                {
                    // Checked again because Cancel or Close may have run during cleanup.
                    if (Volatile.Read(ref _stopping) != 0)
                    {
                        return false;
                    }

                    Init(_settings, _hostPath);
                    // Kills other instances that may still be running. On Windows this applies
                    // only to instances on the configured port.
                    Start(killExistingProcesses: true);
                }
                catch (Exception ex)
                {
                    OnErrorOccured(DistributorErrorEventArgs.CreateMessage(ErrorCodeRestartFailed, "Distributor host restart failed: " + ex.Message));
                    return false;
                }

                OnMessageReceived(DistributorMessageEventArgs.CreateMessage("Distributor host process restarted."));
                return true;
            }
            finally
            {
                // Released on every path, including early returns and exceptions.
                Interlocked.Exchange(ref _restarting, 0);
            }
        }

        /// <summary>
        /// Invoked when the distributor host process exits. The event is only forwarded to the
        /// subscriber if the process exits unexpectedly.
        /// </summary>
        private void DistributorHostProcess_Exited(object? sender, EventArgs e)
        {
            // Only reached for unexpected exits, because Cancel and CloseProcess unsubscribe
            // first. The field may already be null, and ExitCode may throw, so both fall back to
            // "unknown".
            string exitCode;
            try
            {
                exitCode = DistributorHostProcess?.ExitCode.ToString() ?? "unknown";
            }
            catch (InvalidOperationException)
            {
                exitCode = "unknown";
            }

            OnErrorOccured(DistributorErrorEventArgs.CreateMessage(ErrorCodeProcessExitedUnexpectedly, "Distributor host process exited unexpectedly (ExitCode=" + exitCode + ")."));

            // Raised after the error so subscribers see the error first.
            ProcessExited?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Invoked when the distributor host process has some error info to tell.
        /// </summary>
        private void ImportProcess_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // A null Data value marks the end of the stream and is not forwarded.
            if (e.Data != null)
            {
                OnProcessErrorOccured(e);
            }
        }

        /// <summary>
        /// Invoked when the distributor host process has some output info to tell.
        /// </summary>
        private void ImportProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e.Data != null)
            {
                // Only lines with one of these case-sensitive prefixes, including the trailing
                // space, are forwarded. All other lines are dropped.
                if (e.Data.StartsWith("Status: "))
                {
                    OnStatusChanged(e.Data);
                }
                else if (e.Data.StartsWith("Error: "))
                {
                    // The whole line, prefix included, is handed to Parse.
                    OnErrorOccured(e.Data);
                }
                else if (e.Data.StartsWith("Msg: "))
                {
                    OnMessageReceived(e.Data);
                }
            }
        }

        /// <summary>
        /// Raises the see <see cref="StatusChanged"/> event.
        /// </summary>
        /// <param name="data">Informational data.</param>
        protected void OnStatusChanged(string data)
        {
            // Handlers raised from the output callbacks run on the process reader thread, not on
            // the thread that started the process.
            StatusChanged?.Invoke(this, DistributorStatusEventArgs.Parse(data));
        }

        /// <summary>
        /// Raises the see <see cref="ErrorOccured"/> event.
        /// </summary>
        /// <param name="data">Informational data.</param>
        protected void OnErrorOccured(string data)
        {
            ErrorOccured?.Invoke(this, DistributorErrorEventArgs.Parse(data));
        }

        /// <summary>
        /// Raises the see <see cref="MessageReceived"/> event.
        /// </summary>
        /// <param name="data">Informational data.</param>
        protected void OnMessageReceived(string data)
        {
            MessageReceived?.Invoke(this, DistributorMessageEventArgs.Parse(data));
        }

        /// <summary>
        /// Raises the see <see cref="ProcessErrorOccured"/> event.
        /// </summary>
        /// <param name="data">Informational data.</param>
        protected void OnProcessErrorOccured(DataReceivedEventArgs e)
        {
            ProcessErrorOccured?.Invoke(this, e);
        }
    }
}
