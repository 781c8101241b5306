/*
 * Wraps an array of stream samples in event arguments, so handlers receive a batch of samples with
 * the event.
 */
using System;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.Analytics.StorageProvider.Storage.Process
{
    public class BinaryStreamSampleArgs : EventArgs
    {
        public BinaryStreamSampleArgs(TcIoTStreamSample[] samples)
        {
            // The array is stored by reference without a copy or null check.
            Samples = samples;
        }

        public TcIoTStreamSample[] Samples { get; }
    }
}
