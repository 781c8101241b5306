/*
 * Runs a set of store checks concurrently and reports their progress either by redrawing a console
 * table or by raising StatusMessageReceived. StartStorageCheckAsync builds one StoreCheck per
 * settings entry, subscribes to its status event, starts every check, awaits them together, then
 * unsubscribes and reports each final status. IsStandalone, set at the start of that call, decides
 * in all three status handlers whether the console is redrawn or the event is passed on; in
 * standalone mode no event is raised. Each redraw advances the dot and spinner animation one step,
 * so every status message moves the animation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.StorageCheck.Stores;

namespace TwinCAT.Analytics.StorageProvider.StorageCheck
{
    public class StorageCheck
    {
        #region Properties

        /// <summary>
        /// Read once by StartStorageCheckAsync, where each entry becomes one StoreCheck.
        /// </summary>
        public List<StorageCheckSettings> StorageCheckSettingsList { get; set; }
        /// <summary>
        /// Filled by StartStorageCheckAsync in settings order and read by WriteStatus for its rows;
        /// nothing clears it, so a second call adds its checks after those already here.
        /// </summary>
        private List<StoreCheck> StoreChecksList { get; } = new List<StoreCheck>();
        public int ExitCode { get; private set; } = 0;

        private Dictionary<String, StorageCheckStatus> StorageCheckStatusDict { get; set; }
        #endregion

        public StorageCheck(List<StorageCheckSettings> settings)
        {
            StorageCheckSettingsList = settings;
        }

        #region Events
        public event EventHandler<StorageCheckStatusMessageEventArgs> StatusMessageReceived;
        #endregion

        #region ConsoleUI
        // Char waitihng spinner
        private List<string> PendingDots = new List<string> { ".", "..", "...", "....", "....." };
        /// <summary>
        /// Spinner frames shown after the run time, cycled by UpdateConsoleUI.
        /// </summary>
        private List<string> LoadingSpinThing = new List<string> { "-", @"\", "|", "/" };

        /// <summary>
        /// Index into PendingDots; UpdateConsoleUI keeps it in range with a modulo, as it does
        /// SpinState for LoadingSpinThing.
        /// </summary>
        private int DotState = 0;
        private int SpinState = 0;

        #endregion

        #region Private Properties
        /// <summary>
        /// Created in StartStorageCheckAsync before any redraw can happen; WriteStatus prints its
        /// elapsed seconds.
        /// </summary>
        private Stopwatch totalRunTime;

        /// <summary>
        /// Set on each StartStorageCheckAsync call; true means redraw the console, false means
        /// raise StatusMessageReceived.
        /// </summary>
        private bool IsStandalone;
        #endregion

        protected static String GetExecutingPath()
        {
            // Directory of the file of the assembly that contains this code.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Function acts as a Wrapper for CheckConnection
        /// </summary>
        /// <returns></returns>
        public async Task StartStorageCheckAsync(CancellationToken cancellationToken, bool isStandAlone)
        {
            
            // Any exception from building, starting or awaiting the checks is caught and logged as
            // a single error line and not rethrown, so the awaiting caller sees normal completion.
            try
            {
                // Set our "flag"
                IsStandalone = isStandAlone;
                // Timing Control
                totalRunTime = Stopwatch.StartNew();

                List<Task> allTasks = new List<Task>();

                foreach (StorageCheckSettings setting in StorageCheckSettingsList)
                {
                    Logging.LoggingManager.LogLine(new StorageCheckLog("StartStorageCheck", setting.ToString(), Logging.Severity.Verbose, DateTime.Now));

                    // The handler is attached before StartChecks runs, so messages a check raises
                    // from its start on reach this object.
                    StoreCheck currentStorageCheck = StoreCheck.CreateTypeSpecificStoreCheck(setting);
                    // StatusMessages Eventstuff
                    currentStorageCheck.StatusMessageReceived += StoreCheck_StatusMessageReceived;
                    currentStorageCheck.GetStagesToExcecute();

                    StoreChecksList.Add(currentStorageCheck);

                }

                Logging.LoggingManager.LogLine(new StorageCheckLog("StartStorageCheck", $"StorageChecks Count: {StoreChecksList.Count}", Logging.Severity.Verbose, DateTime.Now));
                // Disabled in Managed Mode
                // Render Initial State
                if (IsStandalone)
                {
                    // First frame, drawn before any check has started.
                    UpdateConsoleUI();
                }

                // Initialize all tasks and store tasks in task array
                foreach (var setting in StoreChecksList)
                {
                    // In Background
                    var task = setting.StartChecks();
                    // The task is collected, not awaited, so all checks run at the same time and
                    // are awaited together below.
                    allTasks.Add(task);
                    // In standalone mode this only redraws; in managed mode it tells subscribers
                    // the check is running.
                    OnStatusMessageReceived(setting.ID, StorageCheckStatus.Checking, "Checking...");
                }
                // Disabled in Managed Mode
                // Render initial State (2nd time, because i forced it)
                if (IsStandalone)
                {
                    UpdateConsoleUI();
                }
                // Wait for all tasks (one stopwatch which isnt dependant of Console writer)
                await Task.WhenAll(allTasks);

                // Stop Stopwatch
                totalRunTime.Stop();

                // Here all succeeded Checks / failed Checks
                // Here all status Message Events are Unwired
                foreach (StoreCheck item in StoreChecksList)
                {
                    // Detached before the final reports, so later messages from this check no
                    // longer reach this object.
                    item.StatusMessageReceived -= StoreCheck_StatusMessageReceived;
                    // Each check reports twice: its own last status and message, then Done.
                    OnStatusMessageReceived(item.ID, item.Status, item.CurrentStatusMsg);
                    OnStatusMessageReceived(item.ID, StorageCheckStatus.Done, "All Checks Completed");

                    // Error and Failed are logged as errors and Successfull as info; any other
                    // status is not logged here.
                    if (item.Status == StorageCheckStatus.Error || item.Status == StorageCheckStatus.Failed)
                    {
                        // This should already be logged within a CheckObject
                        Logging.LoggingManager.LogLine(new StorageCheckLog("StartStorageCheck", $"{item.StoreName} Failed with Status: {item.Status} with Message: {item.CurrentStatusMsg}", Logging.Severity.Error, DateTime.Now));
                    }
                    if (item.Status == StorageCheckStatus.Successfull)
                    {
                        Logging.LoggingManager.LogLine(new StorageCheckLog("StartConnectionCheck", $"{item.StoreName} Finished with Status: {item.Status} with Message: {item.CurrentStatusMsg}", Logging.Severity.Info, DateTime.Now));
                    }
                }

                // Conslusion // Event for Managed So Slave can inform Clients
                Logging.LoggingManager.LogLine(new StorageCheckLog("StartStorageCheck", "All Checks completed", Logging.Severity.Verbose, DateTime.Now));

            }
            catch (Exception)
            {
                Logging.LoggingManager.LogLine(new StorageCheckLog("StartStorageCheck", "An error Occured during a check-opperation", Logging.Severity.Error, DateTime.Now));
            }
            
            
        }

        #region ConsolePrinting
        /// <summary>
        /// Func which does the Console printing
        /// </summary>
        /// <param name="dots">Animation-Step-Input</param>
        /// <param name="spin">Animation-Step-Input</param>
        private void WriteStatus(string dots, string spin)
        {
            // Name and status cells are padded to 64 characters and longer text is not cut; a
            // 4-character name gets 60 spaces.
            int maxcellLegth = 64; // inbetween Rows
            // Moving the cursor to the top-left makes each frame overwrite the last instead of
            // scrolling.
            Console.CursorTop = 0;
            Console.CursorLeft = 0;

            string EmptyCell = new string(' ', 50);
            StringBuilder tmposBuilder = new StringBuilder();
            tmposBuilder.Append($"Store {EmptyCell} |Status {EmptyCell}"); 
            Console.WriteLine(tmposBuilder.ToString());
            Console.WriteLine("------------------------------");
            foreach (StoreCheck i in StoreChecksList)
            {
                string sname = i.StoreName;
                if (sname.Length < maxcellLegth)
                {
                    sname += new String(' ', maxcellLegth - sname.Length);
                }
                // compute status text + dots marker
                string status = i.Status.ToString();
                // Only pending rows get the dots, added before padding: "Pending" plus "..." is 10
                // characters, then 54 spaces.
                if (i.Status == StorageCheckStatus.Pending) { status += dots; }
                if (status.Length < maxcellLegth)
                {
                    status += new String(' ', maxcellLegth - status.Length);
                }

                // Colorize partiall
                Console.Write(sname +"|");
                // Statuses with no case here, such as Checking or Done, have only the name cell
                // and separator written; colored cases reset to White, not to the console's
                // earlier color.
                switch (i.Status)
                {
                    case StorageCheckStatus.Initializing:
                        {
                            Console.Write(status + '\n');
                            break;
                        }
                    case StorageCheckStatus.Pending:
                        {
                            Console.ForegroundColor = ConsoleColor.Gray;
                            Console.Write(status + '\n');
                            Console.ForegroundColor = ConsoleColor.White;
                            break;
                        }
                    case StorageCheckStatus.Error:
                        {
                            Console.ForegroundColor = ConsoleColor.DarkRed;
                            Console.Write(status + '\n');
                            Console.ForegroundColor = ConsoleColor.White;
                            break;
                        }
                    case StorageCheckStatus.Successfull:
                        {
                            Console.ForegroundColor = ConsoleColor.Green;
                            Console.Write(status + '\n');
                            Console.ForegroundColor = ConsoleColor.White;
                            break;
                        }
                    case StorageCheckStatus.Failed:
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.Write(status + '\n');
                            Console.ForegroundColor = ConsoleColor.White;
                            break;
                        }
                }
            }
            
            Console.WriteLine("------------------------------");
            // Seconds with two decimals, followed by the current spinner frame.
            Console.WriteLine($"Running for {totalRunTime.Elapsed.TotalSeconds:F2}s    {spin}");
            Console.WriteLine("------------------------------");
            Console.WriteLine("Status Messages");
            StringBuilder finaloutputBuilder = new StringBuilder();
            foreach (StoreCheck item in StoreChecksList)
            {
                finaloutputBuilder.Append($"\n[{item.StoreName}]:\n");
                string lastmsg = item.CurrentStatusMsg;
                // When there are at least two messages, the last one is padded to the length of
                // the second-to-last entry, so a shorter line covers what the previous frame
                // printed there: 30 then 12 characters gives 18 spaces.
                if (item.StatusMessages.Count > 1 && lastmsg.Length < item.StatusMessages[item.StatusMessages.Count - 2].Length)
                {
                    lastmsg += new string(' ', item.StatusMessages[item.StatusMessages.Count - 2].Length - lastmsg.Length);
                }

                finaloutputBuilder.Append($"{lastmsg}\n------------------------------");
            }

            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(finaloutputBuilder.ToString());
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Draws one frame and then advances both indexes; dots repeat every 5 calls and the
        /// spinner every 4, so DotState 4 goes back to 0.
        /// </summary>
        private void UpdateConsoleUI()
        {
            // Animation-Steps for Console UI
            WriteStatus(PendingDots[DotState], LoadingSpinThing[SpinState]);
            // Animate
            DotState = (DotState + 1) % PendingDots.Count;
            SpinState = (SpinState + 1) % LoadingSpinThing.Count;

        }
        #endregion


        // for external usage - Managed
        protected void OnStatusMessageReceived(String target, StorageCheckStatus status, String message)
        {
            // Only Rerender standalone
            if (IsStandalone)
            {
                // In standalone mode the arguments are dropped; the redraw reads the current state
                // of the checks. This overload and the Guid one differ only in the type of target.
                UpdateConsoleUI();
                return;
            }
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(target, status, message));
        }

        // for external usage - Managed
        protected void OnStatusMessageReceived(Guid target, StorageCheckStatus status, String message)
        {
            // Only Rerender standalone
            if (IsStandalone)
            {
                UpdateConsoleUI();
                return;
            }
            // Same as the string overload, for checks identified by their ID.
            StatusMessageReceived?.Invoke(this, new StorageCheckStatusMessageEventArgs(target, status, message));
        }

        // forward to managed (or has todo for Console update)
        private void StoreCheck_StatusMessageReceived(object sender, StorageCheckStatusMessageEventArgs e)
        {
            // Only Rerender standalone
            if (IsStandalone)
            {
                UpdateConsoleUI();
                return;
            }
            // Forwards the StoreCheck as sender, where OnStatusMessageReceived passes this object.
            StatusMessageReceived?.Invoke(sender, e);
        }

    }
}
