namespace TwinCAT.PlugInFramework
{
	/// <summary>
	/// Event argument dealing with a plugin window.
	/// </summary>
	public class PlugInWindowEventArgs : PlugInEventArgs
	{
		/// <summary>
		/// The same window is also handed to the base class, so both the base and Window refer to
		/// one object.
		/// </summary>
		PlugInWindow _window;

		public PlugInWindowEventArgs(PlugInWindow window)
			: base(window)
		{
			_window = window;
		}

		public PlugInWindow Window
		{
			get { return _window; }
		}
	}
}
