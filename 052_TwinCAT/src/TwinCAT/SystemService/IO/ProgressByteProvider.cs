using System.Globalization;
using TwinCAT.Core;

namespace TwinCAT.SystemService.IO
{
    /// <summary>
    /// Reports the progress of a byte transfer to a progress provider: the status text with the bytes
    /// done (and the total where it is known; a negative length means unknown) and the percentage.
    /// </summary>
    internal class ProgressByteProvider
    {
        private readonly string _text;
        private readonly IProgressProvider? _progress;
        private long _position;
        private long _length;

        public ProgressByteProvider(string text, long position, long length, IProgressProvider? progress)
        {
            _text = text;
            _progress = progress;
            SetPosition(position, length);
        }

        public void SetPosition(long position, long length)
        {
            _position = position;
            _length = length;
            Update();
        }

        public void Update()
        {
            if (_progress == null)
            {
                return;
            }
            _progress.Status = _length >= 0
                ? string.Format(CultureInfo.CurrentCulture, "{0} ({1}/{2} bytes)", _text, _position, _length)
                : string.Format(CultureInfo.CurrentCulture, "{0} ({1} bytes)", _text, _position);
            if (_length > 0)
            {
                _progress.ProgressPercentage = 100.0 * _position / _length;
            }
        }

        public void SetFinished()
        {
            if (_progress != null)
            {
                _progress.ProgressPercentage = 100;
            }
        }
    }
}
