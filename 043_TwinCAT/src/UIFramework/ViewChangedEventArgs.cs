using System;

namespace TwinCAT.UIFramework
{
    /// <summary>
    /// Event that indicates a change in the view of a document.
    /// </summary>
    public class ViewChangedEventArgs : EventArgs
    {
		/// <summary>
		/// Gets the reason for the event.
		/// </summary>
		public readonly ViewChangedReason Reason;
        /// <summary>
        /// The document of which a view was changed.
        /// </summary>
        public readonly IDocument Document;
        /// <summary>
        /// Refers to the new or closed view.
        /// </summary>
        public readonly IView View;
        /// <summary>
        /// Initializes the class.
        /// </summary>
        /// <param name="reason">The reason for the event.</param>
        /// <param name="document">The document of which a view was changed.</param>
        /// <param name="view">Refers to the new or closed view.</param>
        public ViewChangedEventArgs(ViewChangedReason reason, IDocument document, IView view)
        {
            this.Reason = reason;
            this.Document = document;
            this.View = view;
        }
    }
}
