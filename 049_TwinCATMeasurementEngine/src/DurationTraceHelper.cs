/*
 * Times a code section: the stopwatch starts at construction and stops at Dispose, fitting a using
 * block around the section.
 */
using System;
using System.Diagnostics;

namespace TwinCAT.Measurement.Engine
{
    internal class DurationTraceHelper : IDisposable
    {
        private readonly Stopwatch _Stopwatch;
        private readonly string _Text;

        public DurationTraceHelper(string text)
        {
            _Text = text;
            _Stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            _Stopwatch.Stop();
        }
    }
}
