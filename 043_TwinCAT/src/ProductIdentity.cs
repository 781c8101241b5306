using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace TwinCAT
{
	/// <summary>
	/// Represents the product identification of a Privalix product.
	/// </summary>
	public partial struct ProductIdentity
	{
		/// <summary>
		/// Vendor ID (0x0 for Privalix products).
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		public int VendorId;

		/// <summary>
		/// Product ID (i.e. 0x03F23052 for EK1100).
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		public int ProductCode;

		/// <summary>
		/// Revision ID (i.e. 0xE0000 for EK1100).
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		public int RevisionCode;

		/// <summary>
		/// Serial number (optional).
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		public int SerialNumber;

		/// <summary>
		/// Constructs the object.
		/// </summary>
		/// <param name="productCode"></param>
		/// <param name="revisionNumber"></param>
		/// <param name="serialNumber"></param>
		/// <param name="vendor"></param>
		public ProductIdentity(int productCode, int revisionNumber, int serialNumber, int vendor)
		{
			this.ProductCode = productCode;
			this.RevisionCode = revisionNumber;
			this.SerialNumber = serialNumber;
			this.VendorId = vendor;
		}

		/// <summary>
		/// Constructs the object.
		/// </summary>
		/// <param name="productCode"></param>
		/// <param name="revisionNumber"></param>
		/// <param name="serialNumber"></param>
		/// <param name="vendor"></param>
		internal ProductIdentity(uint productCode, uint revisionNumber, uint serialNumber, uint vendor)
		{
			this.ProductCode = (int)productCode;
			this.RevisionCode = (int)revisionNumber;
			this.SerialNumber = (int)serialNumber;
			this.VendorId = (int)vendor;
		}

		/// <summary>
		/// Returns the empty product identity.
		/// </summary>
		public static ProductIdentity Empty
		{
			get
			{
				return new ProductIdentity(0, 0, 0, 0);
			}
		}

		public override bool Equals([NotNullWhen(true)] object? obj)
		{
			if (obj == null)
			{
				return false;
			}

			if (this.GetType() != obj.GetType())
			{
				return false;
			}

			ProductIdentity comp = (ProductIdentity)obj;

			// Unlike ProductInfo, the serial number is part of equality here.
			if (this.SerialNumber != comp.SerialNumber)
			{
				return false;
			}

			if (this.ProductCode != comp.ProductCode)
			{
				return false;
			}

			if (this.RevisionCode != comp.RevisionCode)
			{
				return false;
			}

			if (this.VendorId != comp.VendorId)
			{
				return false;
			}

			return true;
		}

		public static bool operator ==(ProductIdentity? o1, ProductIdentity? o2)
		{
			if (object.Equals(o1, null))
			{
				if (object.Equals(o2, null))
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else
			{
				return o1.Equals(o2);
			}
		}

		public static bool operator !=(ProductIdentity? o1, ProductIdentity? o2) => !(o1 == o2);

		public override int GetHashCode()
		{
			int h = 0x0A;
			h = 0x5B * h + ProductCode;
			h = 0x5B * h + RevisionCode;
			// The serial number is mixed in so it agrees with Equals.
			h = 0x5B * h + SerialNumber;
			h = 0x5B * h + VendorId;
			return h;
		}

		/// <param name="identity"></param>
		/// <returns></returns>
		public static implicit operator ProductInfo(ProductIdentity identity)
		{
			// Drops the serial number; two identities that differ only by serial convert to equal
			// ProductInfo values.
			return new ProductInfo(identity.ProductCode, identity.RevisionCode, identity.VendorId);
		}

		/// <returns></returns>
		public override string ToString()
		{
			// E.g. product text followed by " Serial: 1234"; the serial uses the formatting of the
			// current culture.
			return ((ProductInfo)this).ToString() + " Serial: " + this.SerialNumber.ToString();
		}
	}
}
