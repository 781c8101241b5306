using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace TwinCAT.Obreren
{
	/// <summary>
	/// Provides information about an OBREREN module that supports advanced parameterization.
	/// </summary>
	[DebuggerDisplay("ID = {ID}, Type = {Type}")]
	public class ObrerenModule
	{
		/// <summary>
		/// The ID of the module.
		/// </summary>
		public ushort ID;
		
		/// <summary>
		/// The type of the OBREREN module.
		/// </summary>
		public ObrerenModuleType Type;
	}
	
	/// <summary>
	/// Represents a list of <see cref="ObrerenModule"/> elements.
	/// </summary>
	public class ObrerenModuleCollection : ICollection<ObrerenModule>
	{
		#region Fields
		
		/// <summary>
		/// Keeps insertion order and allows duplicate IDs and types. Nothing checks uniqueness, so
		/// lookups return the earliest added match.
		/// </summary>
		private readonly List<ObrerenModule> _modules = new List<ObrerenModule>();
		
		#endregion
		#region Properties
		
		/// <summary>
		/// Gets the number of elements contained in the <see cref="ObrerenModuleCollection"/>.
		/// </summary>
		public int Count => _modules.Count;

		/// <summary>
		/// Gets a value indicating whether the <see cref="ObrerenModuleCollection"/> is read-only.
		/// </summary>
		public bool IsReadOnly => false;
		#endregion
		#region Methods

		/// <summary>
		/// Adds an item to the <see cref="ICollection{T}"/>.
		/// </summary>
		/// <param name="item">The object to add to the <see cref="ICollection{T}"/>.</param>
		/// <exception cref="ArgumentNullException"><paramref name="item"/> is <see langword="null"/>.</exception>
		public void Add(ObrerenModule item)
		{
			// Rejecting null keeps the list free of null entries, which FindByID and FindByType
			// rely on when they read ID and Type without a null check.
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			_modules.Add(item);
		}

		/// <summary>
		/// Removes all items from the <see cref="ICollection{T}"/>.
		/// </summary>
		public void Clear()
		{
			_modules.Clear();
		}

		/// <summary>
		/// Determines whether the <see cref="ICollection{T}"/> contains a specific value.
		/// </summary>
		/// <param name="item">The object to locate in the <see cref="ICollection{T}"/>.</param>
		/// <returns><see langword="true"/> if <paramref name="item"/> is found in the <see cref="ICollection{T}"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ObrerenModule item)
		{
			// ObrerenModule does not override Equals, so this matches by reference: a separate
			// instance with the same ID and type is not found. Contains(ushort) matches by ID
			// instead.
			return _modules.Contains(item);
		}
		
		/// <summary>
		/// Determines whether the <see cref="ObrerenModuleCollection"/> contains an item with the specified ID.
		/// </summary>
		/// <param name="id">The module ID located in the <see cref="ObrerenModuleCollection"/>.</param>
		/// <returns><see langword="true"/> if an item with the specified ID is found in the <see cref="ObrerenModuleCollection"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ushort id)
		{
			return (FindByID(id) != null);
		}
		
		/// <summary>
		/// Determines whether the <see cref="ObrerenModuleCollection"/> contains an item with the specified type.
		/// </summary>
		/// <param name="type">The module type located in the <see cref="ObrerenModuleCollection"/>.</param>
		/// <returns><see langword="true"/> if an item with the specified type is found in the <see cref="ObrerenModuleCollection"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ObrerenModuleType type)
		{
			return (FindByType(type) != null);
		}

		/// <summary>
		/// Copies the elements from <see cref="ObrerenModuleCollection"/> to the specified <see cref="ObrerenModule"/> array, starting at the specified index position.
		/// </summary>
		/// <param name="array">Specifies the destination array where elements from <see cref="ObrerenModuleCollection"/> will be copied to. The array must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in <see cref="ObrerenModuleCollection"/> at which to start copying the element.</param>
		public void CopyTo(ObrerenModule[] array, int arrayIndex)
		{
			_modules.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Removes the specified object.
		/// </summary>
		/// <param name="item">The object to remove from the <see cref="ICollection{T}"/>.</param>
		/// <returns><see langword="true"/> if <paramref name="item"/> was successfully removed from the <see cref="ICollection{T}"/>; otherwise <see langword="false"/>.</returns>
		public bool Remove(ObrerenModule item)
		{
			// Also matches by reference, and removes only the first occurrence if the same
			// instance was added twice.
			return _modules.Remove(item);
		}

		/// <summary>
		/// Returns an enumerator that iterates through the <see cref="ICollection{T}"/>.
		/// </summary>
		/// <returns>An <see cref="IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
		public IEnumerator<ObrerenModule> GetEnumerator()
		{
			return _modules.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>
		/// Retrieves the value of the designated key in the <see cref="ObrerenModuleCollection"/>.
		/// </summary>
		/// <param name="id">The <see cref="ObrerenModule.ID"/> of the value to get.</param>
		public ObrerenModule FindByID(ushort id)
		{
			// Linear scan in insertion order; the first module with the ID wins, and null means
			// none was found.
			for (var i = 0; i < _modules.Count; i++)
			{
				if (_modules[i].ID == id)
				{
					return _modules[i];
				}
			}

			return null;
		}
		
		/// <summary>
		/// Retrieves the value of the designated key in the <see cref="ObrerenModuleCollection"/>.
		/// </summary>
		/// <param name="type">The <see cref="ObrerenModule.Type"/> of the value to get.</param>
		public ObrerenModule FindByType(ObrerenModuleType type)
		{
			// When several modules share a type, only the earliest added one is returned.
			for (var i = 0; i < _modules.Count; i++)
			{
				if (_modules[i].Type == type)
				{
					return _modules[i];
				}
			}

			return null;
		}
		
		/// <summary>
		/// Returns a read-only <see cref="ReadOnlyObrerenModuleCollection"/> wrapper for the current collection.
		/// </summary>
		/// <returns>A read-only <see cref="ReadOnlyObrerenModuleCollection"/> wrapper around the current <see cref="ObrerenModuleCollection"/>.</returns>
		public ReadOnlyObrerenModuleCollection AsReadOnly()
		{
			// The wrapper shares this list rather than copying it, so later Add, Remove or Clear
			// calls here show through it. Changing the list while the wrapper is being enumerated
			// throws InvalidOperationException.
			return new ReadOnlyObrerenModuleCollection(this._modules);
		}
		
		#endregion
	}
	
	/// <summary>
	/// Provides a read-only wrapper for a <see cref="ObrerenModuleCollection"/>.
	/// </summary>
	public class ReadOnlyObrerenModuleCollection : ICollection<ObrerenModule>
	{
		#region Fields
		
		private readonly IList<ObrerenModule> _modules;
		
		#endregion
		#region Constructor
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ReadOnlyObrerenModuleCollection"/> class.
		/// </summary>
		/// <exception cref="ArgumentNullException">The <paramref name="modules"/> value cannot be null.</exception>
		public ReadOnlyObrerenModuleCollection(IList<ObrerenModule> modules)
		{
			// Keeps the list reference as given, so writes by whoever owns the list remain
			// visible.
			_modules = modules ?? throw new ArgumentNullException("modules");
		}
		
		#endregion
		#region Properties

		/// <summary>
		/// Gets the number of elements contained in the <see cref="ReadOnlyObrerenModuleCollection"/>.
		/// </summary>
		public int Count => _modules.Count;

		/// <summary>
		/// Gets a value indicating whether the <see cref="ReadOnlyObrerenModuleCollection"/> is read-only.
		/// </summary>
		public bool IsReadOnly => true;
		#endregion
		#region Methods

		/// <summary>
		/// Retrieves the value of the designated key in the <see cref="ReadOnlyObrerenModuleCollection"/>.
		/// </summary>
		/// <param name="id">The <see cref="ObrerenModule.ID"/> of the value to get.</param>
		public ObrerenModule FindByID(ushort id)
		{
			// Assumes no null entries. That holds for lists from ObrerenModuleCollection.AsReadOnly,
			// because Add rejects null; a list passed in directly is not checked.
			for (var i = 0; i < _modules.Count; i++)
			{
				if (_modules[i].ID == id)
				{
					return _modules[i];
				}
			}

			return null;
		}
		
		/// <summary>
		/// Retrieves the value of the designated key in the <see cref="ReadOnlyObrerenModuleCollection"/>.
		/// </summary>
		/// <param name="type">The <see cref="ObrerenModule.Type"/> of the value to get.</param>
		public ObrerenModule FindByType(ObrerenModuleType type)
		{
			// Uses the same first-match rule as FindByID, by type.
			for (var i = 0; i < _modules.Count; i++)
			{
				if (_modules[i].Type == type)
				{
					return _modules[i];
				}
			}

			return null;
		}
		
		/// <summary>
		/// Determines whether the <see cref="ReadOnlyObrerenModuleCollection"/> contains a specific value.
		/// </summary>
		/// <param name="item">The object to locate in the <see cref="ReadOnlyObrerenModuleCollection"/>.</param>
		/// <returns><see langword="true"/> if <paramref name="item"/> is found in the <see cref="ReadOnlyObrerenModuleCollection"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ObrerenModule item)
		{
			return _modules.Contains(item);
		}
		
		/// <summary>
		/// Determines whether the <see cref="ReadOnlyObrerenModuleCollection"/> contains an item with the specified ID.
		/// </summary>
		/// <param name="id">The module ID located in the <see cref="ObrerenModuleCollection"/>.</param>
		/// <returns><see langword="true"/> if an item with the specified ID is found in the <see cref="ObrerenModuleCollection"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ushort id)
		{
			return (FindByID(id) != null);
		}
		
		/// <summary>
		/// Determines whether the <see cref="ReadOnlyObrerenModuleCollection"/> contains an item with the specified type.
		/// </summary>
		/// <param name="type">The module type located in the <see cref="ObrerenModuleCollection"/>.</param>
		/// <returns><see langword="true"/> if an item with the specified type is found in the <see cref="ObrerenModuleCollection"/>; otherwise, <see langword="false"/>.</returns>
		public bool Contains(ObrerenModuleType type)
		{
			return (FindByType(type) != null);
		}

		/// <summary>
		/// The explicit implementation hides Add, Clear and Remove from the public surface of the
		/// class. Only callers going through ICollection&lt;ObrerenModule&gt; reach them, and they get
		/// NotSupportedException.
		/// </summary>
		void ICollection<ObrerenModule>.Add(ObrerenModule item)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		void ICollection<ObrerenModule>.Clear()
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		/// <summary>
		/// Copies the elements from <see cref="ReadOnlyObrerenModuleCollection"/> to the specified <see cref="ObrerenModule"/> array, starting at the specified index position.
		/// </summary>
		/// <param name="array">Specifies the destination array where elements from <see cref="ReadOnlyObrerenModuleCollection"/> will be copied to. The array must have zero-based indexing.</param>
		/// <param name="arrayIndex">The zero-based index in <see cref="ReadOnlyObrerenModuleCollection"/> at which to start copying the element.</param>
		public void CopyTo(ObrerenModule[] array, int arrayIndex)
		{
			// Copies the current entries of the shared list; the array must have room for Count
			// items from arrayIndex on.
			_modules.CopyTo(array, arrayIndex);
		}

		bool ICollection<ObrerenModule>.Remove(ObrerenModule item)
		{
			throw new NotSupportedException("Collection is read-only.");
		}

		/// <summary>
		/// Returns an enumerator that iterates through the <see cref="ICollection{T}"/>.
		/// </summary>
		/// <returns>An <see cref="IEnumerator{T}"/> that can be used to iterate through the collection.</returns>
		public IEnumerator<ObrerenModule> GetEnumerator()
		{
			return _modules.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
		#endregion
	}
}
