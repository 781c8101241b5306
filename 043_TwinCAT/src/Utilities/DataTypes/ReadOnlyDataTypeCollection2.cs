/*
 * Exposes a DataTypeCollection2 as a read-only view, passing lookups by full name, short name and
 * id straight to the wrapped collection. Full-name and id lookups therefore use its dictionaries,
 * while short-name lookup uses its linear scan, and every lookup sees later changes made to that
 * collection.
 */
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Utilities.DataTypes;

/// <summary>
///     <see cref="ReadOnlyDataTypeCollection" />
/// </summary>
public class ReadOnlyDataTypeCollection2 : ReadOnlyDataTypeCollection<DataType>
{
	/// <summary>
	/// Same instance as passed to the base constructor; all lookups read it directly.
	/// </summary>
	private readonly DataTypeCollection2 _inner;

	/// <summary>
	///     <see cref="ReadOnlyDataTypeCollection" />
	/// </summary>
	public ReadOnlyDataTypeCollection2(DataTypeCollection2 coll)
		: base(coll) => _inner = coll;

	/// <summary>
	///     <see cref="ReadOnlyDataTypeCollection" />
	/// </summary>
	public DataType this[string fullName] => _inner[fullName];

	/// <summary>
	///     <see cref="ReadOnlyDataTypeCollection" />
	/// </summary>
	public bool TryGetFullNameType(string fullName, [NotNullWhen(true)] out DataType dt)
		=> _inner.TryGetFullNameType(fullName, out dt);

	/// <summary>
	///     <see cref="ReadOnlyDataTypeCollection" />
	/// </summary>
	public bool TryGetShortNameType(string shortName, [NotNullWhen(true)] out DataType type)
		=> _inner.TryGetShortNameType(shortName, out type);

	/// <summary>
	///     <see cref="ReadOnlyDataTypeCollection" />
	/// </summary>
	public bool TryGetType(int id, [NotNullWhen(true)] out DataType dt) => _inner.TryGetType(id,
	                                                                                         out dt);
}
