namespace TwinCAT.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Xml;

/// <summary>
/// Immutable snapshot of an application's identity that round-trips through XML. All fields are set
/// by a constructor or by Deserialize; there are no setters.
/// </summary>
public class ApplicationInfo : IApplicationInfo
{
	/// <summary>	A kind of 'codename' for the application info. </summary>
	public const string XML_APPLICATIONINFO_ELEMENT = "ApplicationInfo";

	private const string XML_PRODUCTNAME_ATTRIBUTE = "ProductName";
	private const string XML_PRODUCTVERSION_ATTRIBUTE = "ProductVersion";
	private const string XML_PRODUCTID_ATTRIBUTE = "ProductID";
	private const string XML_FUNCTIONID_ATTRIBUTE = "FunctionID";
	private const string XML_FUNCTIONNAME_ELEMENT = "FunctionName";
	private const string XML_COMPANY_ATTRIBUTE = "Company";

	#region Fields

	private int _productId;
	private string _productName = string.Empty;
	private Version _productVersion = new Version();
	private FunctionLicenseInfo _functionGuid;
	private IList<FunctionLicenseInfo> _functionKeys = new List<FunctionLicenseInfo>();
	private string _companyName = string.Empty;
	#endregion Fields

	#region Constructor
	/// <summary>
	///  Initializes a new instance of the <see cref="ApplicationInfo"/> class for a product specified by name and version. 
	/// </summary>
	/// <param name="productName">	Name of the product. </param>
	/// <param name="productVersion">	Version of the product. </param>
	/// <param name="productId">	Unique ID of the product (unofficial ID)</param>
	public ApplicationInfo(string productName, Version productVersion, int productId, string companyName)
	{
		// An empty name is rejected with ArgumentNullException as well, not only null.
		if(string.IsNullOrEmpty(productName))
		{
			throw new ArgumentNullException(nameof(productName));
		}

		if(productVersion is null)
		{
			throw new ArgumentNullException(nameof(productVersion));
		}
		
		if(string.IsNullOrEmpty(companyName))
		{
			throw new ArgumentNullException(nameof(companyName));
		}

		// Zero is accepted here and stands for no ID; Serialize writes it as 0.
		if(productId < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(productId));
		}
		this._productName = productName;
		this._productVersion = productVersion;
		this._productId = productId;

		this._functionGuid = null;
		// Starts with an empty read-only list, so FunctionKeys never returns null for this
		// constructor.
		this._functionKeys = (new List<FunctionLicenseInfo>()).AsReadOnly();

		this._companyName = companyName;
	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ApplicationInfo"/> class. 
	/// </summary>
	/// <param name="productName">	Name of the product. </param>
	/// <param name="productVersion">	Version of the product. </param>
	/// <param name="usedLicense"> Used license (when null: license is not visible) </param>
	/// <param name="functionKeys">	Function keys (when null or empty: none is available!).</param>
	public ApplicationInfo(string productName, Version productVersion, FunctionLicenseInfo usedLicense, FunctionLicenseInfo[] functionKeys, string companyName)
	{
		if(string.IsNullOrEmpty(productName))
		{
			throw new ArgumentNullException(nameof(productName));
		}

		if(productVersion is null)
		{
			throw new ArgumentNullException(nameof(productVersion));
		}

		if(string.IsNullOrEmpty(companyName))
		{
			throw new ArgumentNullException(nameof(companyName));
		}


		this._productName = productName;
		this._productVersion = productVersion;
		this._companyName = companyName;
		this._productId = 0;


		// A null key array becomes an empty one, so the FunctionKeys getter can wrap it without a
		// null check.
		this._functionKeys = functionKeys ?? new FunctionLicenseInfo[0];
		this._functionGuid = usedLicense;
	}


	/// <summary>
	/// Initializes a new instance of the <see cref="ApplicationInfo"/> class. 
	/// </summary>
	/// <remarks>Please call the <see cref="Deserialize(XmlReader)"/> method to finish our initialization procedure.</remarks>
	/// <param name="reader"> A reader that should be open in order to read our definition.</param>
	public ApplicationInfo(XmlReader reader)
	{
		this.Deserialize(reader);
	}


	/// <summary>
	/// Initializes a new instance of the <see cref="ApplicationInfo"/> class. 
	/// </summary>
	/// <param name="info"> Application info instance that should be cloned.</param>
	public ApplicationInfo(IApplicationInfo info)
	{
		// The clone takes references to the source's version, license and key collection, not
		// copies.
		if(info is null)
		{
			throw new ArgumentNullException(nameof(info));
		}

		// Every failed check reuses this one message, so the message does not tell which field was
		// missing.
		var sProductNotSpecified = "Product not specified!";
		if(info.ProductName is null)
		{
			throw new ArgumentOutOfRangeException(nameof(info), sProductNotSpecified);
		}

		if(info.ProductVersion is null)
		{
			throw new ArgumentOutOfRangeException(nameof(info), sProductNotSpecified);
		}

		if(info.CompanyName is null)
		{
			throw new ArgumentOutOfRangeException(nameof(info), sProductNotSpecified);
		}

		if(info.ProductID < 0)
		{
			throw new ArgumentOutOfRangeException(nameof(info), sProductNotSpecified);
		}



		this._productName = info.ProductName;
		this._productVersion = info.ProductVersion;
		this._productId = info.ProductID;
		// FunctionKeys on the source already returns a read-only wrapper, so the clone's list
		// cannot be changed through it.
		this._functionKeys = info.FunctionKeys;
		this._functionGuid = info.CurrentLicenseLevel;

		this._companyName = info.CompanyName;
	}
	#endregion Constructor

