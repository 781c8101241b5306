namespace TwinCAT.Utilities.UI
{
    using System.Windows.Forms;

    /// <summary>Adds the items of a plug-in's context menu to the strip the host opens.</summary>
    public interface IContextMenuHandler
    {
        /// <summary>Adds the items and returns how many were added.</summary>
        int OnAddContextMenuItems(ContextMenuStrip strip, ToolStripItem[] customItems);
    }
}
