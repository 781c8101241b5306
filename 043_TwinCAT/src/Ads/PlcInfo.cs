using System;
using System.Collections.Generic;
using System.Collections;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Represents the NetId and PortId of a PLC.
	/// </summary>	
    public class PlcInfo
    {
        #region Fields
        /// <summary>
        /// Net ID.
        /// </summary>
        protected AmsNetId amsNetId;

        /// <summary>
        /// Plc Runtime ID.
        /// </summary>
        protected PlcRuntime plcRuntime; 
        #endregion

        #region ctor
        /// <summary>
        /// Initializes a new instance of the <see cref="PlcInfo"/> class.
        /// </summary>
        /// <param name="netId">Ams Net ID</param>
        /// <param name="plcRuntime">Plc Runtime ID</param>
        public PlcInfo(AmsNetId netId, PlcRuntime plcRuntime)
        {
            this.amsNetId = netId;
            this.plcRuntime = plcRuntime;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlcInfo"/> class.
        /// </summary>
        /// <param name="address">AmsAddress</param>
        public PlcInfo(AmsAddress address)
        {
            this.amsNetId = address.NetId;
            // The port is cast to AmsPort and mapped to a runtime; ports with no runtime depend on
            // ToRuntime.
            this.plcRuntime = ((AmsPort)address.Port).ToRuntime();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlcInfo"/> class.
        /// </summary>
        /// <param name="netId">Ams Net ID</param>
        /// <param name="port">Port ID</param>
        public PlcInfo(AmsNetId netId, AmsPort port)
        {
            this.amsNetId = netId;
            this.plcRuntime = port.ToRuntime();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlcInfo"/> class.
        /// </summary>
        protected PlcInfo()
        {
            // Default state: empty net id and Unknown runtime, which IsRuntimeSpecified reports as
            // false only if Unknown is zero.
            this.amsNetId = AmsNetId.Empty;
            this.plcRuntime = PlcRuntime.Unknown;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="PlcInfo"/> class.
        /// </summary>
        /// <param name="copy">The <see cref="PlcInfo"/> to copy.</param>
        public PlcInfo(PlcInfo copy)
        {
            this.amsNetId = copy.amsNetId;
            this.plcRuntime = copy.plcRuntime;
        }
        #endregion

        #region properties

        /// <summary>
        /// Net ID.
        /// </summary>
        public AmsNetId NetId
        {
            get { return this.amsNetId; }
            set { this.amsNetId = value; }
        }

        /// <summary>
        /// PLC runtime.
        /// </summary>
        public PlcRuntime Runtime
        {
            get { return this.plcRuntime; }
            set { this.plcRuntime = value; }
        }

        /// <summary>
        /// Port ID.
        /// </summary>
		public AmsPort Port
        {
            // Derived from the runtime each call, so setting Runtime also changes Port.
            get { return this.plcRuntime.ToPort(); }
        }

        /// <summary>
        /// True if the runtime is specified, otherwise false.
        /// </summary>
        public bool IsRuntimeSpecified
        {
            // Any non-zero runtime value counts as specified.
            get { return (uint)this.plcRuntime != 0; }
        }
        #endregion

        #region public and private methods

        /// <summary>
        /// Converts the <see cref="PlcInfo"/> to <see cref="AmsAddress"/>.
        /// </summary>
        /// <returns></returns>
        public AmsAddress ToAddress()
        {
            return new AmsAddress(amsNetId, plcRuntime.ToPort());
        }

        /// <summary>
        /// Converts an <see cref="AmsAddress"/> to <see cref="PlcInfo"/>.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public static PlcInfo FromAddress(AmsAddress address)
        {
            return new PlcInfo(address.NetId, ((AmsPort)address.Port).ToRuntime());
        }

        /// <summary>
        /// Creates a <see cref="PlcInfo"/> from a "NetId" and "port".
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public static PlcInfo FromAddress(AmsNetId netId, AmsPort port)
        {
            return new PlcInfo(netId, port.ToRuntime());
        }

        /// <summary>
        /// Returns the value for the <see cref="Object.ToString"/> invokation.
        /// </summary>
        /// <returns>The formatted string value.</returns>
        public override string ToString()
        {
            return this.ToAddress().ToString();
        }

        /// <summary>
        /// Parses a <see cref="PlcInfo"/>.
        /// </summary>
        /// <param name="str">String which contains a <see cref="PlcInfo"/>.</param>
        /// <returns>Return value is a <see cref="PlcInfo"/>.</returns>
        /// <exception cref="ArgumentException">Argument Exception. Is thrown if string does not match PlcName + '_' + plcVersion( e.g. PLC1_3)</exception>
        /// <exception cref="FormatException">Format Exception.</exception>
        public static PlcInfo Parse(string str)
        {
            // Reads the AmsAddress text form, not the underscore form of PlcInfoBinHexConverter.
            return PlcInfo.FromAddress(AmsAddress.Parse(str));
        }
        #endregion

        #region Equals
        /// <summary>
        /// Overrides the Equals(Object) method
        /// </summary>
        /// <param name="obj">The object to compare with the current object</param>
        /// <returns>True if the specified object is equal to the current object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            PlcInfo otherAdr = obj as PlcInfo;
            if (otherAdr == null)
            {
                return false;
            }

            // Net ids are matched with IsSameTarget, so the localhost id equals a local id.
            if (!AmsNetId.IsSameTarget(this.amsNetId, otherAdr.amsNetId))
            {
                return false;
            }

            if (!this.plcRuntime.Equals(otherAdr.plcRuntime))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// == Operator.
        /// </summary>
        /// <param name="o1">Object 1.</param>
        /// <param name="o2">Object 2.</param>
        /// <returns>True if objects are equal. False otherwise.</returns>
        public static bool operator ==(PlcInfo o1, PlcInfo o2)
        {
            //if both are null references they are the same
            if (Object.Equals(o1, null))
            {
                //Test if o2 is also null and if so return true
                if (Object.Equals(o2, null))
                {
                    // Both null are equal; a null left side with a non-null right is not.
                    return true;
                }
                //Only o1 is null so return false.
                return false;
            }

            //both are not null so make the comparison and return it
            return o1.Equals(o2);
        }

        /// <summary>
        /// != Operator.
        /// </summary>
        /// <param name="o1">Object 1.</param>
        /// <param name="o2">Object 2.</param>
        /// <returns>True if objects are not equal. False otherwise.</returns>
        public static bool operator !=(PlcInfo o1, PlcInfo o2)
        {
            return (!(o1 == o2));
        }

        /// <summary>
        /// Returns a hash code built from the net id (the local net id for localhost) and the runtime.
        /// </summary>
        public override int GetHashCode()
        {
            int tmpHashcode = 10;

            // Localhost hashes as the local id so it matches Equals, which treats them as the same
            // target.
            if (this.amsNetId != AmsNetId.LocalHost)
            {
                tmpHashcode = 91 * tmpHashcode + amsNetId.GetHashCode();
            }
            else
            {
                // on localhost, ignore the real AmsNetId
                tmpHashcode = 91 * tmpHashcode + AmsNetId.Local.GetHashCode();
            }

            // Example with a net id hash of h and runtime 1: (91 * 10 + h) * 91 + 1.
            tmpHashcode = 91 * tmpHashcode + (int)plcRuntime;

            return tmpHashcode;
        }
        #endregion

        /// <summary>
        /// Get all <see cref="PlcInfo"/> for the specified device<see cref="AmsNetId"/>.
        /// Therefore all possible runtimes (PlcRuntimes) will be created.
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// The specified <see cref="AmsNetId"/> is "null"
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <see cref="AmsNetId"/> is "Empty"
        /// </exception>
        public static IList<PlcInfo> GetAll(AmsNetId netId)
        {
            // Default is all four runtimes, the upper limit GetAll accepts.
            return GetAll(netId, 4);
        }

        /// <summary>
        /// Get the <see cref="PlcInfo"/>s with the first n <see cref="PlcRuntime"/>s for
        /// the specified device netId.
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="runtimes"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException">
        /// The specified <see cref="AmsNetId"/> is "null"
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <see cref="AmsNetId"/> is "Empty"
        /// </exception>
        /// <exception cref="ArgumentException">
        /// The specified <see cref="PlcRuntime"/>s are insufficient.
        /// </exception>
        public static IList<PlcInfo> GetAll(AmsNetId netId, int runtimes)
        {
            if (netId == null)
            {
                throw new ArgumentNullException();
            }

            if (netId == AmsNetId.Empty)
            {
                throw new ArgumentException();
            }

            // Only 1 to 4 runtimes are accepted; 0, negatives and larger counts throw.
            if (runtimes <= 0 || runtimes > 4)
            {
                throw new ArgumentException();
            }

            List<PlcInfo> infos = new List<PlcInfo>();
            // Runtime values start at 1, matching IsRuntimeSpecified treating 0 as not specified.
            for (int i = 1; i <= runtimes; i++)
            {
                infos.Add(new PlcInfo(netId, (PlcRuntime)i));
            }

            return infos;
        }
    }

}
