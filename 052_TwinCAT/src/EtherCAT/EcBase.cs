using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;

using TwinCAT;
using TwinCAT.Ads;

namespace EtherCAT
{
    /// <summary>
    /// Pack = 1 keeps the marshalled layout byte-aligned so these structs match the raw buffers
    /// they are read from.
    /// </summary>
    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    struct T_MAXSTRING
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string t_maxstring;

        public T_MAXSTRING (string value)
        { t_maxstring = value; }
    }

    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    struct T_AMSNETID
    {
        [MarshalAs (UnmanagedType.ByValTStr, SizeConst = 23)]
        public string t_amsnetid;

        public T_AMSNETID (string value)
        { t_amsnetid = value; }
    }


    [StructLayout (LayoutKind.Sequential, Pack = 1)]
    struct T_AMSPORT
    {
        public UInt16 t_amsport;

        public T_AMSPORT (ushort value)
        { t_amsport = value; }
    }

    public abstract class EcBase
    {

        internal ProductIdentity _identity;
        string _typeIdentifier;
        /// <summary>
        /// Starts as Empty so the first read of PortCrcError raises a change whenever the device
        /// reports a non-empty counter.
        /// </summary>
        private EcPortCrcErrorCounter _currentPortCrcErrorCount = EcPortCrcErrorCounter.Empty;

        private EcBase _portA;
        private EcBase _portB;
        private EcBase _portC;
        private EcBase _portD;

        /// <summary>
        /// Written by derived classes; BufferedState reads it under lock(this), so writers should
        /// take the same lock.
        /// </summary>
        protected internal EcState state;
        public const int DEFAULT_GETSTATE = 500;

      
        protected EcBase ()
        {
        }

        internal EcBase(ProductIdentity ident)
        {
            _identity = ident;
        }

        protected internal abstract void OnGetTopology();

        /// <summary>
        /// Returns the EtherCAT state of the slave.
        /// </summary>
        /// <param name="timeout">as milliseconds to request a new state. After this time a cached state is returned.</param>
        /// <returns>returns the state</returns>
        protected abstract EcState OnGetState(int timeout);

        /// <summary>
        /// Gets the PortCrcError from a terminal.
        /// </summary>
        /// <returns>returns 0 if terminal has no crc error counter.</returns>
        protected internal abstract EcPortCrcErrorCounter getPortCrcErrorCounter();

        /// <summary>
        /// Position of the slave in the EtherCAT topology.
        /// </summary>
        protected int pos = -1;

        /// <summary>
        /// The EtherCAT information of the slave.
        /// </summary>
        /// <value>The EtherCAT information.</value>
        public EcIdentity EtherCATInfo {
            // Passes -1 as the third argument on every call, regardless of the slave's position.
            get
            {
                return new EcIdentity(this.Name, this.PhysicalAddress, -1, this._identity);
            }
        }

        /// <summary>
        /// Gets the position of the Slave in the EtherCAT topology.
        /// </summary>
        /// <value>The position in the EtherCAT topology.</value>
        public int Position
        {
            get
            {
                return this.pos;
            }
        }


        /// <summary>
        /// Returns the name of a device.
        /// Default implementation returns the Type of the device.
        /// </summary>
        /// <value>The name.</value>
        virtual public String Name
        {
            get
            {
                return this.Type; 
            }
        }

        /// <summary>
        /// Gets the vendor ID of the slave.
        /// </summary>
        /// <value>The vendor ID.</value>
        public int VendorId
        {
            get
            {
                return _identity.VendorId;
            }
        }

        /// <summary>
        /// Gets the product ID of the slave.
        /// </summary>
        /// <value>The product code.</value>
        public int ProductCode
        {
            get
            {
                return _identity.ProductCode;
            }
        }

        /// <summary>
        /// Gets the revision number of the slave.
        /// </summary>
        /// <value>The product revision.</value>
        public int ProductRevision
        {
            get
            {
                return _identity.RevisionCode;
            }
        }

        /// <summary>
        /// Gets the serial number of the slave.
        /// </summary>
        /// <value>Serial number.</value>
        public int ProductSerialNumber
        {
            get
            {
                return _identity.SerialNumber;
            }
        }

        /// <summary>
        /// Returns the type of the specified device.
        /// </summary>
        /// <value>The type.</value>
        public string Type
        {
            get
            {
                // The converted type is cached after the first call; a null result is retried on
                // every later access.
                if (_typeIdentifier == null)
                {
                    _typeIdentifier = TwinCAT.Privalix.ProductInfoConverter.Convert(_identity.ProductCode, _identity.RevisionCode, _identity.VendorId);
                }
                if (_typeIdentifier != null) return _typeIdentifier;

                return string.Empty;
            }
        }

        
        /// <summary>
        /// Returns AMS address of the Terminal/Box
        /// </summary>
        /// <value>The address.</value>
        public AmsAddress Address
        {
            get { return addr; }
        }

        /// <summary>
        /// value of the physical layer ADS address
        /// </summary>
        protected AmsAddress addr = AmsAddress.Empty;

        protected bool uninitializedState = true;

        /// <summary>
        /// Returns the physical address of a ECTerminal/Box, excluding KL/EL1xxx.
        /// </summary>
        /// <value>The physical address.</value>
        public int PhysicalAddress
        {
            // Returns the AMS port, the same value as Port.
            get
            {
                return addr.Port;
            }
        }

        /// <summary>
        ///  ADS port
        /// </summary>
        /// <value>The port.</value>
        public int Port
        {
            get
            {
                return addr.Port;
            }
        }

      

        /// <summary>
        /// Gets next connected EcBase Objects as an array of EcBase objects.
        /// The Order of the Objects corresponds to the EtherCAT Ports.
        /// </summary>
        /// <value>The connected slaves.</value>
        public EcBase[] ConnectedSlaves
        {
            get
            {
                // The index in this array is the port number, which getSourceLink casts back to
                // EcPort.
                return new EcBase[] { _portA, _portB, _portC, _portD };
            }
        }

        ///<summary>
        /// Gets the previously connected EtherCAT port.
        /// </summary>
        /// <value>returns <see cref="EcPortLink"/> with the Port and the physical address of the connected Terminal/Box.</value>
        public EcPortLink PreviousPort
        {
            get
            {
                return PreviousOfA;
            }
        }

        /// <summary>
        /// Returns the Terminal/Box connected the Port A of the Terminal/Box.
        /// </summary>
        /// <value>returns <see cref="EcBase"/> object of the connected terminal.</value>
        public EcBase PortA
        {
            get
            {
                return this._portA;
            }
        }

        /// <summary>
        /// Returns a connected Source Ports of A (input terminal reference)
        /// </summary>
        /// <value>The source link of port A.</value>
        public EcPortLink PreviousOfA
        {
            get
            {
                return getSourceLink(this._portA);
            }
        }

        /// <summary>
        /// Finds which port of the neighbour points back to this node; returns null when the
        /// neighbour is null or has no link back. If several ports match, the highest index wins.
        /// </summary>
        private EcPortLink getSourceLink(EcBase connected)
        {
            EcPortLink link = null;
            if (connected != null)
            {
                EcBase[] connectedSlaves = connected.ConnectedSlaves;
                for (int i = 0; i < 4; i++)
                {
                    if (connectedSlaves[i] == this)
                    {
                        link = new EcPortLink((EcPort)i, connected.PhysicalAddress);
                    }
                }
            }
            return link;
        }

        /// <summary>
        /// Returns the Terminal/Box connected the Port B of the Terminal/Box.
        /// </summary>
        public EcBase PortB
        {
            get
            {
                return this._portB;
            }
        }

        /// <summary>
        /// Returns a connected Source Ports of B (input terminal reference)
        /// </summary>
        public EcPortLink PreviousOfB
        {
            get
            {
                return getSourceLink(this._portB);
            }
        }

        /// <summary>
        /// Returns the Terminal/Box connected the Port C of the Terminal/Box.
        /// </summary>
        public EcBase PortC
        {
            get
            {
                return this._portC;
            }
        }

        /// <summary>
        /// Returns a connected Source Ports of C (input terminal reference)
        /// </summary>
        public EcPortLink PreviousOfC
        {
            get
            {
                return getSourceLink(this._portC);
            }
        }

        /// <summary>
        /// Returns the Terminal/Box connected the Port D of the Terminal/Box.
        /// </summary>
        public EcBase PortD
        {
            get
            {
                return this._portD;
            }
        }

        /// <summary>
        /// Returns a connected Source Ports of D (input terminal reference)
        /// </summary>
        public EcPortLink PreviousOfD
        {
            get
            {
                return getSourceLink(this._portD);
            }
        }

        internal void SetPort(EcPort port, EcBase connected)
        {
            // Unknown port values are ignored, leaving all links unchanged.
            switch (port) {
                case EcPort.A :
                    _portA = connected;
                    break;
                case EcPort.B :
                    _portB = connected;
                    break;
                case EcPort.C :
                    _portC = connected;
                    break;
                case EcPort.D :
                    _portD = connected;
                    break;
                default :
                    break;
            }
        }

        /// <summary>
        /// Returns the previous Terminal/Box connected to this terminal.
        /// </summary>
        public EcBase Previous
        {
            get
            {
                return this.PortA;
            }
        }

        /// <summary>
        /// Returns the following Terminal/Box connected the Port B of the Terminal. 
        /// </summary>
        public EcBase NextInternal
        {
            get
            {
                return this.PortB;
            }
        }


        /// <summary>
        /// Returns a list of terminals branched from this terminal over the port C and D.
        /// </summary>
        public IList<EcBase> Branches
        {
            get
            {
                
                // A new list is built on every access, so changes to it do not affect the node's
                // ports.
                List<EcBase> list = new List<EcBase> ();
                if (this.PortC != null)
                {
                    list.Add (this.PortC);
                }
                if (this.PortD != null)
                {
                    list.Add (this.PortD);
                }
                return list;
            }
        }




  
        /// <summary>
        /// Returns the EtherCAT state of the Terminal/Box.
        /// </summary>
        /// <value>The state.</value>
        public EcState State
        {
            get
            {
                return OnGetState(DEFAULT_GETSTATE);
            }
        }


        /// <summary>
        /// Returns the current EtherCAT state of the device.
        /// </summary>
        /// <param name="timeout">Time in milliseconds to request a new device state.
        /// After this time the cached <see cref="BufferedState"/> is returned.</param>
        /// <returns>returns the <see cref="EcState"/> of the ethercat terminal/box.</returns>
        public EcState GetCurrentState(int timeout)
        {
            return OnGetState(timeout);
        }



        /// <summary>
        /// Returns the EtherCAT state of the Terminal/Box.
        /// </summary>
        /// <value>The buffered state.</value>
        public EcState BufferedState
        {
            get
            {
                // The flag is cleared before the request, so a failing first fetch is not retried
                // here and the cached state is returned from then on.
                if (this.uninitializedState)
                {
                    this.uninitializedState = false;
                    OnGetState(DEFAULT_GETSTATE);
                }
                lock (this)
                {
                    return this.state;
                }
            }
        }

        public event EventHandler<EcStateChangedEventArgs> StateChanged;

        /// <summary>
        /// The null check and call read the event twice, so an unsubscribe between them on another
        /// thread can cause a NullReferenceException.
        /// </summary>
        protected virtual void OnStateChanged(EcMaster master, EcSlave slave, EcState newState, EcState oldState)
        {
            if (StateChanged != null)
            {
                StateChanged(this, new EcStateChangedEventArgs(master, slave, newState, oldState));
            }
        }


        /// <summary>
        /// Gets the buffered port CRC error.
        /// The Buffered Port Crc Errror is not requested at TwinCAT Runtime,
        /// it just returns the last buffered value.
        /// </summary>
        /// <value>The port CRC error.</value>
        public EcPortCrcErrorCounter BufferedPortCrcError
        {
            get
            {
                return _currentPortCrcErrorCount;
            }
        }


        /// <summary>
        /// Gets the port CRC error.
        /// The Port Crc Error is requested at TwinCAT Runtime.
        /// </summary>
        /// <value>The port CRC error.</value>
        public EcPortCrcErrorCounter PortCrcError {
            get {
                // Each read queries the device and replaces the buffered counter, raising the
                // change event only when the value differs.
                EcPortCrcErrorCounter oldCounter = _currentPortCrcErrorCount;
                _currentPortCrcErrorCount = this.getPortCrcErrorCounter ();

                if (oldCounter != _currentPortCrcErrorCount) {
                    onPortCrcErrorCountChanged (_currentPortCrcErrorCount, oldCounter);
                }

                return _currentPortCrcErrorCount;
            }
        }


        /// <summary>
        /// Raises the port CRC error changed event.
        /// </summary>
        /// <param name="_currentPortCrcErrorCount">The current port crc error count.</param>
        /// <param name="old">Old.</param>
        protected void onPortCrcErrorCountChanged(EcPortCrcErrorCounter _currentPortCrcErrorCount, EcPortCrcErrorCounter old)
        {
            if (PortCrcErrorChanged != null)
            {
                PortCrcErrorChanged(this, new PortCrcErrorChangedEventArgs(this, _currentPortCrcErrorCount));
            }
        }

        /// <summary>
        /// Port CRC error changed events.
        /// </summary>
        public event EventHandler<PortCrcErrorChangedEventArgs> PortCrcErrorChanged;

        /// <summary>
        /// Determines whether the specified <see cref="EcBase"/>s are equal.
        /// </summary>
        /// <param name="o1">The first <see cref="EcBase"/> to compare.</param>
        /// <param name="o2">The second <see cref="EcBase"/> to compare.</param>
        /// <returns>
        ///   <c>true</c> if the specified o1 is equal to o2; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator ==(EcBase o1, EcBase o2) {
            // object.Equals avoids calling the overloaded == recursively while checking for null.
            if (object.Equals (o1, null)) {
                if (object.Equals (o2, null)) {
                    return true;
                }

                return false;
            }
            return o1.Equals (o2);
        }

        /// <summary>
        /// Determines whether the specified <see cref="EcBase"/>s are not equal.
        /// </summary>
        /// <param name="o1">The first <see cref="EcBase"/> to compare.</param>
        /// <param name="o2">The second <see cref="EcBase"/> to compare.</param>
        /// <returns>
        ///   <c>true</c> if the first <see cref="EcBase"/> is not equal to the second <see cref="EcBase"/>; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator !=(EcBase o1, EcBase o2) {
            return !(o1 == o2);
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="EcBase"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in
        /// hashing algorithms and data structures such as a hash table.</returns>
        public override int GetHashCode()
        {
            // Hashes address, position and identity; Equals is not overridden here, so equal
            // objects in the sense of == are those equal by reference unless a derived class
            // overrides it.
            int hash = 10;
            hash = 91 * hash + Address.GetHashCode();
            hash = 91 * hash + pos;
            hash = 91 * hash + _identity.GetHashCode ();

            return hash;
        }

        /// <summary>
        /// Returns a <see cref="String"/> that represents the current <see cref="EcBase"/>.
        /// </summary>
        /// <returns>An String</returns>
        public override string ToString()
        {
            // The format puts Type before Address, for example "Name : Type (Address)".
            return String.Format(CultureInfo.InvariantCulture, "{0} : {2} ({1})", Name, Address, Type);
        }


    }


    internal static class EcBaseExtension
    {
        internal static IAdsDisposableConnection CreateConnection(this EtherCAT.EcBase ecBase, TimeSpan timeout)
        {
            // The timeout is truncated to whole milliseconds and cast to int; the caller owns and
            // must dispose the returned client.
            var client = new AdsClient
            {
                Timeout = (int)timeout.TotalMilliseconds
            };

            client.Connect(ecBase.Address);

            return client;

        }
    }


}
