namespace TwinCAT.Utilities.UI
{
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the wait cursor while it lives (<c>using (new HourGlass())</c>) and restores the cursor it replaced.
    /// </summary>
    public sealed class HourGlass : IDisposable
    {
        private readonly Cursor _previous;

        public HourGlass()
        {
            _previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = _previous;
        }
    }
}
