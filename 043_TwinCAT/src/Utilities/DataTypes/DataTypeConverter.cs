using System;
using Microsoft.Extensions.Logging;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes;

/// <summary>
///     Converter für Datentypen
/// </summary>
public static class DataTypeConverter
{
	/// <summary>
	///     Bestimmtat, ob der Type ein PoU ist
	/// </summary>
	/// <param name="category">Die Kategorie des Types</param>
	/// <returns>True, wenn es sich um einen PoU Type handelt</returns>
	public static bool IsPouType(DataTypeCategory category)
	{
		// Only Function, FunctionBlock and Program count as POU categories; Struct does not.
		if (
			   category == DataTypeCategory.Function
			   || category == DataTypeCategory.FunctionBlock
			   || category == DataTypeCategory.Program
		   )
		{
			return true;
		}
		return false;
	}

	/// <summary>
	///     Bestimmtat, ob der Type ein PoU ist
	/// </summary>
	/// <param name="dataType">Typ, der überprüft werden soll</param>
	/// <returns>True, wenn es sich um einen PoU Type handelt</returns>
	public static bool IsPouType(IDataType dataType)
	{
		// A null type throws rather than returning false.
		if (dataType == null)
		{
			ArgumentNullException ex = new ArgumentNullException(nameof(dataType));
			throw ex;
		}
		return IsPouType(dataType.Category);
	}
}
