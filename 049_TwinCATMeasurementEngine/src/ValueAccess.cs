/*
 * Two value access modes; Normal is zero and therefore the default.
 */
namespace TwinCAT.Measurement.Engine
{
    internal enum ValueAccess
    {
        Normal,
        ReadOnWrite
    }
}
