/*
 * Hosts a TcIoTServer from the console until the user asks it to stop. The command-line arguments
 * are loaded into DistributorSettings, which decide whether the server uses certificates and which
 * users it registers. After the server starts, the console input is read one character at a time
 * until end of input or an 'x' arrives, and then the server is stopped. Status, error and trace
 * output is written to the console through the Distributor*EventArgs formatters. The exit code is
 * 0 after a normal run, 1 if the server did not start, and 0xFF if an exception reached Main.
 */
using Logging;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Distributor;

namespace TwinCAT.Analytics.StorageProvider.Distributor
{
    internal class Program
    {
        static TcIoTServer Broker;
        /// <summary>
        /// Set only by the -dbglogger switch. It sends trace events through LoggingManager and
        /// makes Main close the logger before it exits.
        /// </summary>
        static bool DBGLoggerAttached = false;

        static async Task<int> Main(string[] args)
        {
            Console.WriteLine("TwinCAT Analytics Storage Provider Distributor");
            CancellationTokenSource cts = new CancellationTokenSource();
            if (args != null && args.Length > 0)
            {
                // The match ignores case, so "-DbgLogger" also enables the text-file log, which is
                // written next to the executing assembly.
                if (args.Any(a => a.ToLower() == "-dbglogger"))
                {
                    LoggingManager.AttachLogger(new Logging.Logger.Logger_TextFile(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "TESTDistributor.txt", false, new string[] { "DISTRIBUTOR" }));
                    LoggingManager.SetTraceLevel(Severity.UnhandledError | Severity.Error | Severity.Warning | Severity.Verbose | Severity.Information | Severity.Extended, true);
                    DBGLoggerAttached = true;
                }
            }
            int exitCode = 0;

            //set process priority to high to ensure best performance---------------------
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Raising the priority can fail, for example without enough rights. The failure is
                // swallowed, so the process keeps its normal priority and carries on.
                try
                {
                    System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.High;
                }
                catch
                { }
            }
            try
            {
                DistributorSettings settings = new DistributorSettings();
                settings.FromArguments(args);
                if (settings.WithCertificates)
                {
                    Broker = new TcIoTServer(settings.ServerName, settings.ServerPort, settings.CA_Certificate, settings.Cert_Certificate, settings.Key_Certificate, settings.Key_Pwd);
                }
                else
                {
                    Broker = new TcIoTServer(settings.ServerName, settings.ServerPort);
                }

                foreach (var user in settings.User)
                {
                    Broker.AddUser(user.Item1, user.Item2);
                }


                //Start
                OnStatusChanged(DistributorStatus.Initialize, "Initialized and starting");

                // The handler is attached before Start, so trace events raised while the server
                // starts already reach the console.
                Broker.TraceMessageReceived += Broker_TraceMessageReceived;
                await Broker.Start(settings.TraceLog);
                if (Broker.IsStarted)
                {
                    OnStatusChanged(DistributorStatus.Online, "Online and ready");

                    // Nothing here ever cancels cts, so this await ends only on end of input, an
                    // 'x', or an exception inside the read loop.
                    await CheckForCancelation(cts.Token);

                    // The handler is detached before Stop, so trace events raised during shutdown
                    // are not printed.
                    Broker.TraceMessageReceived -= Broker_TraceMessageReceived;
                    await Broker.Stop();
                }
                else
                {
                    OnStatusChanged(DistributorStatus.Error, "Not started");
                    exitCode = 1;
                }
            }
            catch (Exception ex)
            {
                // The same value, 0xFF, is used as both the reported error code and the process
                // exit code.
                OnErrorOccured(0xFF, ex.Message);
                OnStatusChanged(DistributorStatus.Error, "Main Exception");
                exitCode = 0xFF;
            }

            if (DBGLoggerAttached)
                LoggingManager.Close();


            Console.WriteLine("End");
            return exitCode;
        }

        static Task<bool> CheckForCancelation(CancellationToken ct)
        {
            return Task.Run(async () =>
            {
                bool cancelReceived = false;
                // Any exception, including cancellation of the read, ends the loop silently. The
                // task then returns the current value of cancelReceived.
                try
                {
                    // Each read takes exactly one character, so the Enter key's newline is handled
                    // as its own character on a later pass.
                    var chars = new char[1];
                    Memory<char> buffer = new Memory<char>(chars);
                    do
                    {
                        int cnt = await Console.In.ReadAsync(buffer, ct);
                        if (!ct.IsCancellationRequested)
                        {
                            // A count of 0 means the input stream has ended, and this is treated
                            // the same as an exit request.
                            if (cnt == 0)
                            {
                                cancelReceived = true;
                            }
                            else if (chars[0] == 'c' || chars[0] == 'C')
                            {
                                if (Broker != null && Broker.IsStarted)
                                {
                                    // Clients are numbered from 1 in the order GetClients yields
                                    // them, for example "Client 1: ..." and "Client 2: ...".
                                    int idx = 1;
                                    await foreach (var item in Broker.GetClients())
                                    {
                                        OnLogMessageReceived(Severity.Information, $"Client {idx++}: {item}");
                                    }
                                }
                            }
                            else
                            {
                                // Any other character resets the flag to false. For the input "x"
                                // followed by Enter, the loop exits on the 'x' before the newline
                                // is ever read.
                                cancelReceived = (chars[0] == 'x' || chars[0] == 'X');
                            }
                        }
                    } while (!cancelReceived && !ct.IsCancellationRequested);
                }
                catch
                { }
                return cancelReceived;
            });
        }

        /// <summary>
        /// With the debug logger on, the raw message goes to the console and the log file.
        /// Otherwise it is prefixed with its severity, as in "Warning | text", and formatted as a
        /// message line.
        /// </summary>
        static void Broker_TraceMessageReceived(object sender, TcIotServerTraceEventArgs e)
        {
            if (DBGLoggerAttached)
            {
                OnLogMessageReceived(e.Severity, e.Message);
            }
            else
            {
                OnMessageReceived($"{e.Severity} | {e.Message}");
            }
        }


        static void OnStatusChanged(DistributorStatus status, string text = null)
        {
            Console.WriteLine(DistributorStatusEventArgs.CreateMessage(status, text));
        }

        static void OnErrorOccured(int errCode, string msg)
        {
            Console.WriteLine(DistributorErrorEventArgs.CreateMessage(errCode, msg));
        }

        static void OnMessageReceived(string msg)
        {
            Console.WriteLine(DistributorMessageEventArgs.CreateMessage(msg));
        }

        /// <summary>
        /// Messages are logged under the tag "DISTRIBUTOR", the same tag passed to the text-file
        /// logger at startup.
        /// </summary>
        static void OnLogMessageReceived(Logging.Severity severity, string msg)
        {
            Console.WriteLine(msg);
            Logging.LoggingManager.LogLine(severity, msg, "", "DISTRIBUTOR", null);
        }
    }
}
