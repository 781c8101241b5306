using TwinCAT.Core;

namespace TwinCAT.Router
{
    /// <summary>
    /// Context of the commands that query an AMS router (<see cref="RouterCommand"/>).
    /// </summary>
    public class RouterCommandContext : CommandContext
    {
        public RouterCommandContext()
        {
        }

        public RouterCommandContext(bool undo) : base(undo)
        {
        }
    }
}
