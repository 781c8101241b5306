/*
 * Starts and stops the processes that a storage slave test needs, in a fixed order. The module
 * initializer sets two environment variables, and every child process started later inherits them.
 * StartMaster saves a free internal broker port and brings the master communication online; the
 * slave communication is created from that master. NewStorage saves settings that the slave
 * process loads by their Guid. StartSlave launches the slave through dotnet. Stop asks the slave
 * to end, and whatever happens it then releases the server before the master.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using TF3520.Tests.Mqtt;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using Xunit;

namespace TF3520.Tests.Slave
{
    /// <summary>
    /// The storage slave program as the service starts it: an analytics-file storage saved in the
    /// test data folder, the internal broker (distributor) started by the master communication, and
    /// the process `dotnet Service/<slave>.dll guid commType commSettings` on the master's settings.
    /// </summary>
    static class SlaveProcesses
    {
        /// <summary>
        /// Runs once when the test assembly loads, before any test, so every process started
        /// afterwards sees both variables.
        /// </summary>
        [ModuleInitializer]
        internal static void Init()
        {
            // The runtime of each child dotnet process loads this hook and runs it before the
            // child's Main.
            Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS", Path.Combine(AppContext.BaseDirectory, "TF3520.Tests.StartupHook.dll"));
            // Goes four folders up from the test output folder and then into out, for example from
            // <root>/tests/bin/Debug/net8.0/ to <root>/out. It is made a full path so the child
            // does not depend on its working directory.
            Environment.SetEnvironmentVariable("TF3520_TESTS_OUT_DIR", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "out")));
        }

        internal static async Task<InternalCommunication_Master> StartMaster()
        {
            // The port must be saved before InitInternalCommunication reads the settings; a failed
            // Save fails the test here.
            Assert.True(new ASPConnParamSettings { Internal_Port = MqttBroker.FreePort() }.Save());
            var master = InternalCommunication_Master.GetCommunication(Enums.CommunicationType.InternalMQTTBroker);
            master.InitInternalCommunication();
            // Bounds the wait for the broker to 30 seconds.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
                await master.WaitTillOnline(cts.Token);
            return master;
        }

        /// <summary>An analytics-file storage whose settings the slave reads by its Guid.</summary>
        internal static Guid NewStorage(int maxDuration = 120)
        {
            // Each call gets its own folder from FileStoreJobs.NewFolder, so stores in different
            // tests do not share data.
            var settings = SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings(new StorageSetting_V2
            {
                StoreType = eStoreType.AnalyticsFile,
                StorageConnString = Stores.FileStoreJobs.NewFolder(),
                MaxDuration = maxDuration,
            });
            // The settings must be on disk before a slave starts, because the slave finds them
            // only through the Guid returned here.
            Assert.True(settings.Save());
            return settings.StorageInfos.StorageGUID;
        }

        internal static Process StartSlave(SlaveComm_Server server)
        {
            // Both streams are redirected and read asynchronously with no handlers attached, so
            // the pipes keep draining and the child never blocks on a full buffer.
            var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Argument order is the DLL, then the storage Guid, the communication type and the
            // serialized communication settings.
            startInfo.ArgumentList.Add(Path.Combine(ASPDefinitions.sServiceFolder, StorageSlave_Controller.StorageSlaveExe_name + ".dll"));
            startInfo.ArgumentList.Add(server.StorageGuid.ToString());
            startInfo.ArgumentList.Add(server.communicationType.ToString());
            startInfo.ArgumentList.Add(server.CommunicationSettings);
            var process = Process.Start(startInfo);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Ping 0 shuts the slave down (it stops its cleanup process); a slave that does not end is killed.</summary>
        internal static async Task Stop(Process slave, SlaveComm_Server server, InternalCommunication_Master master)
        {
            // The finally block runs even when the 60 second wait is cancelled, so no slave
            // outlives the test.
            try
            {
                server.SendPing(false);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                await slave.WaitForExitAsync(cts.Token);
            }
            finally
            {
                // Kills the whole process tree, so a cleanup process the slave started ends too.
                if (!slave.HasExited)
                    slave.Kill(entireProcessTree: true);
                // The server is disconnected before the master it was created from.
                await server.Disconnect();
                server.Dispose();
                await master.Disconnect();
                master.Dispose();
            }
        }
    }
}
