using System;

namespace TwinCAT.UIFramework
{
	/// <summary>
	/// Event arguments that that refer to changes in availability of collections of document editors.
	/// </summary>
	public class EditorsChangedEventArgs : EventArgs
	{
		EditorsChangedEventReason _reason;
		EditorCollection _editors;

		/// <summary>
		/// Initializes the class.
		/// </summary>
		/// <param name="reason">The high level reason for this event.</param>
		/// <param name="editors">Editor availability regarding this collection should have changed.</param>
		public EditorsChangedEventArgs(EditorsChangedEventReason reason, EditorCollection editors)
		{
			_reason = reason;
			_editors = editors;
		}

		/// <summary>
		/// Gets the high level reason for this event.
		/// </summary>
		public EditorsChangedEventReason Reason
		{
			get { return _reason; }
		}

		/// <summary>
		/// Gets the editors that became available/unavailable.
		/// </summary>
		public EditorCollection Editors
		{
			get { return _editors; }
		}
	}
}
