/*
 * Filters trace messages against one shared static priority level before passing them to
 * Debug.WriteLine.
 */
using System.Diagnostics;

namespace TwinCAT.Ads.Internal
{
    internal class AdsTrace
    {
        private static int priorityLevel		= 1;
		public static int PriorityLevel
		{
			get { return AdsTrace.priorityLevel;}
			set	{ AdsTrace.priorityLevel = value; }
		}

		[Conditional("TRACE")]
		public static void WriteLine(string message)
		{
			// Messages without a priority are written only when the level is exactly 1.
			if (AdsTrace.priorityLevel == 1)
			{
				Debug.WriteLine(message);
			}
		}

		[Conditional("TRACE")]
		public static void WriteLine(string message, int priority)
		{
			// A higher level drops more: at level 3, priority 2 is skipped and priority 5 is
			// written.
			if ( AdsTrace.priorityLevel <= priority )
			{
				Debug.WriteLine(message);
			}
		}
    }
}
