using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.IO;
using System.Runtime.InteropServices;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

namespace TwinCAT.Services
{
    /// <summary>
    /// Help service for providing transparent and flexible access to the TwinCAT help system.
    /// </summary>
    public class HelpService : SingletonPlugIn<HelpService>
    {
        #region Static Constants

        /// <summary>
        /// The name of the service
        /// </summary>
        public static readonly string ServiceName = "TwinCAT.HelpService";
        /// <summary>
        /// The identity of the service.
        /// </summary>
        public static readonly Guid ServiceGuid = new Guid("{4A11B70D-E4EC-4020-AB99-4D19028995F2}");
        /// <summary>
        /// The version of the service.
        /// </summary>
        public static readonly Version ServiceVersion = new Version("1.0");

        #endregion

        #region Construction and Destruction

        /// <summary>
        /// Initializes a new instance of the <see cref="TwinCAT.Services.HelpService"/>.
        /// </summary>
        public HelpService()
            : base(ServiceName,ServiceGuid,ServiceVersion)
        {
            this.selfRegistering = true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The name of the TwinCAT help file. 
        /// </summary>
        public string HelpFileName
        {
            get
            {
                return _helpFileName;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the help file used by the TwinCAT Visual Studio Shell
        /// </summary>
        /// <param name="helpFileName"></param>
        public void SetHelpFile(string helpFileName)
        {
            // The previous name is kept so that a name that cannot be resolved, or a failure
            // during the lookup, leaves the last working help file in place.
            string copyPreviousFileName = _helpFileName;
            try
            {
                _helpFileName = helpFileName;
                // Reading HelpNamespace is the validity check: it resolves the new name through
                // every search location and returns null only when no file is found.
                string temp = HelpNamespace;
                if (String.IsNullOrEmpty(temp))
                {
                    UtilitiesModule.Trace.TraceError("HelpService::SetHelpFile '{0}' not found! Restoring to '{1}'!",helpFileName,copyPreviousFileName);
                    _helpFileName = copyPreviousFileName;
                }
            }
            catch (Exception ex)
            {
                UtilitiesModule.Trace.TraceError(ex);
                _helpFileName = copyPreviousFileName;
            }
        }

        #endregion

        // Gets the application's path as a string
        private static string ApplicationPath
        {
            get
            {
                FileInfo fi = new FileInfo(Application.ExecutablePath);
                return fi.DirectoryName;
            }
        }

        // Helper to get the actual language of the iso culture
        private static CultureInfo GetNeutralCulture()
        {
            // Starts from the UI culture of the calling thread, so the result can differ between
            // threads.
            CultureInfo info = Thread.CurrentThread.CurrentUICulture;

            // Walks up the parent chain to the neutral culture, e.g. "de-AT" becomes "de". The
            // invariant culture ends the loop because it is its own parent.
            while (!info.IsNeutralCulture && info != CultureInfo.InvariantCulture)
            {
                info = info.Parent;
            }
            return info;
        }

        public static readonly string DEFAULT_HELPFILENAME = "TcInfoSys.chm";
        static private string _helpFileName = DEFAULT_HELPFILENAME;

        // Determine the namespace based on the TwinCAT help file specified
        public static string HelpNamespace
        {
            get
            {
                
                // Defaults to 1033, the English LCID, which is also the folder name under each
                // help root. Any language not tested below falls back to this value.
                int lcid = 1033;
                CultureInfo neutral = GetNeutralCulture();
                if ( neutral.Equals(new CultureInfo ("de")))
                {
                    lcid = 1031;
                }
                else if ( neutral.Equals(new CultureInfo("es")))
                {
                    lcid = 1034;
                }
                else if ( neutral.Equals(new CultureInfo ("fr")))
                {
                    lcid = 1036;
                }
                else if ( neutral.Equals(new CultureInfo("it")))
                {
                    lcid = 1040;
                }
				
				// The order of the search sets precedence: the installed information system, then
				// the application folder in the UI language, then the application folder in
				// English, then the download package in the UI language and then in English. The
				// first file that exists wins.
				string nameSpace = GetInfoSystemHelpFile(lcid);  //Works for SOLLAVEL
				if (nameSpace != null)
					return nameSpace;

                nameSpace = GetApplicationHelpFile(lcid);  //Works for Embedded SOLLAVEL
                if (nameSpace != null)
                    return nameSpace;

                nameSpace = GetApplicationHelpFile(1033); //Works for Embedded SOLLAVEL, always assuming English folders exist
                if (nameSpace != null)
                    return nameSpace;

				// Unlike the lookups above, the download package always uses DEFAULT_HELPFILENAME
				// rather than the name set through SetHelpFile.
				nameSpace = GetDownloadHelp(lcid);  //Works for download package
				if (nameSpace != null)
					return nameSpace;
				
				nameSpace = GetDownloadHelp(1033); //Works for download package always assuming English folders exist
				if (nameSpace != null)
					return nameSpace; 

                // Null means no help file was found anywhere. SetHelpFile treats this as a
                // failure.
                return null;
            }
        }

		// Allows user to use online help in the download package
		private static string GetDownloadHelp(int lcid)
		{
			// An empty or null TwinCAT path skips the lookup entirely, so the method returns null.
			string twincatPath = TcReg.TwinCATPath;
			if(!String.IsNullOrEmpty(twincatPath))
			{
				string downloadPath = Path.Combine(twincatPath,"Infosystem");
				// The path is built as <TwinCATPath>\Infosystem\<lcid>\TcInfoSys.chm. The
				// invariant culture keeps the folder name as plain digits, e.g. "1031".
				downloadPath = Path.Combine(downloadPath,lcid.ToString(CultureInfo.InvariantCulture));
				downloadPath = Path.Combine(downloadPath,DEFAULT_HELPFILENAME);
				if(File.Exists(downloadPath))
				{
					return downloadPath;
				}
			}
			return null;
		}
		private static string GetApplicationHelpFile(int lcid)
		{
			// Looks in <application folder>\<lcid>\<help file name> next to the running
			// executable.
			string helpPath = Path.Combine(ApplicationPath, lcid.ToString(CultureInfo.InvariantCulture));
			helpPath = Path.Combine(helpPath, _helpFileName);

			FileInfo applicationHelpFile = new FileInfo(helpPath);

			if (applicationHelpFile.Exists)
				return applicationHelpFile.FullName;

			return null;
		}

        private static string GetInfoSystemHelpFile(int lcid)
        {
            FileInfo twinCATHelpFile = null;

            string path = null;
            // When no information system path is available, the method returns null without
            // building a path.
            if (TcReg.TryGetInformationSystemPath(out path))
            {
                string helpPath = Path.Combine(path, lcid.ToString(CultureInfo.InvariantCulture));
                helpPath = Path.Combine(helpPath, _helpFileName);

                twinCATHelpFile = new FileInfo(helpPath);

                if (twinCATHelpFile.Exists)
                {
                    return twinCATHelpFile.FullName;
                }
            }
            return null;
        }
    }
}
