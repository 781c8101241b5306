using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.TypeSystem;
using TwinCAT.TypeSystem.Generic;

namespace TwinCAT.Utilities.DataTypes;

/// <summary>
///     Enhanced version of the <see cref="DataTypeCollection{DataType}" />
/// </summary>
/// <summary>
///     <see cref="DataTypeCollection{DataType}" />
/// </summary>
public class DataTypeCollection2 : DataTypeCollection<DataType>
{
	#region Konstanten und Felder

	/// <summary>
	///     Schnellzugriff nach Namen -> Dictionary von Namen -> Typ
	/// </summary>
	private readonly Dictionary<string, DataType> _fullNameDict
		= new(256, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	///     Schnell Zugriff auf Typen, die zu einem Typ gelinkt sind
	/// </summary>
	private readonly Dictionary<int, DataType> _idDict = new(256);

	/// <summary>
	///     Typliste von Typen, die keine ID besitzen
	/// </summary>
	private readonly List<DataType> _dataTypesWithoutID = new();

	/// <summary>
	/// Holds types whose id is already taken by another type, so they are reachable by name but not
	/// by id.
	/// </summary>
	private readonly List<DataType> _aliasTypes = new();

	#endregion Konstanten und Felder

	#region Constructors

	/// <summary>
	///     Creates an empty datatype collection
	/// </summary>
	public DataTypeCollection2()
	{
		// Just call the base constructor
	}

	/// <summary>
	///     Create a collection from an uninitialized datatype collection
	/// </summary>
	/// <param name="dataTypes">An existing enumerable of datatypes</param>
	public DataTypeCollection2(IEnumerable<DataType> dataTypes)
		: base(dataTypes) => AddRange(dataTypes);

	#endregion Constructors

	#region Public Methods and Operators

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public ReadOnlyDataTypeCollection2 AsReadOnly => new(this);

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public bool ContainsFullName(string fullName) => TryGetFullNameType(fullName, out DataType _);

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public bool ContainsShortName(string shortName) => TryGetShortNameType(shortName, out DataType _);

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public bool Contains(int id)
	{
		// Ids of zero or below are rejected here, though TryGetType accepts them and just finds
		// nothing.
		if (id <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(id));
		}

		return _idDict.ContainsKey(id);
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new DataType this[string fullName] =>
		// Schneller Zugriff über Dictionary
		_fullNameDict[fullName];

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool TryGetFullNameType(string fullName, [NotNullWhen(true)] out DataType dt) =>
		_fullNameDict.TryGetValue(fullName, out dt);

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool TryGetShortNameType(string shortName, [NotNullWhen(true)] out DataType type)
	{
		// Short names are not indexed, so this is a linear scan returning the first
		// case-insensitive match.
		type = null!;

		foreach (DataType dataType in this)
		{
			if (StringComparer.OrdinalIgnoreCase.Compare(shortName, dataType.Name) == 0)
			{
				type = dataType;

				return true;
			}
		}
		return false;
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool TryGetType(int id, [NotNullWhen(true)] out DataType dt) =>
		_idDict.TryGetValue(id, out dt);

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public DataType GetTypeFromId(int id) =>
		// Datentyp nach ID heraussuchen
		_idDict[id];

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new void Clear()
	{
		// Komposition löschen
		_fullNameDict.Clear();
		// All index structures are cleared together with the base list so they stay consistent.
		_idDict.Clear();
		_dataTypesWithoutID.Clear();
		_aliasTypes.Clear();

		// Inhalt löschen
		base.Clear();
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new void Add(DataType dataType)
	{
		if (dataType == null)
		{
			throw new ArgumentNullException(nameof(dataType));
		}

		// Full names are unique ignoring case; a second type differing only in case is rejected.
		if (_fullNameDict.ContainsKey(dataType.FullName))
		{
			throw new ArgumentException("Datatype already contained!", nameof(dataType));
		}

		_ = dataType.Name;

		// The name index is updated before the base list, so a failing base add leaves the name
		// entry behind.
		_fullNameDict.Add(dataType.FullName, dataType);
		base.Add(dataType);

		// The first type added with a positive id owns that id; later ones with the same id go to
		// the alias list.
		if (dataType.Id > 0)
		{
			if (!_idDict.ContainsKey(dataType.Id))
			{
				_idDict.Add(dataType.Id, dataType);
			}
			else
			{
				_aliasTypes.Add(dataType);
			}
		}
		else
		{
			// Types with id zero or below are reachable only by name.
			_dataTypesWithoutID.Add(dataType);
		}
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool Remove(DataType item)
	{
		var ret = false;

		if (item == null)
		{
			throw new ArgumentNullException(nameof(item));
		}

		// wieder löschen
		if (base.Contains(item))
		{
			base.Remove(item);
			_fullNameDict.Remove(item.FullName);

			if (item.Id > 0)
			{
				// Datentypbehandlung über Dictionary
				if (_idDict.ContainsKey(item.Id))
				{
					// Removing the owner of an id frees the id without promoting an alias type
					// that shares it.
					if (item.Equals(_idDict[item.Id]))
					{
						_idDict.Remove(item.Id);
					}
					else
					{
						_aliasTypes.Remove(item);
					}
				}
			}
			else
			{
				_dataTypesWithoutID.Remove(item);
			}
			ret = true;
		}

		return ret;
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new DataTypeCollection2 Clone()
	{
		// The cast selects the enumerable constructor, which repopulates all indexes via AddRange.
		var ret = new DataTypeCollection2(((IEnumerable<DataType>)this));

		return ret;
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool Contains(DataType dataType)
	{
		if (dataType == null)
		{
			throw new ArgumentNullException(nameof(dataType));
		}

		return ContainsFullName(dataType.FullName);
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new bool Contains(string nSpace, string simpleName)
	{
		// The full name is built the same way as stored names, so lookup goes through the name
		// dictionary.
		var fullName = DataType.GetFullName(nSpace, simpleName);

		return ContainsFullName(fullName);
	}

	/// <summary>
	///     <see cref="DataTypeCollection{DataType}" />
	/// </summary>
	public new void Update()
	{
		// Only the name index is rebuilt; id and alias lists keep their current content.
		_fullNameDict.Clear();

		foreach (DataType dataType in this)
		{
			_fullNameDict.Add(dataType.FullName, dataType);
		}
	}

	#endregion Public Methods and Operators
}
