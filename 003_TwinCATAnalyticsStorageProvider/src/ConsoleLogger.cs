/*
 * Prints each log message on the console when its severity is at least TraceLevel, which starts at
 * Information, and its category equals one of the constructor's categories ignoring case; with no
 * categories, every category passes. Open and Close do nothing and return true, and Log returns
 * true whether or not it printed.
 */
using Logging;
using System;
using System.Linq;

namespace TwinCAT.Analytics.StorageProvider
{
    public class ConsoleLogger : ILogger
    {
        public ConsoleLogger(params string[] category)
        {
            this.Category = category;
            this.TraceLevel = Logging.Severity.Information;
        }

        public bool IsOpen
        {
            get { return true; }
        }

        public string Name
        {
            get { return "Console Logger"; }
        }

        public string[] Category
        {
            get;
        }

        public Severity TraceLevel
        {
            get;
            set;
        }

        public bool Open()
        {
            return true;
        }

        public bool Close()
        {
            return true;
        }

        public bool Log(ILog log)
        {
            if (log.Severity >= this.TraceLevel)
            {
                if(this.Category.Any(c => c.ToLower() == log.Category.ToLower()) || this.Category.Length == 0)
                {
                    Console.WriteLine(log.Message);
                }
            }
            return true;
        }
    }
}
