/*
 * Holds the settings of a port registration as public fields; the route port marshaller writes all
 * six, narrowing the port number to two bytes.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// A port registered at the router.
    /// </summary>
    public class AmsRegisterPort
    {
        public string m_szPortName = string.Empty;
        public bool m_bFixedPort;
        public int m_port;
        public int m_queueSize;
        public AmsPortType m_portType;
        public AmsPortAttributes m_dwPortAttrib;
    }
}
