namespace TwinCAT.RemoteManager
{
	#region using
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Diagnostics;
	using System.IO;
	using System.Xml;

	using Microsoft.Win32;

	using TwinCAT;
	using TwinCAT.Core;
	using TwinCAT.PlugInFramework;
	using TwinCAT.Services;
	using TwinCAT.Utilities;
	using TwinCAT.SystemService;

	using System.Security;
	#endregion

	/// <summary>
	/// A mimum of the functioning routines to implements <see cref="VersionManager"/> in C#, needed to install the other packages
	/// </summary>
	public class VersionManager
	{
		#region Constants
		private const string VERSION_DESCRIPTION  = "TcVersion.xml";
		private const string REMOTEMANAGER_OPTIONS  = "TcRemoteManager.xml";

		private const string XML_TCVERSION_ROOT = "TcVersion";
		#endregion
		
		#region Fields
		private static VersionManager _self;
		private TwinCAT.SystemService.SystemServiceClass _systemService;

		/// <summary>
		/// Keyed by product version, so enumeration runs in ascending version order. Adding a key
		/// twice throws, which callers rely on to reject duplicate installations.
		/// </summary>
		private SortedList<Version, IList<ApplicationVersionInfo>> _dict = new SortedList<Version, IList<ApplicationVersionInfo>>();
		#endregion
		
		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>
		/// The initialization of the <see cref="VersionManager"/> may throw an exception if the installation is corrpt. 
		/// This makes the singleton very unlikely to succeed, because of the lazy instantiation. !
		/// </remarks>
		private VersionManager()
		{
			// Init DescriptionFiles
			readRemoteManagerVersionInformation();
			// Runs after the description files are read, so a failure while reading leaves this
			// field unset when the constructor throws.
			_systemService = SingletonPlugIn<SystemServiceClass>.Instance;
		}
		#endregion
		
		#region properties

		/// <summary>
		/// Returns the <see cref="VersionManager"/> instance.
		/// </summary>
		public static VersionManager Instance
		{
			get
			{
				// Lazy and unlocked: two threads arriving together can each build an instance, and
				// one of them is lost. A throwing constructor leaves the field null, so the next
				// call tries again.
				if (_self == null)
				{
					_self = new VersionManager();
				}
				return _self;
			}
		}

		/// <summary>
		/// Denotes the current <see cref="ProductRootVersion"/>.
		/// </summary>
		public Version ProductRootVersion
		{
			get
			{
				Version tcVer = SingletonPlugIn<ApplicationInfoService>.Instance.TwinCATVersion;
				// A zero build is dropped, so 2.11.0 becomes the two-part 2.11. Version equality
				// treats 2.11 and 2.11.0 as different keys.
				if (tcVer.Build > 0)
				{
					return new Version(tcVer.Major, tcVer.Minor, tcVer.Build);
				}
				return new Version(tcVer.Major, tcVer.Minor);
			}
		}
		/// <summary>
		/// Returns a <see cref="ICollection&lt;Version&gt;"/>, which contains all installed <see cref="Version"/> items.
		/// </summary>
		public ICollection<Version> InstalledProductVersions
		{
			get { return _dict.Keys; }
		}

		/// <summary>
		/// Returns the local installation path.
		/// </summary>
		public string LocalInstallationPath
		{
			get { return TcPath.LocalInstallationPath; }
		}

		/// <summary>
		/// Returns the installation path of TwinCAT2.
		/// </summary>
		public string Tc2InstallationPath
		{
			get 
			{
				string tc2Path = null;
				Version tc2Version = null;
				// The returned bool is ignored; the path may be null when no TwinCAT 2 install is
				// found.
				TcReg.TryGetTwinCAT2Path(out tc2Path, out tc2Version);
				return tc2Path;
			}
		}

