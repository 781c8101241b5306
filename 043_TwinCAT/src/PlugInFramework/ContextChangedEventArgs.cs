using System;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Class ContextValueChangedEventArgs stores event arguments for context changed events
    /// </summary>
    public class ContextValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Stores the value before the modification.
        /// </summary>
        public readonly object OldValue;
        /// <summary>
        /// Stores the value after the modification.
        /// </summary>
        public readonly object NewValue;
        /// <summary>
        /// The context whose value changed.
        /// </summary>
        public readonly IContext Context;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextValueChangedEventArgs"/> class.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="newValue">The new value.</param>
        /// <param name="oldValue">The old value.</param>
        public ContextValueChangedEventArgs( IContext context, object newValue, object oldValue )
        {
            // The constructor takes newValue before oldValue, the reverse of the field order;
            // callers must pass them in that order.
            this.Context = context;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }

    /// <summary>
    /// Class ContextChangedEventArgs stores event arguments for context changed events
    /// </summary>
    public class ContextChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The context the event refers to.
        /// </summary>
        public readonly IContext Context;
        /// <summary>
        /// Reason for this event.
        /// </summary>
        public readonly ContextChangedEventReason Reason;

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextChangedEventArgs"/> class.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <param name="context">The context.</param>
        public ContextChangedEventArgs( ContextChangedEventReason reason, IContext context )
        {
            this.Context = context;
            this.Reason = reason;
        }
    }

    /// <summary>
    /// ApplicationProjectEventArgs
    /// </summary>
    public class ApplicationProjectEventArgs : EventArgs
    {
        /// <summary>
        /// Name of the project.
        /// </summary>
        public readonly string ProjectName;
        /// <summary>
        /// Reason for this event.
        /// </summary>
        public readonly ApplicationProjectEventReason Reason;
        /// <summary>
        /// Dirty
        /// </summary>
        public readonly bool Dirty;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationProjectEventArgs"/> class.
        /// </summary>
        /// <param name="reason">The reason.</param>
        /// <param name="projectName">Name of the project.</param>
        /// <param name="dirty">if set to <c>true</c> [dirty].</param>
        public ApplicationProjectEventArgs( ApplicationProjectEventReason reason, string projectName, bool dirty )
        {
            // The fields are readonly and set only here, so the event data cannot change after
            // construction.
            this.Reason = reason;
            this.ProjectName = projectName;
            this.Dirty = dirty;
        }
    }
}
