/*
 * Fixed-layout interop record: three strings, each marshalled inline as an 81-character buffer,
 * followed by a boolean value.
 */
using System.Runtime.InteropServices;

namespace EtherCAT
{
    struct EXPRESSIONRESULT
    {
        /// <summary>
        /// ByValTStr counts the terminator in SizeConst, so at most 80 characters survive
        /// marshalling.
        /// </summary>
        [MarshalAs( UnmanagedType.ByValTStr, SizeConst = 81)]
        public string name;           
            
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)]
        public string address;            
               
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 81)]
        public string comment;           
          
        public bool value;
    }
}
