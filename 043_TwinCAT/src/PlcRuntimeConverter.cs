/*
 * Extension methods that map PlcRuntime values to and from the four TwinCAT 2 PLC ADS ports and to
 * and from short text names. Only Runtime1 to Runtime4 have a port or a parsable name; other
 * values throw in ToPort and FromShortString.
 */
using TwinCAT;
using TwinCAT.Ads;
using System;

namespace TwinCAT
{
	public static class PlcRuntimeConverter
	{
		public const string PLC1		= "Plc1";
		public const string PLC2		= "Plc2";
		public const string PLC3		= "Plc3";
		public const string PLC4		= "Plc4"; 
	   
		/// <summary>
		/// Converts the Runtime-Enumeration to the corresponding Ads-Port
		/// </summary>
		public static AmsPort ToPort(this PlcRuntime rts )
		{
			switch( rts )
			{
				case PlcRuntime.Runtime1:
					return AmsPort.Tc2_Plc1;
				case PlcRuntime.Runtime2:
					return AmsPort.Tc2_Plc2;
				case PlcRuntime.Runtime3:
					return AmsPort.Tc2_Plc3;
				case PlcRuntime.Runtime4:
					return AmsPort.Tc2_Plc4;
				default:
					// All, Unknown and any other value have no single port.
					throw new TwinCAT.Core.ErrorException("Not implemented");
			}
		}

		public static AmsPort ToPort(int runtimeId)
		{
			// The cast accepts any int, so a number with no matching member reaches the default
			// branch and throws.
			return ToPort((PlcRuntime)runtimeId);
		}

		/// <summary>
		/// Converts the Ads Port to the corresponding Runtime-Enumeration
		/// </summary>
		public static PlcRuntime ToRuntime(this AmsPort port)
		{
			switch( port )
			{
				case AmsPort.Tc2_Plc1:
					return PlcRuntime.Runtime1;		
				case AmsPort.Tc2_Plc2:
					return PlcRuntime.Runtime2;	
				case AmsPort.Tc2_Plc3:
					return PlcRuntime.Runtime3;		
				case AmsPort.Tc2_Plc4:
					return PlcRuntime.Runtime4;		
				default:	
					// Any port other than the four Tc2 PLC ports is rejected.
					throw new ArgumentException();
			}
		}

		public static string ToShortString(this PlcRuntime rts)
		{
			switch (rts)
			{
				case PlcRuntime.Runtime1:
					return PLC1;
				case PlcRuntime.Runtime2:
					return PLC2;
				case PlcRuntime.Runtime3:
					return PLC3;
				case PlcRuntime.Runtime4:
					return PLC4;
				// This method never throws: All has its own text, and anything else becomes
				// "Unknown".
				case PlcRuntime.All:
					return "All";
				default:
					return "Unknown";
			}
		}

		internal static PlcRuntime FromShortString(this string runtime)
		{
			// Exact, case-sensitive match on the four names only. "All", "Unknown" and null all
			// end in FormatException, so only Runtime1 to Runtime4 survive a round trip with
			// ToShortString.
			if (runtime == PLC1)
				return PlcRuntime.Runtime1;
			else if (runtime == PLC2)
				return PlcRuntime.Runtime2;
			else if(runtime == PLC3)
				return PlcRuntime.Runtime3;
			else if(runtime == PLC4)
				return PlcRuntime.Runtime4;

			throw new FormatException("Invalid format");
		}
	}
}
