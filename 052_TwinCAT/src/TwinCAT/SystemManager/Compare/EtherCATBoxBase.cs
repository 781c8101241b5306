/*
 * Models one EtherCAT box, either coupler or terminal, by position, type, AMS address, an optional
 * EcIdentity and an optional parent box. Identity-backed properties fall back to fixed defaults
 * when no identity is set, so serialization and comparison still work without identity data.
 * Equality and hashing use the same six fields, while CompareTo orders by product, vendor, NetId
 * and physical address. SerializeXml wraps the virtual SerializeInnerXml in a Box element so
 * subclasses can append content. SerializeText and the static SerializeTextHeader produce a
 * fixed-width table.
 */
using System;
using TwinCAT;
using TwinCAT.Ads;
using EtherCAT;
using System.Xml;
using System.IO;
using System.Globalization;

namespace TwinCAT.SystemManager.Compare
{
    public class EtherCATBoxBase : IComparable<EtherCATBoxBase>
    {
        public EtherCATBoxBase(EcBoxType typ, int id, AmsAddress address, EcIdentity info, EtherCATBoxBase parent)
        { 
            pos = id;
            ecBoxType = typ;
            ecIdentity = info;
            this.address = address;
            _parent = parent;
        }

        /// <summary>
        /// Copies type, address, identity and the hot-connect flag from other, but takes a new
        /// position and parent; with a different position the copy is not Equal to other.
        /// </summary>
        public EtherCATBoxBase(int id, EtherCATBoxBase other, EtherCATBoxBase parent)
            : this(other.ecBoxType, id, other.address, other.Identity, parent)
        {
            hotConnect = other.hotConnect;
        }

        public string ShortProductRevision
        {
            get
            {
                // A missing identity yields an empty string, which is also what
                // ShortProductRevisionComparer sees for such a box.
                if (ecIdentity == null)
                {
                    return string.Empty;
                }

                return ecIdentity.ShortProductRevision;
            }
        }

        public EcIdentity Identity
        {
            get { return ecIdentity; }
        }

        public EcBoxType Typ
        {
            get { return ecBoxType; }
        }

        public int Position
        {
            get { return pos; }
        }

        public AmsNetId NetId
        {
            get 
            { 
                // A null address gives AmsNetId.Empty. The field starts as AmsAddress.Empty, and
                // only the constructors replace it.
                if (address != null)
                {
                    return address.NetId;
                }
                return AmsNetId.Empty; 
            }
        }
        
        public int Port
        {
            // Reads address directly, so a box built with a null address throws
            // NullReferenceException here, unlike NetId.
            get { return address.Port; }
        }

        public EtherCATBoxBase Parent
        {
            get { return _parent; }
        }

        public int ParentPos
        {
            get
            {
                // -1 marks a box without a parent.
                if (_parent != null)
                {
                    return _parent.Position;
                }
                return -1;
            }
        }

        /// <summary>
        /// Defaults when there is no identity: 0 for AutoIncrementedAddress and ProductCode; -1 for
        /// PhysicalAddress, Revision, SerialNumber and VendorId; an empty string for Name and
        /// ProductRevision.
        /// </summary>
        public int AutoIncrementedAddress
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.AutoIncrementedAddress;
                }

