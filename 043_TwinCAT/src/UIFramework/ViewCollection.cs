/*
 * Stores an ordered list of views behind IList<IView>, passing each list member straight to a
 * private List<IView> with no null or duplicate checks. On top of the list it offers AddRange,
 * ConvertAll, Clone and AsReadOnly. ConvertAll and Clone produce new lists, while AsReadOnly
 * returns a live wrapper over this collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TwinCAT.UIFramework
{
	public class ViewCollection : IList<IView>
	{
		List<IView> _list = new List<IView>();

		public ViewCollection()
		{
			
		}

		public ViewCollection(IEnumerable<IView> view)
		{
			AddRange(view);
		}

		public int IndexOf(IView item)
		{
			return _list.IndexOf(item);
		}

		public void Insert(int index, IView item)
		{
			_list.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			_list.RemoveAt(index);
		}

		public IView this[int index]
		{
			get { return _list[index]; }
			set { _list[index] = value; }
		}

		public void Add(IView item)
		{
			_list.Add(item);
		}

		public void Clear()
		{
			_list.Clear();
		}

		public bool Contains(IView item)
		{
			return _list.Contains(item); 
		}

		public void CopyTo(IView[] array, int arrayIndex)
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

		public bool Remove(IView item)
		{
			return _list.Remove(item);
		}

		public IEnumerator<IView> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		public void AddRange(IEnumerable<IView> views)
		{
			if (views == null)
			{
				throw new ArgumentNullException("views");
			}

			// Views are appended one by one through Add, so nulls pass through, and if the
			// sequence throws partway the earlier views stay added.
			foreach (IView view in views)
			{
				Add(view);
			}

		}

		public IList<TOutput> ConvertAll<TOutput>(Converter<IView, TOutput> converter)
		{
			// The converter runs once per view in list order, and the result is a separate list,
			// so later changes here do not show in it.
			return _list.ConvertAll<TOutput>(converter);
		}

		public ViewCollection Clone()
		{
			// The copy is shallow: it has the same IView instances but its own list.
			return new ViewCollection(this);
		}

		public ReadOnlyCollection<IView> AsReadOnly()
		{
			// The wrapper refers to this collection rather than a copy, so later changes here show
			// through it, while holders of the wrapper cannot add or remove views through it.
			return new ReadOnlyCollection<IView>(this);
		}
	}
}
