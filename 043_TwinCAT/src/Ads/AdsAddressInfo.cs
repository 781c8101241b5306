using System;
using System.Xml;
using TwinCAT.Utilities.DataTypes;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Describes one memory location on a target: route address, index group, index offset and the
    /// type found there.
    /// </summary>
    public class AdsAddressInfo
    {
        /// <summary>
        /// indexGroup.
        /// </summary>
        protected uint idxGroup;
        /// <summary>
        /// indexOffset.
        /// </summary>
        protected uint idxOffset;
        /// <summary>
        /// Type information.
        /// </summary>
        protected TypeInfo typeInfo;
        /// <summary>
        /// amsAddress.
        /// </summary>
        protected AmsAddress amsAddress;

        /// <summary>
        /// Initializes an instance of the <see cref="AdsAddressInfo" /> class.
        /// </summary>
        /// <param name="netId">The net id.</param>
        /// <param name="port">The port.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="type">The type.</param>
        protected AdsAddressInfo(AmsNetId netId, int port, uint indexGroup, uint indexOffset, TypeInfo type)
        {
            this.amsAddress = new AmsAddressType(netId, port);
            this.idxGroup = indexGroup;
            this.idxOffset = indexOffset;
            this.typeInfo = type;
        }


        protected AdsAddressInfo(AmsAddress addr, uint indexGroup, uint indexOffset, TypeInfo type)
        {
            this.amsAddress = addr;
            this.idxGroup = indexGroup;
            this.idxOffset = indexOffset;
            this.typeInfo = type;
        }


        /// <summary>
        /// Gets the index group.
        /// </summary>
        /// <value>The index group.</value>
        public uint IndexGroup
        {
            get
            {
                return this.idxGroup;
            }
        }

        /// <summary>
        /// Gets the index offset.
        /// </summary>
        /// <value>The index offset.</value>
        public uint IndexOffset
        {
            get
            {
                return this.idxOffset;
            }
            set
            {
                this.idxOffset = value;
            }
        }


        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        public TypeInfo Type
        {
            get
            {
                return this.typeInfo;
            }
        }
        #region Overrides

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" /> is equal to this instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns><see langword="true" /> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <see langword="false" />.</returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // Exact runtime types must match, so a base instance never equals an AdsAddressInfoEx
            // with the same values. The type info is not compared.
            if (this.GetType() != obj.GetType())
            {
                return false;
            }
            AdsAddressInfo c1 = (AdsAddressInfo)obj;

            // This uses AmsAddress's own != operator, so the result depends on how that type
            // defines equality.
            if (this.amsAddress != c1.amsAddress)
            {
                return false;
            }
            if (this.idxGroup != c1.idxGroup)
            {
                return false;
            }
            if (this.idxOffset != c1.idxOffset)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="o1">The o1.</param>
        /// <param name="o2">The o2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(AdsAddressInfo o1, AdsAddressInfo o2)
        {
            if (Object.Equals(o1, null))
            {
                if (Object.Equals(o2, null))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return (o1.Equals(o2));
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="o1">The o1.</param>
        /// <param name="o2">The o2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(AdsAddressInfo o1, AdsAddressInfo o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Serves as a hash function for a particular type. <see cref="object.GetHashCode">Object.GetHashCode</see> is suitable for use in hashing algorithms and data structures like a hash table.
        /// </summary>
        /// <returns>A hash code for the current <see cref="object">Object</see>.</returns>
        public override int GetHashCode()
        {
            int hash = 10;
            // A value XOR itself is always 0, so both lines add nothing and every instance hashes
            // to the same constant. This agrees with Equals but puts all instances in one hash
            // bucket.
            hash = 91 * hash + (int)(this.IndexGroup ^ this.IndexGroup);
            hash = 91 * hash + (int)(this.IndexOffset ^ this.IndexOffset);
            return (hash);
        }


        #endregion Overrides
        public AmsAddress ImageBaseAddress
        {
            get
            {
                return amsAddress;
            }
        }



        public int BitSize
        {
            get
            {
                return typeInfo.BitSize;
            }
        }

    }


    /// <summary>
    /// This is the serialization object between System_Services and TwinCAT_Pack!!
    /// It should be stabile!
    /// </summary>
    public class AdsAddressInfoEx : AdsAddressInfo
    {
        /// <summary>
        /// Initializes an instance of the <see cref="AdsAddressInfoEx" /> class.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="type">The type.</param>
        public AdsAddressInfoEx(AmsAddress address, uint indexGroup, uint indexOffset, TypeInfo type)
            : base(address,indexGroup, indexOffset, type)
        {
            // The base constructor has already stored the address; this second assignment has no
            // further effect.
            this.amsAddress = address;
        }


        public const string adsInfoKey = "AdsInfo";
        public const string amsAddressKey = "AmsAddress";
        public const string amsPortKey = "AmsPort"; // internal Port
        public const string indexGroupKey = "IndexGroup";
        public const string indexOffsetKey = "IndexOffset";
        public const string adsLengthKey = "Length";


        /// <summary>
        /// Reads the contents of an AdsInfo element. The reader must be positioned on its start
        /// element, and it is left after the matching end tag. The base starts with a null address
        /// and zero group and offset; elements that are missing or fail to parse keep those values.
        /// </summary>
        public AdsAddressInfoEx(AmsNetId netId, TypeInfo info, XmlReader reader)
            : base(null, 0, 0, info)
        {
            reader.ReadStartElement();
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == adsInfoKey)
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == indexGroupKey)
                {
                    // TryParse writes 0 to the field when parsing fails.
                    uint.TryParse(reader.ReadElementString(), out this.idxGroup);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == indexOffsetKey)
                {
                    uint.TryParse(reader.ReadElementString(), out this.idxOffset);
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == adsLengthKey)
                {
                    // Length is parsed only to validate it and is then discarded; non-numeric text
                    // throws FormatException.
                    int.Parse(reader.ReadElementString());
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == amsAddressKey)
                {
                    // The address is built from the caller's netId plus the AmsPort read from the
                    // XML. Only the port comes from the document.
                    this.readAmsAddress(netId, reader);
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    // Unknown elements are skipped along with their whole subtree, so extra
                    // content is tolerated.
                    reader.Skip();
                    reader.MoveToContent();
                }
                else
                {
                    reader.Read();
                    reader.MoveToContent();
                }
            }
        }

        private void readAmsAddress(AmsNetId netId, XmlReader reader)
        {
            reader.ReadStartElement();
            reader.MoveToContent();
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == amsAddressKey)
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    break;
                }
                else if (reader.NodeType == XmlNodeType.Element && reader.Name == amsPortKey)
                {
                    // Throws FormatException on non-numeric text. If AmsPort appears more than
                    // once, the last one wins.
                    int port = int.Parse(reader.ReadElementString());
                    this.amsAddress = new AmsAddress(netId, port);
                    reader.MoveToContent();
                }
                else if (reader.NodeType == XmlNodeType.Element)
                {
                    reader.Skip();
                    reader.MoveToContent();
                }
                else
                {
                    reader.Read();
                    reader.MoveToContent();
                }
            }
        }
    }
}
