namespace TwinCAT.UIFramework
{
    using System;

    /// <summary>
    /// Event data that tells listeners why documents changed and which editors, documents and views
    /// were involved. Instances are immutable: each value is set once in the constructor and
    /// exposed only through a getter.
    /// </summary>
    public class DocumentsChangedEventArgs : EventArgs
    {
        private DocumentsChangedEventReason _reason;
        private ViewCollection _views;
        private DocumentCollection _documents;
        private EditorCollection _editors;

        /// <summary>
        /// Stores the given collection references as they are, without null checks or copies, so
        /// listeners see whatever the caller passed, including null.
        /// </summary>
        public DocumentsChangedEventArgs(DocumentsChangedEventReason reason, EditorCollection editors, DocumentCollection documents, ViewCollection views)
        {
            _reason = reason;
            _editors = editors;
            _documents = documents;
            _views = views;
        }

        /// <summary>
        /// reason for the documents changed event
        /// </summary>
        public DocumentsChangedEventReason Reason
        {
            get { return _reason; }
        }

        /// <summary>
        /// shows which views are referred
        /// </summary>
        public ViewCollection Views
        {
            get { return _views; }
        }

        /// <summary>
        /// shows which document is refered
        /// </summary>
        public DocumentCollection Documents
        {
            get { return _documents; }
        }

        /// <summary>
        /// shows which editors are referred
        /// </summary>
        public EditorCollection Editors
        {
            get { return _editors; }
        }
    }

}
