using System;

namespace TwinCAT.UIFramework
{
    /// <summary>
    /// Event that indicates a change in the life time of a document.
    /// </summary>
    public class DocumentChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the DocumentChangedReason that indicates what happened to the document.
        /// </summary>
        public readonly DocumentChangedReason Reason;
        /// <summary>
        /// Gets the document that the event refers to.
        /// </summary>
        public readonly IDocument Document;
        /// <summary>
        /// Gets the view that was part of what happened to the document.
        /// </summary>
        public readonly IView View;
        /// <summary>
        /// Gets the document editor the event regard.
        /// </summary>
        public readonly IDocumentEditor Editor;

        /// <summary>
        /// Initializes the class.
        /// </summary>
        /// <param name="reason">High level description of what happened to the document</param>
        /// <param name="document">The document that the event refers to.</param>
        /// <param name="view">The view used of the event, when a document editor was involved.</param>
        /// <param name="editor">The editor involved.</param>
        public DocumentChangedEventArgs(DocumentChangedReason reason, IDocument document, IDocumentEditor editor, IView view)
        {
            this.Reason = reason;
            this.Document = document;
            this.Editor = editor;
            this.View = view;
        }
    }
}
