/*
 * Turns an EcState value into display text from resource strings, reading it as a ushort bit
 * field. ToString reads the low four bits as the state. ErrorString reads everything above them as
 * error information. Neither method keeps state, so both can be called in any order.
 */
using System;

using EtherCAT;

namespace TwinCAT.SystemService
{
    /// <summary>
    /// Converts EtherCAT states to text.
    /// </summary>
    public class EcOperationalStateConverter
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public EcOperationalStateConverter()
        { }


        /// <summary>
        /// Converts the error part of an EcState to its string equivalent.
        /// </summary>
        /// <param name="nState">The state.</param>
        /// <returns>Returns the error as string.</returns>
        static public String ErrorString(EcState nState)
        {
            string error = string.Empty;

            // Only bits above the low nibble count as errors, so a value whose upper twelve bits
            // are all clear, such as 0x0008, gives EcState_NoError.
            if (((ushort)nState & 0xFFF0) > 0)
            {
                // Bits 0x0010 to 0x00F0 take precedence over the port bits. Among them 0x40 beats
                // 0x20, which beats 0x10, and 0x0080 alone leaves the result empty.
                if (((ushort)nState & 0x00F0) > 0)
                {
                    if (((ushort)nState & 0x0040) > 0)
                    {
                        error = Properties.Resources.EcState_InitializationError;
                    }
                    else if (((ushort)nState & 0x0020) > 0)
                    {
                        error = Properties.Resources.EcState_InvalidProductRead;
                    }
                    else if (((ushort)nState & 0x0010) > 0)
                    {
                        error = Properties.Resources.EcState_SlaveError;
                    }
                }
                else if (((ushort)nState & 0xFF00) > 0)
                {
                    // The first set bit from 0x1000 to 0x8000 picks one port as a prefix, and any
                    // further port bits are ignored.
                    if (((ushort)nState & 0x1000) > 0)
                    {
                        error = Properties.Resources.EcState_PortA + ": ";
                    }
                    else if (((ushort)nState & 0x2000) > 0)
                    {
                        error = Properties.Resources.EcState_PortB + ": ";
                    }
                    else if (((ushort)nState & 0x4000) > 0)
                    {
                        error = Properties.Resources.EcState_PortC + ": ";
                    }
                    else if (((ushort)nState & 0x8000) > 0)
                    {
                        error = Properties.Resources.EcState_PortD + ": ";
                    }

                    // The reason comes from the lowest set bit from 0x0100 to 0x0800. For example,
                    // 0x2208 gives EcState_PortB, ": " and EcState_LinkError. Without a reason bit
                    // only the prefix remains, and without a port bit only the reason.
                    if (((ushort)nState & 0x0100) > 0)
                    {
                        error += Properties.Resources.EcState_NotPresent;
                    }
                    else if (((ushort)nState & 0x0200) > 0)
                    {
                        error += Properties.Resources.EcState_LinkError;
                    }
                    else if (((ushort)nState & 0x0400) > 0)
                    {
                        error += Properties.Resources.EcState_MissingLink;
                    }
                    else if (((ushort)nState & 0x0800) > 0)
                    {
                        error += Properties.Resources.EcState_UnexpectedLink;
                    }
                }
            }
            else
            {
                error = Properties.Resources.EcState_NoError;
            }
            return error;
        }

        /// <summary>
        /// Converts an EcState to its string equivalent.
        /// </summary>
        /// <param name="nState">The state.</param>
        /// <returns>Returns the state as string.</returns>
        static public String ToString(EcState nState)
        {
            string state = string.Empty;
            // The low bits are checked in ascending order, so the lowest set bit wins. For
            // example, 0x000A yields EcState_PreOp, and a value with none of 0x1 to 0x8 set yields
            // EcState_None.
            if (((ushort)nState & 0x0001) > 0)
            {
                state = Properties.Resources.EcState_Init;
            }
            else if (((ushort)nState & 0x0002) > 0)
            {
                state = Properties.Resources.EcState_PreOp;
            }
            else if (((ushort)nState & 0x0004) > 0)
            {
                state = Properties.Resources.EcState_SafeOp;
            }
            else if (((ushort)nState & 0x0008) > 0)
            {
                state = Properties.Resources.EcState_Op;
            }
            else
            {
                state = Properties.Resources.EcState_None;
            }
            return state;
        }
    }

}
