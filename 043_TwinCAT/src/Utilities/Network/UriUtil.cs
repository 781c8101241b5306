namespace TwinCAT.Utilities.Network
{
    using System;
    using System.Globalization;
    using System.Management;
    using TwinCAT.Utilities.Properties;

    /// <summary>
    /// Uri utility
    /// </summary>
    public static class UriUtil
    {
        /// <summary>
        /// Checks if a path is UNC or a local Uri
        /// </summary>
        /// <param name="sFilePath"></param>
        /// <returns></returns>
        public static bool TryGetUNCPath(string sFilePath, out Uri ret)
        {
            ret = null;
            // Only absolute URIs go on; a relative path returns false with ret left null.
            if (Uri.TryCreate(sFilePath, UriKind.Absolute, out ret))
            {
                if (ret.IsUnc)
                    return true;

                // A local file path such as C:\dir\file parses as a loopback file URI and is
                // returned as it is, without the WMI query.
                if (ret.IsLoopback && ret.IsFile)
                {
                    // Could be local drive
                    return true;
                }

                // Easier than Win32 calls
                // http://msdn.microsoft.com/en-us/library/aa390432(v=vs.85).aspx
                ManagementObject mo = new ManagementObject();
                // The whole input is the Win32_LogicalDisk key, formatted invariantly because WMI
                // parses it, unlike the user-facing message below.
                mo.Path = new ManagementPath(String.Format(CultureInfo.InvariantCulture, "Win32_LogicalDisk='{0}'", sFilePath));

                // DriveType 4 = Network Drive
                object driveType = mo.GetPropertyValue("DriveType");
                if (driveType != null &&
                    Convert.ToUInt32(driveType) == 4)
                {
                    object propName = mo["ProviderName"];

                    return Uri.TryCreate(propName.ToString(), UriKind.Absolute, out ret);
                }

                // Drops the URI parsed above so a false result never hands back a value.
                ret = null;
                return false;
            }

            return false;
        }

        /// <summary>
        /// Parses a UNC string into a Uri
        /// </summary>
        /// <param name="url">URL to parse</param>
        /// <returns>UNC Uri</returns>
        public static Uri ParseUNC(string url)
        {
            Uri ret = null;
            if (!TryGetUNCPath(url, out ret))
            {
                throw new UriFormatException(String.Format(CultureInfo.CurrentCulture, Resources.UriUtil_WrongFormat_Error, url));
            }

            return ret;
        }
    }
}
