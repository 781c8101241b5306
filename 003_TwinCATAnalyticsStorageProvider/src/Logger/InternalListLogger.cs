/*
 * Keeps recent log entries in memory as an observable ring buffer of at most MaxLogs items. The
 * constructor registers the logger with LoggingManager at once. Detach removes that registration
 * and Attach restores it, with a LoggerKey of 0 meaning not attached.
 */
using Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider.Logger
{
    public class InternalListLogger : ILogger
    {
        #region constructor
        public InternalListLogger(int maxLogs, params string[] category)
        {
            Logs = new ObservableCollection<InternalLog>();
            MaxLogs = maxLogs;
            Category = category;
            TraceLevel = Severity.VERBOSE;
            Attach();
        }
        #endregion constructor

        #region properties
        public ObservableCollection<InternalLog> Logs { get; }
        public int MaxLogs { get; }
        public int LoggerKey { get; private set; }
        #endregion

        #region public methods

        public void Attach()
        {
            if (LoggerKey == 0)
            {
                LoggerKey = LoggingManager.AttachLogger(this);
            }
        }

        public void Detach()
        {
            if (LoggerKey > 0)
            {
                LoggingManager.DetachLogger(LoggerKey);
                LoggerKey = 0;
            }
        }

        /// <summary>
        /// Next slot to write. It advances with each stored entry and wraps to 0 at MaxLogs.
        /// </summary>
        private int index = 0;

        #endregion public methods

        #region interface ILogger implemenration

        public bool IsOpen => Logs != null;
        public string Name => "Internal List Logger";
        public string[] Category { get; }
        public Logging.Severity TraceLevel { get; set; }

        public bool Open()
        {
            return true;
        }

        public bool Close()
        {
            Logs.Clear();
            return true;
        }

        /// <summary>
        /// Drops entries below VERBOSE. The category check ignores case, and an empty category list
        /// accepts every entry. Example with MaxLogs 3: entries A, B and C fill slots 0 to 2 and
        /// index wraps to 0, then D replaces A, so the collection reads D, B, C rather than arrival
        /// order. Always returns true, even for dropped entries.
        /// </summary>
        public bool Log(ILog log)
        {
            if (log.Severity >= Severity.VERBOSE)
            {
                if (Category.Any(c => c.ToLower() == log.Category.ToLower()) || Category.Length == 0)
                {
                    if (IsOpen)
                    {
                        if (Logs.Count < MaxLogs)
                        {
                            Logs.Add(new InternalLog(log));
                        }
                        else
                        {
                            // Replacing by index raises a Replace change on the
                            // ObservableCollection, so bound views update in place.
                            Logs[index] = new InternalLog(log);
                        }
                        index++;
                        if (index >= MaxLogs)
                        {
                            index = 0;
                        }
                    }
                }
            }
            return true;
        }
        #endregion interface ILogger implemenration
    }
}
