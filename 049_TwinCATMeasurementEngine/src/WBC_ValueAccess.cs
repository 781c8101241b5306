/*
 * Text forms of the two ValueAccess modes, spelled the same as the enum members.
 */
namespace TwinCAT.Measurement.Engine
{
    static class WBC_ValueAccess
    {
        public const string NORMAL = "Normal";
        public const string READONWRITE = "ReadOnWrite";
    }
}
