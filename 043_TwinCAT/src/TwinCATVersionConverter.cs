using System;
using System.Text.RegularExpressions;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace TwinCAT
{
	/// <summary>
	/// Turns version text into System.Version values and moves between the product layout and the
	/// private layout.
	/// </summary>
	public static class TwinCATVersionConverter
	{
		/// <summary>
		/// Major.Minor with an optional Revision.Build pair; both or neither must be present. The
		/// word boundaries keep "3.1" from being read out of a longer number run.
		/// </summary>
		const string EXPRESSION = @"\b(?<Major>\d{1,2})\.(?<Minor>\d{1,3})(\.(?<Revision>\d{1,5})\.(?<Build>\d{1,5}))?\b";
		/// <summary>
		/// Matches text such as "TcSysManager v3.0 b420 (TwinCAT b320)"; the "b" number before the
		/// parentheses is the private number and the one inside is the build.
		/// </summary>
		const string EXPRESSION2 = @"\b(?<AppName>\w*)\s*v(?<Major>\d{1,2})\.(?<Minor>\d{1,3})\s*b(?<Private>\d{1,5})\s*\(TwinCAT\s*b(?<Build>\d{1,5})\)";

		private static Regex regex = new Regex(TwinCATVersionConverter.EXPRESSION, RegexOptions.Compiled);
        private static Regex regexStorage = new Regex(TwinCATVersionConverter.EXPRESSION2, RegexOptions.Compiled);


        /// <summary>
        /// Tries to convert TcSysManager.sln formated string
        /// </summary>
        /// <param name="str"></param>
        /// <param name="appName"></param>
        /// <param name="appVersion">The app version. Such as 
        /// TcSysManager v3.0 b420/3271 (TwinCAT b2.6.320.79) </param>
        /// <param name="productVersion">This is the product verison interpreted from build number</param>
        /// <returns></returns>
        public static bool TryConvertSummaryInformation(string str,
            [NotNullWhen(true)] out string? appName,
            [NotNullWhen(true)] out Version? appVersion,
            [NotNullWhen(true)] out Version? productVersion)
        {
            appName = null;
            appVersion = null;
            productVersion = null;
            // Match searches anywhere in the string, so leading or trailing text is ignored and
            // only the first match counts.
            var match = regexStorage.Match(str);
            if (match.Success)
            {
                var groupName = match.Groups["AppName"];
                var groupMajor = match.Groups["Major"];
                var groupMinor = match.Groups["Minor"];
                var groupPrivate = match.Groups["Private"];
                var groupBuild = match.Groups["Build"];
                
                // The groups hold only 1 to 5 digits, so Int32.Parse cannot overflow or fail here.
                var majorNum = Int32.Parse(groupMajor.Value, NumberFormatInfo.InvariantInfo);
                var minorNum = Int32.Parse(groupMinor.Value, NumberFormatInfo.InvariantInfo);
                var privNum = Int32.Parse(groupPrivate.Value, NumberFormatInfo.InvariantInfo);
                var buildNum = Int32.Parse(groupBuild.Value, NumberFormatInfo.InvariantInfo);

                // The digit-only groups can never yield a negative number, so these clamps never
                // change a value.
                majorNum = majorNum >= 0 ? majorNum : 0;
                minorNum = minorNum >= 0 ? minorNum : 0;
                privNum = privNum >= 0 ? privNum : 0;
                buildNum = buildNum >= 0 ? buildNum : 0;

                appName = groupName.Value;
                // Private layout keeps the private number in Revision, e.g. v3.0 b420 gives
                // 3.0.0.420.
                appVersion = new Version(majorNum, minorNum, 0, privNum);
                // Product layout keeps the build in the third field, e.g. TwinCAT b320 gives
                // 3.0.320.
                productVersion = new Version(majorNum, minorNum, buildNum);
                return true;
            }
            else return false;
        }



        /// <summary>
        /// Tries to convert a TwinCAT version string into its private version representation.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public static bool TryConvert(string value, [NotNullWhen(true)] out Version? version)
        {
            version = null;
            // Search, not full match: the first version-looking token in the text wins.
            var match = regex.Match(value);
            if (match.Success)
            {
                var groupMajor = match.Groups["Major"];
                var groupMinor = match.Groups["Minor"];
                var groupBuild = match.Groups["Build"];
                var groupRevision = match.Groups["Revision"];
                int majorNumb = Int32.Parse(groupMajor.Value, NumberFormatInfo.InvariantInfo);
                int minorNumb = Int32.Parse(groupMinor.Value, NumberFormatInfo.InvariantInfo);
                int buildNumb = 0;
                int revisionNumb = 0;
                // An absent optional group leaves both build and revision at 0, so "3.1" becomes
                // 3.1.0.0.
                if (groupBuild.Success)
                {
                    // The regex captures Revision before Build, yet each value goes to the
                    // same-named Version field, e.g. "3.1.4024.12" gives 3.1.12.4024.
                    buildNumb = Int32.Parse(groupBuild.Value, NumberFormatInfo.InvariantInfo);
                }
                if (groupRevision.Success)
                {
                    revisionNumb = Int32.Parse(groupRevision.Value, NumberFormatInfo.InvariantInfo);
                }


                majorNumb = majorNumb >= 0 ? majorNumb : 0;
                minorNumb = minorNumb >= 0 ? minorNumb : 0;
                buildNumb = buildNumb >= 0 ? buildNumb : 0;
                revisionNumb = revisionNumb >= 0 ? revisionNumb : 0;
                version = new Version(majorNumb, minorNumb, buildNumb, revisionNumb);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Throws FormatException where TryConvert would return false.
        /// </summary>
        public static Version Convert(string twinCATVersion)
        {
            Version? version = null;
            if (!TwinCATVersionConverter.TryConvert(twinCATVersion, out version))
            {
                throw new FormatException("Cannot parse TwinCAT Version string!");
            }
            return version;
        }


        /// <summary>
        /// Extracts the product part of a TwinCAT version or other kind of version usable in the TwinCAT context.
        /// </summary>
        /// <param name="version">A full version number.</param>
        /// <returns>Returns the intrinsic version information following the product version schema.</returns>
        public static Version PrivateVersionToProductVersion(Version? version)
        {
            if (version == null)
            {
                throw new ArgumentNullException("version");
            }

            // Revision is -1 when the Version was built from two or three parts; then only
            // Major.Minor is kept. E.g. 3.1.0.4024 becomes 3.1.4024.
            if (version.Revision >= 0)
            {
                return new Version(version.Major, version.Minor, version.Revision);
            }
            else
            {
                return new Version(version.Major, version.Minor);
            }
        }


        /// <summary>
        /// Extracts the private part of a TwinCAT version or other kind of version usable in the TwinCAT context.
        /// </summary>
        /// <param name="productVersion">A version number following the TwinCAT product version schema.</param>
        /// <returns>Returns the intrinsic version information following the private version schema.</returns>
        public static Version ProductVersionToPrivateVersion(Version? productVersion)
        {
            if (productVersion == null)
            {
                throw new ArgumentNullException("productVersion");
            }

            // A zero or missing build (Build is -1 for a two-part version) yields a three-part
            // version with no revision, e.g. 3.1 becomes 3.1.0.
            if (productVersion.Build > 0)
            {
                return new Version(productVersion.Major, productVersion.Minor, 0, productVersion.Build);
            }
            else
            {
                return new Version(productVersion.Major, productVersion.Minor, 0);
            }
        }

    } // class
}
