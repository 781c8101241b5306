/*
 * Index offsets selecting master counts and the current, requested and internal state.
 */
namespace EtherCAT
{
    enum EcAdsIdxOffMaster : int
    {
        CountSlave = 0,
        CountPort = 0x1,
        CountRouter = 0x2,
        CurrentState = 0x100,
        RequestState = 0x101,
        InternalState = 0x102,
    }
}
