/*
 * Keeps an ordered list of document editors behind IList<IDocumentEditor>, passing most members
 * straight to a private List<IDocumentEditor>. Add and the indexer setter reject null. Clone and
 * the enumerable constructor go through AddRange and so through Add. Each read of Documents builds
 * a new collection that holds each open document of the listed editors once.
 */
using System;
using System.Collections.Generic;

namespace TwinCAT.UIFramework
{
	public class EditorCollection : IList<IDocumentEditor>
	{
		List<IDocumentEditor> _list = new List<IDocumentEditor>();

		public EditorCollection() { }

		public EditorCollection(IEnumerable<IDocumentEditor> coll)
		{
			AddRange(coll);
		}

		/// <summary>
		/// Creates a shallow copy.
		/// </summary>
		public EditorCollection Clone()
		{
			// The copy is shallow: both collections share the editor instances but not the list,
			// so later adds or removes in one do not reach the other.
			return new EditorCollection(this);
		}

		public int IndexOf(IDocumentEditor item)
		{
			return _list.IndexOf(item);
		}

		public void Insert(int index, IDocumentEditor item)
		{
			_list.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		public IDocumentEditor this[int index]
		{
			get { return _list[index]; }
			set {
				if (value == null) {
					throw new ArgumentNullException("value");
				}

				_list[index] = value;

			}

		}

		public void Add(IDocumentEditor item)
		{
			if (item == null) {
				throw new ArgumentNullException("item");
			}
			_list.Add(item);

		}

		/// <summary>
		/// Convenience method for adding a sequence.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"/>
		public void AddRange(IEnumerable<IDocumentEditor> coll)
		{
			if (coll == null)
			{
				throw new ArgumentNullException("coll");
			}

			// If an element is null, Add throws partway and the editors already added before it
			// remain in the list.
			foreach (var editor in coll)
			{
				Add(editor);
			}
		}

		public void Clear()
		{
			_list.Clear();

		}

		public bool Contains(IDocumentEditor item)
		{
			return _list.Contains(item);

		}

		public void CopyTo(IDocumentEditor[] array, int arrayIndex)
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

		public bool Remove(IDocumentEditor item)
		{
			// Removes only the first equal entry, because Add does not check for duplicates and
			// the same editor can appear more than once.
			return _list.Remove(item);
		}

		public IEnumerator<IDocumentEditor> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}


		public DocumentCollection Documents
		{
			get
			{
				DocumentCollection retVal = new DocumentCollection();
				// The set uses the documents' own equality, so one document shown by several
				// editors counts once. For example, editors A and B on open document D, plus C on
				// closed document E, give the result [D].
				HashSet<object> seen = new HashSet<object>();

				foreach (var editor in this)
				{
					// Only editors whose document is non-null and open contribute, each document once. If two
					// editors show different documents with the same DocumentName, DocumentCollection.Add throws.
					if (editor.Document != null && editor.IsDocumentOpen && seen.Add(editor.Document))
					{
						retVal.Add(editor.Document);
					}
				}

				// Documents keep the order of their first open editor, and callers can change this
				// result without affecting the editors.
				return retVal;
			}
		}
	}
}
