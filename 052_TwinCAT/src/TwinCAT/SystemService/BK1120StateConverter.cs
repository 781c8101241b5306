/*
 * Describes a ushort state word as text by appending one fragment for each status bit it
 * recognises.
 */
using System;

namespace TwinCAT.SystemService
{
    static class BK1120StateConverter
    {
        static string ToString(ushort nState)
        {
            string str = string.Empty;
            try
            {
                str = "";
                if ((nState & 1) == 1)
                {
                    str = str + "K-Bus error - ";
                }
                if ((nState & 2) == 2)
                {
                    str = str + "Configuration error - ";
                }
                if ((nState & 8) == 8)
                {
                    str = str + "OP ";
                }
                // The bits above the low four are compared as a whole, so only exactly 0x10 or
                // 0x20 match, and 0x30 adds nothing. For example, 0x19 gives "K-Bus error - OP
                // Outputs disabled ".
                if ((nState & ~15) == 0x10)
                {
                    str = str + "Outputs disabled ";
                }
                if ((nState & ~15) == 0x20)
                {
                    str = str + "K-Bus overrun ";
                }
            }
            catch (Exception)
            {
            }
            return str;
        }

    }
}
