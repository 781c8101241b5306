using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace TwinCAT.Router;

/// <summary>
/// The class provides information about the AMS router port.
/// </summary>
public class RouterPortInfo
{
	/// <summary>
	/// Reads the "{0}({1})" form written by ToString, e.g. "Port_1(851)" gives name "Port_1" and
	/// port 851. The \b anchors require a non-empty name that starts and ends with a word
	/// character.
	/// </summary>
	private const string pattern = @"^\b(?<name>.*)\b\((?<port>\d+)\)$";
	/// <summary>
	/// This is static and shared by all calls; Regex matching may run concurrently on one instance.
	/// </summary>
	private static readonly Regex s_regEx = new(pattern, RegexOptions.Compiled);

	/// <summary>
	/// port number
	/// </summary>
	protected int port;
	/// <summary>
	/// port name
	/// </summary>
	protected string portName = String.Empty;

	/// <summary>
	/// Initializes a new RouterPortInfo object.
	/// </summary>
	/// <param name="port"> Port number.</param>
	/// <param name="name">Port name.</param>
	public RouterPortInfo(int port, string name)
	{
		portName = name;
		this.port = port;
	}

	/// <summary>
	/// Initializes a new RouterPortInfo object.
	/// </summary>
	protected RouterPortInfo()
	{
	}

	/// <summary>
	/// return the port name
	/// </summary>
	public string Name => portName;

	/// <summary>
	/// return the port number
	/// </summary>
	public int PortID => port;

	/// <summary>
	/// information about an object in text form
	/// </summary>
	/// <returns>text</returns>
	public override string ToString()
	{
		// Only names starting and ending with a word character, with a non-negative port, survive
		// a round trip through TryParse.
		return String.Format(System.Globalization.CultureInfo.CurrentCulture, "{0}({1})", Name, PortID);
	}

	/// <summary>
	/// Tries to  parse a string and creates a RouterPortInfo object.
	/// </summary>
	/// <param name="value">A string containing the port information.</param>
	/// <param name="info">A RouterPortInfo object.</param>
	/// <returns>True: Success, False: Failed</returns>
	public static bool TryParse(string value, [NotNullWhen(true)] out RouterPortInfo? info)
	{
		// info stays null on every path that returns false.
		info = null;
		// Regex.Match throws ArgumentNullException for a null value instead of returning false.
		Match match = s_regEx.Match(value);
		if (match.Success)
		{
			string name = match.Groups["name"].Value;
			string portStr = match.Groups["port"].Value;
			// \d+ can exceed the int range, e.g. "A(99999999999)", or match non-ASCII digits that
			// int.TryParse rejects. Both return false rather than throw.
			if (!int.TryParse(portStr, out int portNumber))
			{
				return false;
			}
			info = new RouterPortInfo(portNumber, name);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Compares the contents of two port information objects.
	/// </summary>
	/// <param name="obj">Object MUST BE a valid PortID</param>
	/// <returns>Bool determining if both objects are equals</returns>
	public override bool Equals(object? obj)
	{
		if (obj == null)
		{
			return false;
		}

		if (GetType() != obj.GetType())
		{
			return false;
		}

		RouterPortInfo info = (RouterPortInfo)obj;
		// Only the port number counts; names are ignored. The GetType check above makes a
		// RouterPort never equal a RouterPortInfo with the same port.
		return PortID == info.PortID;
	}

	/// <summary>
	/// Compares the contents of two port information objects.
	/// </summary>
	/// <param name="o1">The first object</param>
	/// <param name="o2">The second object</param>
	/// <returns>Bool determining if both objects are equals</returns>
	public static bool operator ==(RouterPortInfo? o1, RouterPortInfo? o2)
	{
		// object.Equals avoids calling this operator recursively on a null check.
		if (object.Equals(o1, null))
		{
			if (object.Equals(o2, null))
			{
				return true;
			}
			return false;
		}
		// o1 is non-null here, so the virtual Equals decides, including the exact-type rule.
		return o1.Equals(o2);
	}

	/// <summary>
	/// Compares the contents of two port information objects.
	/// </summary>
	/// <param name="o1">The first object</param>
	/// <param name="o2">The second object</param>
	/// <returns>Bool determining if both objects are NOT equals</returns>
	public static bool operator !=(RouterPortInfo? o1, RouterPortInfo? o2)
		=> !(o1 == o2);

	/// <summary>
	/// hash code required when overriding the Equals algorithm
	/// </summary>
	/// <returns>Generated hashcode</returns>
	public override int GetHashCode()
	{
		int hash = 10;
		// This depends on the port only, matching Equals. Since int hashes to itself, port 851
		// gives 910 + 851 = 1761.
		hash = (91 * hash) + port.GetHashCode();
		return hash;
	}
}
