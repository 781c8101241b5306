/*
 * Exposes values decoded from an Ethernet upload broadcast: a name from tab 100, the sender's IP
 * address, and a type and category from tab 0. Tab 0 may arrive as several fragments, which are
 * copied into one 256-word table at their offsets before a word is picked out. Every property
 * recomputes from the stored broadcast on each access, and nothing is cached.
 */
namespace TwinCAT.SystemService
{
    using System;
    using System.Net;

    public class CouplerInfo
    {
        /// <summary>
        /// The only state; each property reads the broadcast's tabs or address again.
        /// </summary>
        private EthernetUploadBroadcast broadcast;

        internal CouplerInfo(EthernetUploadBroadcast broadcast)
        {
            this.broadcast = broadcast;
        }

        public unsafe string Name
        {
            get
            {
                string str = string.Empty;
                // Name stays empty when there is no tab 100 or the tab has no data.
                EthernetUploadBroadcastTab tab = this.GetTab(100);
                if ((tab != null) && (tab.data != null))
                {
                    // dataLength counts 16-bit words, so dataLength 4 copies 8 bytes into a 9-byte
                    // array whose last byte stays zero.
                    sbyte[] destinationArray = new sbyte[(tab.dataLength * 2) + 1];
                    System.Buffer.BlockCopy(tab.data, 0, destinationArray, 0, tab.dataLength * 2);
                    fixed( sbyte* p = destinationArray )
                    {
                        // Reads the copied bytes as a zero-terminated ANSI string. If the data
                        // holds no zero byte, the extra zero byte at the array's end ends it.
                        str = new string(p);
                        str = str.Trim();
                    }
                }
                return str;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                return this.broadcast.outAddr.IPAddress;
            }
        }

        private EthernetUploadBroadcastTab? GetTab(int n)
        {
            // Returns the first tab whose number matches, or null if none does.
            foreach (EthernetUploadBroadcastTab tab in this.broadcast.tabs)
            {
                if (tab.tab == n)
                {
                    return tab;
                }
            }
            return null;
        }

        private ushort[] getArrT0()
        {
            // Words not covered by any tab-0 fragment stay zero, a later fragment overwrites an
            // earlier one where they overlap, and a fragment that runs past word 255 makes CopyTo
            // throw.
            ushort[] destinationArray = new ushort[256];
            foreach (EthernetUploadBroadcastTab tab in this.broadcast.tabs)
            {
                if (tab.tab == 0)
                {
                    tab.data.CopyTo(destinationArray, tab.offset);
                }
            }
            return destinationArray;
        }

        public CouplerType BoxType
        {
            get
            {
                return this.getBoxType();
            }
        }

        private CouplerType getBoxType()
        {
            // Word 0xF6 (246) of the rebuilt table is the coupler type; going through short turns
            // a word above 0x7FFF negative, for example 0x8000 becomes -32768.
            return (CouplerType)((short)this.getArrT0()[0xf6]);
        }

        public CouplerCategory Category
        {
            get
            {
                return this.getBoxCategory();
            }
        }

        private CouplerCategory getBoxCategory()
        {
            // Word 0xF7 (247) is the category, decoded the same way and from a freshly rebuilt
            // table.
            return (CouplerCategory)((short)this.getArrT0()[0xf7]);
        }
    }
}
