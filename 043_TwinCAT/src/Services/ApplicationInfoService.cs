/*
 * Holds the running application's identity as a singleton plug-in: product name, ID and version,
 * company name, the list of available function keys and the currently selected license. Setters
 * validate their input, and most getters and setters lock on the instance so a value is read or
 * replaced as a whole. SetLicenseLevels has to run before SetCurrentLicense, because the latter
 * only accepts a GUID already in the stored key list. The data-path properties join a system
 * special folder with company and product name, and GetInfo copies the current state into an
 * ApplicationInfo.
 */
namespace TwinCAT.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

public class ApplicationInfoService :
	SingletonPlugIn<ApplicationInfoService>,
	IApplicationServiceInfo,
	IApplicationInfo,
	IApplicationInfoSink
{
	public const string ServiceName = "TwinCAT.ApplicationInfoService";
	// service version
	public static readonly Version ServiceVersion = new Version(1, 0);

	// service guid
	public static readonly Guid ServiceGuid = new Guid("{9AF75A27-3E34-4e6b-BD8B-D425F60C8CDD}");


	/// <summary>
	/// Stays 0 until SetProductID stores a value in its allowed range.
	/// </summary>
	private int _productID;
	private string _productName = string.Empty;
	private List<FunctionLicenseInfo> _functionKeys = new List<FunctionLicenseInfo>();
	/// <summary>
	/// Null until SetCurrentLicense finds a matching key; returned as CurrentLicenseLevel.
	/// </summary>
	private FunctionLicenseInfo _functionGuid;
	private string _companyName = DefaultCompanyName;
	/// <summary>
	/// Null until SetProductVersion runs or the ProductVersion getter fills it from the entry
	/// assembly.
	/// </summary>
	private Version _productVersion;

	public const string DefaultCompanyName = @"Privalix";
	/// <summary>
	/// SetProductID accepts only 100 to 999 inclusive; 99 or 1000 throw
	/// ArgumentOutOfRangeException.
	/// </summary>
	public const int MinProductID = 100;
	public const int MaxProductID = 999;

	private Version _twinCATVersion;
	private string _twinCATInstallationPath;



	/// <summary>
	/// Initializes a new instance of the <see cref="ApplicationInfoService"/> class. 
	/// </summary>
	public ApplicationInfoService() : base(ServiceName, ServiceGuid, ServiceVersion)
	{
		this.selfRegistering = true;
	}


	public override void OnDisconnection(IProgressProvider progress)
	{
		base.OnDisconnection(progress);
	}

	public string ProductName
	{
		get
		{
			lock(this)
			{
				return _productName;
			}
		}
	}

	public int ProductID
	{
		get
		{
			lock(this)
			{
				return _productID;
			}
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
			return new ReadOnlyCollection<FunctionLicenseInfo>(this._functionKeys);
		}
	}

	public Version ProductVersion
	{
		get
		{
			lock(this)
			{
				// Lazy default: the first read without an explicit version takes the entry
				// assembly's version and keeps it, so later reads return that same object.
				if(_productVersion == null)
				{
					AssemblyName name = Assembly.GetEntryAssembly().GetName(false);
					_productVersion = name.Version;
				}
			}
			return _productVersion;
		}
	}

	public string CompanyName
	{
		get
		{
			lock(this)
			{
				return this._companyName;
			}
		}
	}

	/// <summary>
	/// Built inside one lock so company and product name come from the same state:
	/// CommonApplicationData, separator, company, separator, product; with an empty product name
	/// the path ends in a separator.
	/// </summary>
	public string CommonAppDataPath
	{
		get
		{
			var sb = new StringBuilder();

			lock(this)
			{
				sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(this._companyName);
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(this._productName);
			}
			return sb.ToString();
		}
	}

	public string ApplicationDirectory
	{
		get
		{
			// Uses the executing assembly, the one holding this class, unlike ExecutablePath,
			// which uses the entry assembly; the CodeBase URI is turned into a local path before
			// taking its directory.
			string filename = Assembly.GetExecutingAssembly().GetName().CodeBase;

			if(filename is object)
			{
				Uri runningDirectory = new Uri(filename);
				return Path.GetDirectoryName(runningDirectory.LocalPath);
			}

			return string.Empty;
		}
	}


	public string ExecutablePath
	{
		get
		{
			string filename = Assembly.GetEntryAssembly()?.GetName()?.CodeBase;

			if(filename is object)
			{
				Uri runningDirectory = new Uri(filename);
				return runningDirectory.LocalPath;
			}

			return string.Empty;
		}
	}

	public string LocalUserAppDataPath
	{
		get
		{
			var sb = new StringBuilder();

			lock(this)
			{
				sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(_companyName);
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(_productName);
			}

			return sb.ToString();
		}
	}

	public string UserAppDataPath
	{
		get
		{
			var sb = new StringBuilder();

			lock(this)
			{
				sb.Append(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(_companyName);
				sb.Append(Path.DirectorySeparatorChar);
				sb.Append(_productName);
			}
			return sb.ToString();
		}
	}
	public void SetProductName(string productName)
	{
		lock(this)
		{
			this._productName = productName;
		}
	}

	public void SetProductID(int productID)
	{
		if((productID < MinProductID) ||
			(productID > MaxProductID)
		)
		{
			throw new ArgumentOutOfRangeException(nameof(productID));
		}

		lock(this)
		{
			this._productID = productID;
		}
	}


	/// <summary>
	/// Rejects Guid.Empty, then searches the stored keys under the lock and selects the first one
	/// with that GUID. When none matches, the previous selection stays and a LicenseException
	/// carrying the GUID and product name is thrown after the lock is released.
	/// </summary>
	public void SetCurrentLicense(Guid licenseId)
	{
		if(licenseId.Equals(Guid.Empty))
		{
			throw new ArgumentOutOfRangeException(nameof(licenseId));
		}

		FunctionLicenseInfo info = null;

		lock(this)
		{
			foreach(FunctionLicenseInfo i in _functionKeys)
			{
				if(i.FunctionLicenseId.Equals(licenseId))
				{
					info = i;
					this._functionGuid = info;
					break;
				}
			}
		}
		// check if the function Id is in the list of acceptable id's
		if(info is null)
		{
			throw new LicenseException(
				string.Format(
					CultureInfo.CurrentCulture,
					"Cannot set current License '{0}' because it is not found in available licenses!",
					licenseId
				),
				licenseId, this.ProductName);
		}
	}

	/// <summary>
	/// Validates every key before storing any, so one bad name leaves the existing list untouched.
	/// A name must be six characters, start with TE or TF in any case, and end in four characters
	/// that are digits or an uppercase X: TF6250 and te12X4 pass, TF12x4 fails.
	/// </summary>
	public void SetLicenseLevels(IList<FunctionLicenseInfo> functionKeys)
	{
		if(functionKeys is null || functionKeys.Count == 0)
		{
			throw new InvalidFunctionKeyException();
		}

		foreach(var key in functionKeys)
		{
			var functionName = key.FunctionName;

			// Checking the length first keeps Substring(2, 4) below within range.
			if(functionName.Length != "TE0000".Length)
			{
				throw new InvalidFunctionKeyException(functionName);
			}

			if(!functionName.StartsWith("TE", StringComparison.OrdinalIgnoreCase) &&
				(!functionName.StartsWith("TF", StringComparison.OrdinalIgnoreCase)))
			{
				throw new InvalidFunctionKeyException(functionName);
			}

			foreach(Char i in functionName.Substring(2, 4).ToCharArray())
			{
				if(((i < '0') | (i > '9')) & (i != 'X'))
				{
					throw new InvalidFunctionKeyException();
				}
			}

		}

		lock(this)
		{
			// Copies into a new list, so later changes to the caller's list do not reach the
			// stored keys.
			this._functionKeys = new List<FunctionLicenseInfo>(functionKeys);
		}
	}

	public void SetProductVersion(Version version)
	{
		if(version is null)
		{
			throw new ArgumentNullException(nameof(version));
		}
		lock(this)
		{
			_productVersion = version;
		}
	}

	public void SetCompanyName(string company)
	{
		if(string.IsNullOrEmpty(company))
		{
			throw new ArgumentOutOfRangeException(nameof(company));
		}

		lock(this)
		{
			this._companyName = company;
		}
	}


	/// <summary>
	/// Gets the TwinCAT version.
	/// </summary>
	/// <value>The TwinCAT version.</value>
	public Version TwinCATVersion
	{
		get
		{
			lock(this)
			{
			}
			return this._twinCATVersion;
		}
	}

	/// <summary>
	/// Gets the TwinCAT installation path.
	/// </summary>
	/// <value>The TwinCAT installation path.</value>
	public string TwinCATInstallationPath
	{
		get
		{
			lock(this)
			{
				_ = this._twinCATInstallationPath;
			}
			return this._twinCATInstallationPath;
		}
	}

	public TwinCATSubSystemType TwinCATSubSystem
	{
		get
		{
			// Always reports Sollavel_64, so IsTc2 and IsSollavel follow from that one constant.
			return TwinCATSubSystemType.Sollavel_64;
		}
	}

	public bool IsTc2
	{
		get
		{
			// True when any bit of the mask is set in the subsystem value.
			return (TwinCATSubSystem & TwinCATSubSystemType.MaskTc2) > 0;
		}
	}


	public bool IsSollavel
	{
		get
		{
			return (TwinCATSubSystem & TwinCATSubSystemType.MaskSollavel) > 0;
		}
	}

	/// <summary>
	/// The ApplicationInfo copy constructor rejects a null name, version or company and a negative
	/// ID; reading ProductVersion through it triggers the lazy assembly-version default.
	/// </summary>
	public ApplicationInfo GetInfo()
	{
		return new ApplicationInfo(this);
	}

	#region Helper methods
	/// <summary>
	/// Reads the fields directly rather than through the properties, so a version never set or read
	/// prints as empty. Each line pads its label to 25 characters before the colon, e.g. Product
	/// ID, then spaces, then :100.
	/// </summary>
	public string Dump()
	{
		StringBuilder dump = new StringBuilder();
		dump.AppendLine(
			String.Format(
										CultureInfo.CurrentCulture,
										"{0,-25}:{1}",
										"Product Name",
										this._productName
										)
			);

		dump.AppendLine(
			 string.Format(
										 CultureInfo.CurrentCulture,
										 "{0,-25}:{1}",
										 "Product Version",
										 this._productVersion
										)
			 );

		dump.AppendLine(
			 string.Format(CultureInfo.CurrentCulture,
										 "{0,-25}:{1}",
										 "Product ID",
										 this._productID
										)
			);

		dump.AppendLine(
			 string.Format(
										 CultureInfo.CurrentCulture,
										 "{0,-25}:{1}",
										 "Function ID",
										 (this._functionGuid != null) ? _functionGuid.ToString() : "NULL"
										)
			);

		dump.AppendLine(
			 string.Format(
										 CultureInfo.CurrentCulture,
										 "{0,-25}:{1}",
										 "Manufacturer:",
										 this._companyName
										)
			);

		return dump.ToString();
	}
	#endregion

	#region IApplicationServiceInfo Members
	public void SetHelpFile(string str)
	{
	}
	#endregion IApplicationServiceInfo Members
}
