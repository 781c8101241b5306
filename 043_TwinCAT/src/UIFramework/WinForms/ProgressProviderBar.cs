/*
 * Mirrors an IProgressEventProvider in a WinForms progress bar. Assigning ProgressProvider moves
 * the event subscription from the old provider to the new one and shows the new provider's current
 * percentage at once. After that, each ProgressChanged event updates Value, marshalled to the UI
 * thread where needed. Disposing detaches the provider.
 */
namespace TwinCAT.BaseUI
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using TwinCAT.Core;

    /// <summary>
    /// A progress bar that shows the percentage of its <see cref="ProgressProvider"/>.
    /// </summary>
    public class ProgressProviderBar : ProgressBar
    {
        private IProgressEventProvider _provider;

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IProgressEventProvider ProgressProvider
        {
            get { return _provider; }
            set
            {
                // Unsubscribe first so the old provider no longer updates this bar or holds it;
                // null is allowed and only detaches.
                if (_provider != null)
                {
                    _provider.ProgressChanged -= onProgressChanged;
                }
                _provider = value;
                if (_provider != null)
                {
                    _provider.ProgressChanged += onProgressChanged;
                    show(_provider.ProgressPercentage);
                }
            }
        }

        private void onProgressChanged(object sender, TwinCAT.Core.ProgressChangedEventArgs e)
        {
            // Events may arrive on a worker thread, and BeginInvoke queues show without blocking
            // the sender; without a handle there is nothing to invoke on, so the value is set
            // directly.
            if (this.IsHandleCreated && this.InvokeRequired)
            {
                this.BeginInvoke(new Action<double>(show), e.ProgressPercentage);
            }
            else
            {
                show(e.ProgressPercentage);
            }
        }

        private void show(double percentage)
        {
            // Truncates, then clamps into Minimum..Maximum: with the default 0..100, 99.9 shows 99
            // and 123.5 shows 100.
            this.Value = Math.Max(this.Minimum, Math.Min(this.Maximum, (int)percentage));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.ProgressProvider = null;
            }
            base.Dispose(disposing);
        }
    }
}
