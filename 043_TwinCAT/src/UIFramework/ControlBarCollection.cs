/*
 * Holds an ordered list of Windows Forms controls behind the IList<Control> interface, passing
 * each list member straight to a private List<Control>. Nulls and duplicates are accepted as they
 * are. Clone and the enumerable constructor both go through AddRange, which appends each item
 * through Add.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TwinCAT.UIFramework
{
	public class ControlBarCollection : IList<Control>
	{
		/// <summary>
		/// This list is the only state, so insertion order is the enumeration order, and Count,
		/// IndexOf and the indexer all refer to it.
		/// </summary>
		List<Control> _list = new List<Control>();

		public ControlBarCollection() { }

		public ControlBarCollection(IEnumerable<Control> coll)
		{
			AddRange(coll);
		}

		/// <summary>
		/// Creates a shallow copy.
		/// </summary>
		public ControlBarCollection Clone()
		{
			// Only the references are copied, so both collections hold the same Control instances,
			// but adding to or removing from one leaves the other unchanged.
			return new ControlBarCollection(this);
		}

		public int IndexOf(Control item)
		{
			return _list.IndexOf(item);
		}

		public void Insert(int index, Control item)
		{
			_list.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		public Control this[int index]
		{
			get { return _list[index]; }
			set { _list[index] = value; }
		}

		public void Add(Control item)
		{
			_list.Add(item);
		}

		/// <summary>
		/// Convenience method for adding a sequence.
		/// </summary>
		/// <exception cref="System.ArgumentNullException"/>
		public void AddRange(IEnumerable<Control> coll)
		{
			if (coll == null)
			{
				throw new ArgumentNullException("coll");
			}

			// Items are appended one at a time, so if enumerating coll throws partway, the items
			// already added stay in the list.
			foreach (var item in coll)
			{
				Add(item);
			}
		}

		public void Clear()
		{
			_list.Clear();
		}

		public bool Contains(Control item)
		{
			return _list.Contains(item); 
		}

		public void CopyTo(Control[] array, int arrayIndex)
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

		public bool Remove(Control item)
		{
			return _list.Remove(item);
		}

		public IEnumerator<Control> GetEnumerator()
		{
			// If the collection changes while a foreach over it runs, the List enumerator throws
			// InvalidOperationException.
			return _list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}
	}
}