                return 0;
            }
        }

        public string Name
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.Name;
                }

                return string.Empty;
            }
        }

        public int PhysicalAddress
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.PhysicalAddress;
                }

                return -1;
            }
        }

        public int ProductCode
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.ProductCode;
                }

                return 0;
            }
        }

        public string ProductRevision
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.ProductRevision;
                }

                return string.Empty;
            }
        }

        public int Revision
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.Revision;
                }

                return -1;
            }
        }

        public int SerialNumber
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.SerialNumber;
                }

                return -1;
            }
        }

        public int VendorId
        {
            get
            {
                if (ecIdentity != null)
                {
                    return ecIdentity.VendorId;
                }

                return -1;
            }
        }

        /// <summary>
        /// Subclasses extend the output by overriding SerializeInnerXml, which runs between the Box
        /// start and end tags.
        /// </summary>
        public virtual void SerializeXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteStartElement("Box");

            SerializeInnerXml(xmlWriter);

            xmlWriter.WriteEndElement();
        }

        protected virtual void SerializeInnerXml(XmlWriter xmlWriter)
        {
            // Both attributes precede every element because XmlWriter rejects attributes after
            // child content.
            xmlWriter.WriteAttributeString("Position", Position.ToString());
            // Any box type other than Coupler is written as Terminal.
            if (ecBoxType == EcBoxType.Coupler)
            {
                xmlWriter.WriteAttributeString("Type", "Coupler");
            }
            else
            {
                xmlWriter.WriteAttributeString("Type", "Terminal");
            }
            
            xmlWriter.WriteElementString("Name", Name);
            xmlWriter.WriteElementString("AutoInc", AutoIncrementedAddress.ToString());
            xmlWriter.WriteElementString("PhysicalAddress", PhysicalAddress.ToString());
            xmlWriter.WriteElementString("ProductCode", ProductCode.ToString());
            xmlWriter.WriteElementString("ProductRevision", ProductRevision.ToString());
            xmlWriter.WriteElementString("VendorId", VendorId.ToString());
            xmlWriter.WriteElementString("AmsNetId", NetId.ToString());
            xmlWriter.WriteElementString("AmsPort", Port.ToString());
        }

        public virtual void SerializeText(TextWriter writer)
        {
            // Columns are 4, 30, 6, 10 and 18 characters wide, left-aligned and padded; a longer
            // value pushes the following columns to the right.
            writer.WriteLine(
                String.Format(CultureInfo.InvariantCulture, "{0,-4}", Position)
                + String.Format(CultureInfo.InvariantCulture, "{0,-30}", Name)
                + String.Format(CultureInfo.InvariantCulture, "{0,-6}", PhysicalAddress.ToString())
                + String.Format(CultureInfo.InvariantCulture, "{0,-10}", ProductCode.ToString())
                + String.Format(CultureInfo.InvariantCulture, "{0,-18}", ProductRevision));
        }

        public static void SerializeTextHeader(TextWriter writer)
        {
            // Column widths must match SerializeText so that each header sits above its values.
            writer.WriteLine(
                String.Format("{0,-4}", "Pos")
                + String.Format(CultureInfo.InvariantCulture, "{0,-30}", "Name")
                + String.Format(CultureInfo.InvariantCulture, "{0,-6}", "PhysicalAddr")
                + String.Format(CultureInfo.InvariantCulture, "{0,-10}", "ProductID")
                + String.Format(CultureInfo.InvariantCulture, "{0,-18}", "Revision"));
        }

        public override bool Equals(object obj)
        {
            // Types must match exactly, so a BoxOnline never equals a plain EtherCATBoxBase, even
            // with identical fields.
            if(obj == null)
                return false;
            if(GetType() != obj.GetType())
                return false;

            EtherCATBoxBase o = (EtherCATBoxBase)obj;

            // Position, ProductCode, VendorId, PhysicalAddress, NetId and Name must all match;
            // parent, port, box type, revision and hot-connect play no part.
            if(Position != o.Position)
                return false;
            if(ProductCode != o.ProductCode)
                return false;
            if (VendorId != o.VendorId)
                return false;
            if (PhysicalAddress != o.PhysicalAddress)
                return false;
            if (NetId != o.NetId)
                return false;
            if (Name != o.Name)
                return false;

            return true;
        }

        public static bool operator == (EtherCATBoxBase o1, EtherCATBoxBase o2)
        {
            // object.Equals tests for null instead of ==, because == here would call this operator
            // again and recurse.
            if (object.Equals(o1, null))
            {
                if (object.Equals(o2, null))
                    return true;
                return false;
            }
            // Equals returns false for a null o2, so a non-null box never equals null.
            return o1.Equals(o2);
        }
        
        public static bool operator != (EtherCATBoxBase o1, EtherCATBoxBase o2)
        {
            return !(o1 == o2);
        }

        public override int GetHashCode()
        {
            // Combines the same six fields that Equals checks, so equal boxes get equal hashes.
            // Example: with Position 1 and ProductCode 0, the first two steps give 91*10+1 = 911,
            // then 91*911+0 = 82901.
            int result = 10;
            result = 91 * result + Position;
            result = 91 * result + ProductCode;
            result = 91 * result + VendorId;
            result = 91 * result + NetId.GetHashCode();
            result = 91 * result + PhysicalAddress;
            result = 91 * result + Name.GetHashCode();
            return result;
        }

        /// <summary>
        /// Returns the hash from object, unaffected by the field-based GetHashCode override.
        /// </summary>
        public int GetObjectHashCode()
        {
            return base.GetHashCode();
        }

        public virtual int CompareTo(EtherCATBoxBase other)
        {
            int result = 0;

            // A null other sorts before this box.
            if (other == null)
            {
                return 1;
            }

            // Equal boxes compare as 0 at once; otherwise the order is ProductCode, then VendorId,
            // then NetId, then PhysicalAddress. Position and Name are not compared, so unequal
            // boxes that differ only in those fields also return 0.
            if (Equals(other))
            {
                return result;
            }

            result = ProductCode.CompareTo(other.ProductCode);
            if (result != 0)
            {
                return result;
            }

            result = VendorId.CompareTo(other.VendorId);
            if (result != 0)
            {
                return result;
            }

            result = (new AmsNetIdComparer()).Compare(NetId, other.NetId);
            if (result != 0)
            {
                return result;
            }

            result = PhysicalAddress.CompareTo(other.PhysicalAddress);

            return result;
        }

        public override string ToString()
        {
            // A box without identity prints as an empty string.
            return Name;
        }

        public bool IsHotConnect
        {
            get
            {
                return this.hotConnect;
            }
        }

        /// <summary>
        /// These fields are protected so subclasses such as BoxOnline can set hotConnect and reach
        /// the identity directly.
        /// </summary>
        protected EcIdentity ecIdentity;
        protected AmsAddress address = AmsAddress.Empty;
        protected EcBoxType ecBoxType;
        protected int pos;
        private EtherCATBoxBase _parent;
        protected bool revisionError = false;
        protected bool hotConnect = false;
    }
}
