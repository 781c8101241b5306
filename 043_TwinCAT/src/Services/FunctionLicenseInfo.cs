/*
 * Pairs a license GUID with a function name. Equality and the hash code use only the name, so two
 * instances with the same name but different GUIDs compare equal and hash alike.
 */
namespace TwinCAT.Services;

using System;

public class FunctionLicenseInfo
{
	public readonly Guid FunctionLicenseId;
	public readonly string FunctionName;
	public FunctionLicenseInfo(Guid licenseId, string functionName)
	{
		this.FunctionLicenseId = licenseId;
		this.FunctionName = functionName;
	}
	public override bool Equals(object obj)
	{
		if(obj is null) return false;
		if(this.GetType() != obj.GetType())
		{
			return false;
		}
		FunctionLicenseInfo info = (FunctionLicenseInfo)obj;
		return this.FunctionName.Equals(info.FunctionName);
	}
	/// <summary>
	/// Two nulls are equal and a single null is not; otherwise the result comes from Equals.
	/// </summary>
	public static bool operator ==(FunctionLicenseInfo o1, FunctionLicenseInfo o2)
	{
		if(object.Equals(o1, null))
		{
			if(object.Equals(o2, null))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		return o1.Equals(o2);
	}
	public static bool operator !=(FunctionLicenseInfo object1, FunctionLicenseInfo object2)
	{
		return !(object1 == object2);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			int hash = 10;
			hash = hash * 91 + FunctionName.GetHashCode();
			return hash;
		}
	}
}
