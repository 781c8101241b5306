using System;
using System.Collections.Generic;

namespace TwinCAT.UIFramework
{
	/// <summary>
	/// The list keeps the order and the dictionary keys documents by DocumentName. Both must always
	/// hold the same documents, so names must be unique and non-null.
	/// </summary>
	public class DocumentCollection : IList<IDocument>
	{
		List<IDocument> _list = new List<IDocument>();
		Dictionary<string, IDocument> _dict = new Dictionary<string, IDocument>();

		public DocumentCollection() { }

		public DocumentCollection(IEnumerable<IDocument> coll)
		{
			AddRange(coll);
		}

		/// <summary>
		/// Creates a shallow copy.
		/// </summary>
		public DocumentCollection Clone()
		{
			return new DocumentCollection(this);
		}

		public int IndexOf(IDocument item)
		{
			return _list.IndexOf(item);
		}

		public void Insert(int index, IDocument item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			// The dictionary is updated before the list so that a duplicate or null name throws
			// before the list changes. Reversing the order would leave the two out of step.
			_dict.Add(item.DocumentName, item);

			_list.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			IDocument toRemove = _list[index];
			_dict.Remove(toRemove.DocumentName);
			_list.RemoveAt(index);
		}

		public IDocument this[int index]
		{
			get { return _list[index]; }
			set {
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				// The old name is removed first so that replacing a document with one of the same
				// name does not throw on the Add.
				IDocument toRemove = _list[index];
				_dict.Remove(toRemove.DocumentName);
				_list[index] = value;
				// If the new name is already held by another entry, this throws after the list
				// slot was overwritten, leaving the list and dictionary out of step.
				_dict.Add(value.DocumentName, value);
			}
		}

		public void Add(IDocument item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			// Same order as in Insert: a duplicate name throws here and the list stays unchanged.
			_dict.Add(item.DocumentName, item);
			_list.Add(item);

		}

		/// <summary>
		/// Convenience method for adding a sequence.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"/>
		public void AddRange(IEnumerable<IDocument> coll)
		{
			if (coll == null)
			{
				throw new ArgumentNullException("coll");
			}

			foreach (var item in coll)
			{
				Add(item);
			}
		}

		public void Clear()
		{
			_dict.Clear();
			_list.Clear();

		}

		public bool Contains(IDocument item)
		{
			if (item == null)
			{
				throw new ArgumentNullException("item");
			}
			// Membership is decided by name alone, so a different document object with the same
			// DocumentName counts as contained.
			return _dict.ContainsKey(item.DocumentName);
		}

		/// <summary>
		/// Document lookup by name.
		/// </summary>
		public bool Contains(string documentName)
		{
			return _dict.ContainsKey(documentName);
		}

		/// <summary>
		/// Tries to return a document by the given name, returns true if document was found.
		/// </summary>
		public bool TryGet(string documentName, out IDocument document)
		{
			return _dict.TryGetValue(documentName, out document);
		}

		public void CopyTo(IDocument[] array, int arrayIndex)
		{
			_list.CopyTo(array, arrayIndex);

		}

		public int Count
		{
			get { return _list.Count; }
		}

		public bool IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(IDocument item)
		{
			if (item == null) {
				throw new ArgumentNullException("item");
			}

			// The list removes by reference, and the dictionary entry is removed by name only
			// when the list actually held the item.
			if (!_list.Remove(item))
			{
				return false;
			}
			return _dict.Remove(item.DocumentName);
		}

		public IEnumerator<IDocument> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
	}
}
