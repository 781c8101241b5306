using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using TwinCAT.Privalix;

namespace TwinCAT
{
	/// <summary>
	/// Represents the product identification of a Privalix product.
	/// </summary>
	public partial struct ProductInfo
	{
		/// <summary>
		/// Vendor ID (0x0 for Privalix products).
		/// </summary>
		[MarshalAs(UnmanagedType.U4)]
		public int VendorID;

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
		/// Constructs the object.
		/// </summary>
		/// <param name="productCode"></param>
		/// <param name="revisionCode"></param>
		/// <param name="vendorID"></param>
		internal ProductInfo(uint productCode, uint revisionCode, uint vendorID)
		{
			// Unchecked casts: values above int.MaxValue wrap to negatives with the same bits,
			// matching the U4 marshalling.
			this.ProductCode = (int)productCode;
			this.RevisionCode = (int)revisionCode;
			this.VendorID = (int)vendorID;
		}

		/// <param name="productCode"></param>
		/// <param name="revisionCode"></param>
		public ProductInfo(int productCode, int revisionCode, int vendorID)
		{
			this.ProductCode = productCode;
			this.RevisionCode = revisionCode;
			this.VendorID = vendorID;
		}

		public ProductInfo(int productCode, int revisionCode, Vendor vendor)
		{
			this.ProductCode = productCode;
			this.RevisionCode = revisionCode;
			this.VendorID = (int)vendor;
		}

		/// <summary>
		/// Returns the empty product identity.
		/// </summary>
		public static ProductInfo Empty
		{
			get
			{
				return new ProductInfo(0, 0, 0);
			}
		}

		/// <summary>
		/// Parses the string and returns the product ID.
		/// </summary>
		/// <param name="str"></param>
		/// <returns></returns>
		public static ProductInfo Parse(string str)
		{
			return ProductInfoConverter.Convert(str);
		}

		/// <summary>
		/// Tries to parse the string value into the product ID.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="info"></param>
		/// <returns></returns>
		public static bool TryParse(string str, out ProductInfo info)
		{
			return ProductInfoConverter.TryConvert(str, out info);
		}

		/// <summary>
		/// Converts the structure into the string representation of a product id.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Formatting and parsing are done by ProductInfoConverter; Parse and ToString use the
			// same converter.
			return ProductInfoConverter.Convert(this);
		}

        /// <inheritdoc/>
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

			ProductInfo comp = (ProductInfo)obj;

			// All three fields must match; field order does not change the result.
			if (this.ProductCode != comp.ProductCode)
			{
				return false;
			}

			if (this.RevisionCode != comp.RevisionCode)
			{
				return false;
			}

			if (this.VendorID != comp.VendorID)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Lifted to nullable, so two nulls compare equal and a null never equals a value.
		/// </summary>
		public static bool operator ==(ProductInfo? o1, ProductInfo? o2)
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

		public static bool operator !=(ProductInfo? o1, ProductInfo? o2) => !(o1 == o2);

		public override int GetHashCode()
		{
			// Polynomial hash over the same fields Equals compares; arithmetic wraps silently on
			// overflow.
			int h = 0x0A;
			h = 0x5B * h + ProductCode;
			h = 0x5B * h + RevisionCode;
			h = 0x5B * h + VendorID;
			return h;
		}

	}
}
