/*
 * Starts the distributor program built next to the tests through the host handler and follows its
 * status events. On a free port the program goes online and stops on Cancel. On a port held by a
 * listener it reports an error and ends by itself. Two further tests need no running program: user
 * passwords containing '|' and '#' survive the round trip through the argument list, and Cancel
 * before Start leaves the handler inactive.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Distributor;
using Xunit;

namespace TF3520.Tests.Mqtt
{
    /// <summary>005 DistributorHostHandler starting the built distributor program (040).</summary>
    public class DistributorHostHandlerTests
    {
        static async Task<DistributorStatus> StartAndWaitForStatus(DistributorHostHandler handler, int port)
        {
            var settings = new DistributorSettings { ServerName = "127.0.0.1", ServerPort = port };
            settings.User.Add(("u", "p"));
            var status = new TaskCompletionSource<DistributorStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Initialize is skipped, so the task completes with the first status after start, such
            // as Online or Error.
            handler.StatusChanged += (s, e) => { if (e.Status != DistributorStatus.Initialize) status.TrySetResult(e.Status); };
            handler.Init(settings, Path.Combine(AppContext.BaseDirectory, DistributorHostHandler.DistributorHostExe));
            handler.Start(false);
            // The program gets 30 s to report a status; if it reports none, a TimeoutException
            // fails the test.
            return await status.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        [Fact]
        public async Task StartsTheDistributorAndStopsIt()
        {
            var handler = new DistributorHostHandler();
            try
            {
                Assert.Equal(DistributorStatus.Online, await StartAndWaitForStatus(handler, MqttBroker.FreePort()));
                Assert.True(handler.IsActive);
                handler.Cancel();
                Assert.False(handler.IsActive);
            }
            finally
            {
                // Cancel runs again here so the process is stopped even when an assertion above
                // failed.
                handler.Cancel();
                handler.Close();
            }
        }

        [Fact]
        public async Task PortInUseReportsError()
        {
            // Port 0 lets the operating system pick a free port, and the listener holds it for the
            // whole test so the distributor cannot bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var handler = new DistributorHostHandler();
            try
            {
                Assert.Equal(DistributorStatus.Error, await StartAndWaitForStatus(handler, ((IPEndPoint)listener.LocalEndpoint).Port));
                // The program ends by itself after the error status.
                for (int i = 0; i < 100 && handler.IsActive; i++)
                    await Task.Delay(100);
                // After at most 100 checks 100 ms apart, about 10 s in all, the process must have
                // ended.
                Assert.False(handler.IsActive);
            }
            finally
            {
                handler.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void UserPasswordWithSeparatorsIsReadBackFromTheArgumentList()
        {
            var settings = new DistributorSettings { ServerName = "127.0.0.1", ServerPort = 1883 };
            settings.User.Add(("u", "p|q#r"));
            settings.User.Add(("v", "w"));
            var read = new DistributorSettings();
            // The output of ToArgumentList(null) is parsed back by FromArguments, and both users,
            // separators included, must compare equal.
            read.FromArguments(settings.ToArgumentList(null).ToArray());
            Assert.Equal(settings.User, read.User);
        }

        [Fact]
        public void CancelBeforeStartStopsNothingAndDoesNotThrow()
        {
            var handler = new DistributorHostHandler();
            handler.Init(new DistributorSettings { ServerName = "127.0.0.1", ServerPort = MqttBroker.FreePort() },
                Path.Combine(AppContext.BaseDirectory, DistributorHostHandler.DistributorHostExe));
            handler.Cancel();
            Assert.False(handler.IsActive);
            handler.Close();
        }
    }
}
