/*
 * Drives the search and symbol commands against the shared test router from AdsRouterFixture:
 * broadcast searches answered by its UDP discovery, and symbol reads and writes on the system
 * service port. Each command is built with one SystemServiceContext, run synchronously by Execute
 * with a NullProgress, then checked with ThrowOnError or ProcessingResult. The search tests first
 * point the static AmsConfiguration.UdpDiscoveryPort at the router. The symbol tests change
 * Fingerprint and write the fixture's value back in finally, because the tests of the collection
 * share one router.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TF3520.Tests.Ads;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Ams;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService;
using TwinCAT.SystemService.Commands;
using Xunit;

namespace TF3520.Tests.Tooling
{
    /// <summary>
    /// The broadcast search and the symbol commands (052) against the router's system service (029), which answers the
    /// ADS discovery on its UDP port and serves its symbols.
    /// </summary>
    [Collection(AdsRouterFixture.Collection)]
    public class SearchAndSymbolCommandTests
    {
        /// <summary>
        /// Shared router and system service of the collection; it supplies the discovery port,
        /// NetId, TcVersion and original Fingerprint.
        /// </summary>
        private readonly AdsRouterFixture _fixture;
        private readonly SystemServiceContext _context;

        public SearchAndSymbolCommandTests(AdsRouterFixture fixture)
        {
            _fixture = fixture;
            // Wraps the plug-in's SystemServiceClass singleton, and is passed to every command
            // below.
            _context = new SystemServiceContext(SingletonPlugIn<SystemServiceClass>.GetInstanceOrThrow());
        }

        [Fact]
        public void Search_by_device_name_is_answered_by_the_discovery_of_the_system_service()
        {
            // This is a static setting, so each search test sets it itself instead of relying on
            // the other test having run.
            AmsConfiguration.UdpDiscoveryPort = _fixture.Router.UdpDiscoveryPort;
            // OnlyFirst with a 2 s limit, so the search may end at the first answer.
            using var search = new BroadcastCommand(AmsNetId.Local, "localhost", _context) { OnlyFirst = true, SearchDuration = TimeSpan.FromSeconds(2) };

            search.Execute(new NullProgress());
            // Execute keeps a failure on the command instead of throwing, as the unknown-symbol
            // test shows; ThrowOnError raises it so the test fails on the real error.
            search.ThrowOnError();

            // The discovery's answer carries the system service's version (the local route of the route table has none).
            Assert.Contains(search.ResultTargets, t => t.NetId == _fixture.Router.NetId
                && t is IBroadcastRoute found && found.TcVersion == _fixture.SystemService.TcVersion);
        }

        [Fact]
        public async Task Search_that_cancels_running_broadcasts_replaces_a_running_search()
        {
            AmsConfiguration.UdpDiscoveryPort = _fixture.Router.UdpDiscoveryPort;
            // Nothing answers at this address, so this search runs for its whole duration unless cancelled.
            using var running = new BroadcastCommand(AmsNetId.Local, IPAddress.Parse("198.51.100.7"), _context) { SearchDuration = TimeSpan.FromSeconds(10) };
            // BeginExecute starts the long search without blocking; the cast gives the task that
            // is awaited at the end.
            var first = (Task<CommandResult>)running.BeginExecute(null, new NullProgress());
            // Waits up to 5 s for the static flag to show the first search running, so the second
            // search has something to cancel.
            Assert.True(SpinWait.SpinUntil(() => BroadcastCommand.IsSearchRequestRunning, 5000));

            // CancelRunningBroadcasts lets this search replace the running 10 s search.
            using var search = new BroadcastCommand(AmsNetId.Local, "localhost", _context) { CancelRunningBroadcasts = true, SearchDuration = TimeSpan.FromSeconds(2) };
            search.Execute(new NullProgress());
            search.ThrowOnError();
            Assert.Contains(search.ResultTargets, t => t.NetId == _fixture.Router.NetId);
            // Awaiting the first task lets it finish before its command is disposed at the end of
            // the method.
            await first;
        }

        [Fact]
        public void Symbol_is_written_and_read_back_by_name_and_an_unknown_name_fails()
        {
            // Disposed by hand in finally, after the restoring write that still uses it.
            var session = new AdsSession(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), SessionSettings.Default);
            try
            {
                using (var read = new AdsSymbolReadCommand(session, "AdsServer.Port", Encoding.Default, _context))
                {
                    read.Execute(new NullProgress());
                    read.ThrowOnError();
                    // A read by name yields a typed value: AdsServer.Port as the short 10000.
                    Assert.Equal((short)10000, read.Result);
                }
                var port = (IAdsSymbol)session.SymbolServer.Symbols["AdsServer.Port"];
                // Reads the same symbol by IndexGroup and IndexOffset, with type short and length
                // 2, and expects the same value.
                using (var byIndex = new AdsSymbolReadCommand(session, port.IndexGroup, port.IndexOffset, typeof(short), 2, Encoding.Default, _context))
                {
                    byIndex.Execute(new NullProgress());
                    byIndex.ThrowOnError();
                    Assert.Equal((short)10000, byIndex.Result);
                }
                using (var write = new AdsSymbolWriteCommand(session, "Fingerprint", "written", Encoding.Default, _context))
                {
                    write.Execute(new NullProgress());
                    write.ThrowOnError();
                }
                using (var readBack = new AdsSymbolReadCommand(session, "Fingerprint", Encoding.Default, _context))
                {
                    readBack.Execute(new NullProgress());
                    Assert.Equal("written", readBack.Result);
                }
                using var unknown = new AdsSymbolReadCommand(session, "NoSuchSymbol", Encoding.Default, _context);
                unknown.Execute(new NullProgress());
                // An unknown name does not throw from Execute; the command ends Failed, and its
                // exception message names the symbol.
                Assert.Equal(CommandResult.Failed, unknown.ProcessingResult);
                Assert.Contains("NoSuchSymbol", unknown.Exception!.Message);
            }
            finally
            {
                // Puts the fixture's Fingerprint back, so other tests of the collection see the
                // original value.
                using var restore = new AdsSymbolWriteCommand(session, "Fingerprint", _fixture.SystemService.Fingerprint, Encoding.Default, _context);
                restore.Execute(new NullProgress());
                session.Dispose();
            }
        }

        [Fact]
        public void Symbol_write_by_index_writes_only_the_given_part_of_the_array()
        {
            using var session = new AdsSession(new AmsAddress(AmsNetId.Local, AmsPort.SystemService), SessionSettings.Default);
            var symbol = (IAdsSymbol)session.SymbolServer.Symbols["Fingerprint"];
            // Two bytes more than the symbol, so ByteSize bytes remain after the 2-byte offset
            // passed to the write.
            var value = new byte[2 + symbol.ByteSize];
            // UTF-16 gives 'x' the first two bytes; the rest of the buffer stays zero.
            Encoding.Unicode.GetBytes("xpart").CopyTo(value, 0);
            try
            {
                // Offset 2 and length ByteSize skip the 'x', so only "part" followed by zeros
                // reaches the symbol, and the read by name returns "part".
                using (var write = new AdsSymbolWriteCommand(session, symbol.IndexGroup, symbol.IndexOffset, value, 2, symbol.ByteSize, _context))
                {
                    write.Execute(new NullProgress());
                    write.ThrowOnError();
                }
                using var readBack = new AdsSymbolReadCommand(session, "Fingerprint", Encoding.Default, _context);
                readBack.Execute(new NullProgress());
                Assert.Equal("part", readBack.Result);
            }
            finally
            {
                // Restores the original Fingerprint, whether or not the partial write succeeded.
                using var restore = new AdsSymbolWriteCommand(session, "Fingerprint", _fixture.SystemService.Fingerprint, Encoding.Default, _context);
                restore.Execute(new NullProgress());
            }
        }
    }
}
