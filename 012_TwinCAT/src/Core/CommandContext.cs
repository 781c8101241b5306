using System;

namespace TwinCAT.Core
{
    /// <summary>
    /// Command context.
    /// </summary>
    public class CommandContext
    {
        /// <summary>
        /// Set only by a constructor, so a context never switches between undo and redo after
        /// creation.
        /// </summary>
        bool undo;

        /// <summary>
        /// Flags the command to undo changes to the recent context.
        /// </summary>
        public bool Undo { get { return undo;} }

        /// <summary>
        /// Default constructore.
        /// </summary>
        public CommandContext()
        {
            undo = false;
        }

        /// <summary>
        /// Command with undo/redo flag.
        /// </summary>
        /// <param name="undo">Undo if <see langword="true"/>, redo otherwise.</param>
        public CommandContext(bool undo)
        {
            this.undo = undo;
        }

        /// <summary>
        /// Created lazily on first read and shared by every caller; the check is not locked, so
        /// concurrent first reads may each create an instance.
        /// </summary>
        private static CommandContext s_empty;

        /// <summary>
        /// Static empty context.
        /// </summary>
        public static CommandContext Empty
        {
            get
            {
                if (s_empty == null)
                {
                    s_empty = new CommandContext();
                }
                return s_empty;

            }
        }
    }
}
