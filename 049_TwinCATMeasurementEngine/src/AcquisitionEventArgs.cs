/*
 * Pairs the engine member an acquisition is requested for with a settable Acquisition slot.
 */
namespace TwinCAT.Measurement.Engine
{    
    internal class AcquisitionEventArgs 
    {
        internal AcquisitionEventArgs(IEngineMember target)
        {
            Target = target;
        }

        internal EngineAcquisition Acquisition { get; set; }
        internal IEngineMember Target { get; }
    }
}
