/*
 * Holds a process-wide static trace priority level that any caller can read or set; the WriteLine
 * overloads take a message and an optional priority.
 */
namespace TwinCAT.Ads.Internal
{
	internal class Trace
	{
		/// <summary>
		/// Starts at 1 and is shared by all callers.
		/// </summary>
		static int priorityLevel = 1;

		public static int PriorityLevel
		{
			get { return priorityLevel;	}
			set { priorityLevel = value; }
		}

		public static void WriteLine(string message)
		{
		}

		public static void WriteLine(string message, int priority)
		{
		}
	}
}
