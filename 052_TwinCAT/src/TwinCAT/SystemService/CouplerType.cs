/*
 * Flag values for coupler types, stored as short.
 */
namespace TwinCAT.SystemService
{
    /// <summary>
    /// Coupler type
    /// </summary>
    [System.Flags]
    public enum CouplerType : short
    {
        BusCoupler = 1,
        FieldbusBoxCompact = 2,
        ServoDrive = 4,
        FS = 8,
        ControlPanel = 16,
        FieldbusCoupler = 32,
        BusController = 256,
        /// <summary>
        /// 256 | 32 gives 288, a composite of BusController and FieldbusCoupler.
        /// </summary>
        FieldbusBoxCoupler = BusController | FieldbusCoupler
    }
}
