namespace TwinCAT.UIFramework
{
	/// <summary>
	/// Event raised when a document is about to change, or an editor is about to close.
	/// </summary>
	public class DocumentChangingEventArgs : DocumentChangedEventArgs
	{
		/// <summary>
		/// The value starts as false, so the change goes ahead unless a handler sets Canceled to
		/// true.
		/// </summary>
		private bool _cancelled;

		/// <summary>
		/// Gets or sets a value indicating whether the edit is Canceled.
		/// </summary>
		public bool Canceled
		{
			set { this._cancelled = value; }
			get { return this._cancelled; }
		}
		/// <summary>
		/// No cancellation state is taken here, so every instance starts as not cancelled.
		/// </summary>
		public DocumentChangingEventArgs(DocumentChangedReason reason, IDocument document, IDocumentEditor editor, IView view) : base(reason, document, editor, view) { }
	}
}
