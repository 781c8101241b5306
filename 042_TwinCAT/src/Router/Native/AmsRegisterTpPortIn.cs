using System;
using System.Buffers.Binary;
using System.Text;
using TwinCAT.Ads;

namespace TwinCAT.Router.Native
{
    /// <summary>
    /// A port of a remote system (route) registered at the router.
    /// </summary>
    public class AmsRegisterTpPortIn : AmsRegisterPort
    {
        public AmsNetId m_netId = AmsNetId.Empty;
        public bool m_bUnRegister;
    }
}
