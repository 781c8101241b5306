/*
 * Event data for EcBase.PortCrcErrorChanged: the terminal whose counter changed and the counter
 * value it just read.
 */
using System;


namespace EtherCAT
{

    public class PortCrcErrorChangedEventArgs:EventArgs
    {
        public readonly EcBase Source;
        public readonly EcPortCrcErrorCounter CrcErrorCount;
        public PortCrcErrorChangedEventArgs(EcBase source, EcPortCrcErrorCounter crcErrorCount)
        {
            Source = source;
            CrcErrorCount = crcErrorCount;
        }
    }
}
