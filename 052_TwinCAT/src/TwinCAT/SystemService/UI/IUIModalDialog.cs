namespace TwinCAT.Management
{
    using System.Windows.Forms;

    /// <summary>A dialog of a plug-in that the host shows modally.</summary>
    public interface IUIModalDialog
    {
        DialogResult ShowDialog();

        DialogResult ShowDialog(IWin32Window parent);
    }
}
