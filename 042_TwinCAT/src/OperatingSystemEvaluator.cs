namespace TwinCAT
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Helper class for platform evaluation
    /// </summary>
    public static class OperatingSystemEvaluator
    {
        /// <summary>
        /// The FreeBSD platform value is cached here, and both IsFreeBSD and Platform use this
        /// field.
        /// </summary>
        private static OSPlatform s_freeBSD = OSPlatform.FreeBSD;

        /// <summary>
        /// Evaluates if the given platform is FreeBSD.
        /// </summary>
        public static bool IsFreeBSD(OSPlatform platform)
        {
            return s_freeBSD.Equals(platform);
        }

        /// <summary>
        /// Evaluates if the local operating system is FreeBSD.
        /// </summary>
        public static bool IsFreeBSD()
        {
            return IsFreeBSD(Platform);
        }

        /// <summary>
        /// Evaluates if the given platform is Windows.
        /// </summary>
        public static bool IsWindows(OSPlatform platform)
        {
            return platform.Equals(OSPlatform.Windows);
        }

        /// <summary>
        /// Evaluates if the local operating system is Windows.
        /// </summary>
        public static bool IsWindows()
        {
            return IsWindows(Platform);
        }

        /// <summary>
        /// Evaluates if the given platform is Linux.
        /// </summary>
        public static bool IsLinux(OSPlatform platform)
        {
            return platform.Equals(OSPlatform.Linux);
        }

        /// <summary>
        /// Evaluates if the local operating system is Linux.
        /// </summary>
        public static bool IsLinux()
        {
            return IsLinux(Platform);
        }

        /// <summary>
        /// Evaluates if the given platform is OSX.
        /// </summary>
        public static bool IsOSX(OSPlatform platform)
        {
            return platform.Equals(OSPlatform.OSX);
        }

        /// <summary>
        /// Evaluates if the local operating system is OSX.
        /// </summary>
        public static bool IsOSX()
        {
            return IsOSX(Platform);
        }

        /// <summary>
        /// Evaluates the local operating system.
        /// </summary>
        public static OSPlatform Platform
        {
            get
            {
                // The description is read up front only for the error message on unsupported
                // systems.
                string osDesc = RuntimeInformation.OSDescription;

                bool isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                bool isOSX = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                bool isFreeBSD = false;
                isFreeBSD = RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD);

                // The checks run in a fixed priority order: Linux, Windows, OSX, FreeBSD. The
                // first match wins, so at most one platform is reported.
                if (isLinux)
                {
                    return OSPlatform.Linux;
                }
                else if (isWindows)
                {
                    return OSPlatform.Windows;
                }
                else if (isOSX)
                {
                    return OSPlatform.OSX;
                }
                else if(isFreeBSD)
                {
                    return s_freeBSD;
                }
                else
                {
                    // Any other OS throws rather than returning a default. Every call to Platform
                    // or a parameterless Is* method can therefore throw NotImplementedException.
                    string message = $"Platform '{osDesc}' not supported!";
                    throw new NotImplementedException(message);
                }
            }
        }
    }
}
