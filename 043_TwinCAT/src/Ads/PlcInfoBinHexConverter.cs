using System;
using System.Globalization;

namespace TwinCAT.Ads
{
	/// <summary>
	/// Represents the string representation of the <see cref="PlcInfo"/> class.
	/// </summary>
    public class PlcInfoBinHexConverter
    {
        /// <summary>
        /// Parses a <see cref="PlcInfo"/>.
        /// </summary>
        /// <param name="str">String which contains a <see cref="PlcInfo"/>.</param>
        /// <returns>Return value is a <see cref="PlcInfo"/>.</returns>
        /// <exception cref="ArgumentException">Argument Exception. Is thrown if string does not match PlcName + '_' + plcVersion( e.g. PLC1_3)</exception>
        /// <exception cref="FormatException">Format Exception.</exception>
        public static PlcInfo Parse(string str)
        {
            // Splits at the first underscore; no underscore gives -1, so the whole string is taken
            // as runtime and the net id part is empty.
            int index = str.IndexOf('_');
            string runtimeTxt = str.Substring(index + 1);
            // A null str throws NullReferenceException here rather than ArgumentNullException.
            AmsNetId netId = AmsNetId.FromBinHexString(str.Substring(0, index));
            PlcRuntime runtime = runtimeTxt.FromShortString();
            return new PlcInfo(netId, runtime);
        }



        /// <summary>
        /// Gets a string representation of <see cref="PlcInfo"/>.
        /// </summary>
        /// <param name="plcInfo"><see cref="PlcInfo"/>.</param>
        /// <returns>The return value contains a string representation of <see cref="PlcInfo"/>.</returns>
        public static string ToString(PlcInfo plcInfo)
        {
			string rtTxt = plcInfo.Runtime.ToShortString();
            string netIdTxt = plcInfo.NetId.ToBinHex();

			// Net id hex first, then the short runtime text, joined by one underscore, which Parse
			// splits on.
			return String.Format(CultureInfo.InvariantCulture, "{0}_{1}", netIdTxt, rtTxt);
        }
    }
}
