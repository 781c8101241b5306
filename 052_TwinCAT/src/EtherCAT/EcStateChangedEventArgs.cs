/*
 * Carries the master, the slave and the states before and after a change to handlers of a
 * state-change event; every value is set once in the constructor.
 */
using System;

namespace EtherCAT
{
    public class EcStateChangedEventArgs : EventArgs
    {
        public EcStateChangedEventArgs(EcMaster master, EcSlave slave, EcState newState, EcState oldState)
        {
            Master = master;
            Slave = slave;
            NewState = newState;
            OldState = oldState;
        }

        public EcMaster Master { get; }

        public EcSlave Slave { get; }

        public EcState NewState { get; }

        public EcState OldState { get; }
    }
}