	#region IApplicationInfo Members
	/// <summary>
	/// Expects the reader to sit on the ApplicationInfo start element. Fields whose elements are
	/// absent keep their previous values, so a reader-built instance may have a null version and
	/// company. Unknown child elements are skipped, so newer writers stay readable.
	/// </summary>
	public void Deserialize(XmlReader reader)
	{
		if(reader is null)
		{
			throw new ArgumentNullException(nameof(reader));
		}

		if(reader.NodeType != XmlNodeType.Element || (reader.Name != XML_APPLICATIONINFO_ELEMENT))
		{
			throw new XmlException();
		}

		// After ReadStartElement the reader is past the opening tag, so emptiness of the
		// ApplicationInfo element itself is captured before it.
		bool isEmptyElement = reader.IsEmptyElement;
		reader.ReadStartElement();

		if(isEmptyElement)
		{
			return;
		}

		// Name and ID arrive as separate elements in any order. They are held until the end tag
		// and combined only then.
		string functionName = "Unknown";    // default
		Guid functionGuid = Guid.Empty;

		while(!reader.EOF)
		{
			if((reader.NodeType == XmlNodeType.EndElement) && (reader.Name == XML_APPLICATIONINFO_ELEMENT))
			{
				reader.ReadEndElement();
				// Leaves the reader on the next content node, so a caller can go on reading
				// siblings.
				reader.MoveToContent();

				// A license is built only if a non-empty FunctionID was read. A FunctionName on
				// its own is dropped.
				if(functionGuid != Guid.Empty)
				{
					this._functionGuid = new FunctionLicenseInfo(functionGuid, functionName);
				}
				return;
			}
			else if(reader.NodeType == XmlNodeType.Element)
			{
				if(reader.Name == XML_PRODUCTNAME_ATTRIBUTE)
				{
					this._productName = reader.ReadElementString();
				}
				else if(reader.Name == XML_PRODUCTVERSION_ATTRIBUTE)
				{
					// Version, int.Parse and Guid.Parse throw on malformed text, which aborts the
					// read part-way with earlier fields already assigned.
					this._productVersion = new Version(reader.ReadElementString());
				}
				else if(reader.Name == XML_PRODUCTID_ATTRIBUTE)
				{
					// The invariant culture matches the XmlConvert output written by Serialize.
					this._productId = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
				}
				else if(reader.Name == XML_FUNCTIONID_ATTRIBUTE)
				{
					functionGuid = Guid.Parse(reader.ReadElementString());
				}
				else if(reader.Name == XML_FUNCTIONNAME_ELEMENT)
				{
					functionName = reader.ReadElementString();
				}
				else if(reader.Name == XML_COMPANY_ATTRIBUTE)
				{
					this._companyName = reader.ReadElementString();
				}
				else
				{
					// found unknown element (skip it)
					reader.Skip();
					reader.MoveToContent();
				}
			}
			else
			{
				// Text, whitespace and other non-element nodes are stepped over one read at a
				// time.
				reader.Read();
				reader.MoveToContent();
			}
		}
	}


	public void Serialize(XmlWriter writer)
	{
		if(writer is null)
		{
			throw new ArgumentNullException(nameof(writer));
		}

		writer.WriteStartElement(XML_APPLICATIONINFO_ELEMENT);

		writer.WriteElementString(XML_PRODUCTNAME_ATTRIBUTE, this._productName);
		writer.WriteElementString(XML_PRODUCTVERSION_ATTRIBUTE, this._productVersion.ToString(this._productVersion.Build >= 0 ? 3 : 2));

		// Any non-positive ID is written as 0, so the element is always present.
		if(this._productId > 0)
		{
			writer.WriteElementString(XML_PRODUCTID_ATTRIBUTE, XmlConvert.ToString(this._productId));
		}
		else
		{
			writer.WriteElementString(XML_PRODUCTID_ATTRIBUTE, XmlConvert.ToString(0));
		}

		// FunctionID and FunctionName are written only when a current license exists, matching the
		// rule Deserialize uses to rebuild it.
		if(_functionGuid is object)
		{
			writer.WriteElementString(XML_FUNCTIONID_ATTRIBUTE, XmlConvert.ToString(_functionGuid.FunctionLicenseId));
			writer.WriteElementString(XML_FUNCTIONNAME_ELEMENT, _functionGuid.FunctionName);
		}

		// Throws NullReferenceException if the company was never set, e.g. after reading XML
		// without a Company element.
		writer.WriteElementString(XML_COMPANY_ATTRIBUTE, _companyName.ToString());

		writer.WriteEndElement();
	}


	public string ProductName
	{
		get
		{
			return _productName;
		}
	}

	public Version ProductVersion
	{
		get
		{
			return _productVersion;
		}
	}

	public int ProductID
	{
		get
		{
			return _productId;
		}
	}

	public FunctionLicenseInfo CurrentLicenseLevel
	{
		get
		{
			return _functionGuid;
		}
	}

	public ReadOnlyCollection<FunctionLicenseInfo> FunctionKeys
	{
		get
		{
			// Returns a new wrapper on each call; the backing list is shared, not copied.
			return (new ReadOnlyCollection<FunctionLicenseInfo>(_functionKeys));
		}
	}

	public string CompanyName
	{
		get
		{
			return this._companyName;
		}
	}
	#endregion IApplicationInfo Members
}