		/// <summary>
		/// This property return the TwinCAT2 root <see cref="Version"/>.
		/// </summary>
		private Version RootTc2Version
		{
			get 
			{
				Version version = null;
				// get version from TcSystemService.exe
				string systemService = TcReg.GetSystemServiceImagePath(TwinCATSubSystemType.Tc2_32);
				// Returns null when the service executable is missing; callers hand that null
				// straight to the version-info constructors.
				if (File.Exists(systemService))
				{
					FileVersionInfo info = FileVersionInfo.GetVersionInfo(systemService);
					// Uses the product parts, not the file parts, and leaves out the revision,
					// because ApplicationVersionInfo rejects versions that carry a revision.
					version = new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart);
				}
				return version;
			}
		}

		#endregion
		
		#region methods
		/// <summary>
		/// Builds the version table. The running product version gets an entry for the installed
		/// tools; every TcVersion.xml under the TwinCAT 2 path adds one entry, keyed by the product
		/// version of its first tool.
		/// </summary>
		private void readRemoteManagerVersionInformation()
		{
			Version version = this.ProductRootVersion;
			// A null TwinCAT 2 path makes this throw, and the exception escapes the constructor.
			DirectoryInfo directory = new DirectoryInfo(this.Tc2InstallationPath);
			FileInfo[] fileVersions = directory.GetFiles(VERSION_DESCRIPTION, SearchOption.AllDirectories );

			// dictionary
			Version rootVersion = this.RootTc2Version;

			// SysMan
			string plcControl = TcPath.PlcControlPath;
			string sysMan = TcPath.SystemManagerPath;

			List<ApplicationVersionInfo> infoInit = new List<ApplicationVersionInfo>();
			PlcControlVersionInfo tmpPlcInfo = null;
			SysManVersionInfo tmpIoVersionInfo = null;

			if ((plcControl != null) && (plcControl != String.Empty))
			{
				// Throws when rootVersion is null, or is all zeros, or has a revision.
				tmpPlcInfo = new PlcControlVersionInfo(plcControl, rootVersion);
			}
			if ((sysMan != null) && (sysMan != String.Empty))
			{
				tmpIoVersionInfo = new SysManVersionInfo(sysMan, rootVersion);
			}

			if (tmpPlcInfo != null)
			{
				infoInit.Add(tmpPlcInfo);
			}
			if (tmpIoVersionInfo != null)
			{
				infoInit.Add(tmpIoVersionInfo);
			}

			// Added before the files are scanned, so a file describing the same product version is
			// rejected as a duplicate key and reported.
			_dict.Add(version, infoInit);
			
			foreach (FileInfo fileInfo in fileVersions)
			{
				try
				{
					List<ApplicationVersionInfo> infos = new List<ApplicationVersionInfo>();

					using (FileStream stream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
					{
						using (XmlTextReader reader = new XmlTextReader(stream))
						{
							// Setting the resolver to null stops external entities and DTDs from
							// being fetched while the description file is parsed.
							reader.XmlResolver = null;
							reader.MoveToContent();
							bool isEmpty = reader.IsEmptyElement;
							// Throws when the root element is not TcVersion; the file is then
							// reported and skipped.
							reader.ReadStartElement(VersionManager.XML_TCVERSION_ROOT); // TcVersion
							if(!isEmpty)
							{
								reader.MoveToContent();
								while(!reader.EOF)
								{
									if(reader.NodeType == XmlNodeType.EndElement && reader.Name == VersionManager.XML_TCVERSION_ROOT)
									{
										reader.ReadEndElement();
										break;
									}
									else if(reader.NodeType == XmlNodeType.Element)
									{
										if(reader.Name == SysManVersionInfo.XML_ROOT)
										{
											// The constructor consumes the whole Io element, so
											// the loop does not advance the reader again.
											SysManVersionInfo iVersionInfo = new SysManVersionInfo(reader);
											infos.Add(iVersionInfo);
										}
										else if(reader.Name == PlcControlVersionInfo.XML_ROOT)
										{
											PlcControlVersionInfo iVersionInfo = new PlcControlVersionInfo(reader);
											infos.Add(iVersionInfo);
										}
										else
										{
											// Skip passes over unknown elements along with their
											// children.
											reader.Skip();
											reader.MoveToContent();
										}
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
					Version key = null;
					// A file with no recognised entries adds nothing.
					if (infos.Count > 0)
					{
						// The first entry's product version decides the key, even when later
						// entries carry a different one.
						key = infos[0].ProductVersion;
						_dict.Add(key, infos);
					}
				}
				catch(Exception exc)
				{
					// normal catch in case of an error
					Report.ReportError(exc);
				}
			}
		}

		/// <summary>
		/// Tries to determine the product <see cref="Version"/> given a private <see cref="Version"/> and a programmatic <see cref="string"/>identifier.
		/// </summary>
		public bool TryGetProductVersion(Version applicationVersion, string progId, out Version productVersion)
		{
			StringComparer comparer = StringComparer.OrdinalIgnoreCase;
			productVersion = null;
			foreach (KeyValuePair<Version, IList<ApplicationVersionInfo>> kvp in _dict)
			{
				foreach (ApplicationVersionInfo versionInfo in kvp.Value)
				{
					// The first match in ascending product order wins. PrivateVersion carries four
					// parts, so applicationVersion must also carry a revision to compare equal.
					if (comparer.Compare(progId, versionInfo.Id) == 0
						&& versionInfo.PrivateVersion.Equals(applicationVersion))
					{
						productVersion = versionInfo.ProductVersion;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the <see cref="ApplicationVersionInfo"/>, if a the installation is found, that associates with the given <see cref="Version"/>.
		/// </summary>
		public bool TryGetApplication(Version productVersion, string progId, out ApplicationVersionInfo programInfo)
		{
			if (productVersion == null)
			{
				// The parameter name reported here differs from the actual parameter name.
				throw new System.ArgumentNullException("version");
			}
			IList<ApplicationVersionInfo> appInfos = null;
			// Exact key lookup: 2.11 does not find an entry stored as 2.11.0.
			if (_dict.TryGetValue(productVersion, out appInfos))
			{
				foreach (ApplicationVersionInfo appInfo in appInfos)
				{
					StringComparer comparer = StringComparer.OrdinalIgnoreCase;
					if (comparer.Compare(appInfo.Id, progId) == 0)
					{
						programInfo = appInfo;
						return true;
					}
				}
			}
			programInfo = null;
			return false;
		}

		/// <summary>
		/// Try to determine the best productVersion givn a requested Version. If strict is given, the version has to exactly match.
		/// </summary>
		public bool TryGetBestProductVersion(System.Version requestedProductVersion, bool strict, out System.Version bestProductVersion)
		{
			if (requestedProductVersion == null)
			{
				throw new ArgumentNullException("requestedVersion");
			}
			bestProductVersion = null;
			// Scans in ascending order, so the last match kept is the highest build that
			// qualifies.
			foreach (Version version in this.InstalledProductVersions)
			{
				if (   (version.Major == requestedProductVersion.Major)
					&& (version.Minor == requestedProductVersion.Minor)
					&& (!strict || version.Build >= requestedProductVersion.Build)
					)
				{
					// Inside 2.11, a build pair where either side is at least 2000 and either side
					// is at most 2000 is skipped, and the scan goes on with the next build. Example:
					// a request for build 2100 against installed 1500 and 2100 passes over 1500 and
					// keeps 2100; a request for build 2000 skips every 2.11 build.
					if ((version.Major == 2) && (version.Minor == 11))
					{
						if( (requestedProductVersion.Build >= 2000 || version.Build >= 2000) &&
							(requestedProductVersion.Build <= 2000 || version.Build <= 2000))
						{
							continue;
						}
					}
					bestProductVersion = version;
				}
			}
			if (bestProductVersion != null)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns the application executeable according to the given version.
		/// </summary>
		/// <returns>null in case of an error</returns>
		public string GetApplicationExecuteable(Version productVersion, string appId)
		{
			ApplicationVersionInfo appInfo = null;
			if(this.TryGetApplication(productVersion, appId, out appInfo))
			{
				return appInfo.ExecutablePath;
			}
			return null;
		}

		/// <summary>
		/// Returns the SystemManager executeable, given a product version.
		/// </summary>
		public string GetSystemManagerExecuteable(Version productVersion)
		{
			if (productVersion == null)
			{
				throw new System.ArgumentNullException("version");
			}
			ApplicationVersionInfo appInfo = null;
			if (this.TryGetApplication(productVersion, SysManVersionInfo.APPID, out appInfo))
			{
				return appInfo.ExecutablePath;
			}
			return null;
		}

		/// <summary>
		/// Returns PlcControl executeable, given a product version. 
		/// </summary>
		public string GetPlcControlExecuteable(Version productVersion)
		{
			if (productVersion == null)
			{
				throw new ArgumentNullException();
			}
			ApplicationVersionInfo appInfo = null;
			if (TryGetApplication(productVersion, PlcControlVersionInfo.APPID, out appInfo))
			{
				return appInfo.ExecutablePath;
			}
			return null;
		}

		/// <summary>
		/// Registers a SystemManager according to the given version.
		/// </summary>
		/// <returns>Returns a <see cref="bool"/> value, whether new SystemManager was registered or not</returns>
		public bool RegisterSystemManager(Version version)
		{
			return this.RegisterSystemManager(version, null, null, null);
		}

		/// <summary>
		/// Registers a SystemManager according to the given version.
		/// </summary>
		/// <returns>Returns a <see cref="bool"/> value, whether new SystemManager was registered or not</returns>
		public bool RegisterSystemManager(Version version, string userName, string domain, SecureString password)
		{
			if (version == null)
			{
				throw new System.ArgumentNullException("version");
			}
			// Only product versions below 3.0 can be registered.
			if (version >= new Version(3,0))
			{
				throw new ArgumentOutOfRangeException("Version", "Cannot register SystemManager of TwinCAT3!");
			}
			// Throws VersionNotInstalledException before the registry is touched.
			EnsureVersion(version);
			Version oldVersion = this.GetRegisteredSystemManagerVersion();
			// Reference inequality on Version, but the overloaded operator compares values, so
			// registering the same version again returns false without doing anything.
			if (oldVersion != version)
			{
				// unregister old SystemManager
				if (oldVersion != null) 
				{
					// Fails when the COM registry keys are missing, even though a registered
					// version was just found there.
					UnregisterSystemManager(userName, domain, password);
				}
				
				// register new one
				string executeable = GetSystemManagerExecuteable(version);
				string argument = @"/RegServer";
				using  (StartProcessCommand command = new StartProcessCommand(executeable, argument, userName, domain, password, new CommandContext()))
				{
					command.WaitForExit = true;
					command.Execute(new NullProgress());
					// Rethrows any failure from the registration process, so true is returned only
					// after /RegServer has succeeded.
					command.ThrowOnError();
				}

				return (true);
			}
			return (false);
		}

		/// <summary>
		/// Unregisters the SystemManager.
		/// </summary>
		public void UnregisterSystemManager(string userName, string domain, SecureString password)
		{
			string executeable = GetSysManLocalServerPath();
			string argument = @"/UnregServer";
			using (StartProcessCommand command = new StartProcessCommand(executeable, argument, userName, domain, password, new CommandContext()))
			{
				command.WaitForExit = true;
				command.Execute(new NullProgress());
				command.ThrowOnError();
			}
		}

		/// <summary>
		/// Registers the default SystemManager
		/// </summary>
		public bool RegisterDefaultSystemManager()
		{
			return this.RegisterDefaultSystemManager(null, null, null);
		}

		/// <summary>
		/// Registers the default SystemManager
		/// </summary>
		public bool RegisterDefaultSystemManager(string userName, string domain, SecureString password)
		{
			return (this.RegisterSystemManager(this.ProductRootVersion, userName, domain, password));
		}

		/// <summary>
		/// Determines the installed Version of the registered SystemManager.
		/// </summary>
		/// <returns>
		/// Returns null, if no SystemManager is installed or the registered version could 
		/// not be associated with an installed version.</returns>
		/// <see cref="GetSysManLocalServerPath"/>
		public Version GetRegisteredSystemManagerVersion()
		{
			string systemManagerComServer = null;
			bool fileExists = false;
			if (TryGetSysManLocalServerPath(out systemManagerComServer, out fileExists))
			{
				// Returns the first installed version whose System Manager path equals the
				// registered server path, ignoring case.
				foreach (Version version in this.InstalledProductVersions)
				{
					string sysmangr = GetSystemManagerExecuteable(version);
					StringComparer comparer = StringComparer.OrdinalIgnoreCase;
					if (comparer.Compare(systemManagerComServer, sysmangr) == 0)
					{
						return version;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Shortcut to start SystemManager
		/// </summary>
		public void StartSystemManagerProcess(Version productVersion, string userName, string domain, SecureString password, bool waitForExit)
		{
			this.StartApplicationProcess(productVersion, ApplicationID.SystemManager.ToString(), userName, domain, password, waitForExit);
		}

		/// <summary>
		/// Shortcut to start PlcControl
		/// </summary>
		public void StartPlcControlProcess(Version productVersion, string userName, string domain, SecureString password, bool waitForExit)
		{
			this.StartApplicationProcess(productVersion, ApplicationID.PlcControl.ToString(), userName, domain, password, waitForExit);
		}

		/// <summary>
		/// Start Application
		/// </summary>
		public void StartApplicationProcess(Version productVersion, string appId, string userName, string domain, SecureString password, bool waitForExit)
		{
			this.EnsureVersion(productVersion);
			string executeable = GetApplicationExecuteable(productVersion, appId);
			// Not disposed here, unlike in the registration methods.
			StartProcessCommand command = new StartProcessCommand(executeable, string.Empty, userName, domain, password, new CommandContext());
			command.WaitForExit = waitForExit;
			command.Execute(new NullProgress());
		}

		/// <summary>
		/// Returns a <see cref="bool"/> value, which indicates, whether the <see cref="ProductRootVersion"/> SystemManager is registered or not.
		/// </summary>
		public bool IsRootSysManRegistered
		{
			get
			{
				Version version = this.ProductRootVersion;
				return (this.IsSysManRegistered(version));
			}
		}

		/// <summary>
		/// Returns a <see cref="bool"/> value, if the given version is registered.
		/// </summary>
		public bool IsSysManRegistered(Version version)
		{
			// Throws when version is null, through GetSystemManagerExecuteable.
			string sysMan = GetSystemManagerExecuteable(version);
			string systemManagerComServer = null;
			bool fileExists = false;
			if (TryGetSysManLocalServerPath(out systemManagerComServer, out fileExists))
			{
				StringComparer comparer = StringComparer.OrdinalIgnoreCase;
				if (comparer.Compare(sysMan, systemManagerComServer) == 0)
				{
					return true;
				}
				return false;
			}
			return false;
		}
		#endregion

		#region Sys Meth
		/// <summary>
		/// Same lookup as GetSysManLocalServerPath, but returns false instead of throwing when a
		/// key is missing. The path is normalised through FileInfo, and fileExists reports whether
		/// the file is on disk.
		/// </summary>
		public bool TryGetSysManLocalServerPath(out string systemManagerComServer, out bool fileExists)
		{
			systemManagerComServer = null;
			fileExists = false;

			Guid guid;
			//retrieving guid from TCatSysManager.TcSysManager
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\TCatSysManager.TcSysManager\CLSID"))
			{
				if (key == null)
				{
					return false;
				}
				string val = (string)key.GetValue(null);
				// A missing or malformed CLSID value still throws here.
				guid = new Guid(val);
			}
			string regPath = string.Format(CultureInfo.InvariantCulture, @"CLSID\{0}\LocalServer32", guid.ToString("B"));
			string fileName = null;

			//retrieving SysMan path from guid
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(regPath))
			{
				if (key == null)
				{
					return false;
				}
				fileName = (string)key.GetValue(null);

				//if begins with quotation mark then remove them
				if (fileName[0] == '"' && fileName[fileName.Length - 1] == '"')
				{
					fileName = fileName.Substring(1, fileName.Length - 2);
				}
			}
			FileInfo sysMan = new FileInfo(fileName);
			systemManagerComServer = sysMan.FullName;
			fileExists = sysMan.Exists;
			return true;
		}

		/// <summary>
		/// Gets the full path for local server (com) for registered TwinCAT SystemManager.
		/// </summary>
		/// <returns>full path for local server (com) for registered TwinCAT SystemManager</returns>
		/// <exception cref="RegistryKeyNotFoundException">Thrown when TCatSysManager.TcSysManager or LocalServer32
		///	registry key does not found.</exception>
		public string GetSysManLocalServerPath()
		{
			Guid guid;
			// retrieving guid from TCatSysManager.TcSysManager
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\TCatSysManager.TcSysManager\CLSID"))
			{
				if (key == null)
				{
					throw new RegistryKeyNotFoundException(@"HKLM\SOFTWARE\Classes\TCatSysManager.TcSysManager\CLSID");
				}

				string val = (string)key.GetValue(null);
				guid = new Guid(val);
			}

			string regPath = string.Format(CultureInfo.InvariantCulture, @"CLSID\{0}\LocalServer32", guid.ToString("B"));
			string fileName = null;
			// retrieving SysMan path from guid
			using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(regPath))
			{
				if (key == null)
				{
					// The key name in the message keeps a literal {0}; it is never formatted.
					throw new RegistryKeyNotFoundException(@"HKCR\CLSID\{0}\LocalServer32");
				}

				fileName = (string)key.GetValue(null);
				// if begins with quotation mark then remove them
				if ((fileName[0] == '"') && (fileName[fileName.Length - 1] == '"'))
				{
					fileName = fileName.Substring(1, fileName.Length - 2);
				}
			}
			// Returned raw, not normalised, unlike the Try variant.
			return fileName;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Throws VersionNotInstalledException unless this exact Version is a table key.
		/// </summary>
		public void EnsureVersion(Version version)
		{
			if (!this.InstalledProductVersions.Contains(version))
			{
				throw new VersionNotInstalledException(version);
			}
		}

		#endregion

	}

	/// <summary>
	/// Class <see cref="ApplicationVersionInfo"/> describes an entry in a TcVersion.xml file.
	/// </summary>
	public class ApplicationVersionInfo
	{
		#region Fields
		protected string uniqueId;
		protected string appName;
		protected int patch;
		protected string exePath;
		protected Version privVersion;
		protected Version prodVersion;
		protected string dispName;
		#endregion

		#region Constants
		private const string PRODUCT_ELEMENT = @"Product";
		private const string NAME_ELEMENT = @"Name";
		private const string PATH_ELEMENT = @"Path";
		private const string BUILD_ELEMENT = @"Build";
		private const string PATCH_ELEMENT = @"Patch";
		private const string FILEVERSION_ELEMENT = @"FileVersion";
		private const string DISPLAYNAME_ELEMENT = @"DisplayName";
		#endregion
		
		#region properties

		/// <summary>
		/// Return the Id in the TcVersion.xml file.
		/// </summary>
		public string Id
		{
			get { return this.uniqueId; }
		}

		/// <summary>
		/// Returns the descriptive name
		/// </summary>
		public string Name
		{
			get { return this.appName; }
		}

		/// <summary>
		/// Specifies the Patch
		/// </summary>
		public int Patch
		{
			get { return (this.patch); }
		}

		/// <summary>
		/// The full path of the executeable.
		/// </summary>
		public string ExecutablePath
		{
			get { return this.exePath; }
		}

		/// <summary>
		/// Get the private, file or build <see cref="Version"/> information.
		/// </summary>
		public Version PrivateVersion
		{
			get { return this.privVersion; }
		}

		/// <summary>
		/// Gets the Product <see cref="Version"/>.
		/// </summary>
		public Version ProductVersion
		{
			get { return this.prodVersion; }
		}

		/// <summary>
		/// Gets the display <see cref="Name"/>
		/// </summary>
		public string DisplayName
		{
			get { return this.dispName; }
		}

		#endregion


		#region constructors
		/// <summary>
		/// Protected constructor.
		/// </summary>
		/// <param name="id">Unique Id</param>
		protected ApplicationVersionInfo(string id)
		{
			this.uniqueId = id;
		}

		/// <summary>
		/// Internal constructor to report errors.
		/// </summary>
		/// <param name="id">The unique string Id</param>
		/// <param name="name">The application name</param>
		/// <param name="exePath">The full path of the application executeable</param>
		/// <param name="version">The <see cref="Version"/>.</param>
		protected ApplicationVersionInfo(string id, string name, string exePath, Version version)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			if (name == null)
			{
				throw new ArgumentNullException("name");
			}
			if (exePath == null)
			{
				throw new ArgumentNullException("exePath");
			}
			if (version == null)
			{
				throw new ArgumentNullException("version");
			}
			if(id == string.Empty)
			{
				throw new ArgumentException();
			}
			if (name == string.Empty)
			{
				throw new ArgumentException();
			}
			if(exePath == string.Empty)
			{
				throw new ArgumentException();
			}
			// Rejects 0.0, the version a Version built with no arguments produces.
			if (version == new Version())
			{
				throw new ArgumentException();
			}
			// Product versions must be two- or three-part only; ProductRootVersion and
			// RootTc2Version both comply.
			if (version.Revision != -1)
			{
				throw new ArgumentException("Product Version doesn't support revisions!");
			}
			this.uniqueId = id;
			this.appName = name;
			this.exePath = exePath;
			this.prodVersion = version;

			// Reads the file version from the executable on disk, so every field is validated
			// first. A missing file makes this throw.
			FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(exePath);
			this.privVersion = new Version(fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);
			// Example: build 1340 with file version 2.11.0.1340 gives "Build 1340 - 2.11.0.1340".
			this.dispName = string.Format(CultureInfo.CurrentCulture, "Build {0} - {1}", version.Build, this.privVersion);
		}
		#endregion

		#region methods

		/// <summary>
		/// Parses the TcVersion.xml file.
		/// </summary>
		protected internal void read(string root, string appId, XmlReader reader)
		{
			// because we are in a root-sub structure, we need to test the root
			if (reader.NodeType != XmlNodeType.Element || reader.Name != root)
			{
				throw new XmlException(string.Format(CultureInfo.CurrentCulture, "Couldn't find root node '{0}' for '{1}'", root, this.GetType().ToString()));
			}

			// normal read procedure
			bool isEmpty = reader.IsEmptyElement;
			reader.ReadStartElement();
			reader.MoveToContent();
			if (!isEmpty)
			{
				while (!reader.EOF)
				{
					if (reader.NodeType == XmlNodeType.EndElement && reader.Name == root)
					{
						reader.ReadEndElement();
						reader.MoveToContent();
						break;
					}
					else if(reader.NodeType == XmlNodeType.Element)
					{
						// Application Id was found
						if(reader.Name == appId)
						{
							// readAppId advances the reader itself; continue keeps the Skip below
							// from running a second time.
							this.readAppId(appId, reader);
							continue;
						}
						else
						{
							reader.Skip();
							reader.MoveToContent();
						}
					}
					else
					{
						reader.Read();
						reader.MoveToContent();
					}
				}

				return;
			}

			throw new XmlException();
		}

		/// <summary>
		/// Fills the path and versions only when the closing appId tag is reached, so a truncated
		/// element leaves them unset.
		/// </summary>
		private void readAppId(string appId, XmlReader reader)
		{
			// because we are in a root-sub structure, we need to test the root
			if (reader.NodeType != XmlNodeType.Element || reader.Name != appId)
			{
				throw new XmlException(string.Format(CultureInfo.CurrentCulture, "Couldn't find AppId node '{0}' for '{1}'", appId, this.GetType().ToString()));
			}
			while(!reader.EOF)
			{
				// normal read procedure
				bool isEmpty = reader.IsEmptyElement;
				reader.ReadStartElement();
				reader.MoveToContent();
				if (!isEmpty)
				{
					string fileName = string.Empty;
					string path = string.Empty;
					int build = 0;
					string fileVersionString = string.Empty;

					while (!reader.EOF)
					{
						if (reader.NodeType == XmlNodeType.EndElement && reader.Name == appId)
						{
							this.exePath = Path.Combine(path, fileName);
							// Throws when FileVersion is missing, since an empty string does not
							// parse.
							this.privVersion = new Version(fileVersionString);
							// The product version takes major and minor from the file version and
							// the build from Build. Example: FileVersion 2.11.0.2248 with Build
							// 2248 gives 2.11.2248.
							this.prodVersion = new Version(this.privVersion.Major, this.privVersion.Minor, build);

							reader.ReadEndElement();
							reader.MoveToContent();
							return;
						}
						else if(reader.NodeType == XmlNodeType.Element)
						{
							if(reader.Name == PRODUCT_ELEMENT)
							{
								this.appName = reader.ReadElementString();
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == NAME_ELEMENT)
							{
								fileName = reader.ReadElementString();
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == PATH_ELEMENT)
							{
								path = reader.ReadElementString();
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == BUILD_ELEMENT)
							{
								// Throws on non-numeric text, and the whole file is then reported
								// and skipped.
								build = XmlConvert.ToInt32(reader.ReadElementString());
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == PATCH_ELEMENT)
							{
								this.patch = XmlConvert.ToInt32(reader.ReadElementString());
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == FILEVERSION_ELEMENT)
							{
								fileVersionString = reader.ReadElementString();
								reader.MoveToContent();
								continue;
							}
							else if(reader.Name == DISPLAYNAME_ELEMENT)
							{
								this.dispName = reader.ReadElementString();
								reader.MoveToContent();
								continue;
							}
							else
							{
								reader.Skip();
								reader.MoveToContent();
							}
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
		#endregion
	}

	#region SysMan
	/// <summary>
	/// Class <see cref="SysManVersionInfo"/> holds the version for the High-Level I/O Configuration (SystemManager)
	/// </summary>
	public class SysManVersionInfo : ApplicationVersionInfo
	{
		/// <summary>
		/// Denotes the unique string identifier for SystemManager.
		/// </summary>
		public static string APPID = ApplicationID.SystemManager.ToString();
		/// <summary>
		/// The element name that the version file uses for this tool's entry.
		/// </summary>
		internal const string XML_ROOT = @"Io";

		internal SysManVersionInfo(XmlReader reader)
			: base(SysManVersionInfo.APPID)
		{
			this.read(XML_ROOT, SysManVersionInfo.APPID, reader);
		}

		internal SysManVersionInfo(string exePath, Version twinCATVersion)
			: base(SysManVersionInfo.APPID, "TwinCAT System Manager", exePath, twinCATVersion)
		{
		}

	}
	#endregion

	#region PlcControl
	/// <summary>
	/// Class <see cref="PlcControlVersionInfo"/> holds the version for High-Level PLC Programming (PlcControl)
	/// </summary>

	public class PlcControlVersionInfo : ApplicationVersionInfo
	{
		/// <summary>
		/// Denotes the unique string identifier for PlcControl.
		/// </summary>
		public static string APPID = ApplicationID.PlcControl.ToString();

		internal const string XML_ROOT = @"Plc";

		internal PlcControlVersionInfo(XmlReader reader)
			: base(PlcControlVersionInfo.APPID)
		{
			this.read(XML_ROOT, PlcControlVersionInfo.APPID, reader);
		}

		internal PlcControlVersionInfo(string exePath, Version twinCATVersion)
			: base(PlcControlVersionInfo.APPID, "TwinCAT PLC Control", exePath, twinCATVersion)
		{
		}
	}
	#endregion

}
