namespace TwinCAT.Utilities.UI
{
    using System.Windows.Forms;

    /// <summary>The images of the context menus a plug-in adds, by the context string of the menu item.</summary>
    public interface IContextMenuIcons
    {
        ImageList ContextMenuImageList { get; }

        int GetContextImageIndex(string str);
    }
}
