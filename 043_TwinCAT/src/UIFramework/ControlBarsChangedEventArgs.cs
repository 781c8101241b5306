using System;
using System.Windows.Forms;

namespace TwinCAT.UIFramework
{
	/// <summary>
	///	Event that indicates a change in the availability of a collection of controlbars.
	/// </summary>
	public class ControlBarsChangedEventArgs : EventArgs
	{
		ControlBarsChangedReason _reason;
		ControlBarCollection _coll;

		/// <summary>
		/// The collection is stored by reference and not copied, so handlers see any later changes
		/// made to it.
		/// </summary>
		public ControlBarsChangedEventArgs(ControlBarsChangedReason reason, ControlBarCollection controlBars)
		{
			_reason = reason;
			_coll = controlBars;
		}

		public ControlBarsChangedReason Reason
		{
			get { return _reason; }
		}

		public ControlBarCollection ControlBars
		{
			get { return _coll; }
		}
	}
}
