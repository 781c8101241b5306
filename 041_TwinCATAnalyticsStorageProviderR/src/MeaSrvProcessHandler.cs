/*
 * Runs the measurement core as a hidden child process and manages its files. Init should come
 * first: it ends a core left from an earlier run, found through a JSON instance file holding that
 * core's process name and id. Init also copies the core files into the local service folder when
 * the executable or repository folder is missing. StartMeasurementServerProcess then writes a
 * fresh JSON server config, launches the executable with that config and a log path, records the
 * new process in the instance file and attaches an AMS server client on port 35200.
 * StopMeasurementServerProcess waits for the process, kills it if needed and deletes the instance
 * file. Results travel as RULE_ENGINE_ERROR codes and through the MeaSrvProcessHandlerMessage
 * event.
 */
using Microsoft.VisualBasic.FileIO;
using Newtonsoft.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    internal class MeaSrvProcessHandler
    {
        /// <summary>
        /// Child process of the current run; null before the first start, after a launch attempt
        /// whose Start never succeeded, and after StopMeasurementServerProcess disposes it.
        /// </summary>
        private Process _Process;
        /// <summary>
        /// Watches the running core over AMS; it is created after each launch and dropped on every
        /// stop that has a process to stop.
        /// </summary>
        private ServerClient? _ServerClient = null;
        /// <summary>
        /// Base time written into the server config; StopMeasurementServerProcess also waits twice
        /// this long, 2 × 10000 = 20000 ms, for its own process to exit.
        /// </summary>
        private uint _ServerBaseTime = 10000;

        #region Paths
        /// <summary>
        /// All generated files (config, instance info, work directory, log) sit together in the
        /// rule engine config folder, apart from the core binaries.
        /// </summary>
        private string MeaSrvConfigPath => Path.Combine(ASPDefinitions.sRuleEngineConfigFolderPath, "RuleEngineServerConfig.json");
        private string MeaSrvProcessInfoPath => Path.Combine(ASPDefinitions.sRuleEngineConfigFolderPath, "RuleEngineInstanceInfo.json");
        private string MeaSrvWorkDirPath => Path.Combine(ASPDefinitions.sRuleEngineConfigFolderPath, "MeasurementCoreWorkDir");
        private string MeaSrvLogFilePath => Path.Combine(ASPDefinitions.sRuleEngineConfigFolderPath, "RuleEngineServerLog.log");

        /// <summary>
        /// Executable inside the local copy of the core; only the file name differs by platform,
        /// with the .exe suffix on Windows.
        /// </summary>
        private string MeaSrvExePath
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Path.Combine(MeaSrvFunctionsInteralPath, "Bin", "TcMeasurementCore.exe");
                }
                else
                {
                    return Path.Combine(MeaSrvFunctionsInteralPath, "Bin", "TcMeasurementCore");
                }
            }
        }
        /// <summary>
        /// Resolves to the Repository folder beneath MeaSrvFunctionsInteralPath; _VerifyCoreFiles
        /// treats its absence like a missing executable.
        /// </summary>
        public string MeaSrvRepositoryFolder => Path.Combine(ASPDefinitions.sServiceFolder, "RuleEngine", "Core", "Repository");
        /// <summary>
        /// Source of the core files that Init copies from; the folder name is spelled with a space
        /// on Windows and without one elsewhere.
        /// </summary>
        private string MeaSrvFunctionsExternalPath
        {
            get
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    return Path.GetFullPath(Path.Combine(ASPDefinitions.sTc3FunctionsPath, "TwinCAT Measurement", "Core"));
                }
                else
                {
                    return Path.GetFullPath(Path.Combine(ASPDefinitions.sTc3FunctionsPath, "TwinCATMeasurement", "Core"));
                }
            }
        }
        /// <summary>
        /// Local destination of that copy; the executable and the repository are resolved beneath
        /// it.
        /// </summary>
        private string MeaSrvFunctionsInteralPath => Path.GetFullPath(Path.Combine(ASPDefinitions.sServiceFolder, "RuleEngine", "Core"));
        private string LocalRuleEngineServiceFolderPath => Path.Combine(ASPDefinitions.sServiceFolder, "RuleEngine");
        #endregion
        /// <summary>
        /// Stays false before the first start and after a stop, when the process object is released.
        /// </summary>
        public bool IsActive => _Process != null && !_Process.HasExited;
        /// <summary>
        /// Returns -1 while no process object exists; StartMeasurementServerProcess keeps one only
        /// once the process has been started.
        /// </summary>
        public int PID
        {
            get
            {
                if (_Process != null)
                    return _Process.Id;
                else
                    return -1;
            }
        }
        public Version MeasurementCoreVersion
        {
            get
            {

                if (_GetServerVersion(out FileVersionInfo versionInfo) == RULE_ENGINE_ERROR.ERROR_OK &&
                    versionInfo?.FileVersion != null)
                    return new Version(versionInfo.FileVersion);
                else
                    return new Version();
            }
        }
        /// <summary>
        /// Carries every information, warning and error this handler reports; when nothing is
        /// subscribed, the messages are dropped.
        /// </summary>
        public event EventHandler<RuleEngineMessageArgs>? MeaSrvProcessHandlerMessage;

        /// <summary>
        /// Raised only when the core exits while the handler is still subscribed, so not during
        /// StopMeasurementServerProcess, which unsubscribes first.
        /// </summary>
        public event EventHandler? ProcessExit;


        #region public
        public MeaSrvProcessHandler()
        {

        }

        /// <summary>
        /// Prepares the local core before any start. It ends a core left by an earlier run, then
        /// copies the core files when the executable or repository is missing. It returns OK even
        /// if the copy still leaves files missing; StartMeasurementServerProcess re-verifies them
        /// and reports that case.
        /// </summary>
        public RULE_ENGINE_ERROR Init()
        {
            //stop if already running
            _CheckOldProcess(out bool processWasRunning);
            // Pauses 200 ms only after a leftover core was actually stopped, before its files are
            // checked or copied over.
            if (processWasRunning)
                Thread.Sleep(200);

            // Checked without messages here, because a missing file is the normal trigger for the
            // copy rather than an error.
            if (_VerifyCoreFiles(false) != RULE_ENGINE_ERROR.ERROR_OK)
            {
                try
                {
                    FileSystem.CopyDirectory(MeaSrvFunctionsExternalPath, MeaSrvFunctionsInteralPath);
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not copy files of measurement core", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_FILES_NOT_COPIED, ex));
                    return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_NOT_COPIED;
                }
                try
                {
                    // Outside Windows the copied tree gets explicit modes so that the executable
                    // can be launched; a failure here is only a warning, and Init still returns
                    // OK.
                    if (OperatingSystem.IsWindows() == false)
                    {
                        _SetUnixPermissions(MeaSrvFunctionsInteralPath);
                    }
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not set unix permissions of measurement core", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK, ex));
                }
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        /// <summary>
        /// Applies mode 755 (owner read, write and execute; group and others read and execute) to
        /// the root, then to every subfolder and every file at any depth, so data files become
        /// executable as well.
        /// </summary>
        [UnsupportedOSPlatform("windows")]
        private void _SetUnixPermissions(string rootDirectory)
        {
            File.SetUnixFileMode(rootDirectory,
                UnixFileMode.OtherExecute |
                UnixFileMode.OtherRead |
                UnixFileMode.GroupExecute |
                UnixFileMode.GroupRead |
                UnixFileMode.UserExecute |
                UnixFileMode.UserWrite |
                UnixFileMode.UserRead);
            foreach (var directory in Directory.EnumerateDirectories(rootDirectory, "*", System.IO.SearchOption.AllDirectories))
            {
                File.SetUnixFileMode(directory,
                    UnixFileMode.OtherExecute |
                    UnixFileMode.OtherRead |
                    UnixFileMode.GroupExecute |
                    UnixFileMode.GroupRead |
                    UnixFileMode.UserExecute |
                    UnixFileMode.UserWrite |
                    UnixFileMode.UserRead);
            }
            foreach (var file in Directory.EnumerateFiles(rootDirectory, "*", System.IO.SearchOption.AllDirectories))
            {
                File.SetUnixFileMode(file,
                    UnixFileMode.OtherExecute |
                    UnixFileMode.OtherRead |
                    UnixFileMode.GroupExecute |
                    UnixFileMode.GroupRead |
                    UnixFileMode.UserExecute |
                    UnixFileMode.UserWrite |
                    UnixFileMode.UserRead);
            }
        }
     
        /// <summary>
        /// Runs the start steps in order, each only when the previous one returned OK: verify
        /// files, create the work directory, write the config, read the version, launch. The first
        /// failing code is returned. waitTimeMeasurementServerMS is how long the caller blocks
        /// after launch before the process is checked.
        /// </summary>
        public RULE_ENGINE_ERROR StartMeasurementServerProcess(int waitTimeMeasurementServerMS = 3000)
        {
            RULE_ENGINE_ERROR rule_engine_error = RULE_ENGINE_ERROR.ERROR_OK;

            // A server still running from an earlier start is stopped before it is replaced.
            if (IsActive)
                StopMeasurementServerProcess();

            rule_engine_error = _VerifyCoreFiles();
            if (rule_engine_error == RULE_ENGINE_ERROR.ERROR_OK)
                rule_engine_error = _CreateServerWorkDir();
            if (rule_engine_error == RULE_ENGINE_ERROR.ERROR_OK)
                rule_engine_error = _CreateServerConfig();

            FileVersionInfo fileVersionInfo = null;
            if (rule_engine_error == RULE_ENGINE_ERROR.ERROR_OK)
                rule_engine_error = _GetServerVersion(out fileVersionInfo);

            if (rule_engine_error == RULE_ENGINE_ERROR.ERROR_OK)
            {
                bool processStarted = false;
                try
                {
                    // The paths are reported before launch, so they appear even when the start
                    // throws.
                    RaiseMessage(new RuleEngineMessageArgs("MeasurementCore FileName:'" + MeaSrvExePath + "'", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    RaiseMessage(new RuleEngineMessageArgs("MeasurementCore Config Path:'" + MeaSrvConfigPath + "'", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    RaiseMessage(new RuleEngineMessageArgs("MeasurementCore LogFile:'" + MeaSrvLogFilePath + "'", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    _Process = new Process();
                    if (_Process.StartInfo == null)
                    {
                        _Process.StartInfo = new ProcessStartInfo();
                    }
                    _Process.StartInfo.CreateNoWindow = true;
                    _Process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    _Process.StartInfo.UseShellExecute = false;
                    _Process.StartInfo.FileName = MeaSrvExePath ?? "";
                    _Process.StartInfo.Arguments = $"--config=\"{MeaSrvConfigPath}\" --syslog=\"{MeaSrvLogFilePath}\"";
                    // Without EnableRaisingEvents the Exited handler never fires, so an unexpected
                    // exit would go unreported.
                    _Process.EnableRaisingEvents = true;
                    _Process.Exited += _Process_Exited;
                    _Process.Start();
                    processStarted = true;

                    // Blocks the calling thread for the full wait, 3000 ms by default, even if the
                    // core is ready sooner.
                    Thread.Sleep(waitTimeMeasurementServerMS);

                    // The instance file is written only for a core still alive after the wait, so
                    // Init can find and end it on a later run.
                    if (_Process.HasExited == false)
                    {
                        _StoreProcessInfo();
                        if (fileVersionInfo != null && fileVersionInfo.ProductVersion != null)
                            RaiseMessage(new RuleEngineMessageArgs("Using Measurement Core Version'" + fileVersionInfo.ProductVersion.ToString() + "'", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    }

                    // Connects to the port set in the config's AMS address, 35200; a failed
                    // connection is only a warning, and the start still counts as successful.
                    _ServerClient = new ServerClient();
                    _ServerClient.Connect(AmsNetId.LocalHost, 35200);
                    if (_ServerClient.IsConnected == false)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Could not connect server client to watch Measurement Core.", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                    }
                    _ServerClient.AutoDisconnect = true;
                    _ServerClient.ActivateAutoRemove();

                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not start measurement-server-process'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_NOT_STARTED, ex));
                    // A process that did start is kept in _Process, so IsActive, PID and
                    // StopMeasurementServerProcess can still reach it.
                    if (processStarted == false)
                        _Process = null;
                    return RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_NOT_STARTED;
                }
            }

            return rule_engine_error;
        }

        /// <summary>
        /// OK requires both the executable and the repository folder. The executable is checked
        /// first, so only its message appears when both are missing.
        /// </summary>
        private RULE_ENGINE_ERROR _VerifyCoreFiles(bool raiseMessage = true)
        {
            if (File.Exists(MeaSrvExePath) == false)
            {
                if (raiseMessage)
                    RaiseMessage(new RuleEngineMessageArgs("Could not found file '" + MeaSrvExePath + "'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING));
                return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING;
            }
            if (Directory.Exists(MeaSrvRepositoryFolder) == false)
            {
                if (raiseMessage)
                    RaiseMessage(new RuleEngineMessageArgs("Could not found directory '" + MeaSrvRepositoryFolder + "'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING));
                return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        private RULE_ENGINE_ERROR CheckExistingCoreVersion(bool raiseMessage = true)
        {
            _GetServerVersion(out FileVersionInfo versionInfo);

            Version versionToCheck = versionInfo.FileVersion != null ? new Version(versionInfo.FileVersion) : new Version();

            if (versionToCheck.CompareTo(ASPDefinitions.MeasurementCoreProductVersion) < 0)
            {
                if (raiseMessage)
                    RaiseMessage(new RuleEngineMessageArgs($"Measurement core to old. Found version: '{versionToCheck.ToString()}'. Required version: '{ASPDefinitions.MeasurementCoreProductVersion.ToString()}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING));
                else
                {
                    try
                    {
                        {
                            string backupFolderPath = MeaSrvFunctionsInteralPath + "_" + versionToCheck.ToString();
                            Directory.Move(MeaSrvFunctionsInteralPath, backupFolderPath);
                        }
                    }
                    catch (Exception)
                    {
                        return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_NOT_COPIED;
                    }
                }
                return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_TO_OLD;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// The result depends on the directory existing after the attempt, not on CreateDirectory
        /// itself.
        /// </summary>
        private RULE_ENGINE_ERROR _CreateServerWorkDir()
        {
            if (Directory.Exists(MeaSrvWorkDirPath) == false)
            {
                Directory.CreateDirectory(MeaSrvWorkDirPath);
            }
            if (Directory.Exists(MeaSrvWorkDirPath) == true)
                return RULE_ENGINE_ERROR.ERROR_OK;
            else
                RaiseMessage(new RuleEngineMessageArgs("Could not create working directory of measurement server", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_WORKDIR_CREATION));
            return RULE_ENGINE_ERROR.ERROR_SERVER_WORKDIR_CREATION;
        }
        /// <summary>
        /// Rewrites the server config on every start. A leftover file that cannot be deleted only
        /// raises a warning, and the write is still attempted.
        /// </summary>
        private RULE_ENGINE_ERROR _CreateServerConfig()
        {
            if (File.Exists(MeaSrvConfigPath))
            {
                File.Delete(MeaSrvConfigPath);
                if (File.Exists(MeaSrvConfigPath))
                    RaiseMessage(new RuleEngineMessageArgs("Old config of measurement server could not be deleted", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_SERVER_CONFIG_NOT_EMPTY));
            }

            //Create Server Config
            Server server = new Server();
            server.Name = "Engine_StorageProvider_00000000_UM";

            server.WorkDir = MeaSrvWorkDirPath;
            server.Flags = 788;
            // The same base time sets the stop timeout in StopMeasurementServerProcess.
            server.BaseTime = _ServerBaseTime;
            server.Protocol = ProtocolTypes.TMP_AMS;
            // The port in Address, 35200, matches the port StartMeasurementServerProcess connects
            // its ServerClient to.
            server.Ams = new Measurement.Server.Client.Ams() { Flags = 0, QueueSize = 80, BufferSize = 4096, Address = "127.0.0.1.1.1:35200", PortName = "" };
            // Only the AMS protocol is configured; the MQTT and HTTP sections are left null.
            server.Mqtt = null;
            server.Http = null;
            PayloadJsonSerializer payloadJsonSerializer = new PayloadJsonSerializer();

            string jsonString = payloadJsonSerializer.SerializeToString(server, null);
            //Write server config
            File.WriteAllText(MeaSrvConfigPath, jsonString);
            // Success is judged by the file existing afterwards.
            if (File.Exists(MeaSrvConfigPath))
                return RULE_ENGINE_ERROR.ERROR_OK;

            RaiseMessage(new RuleEngineMessageArgs("Could not create config of Measurement Core", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_CONFIG_CREATION));
            return RULE_ENGINE_ERROR.ERROR_SERVER_CONFIG_CREATION;
        }
        /// <summary>
        /// versionInfo stays null when the executable is missing, so callers must check the
        /// returned code or the value before using it.
        /// </summary>
        private RULE_ENGINE_ERROR _GetServerVersion(out FileVersionInfo versionInfo)
        {
            versionInfo = null;
            if (File.Exists(MeaSrvExePath) == true)
            {
                versionInfo = FileVersionInfo.GetVersionInfo(MeaSrvExePath);
            }
            else
                return RULE_ENGINE_ERROR.ERROR_SERVER_FILES_MISSING;
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Records the running core's process name and id as JSON, e.g.
        /// {"ProcessName":"TcMeasurementCore","PID":1234}. A write failure comes back as a code
        /// rather than an exception, and StartMeasurementServerProcess does not check that code.
        /// </summary>
        private RULE_ENGINE_ERROR _StoreProcessInfo()
        {

            try
            {
                MeaSrvProcessInfo exportLine = new MeaSrvProcessInfo()
                {
                    ProcessName = _Process.ProcessName,
                    PID = _Process.Id,
                };

                string jsonString = JsonConvert.SerializeObject(exportLine);

                File.WriteAllText(MeaSrvProcessInfoPath, jsonString);
            }
            catch (Exception)
            {
                return RULE_ENGINE_ERROR.ERROR_SERVER_INFO_NOT_STORED;
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Looks up the process recorded by a previous run. The id alone is not relied on: the
        /// process is stopped only when a live process with that id also has the stored name, since
        /// ids can be reused. An id with no live process ends the check with OK and
        /// processWasRunning false.
        /// </summary>
        private RULE_ENGINE_ERROR _CheckOldProcess(out bool processWasRunning)
        {
            processWasRunning = false;
            if (File.Exists(MeaSrvProcessInfoPath))
            {
                try
                {
                    string jsonString = File.ReadAllText(MeaSrvProcessInfoPath);
                    MeaSrvProcessInfo processInfo = JsonConvert.DeserializeObject<MeaSrvProcessInfo>(jsonString);

                    if (processInfo != null)
                    {
                        Process? process = null;
                        try
                        {
                            // GetProcessById throws ArgumentException when no process has that id,
                            // and this is handled as nothing left running.
                            process = Process.GetProcessById(processInfo.PID);
                        }
                        catch (ArgumentException)
                        {
                            return RULE_ENGINE_ERROR.ERROR_OK;
                        }
                        if (process != null)
                        {
                            if (process.ProcessName == processInfo.ProcessName)
                            {
                                processWasRunning = true;
                                // Passing the process selects the leftover path in
                                // StopMeasurementServerProcess, which waits 0 ms before Kill.
                                return StopMeasurementServerProcess(process);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not stop old MeaCore Process", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_NOT_STOPPED, ex));
                    return RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_NOT_STOPPED;
                }
            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Process raises this on a thread of its own choosing, not on the caller's thread; the
        /// handler reports the exit and forwards it through ProcessExit.
        /// </summary>
        private void _Process_Exited(object? sender, EventArgs e)
        {
            RaiseMessage(new RuleEngineMessageArgs("Measurement Server has stopped unexpectedly. Please check Storage Provider Messages or Server-Log for further information: " + MeaSrvLogFilePath + " '", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_STOPPED_UNEXPECTED));
            ProcessExit?.Invoke(this, e);
        }

        /// <summary>
        /// Stops either this handler's core (when process is null) or a given leftover one. Its own
        /// core gets 2 × _ServerBaseTime = 20000 ms to exit before Kill. A leftover gets 0 ms, so
        /// it is killed at once if still alive. The method always returns ERROR_OK, and failures
        /// show only as messages.
        /// </summary>
        public RULE_ENGINE_ERROR StopMeasurementServerProcess(Process? process = null)
        {
            int maxWaitTimeMeasurementServerShutdownMS = 2 * (int)_ServerBaseTime;
            if (process == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Shutting down Measurement Core.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                process = _Process;
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Shutting down existing Measurement Core.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                maxWaitTimeMeasurementServerShutdownMS = 0;
            }
            if (process != null)
            {
                // Unsubscribed first, so an intended stop is not reported as an unexpected exit
                // and does not raise ProcessExit.
                process.Exited -= _Process_Exited;
                // The client is dropped in both modes, including when a leftover process is passed
                // in.
                if (_ServerClient != null)
                {
                    _ServerClient.Disconnect();
                    _ServerClient = null;
                }
                if (process.HasExited == false)
                {
                    if (process.WaitForExit(maxWaitTimeMeasurementServerShutdownMS) == false)
                    {
                        RaiseMessage(new RuleEngineMessageArgs("Measurement Core Process not stopped automatically.", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                        process.Kill();
                    }
                }
                try
                {
                    process.Dispose();
                    if (process == _Process)
                        _Process = null;

                    // Deleting the instance file keeps the next Init from looking for a process
                    // that no longer exists.
                    if (File.Exists(MeaSrvProcessInfoPath))
                        File.Delete(MeaSrvProcessInfoPath);

                    RaiseMessage(new RuleEngineMessageArgs("Measurement Core shut down.", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not stop Measurement Core Process", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_NOT_STOPPED, ex));
                }

            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread, so an exception thrown by a handler
        /// propagates into the method that raised the message.
        /// </summary>
        protected void RaiseMessage(RuleEngineMessageArgs ruleEngineException)
        {
            MeaSrvProcessHandlerMessage?.Invoke(this, ruleEngineException);
        }

        /// <summary>
        /// Scans the direct subfolders of the RuleEngine service folder, such as Core and renamed
        /// backups like Core_1.2.0.0. Each one whose Bin/TcMeasurementCore.exe has a file version
        /// below version is deleted; e.g. with version 3.1, a folder holding 3.0 is removed.
        /// Folders without that exe are left alone, any error silently ends the scan, and the
        /// result is always OK.
        /// </summary>
        private RULE_ENGINE_ERROR RemoveDepricatedCoreVersions(Version version)
        {
            if (Directory.Exists(LocalRuleEngineServiceFolderPath))
            {
                try
                {
                    string[] directories = Directory.GetDirectories(LocalRuleEngineServiceFolderPath, "*", System.IO.SearchOption.TopDirectoryOnly);
                    if (directories != null)
                    {
                        foreach (string directory in directories)
                        {
                            string exePath = Path.Combine(directory, "Bin", "TcMeasurementCore.exe");
                            if (File.Exists(exePath))
                            {
                                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(exePath);

                                Version versionToCheck = versionInfo.FileVersion != null ? new Version(versionInfo.FileVersion) : new Version();
                                if (versionToCheck.CompareTo(version) < 0)
                                {
                                    Directory.Delete(directory, true);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {

                }

            }
            return RULE_ENGINE_ERROR.ERROR_OK;
        }
        #endregion
    }

    /// <summary>
    /// JSON shape of the instance file written by _StoreProcessInfo and read by _CheckOldProcess;
    /// the empty constructor lets Newtonsoft create the object when reading.
    /// </summary>
    internal class MeaSrvProcessInfo
    {
        public string ProcessName { get; set; }
        public int PID { get; set; }
        public MeaSrvProcessInfo()
        {
        }
    }
}
