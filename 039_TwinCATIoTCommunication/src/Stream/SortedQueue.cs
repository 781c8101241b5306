using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TwinCAT.IoT.Communication.Stream
{
	public static class QueryFlagsExtension
	{
		public static bool Flag(this QueryFlags flags, QueryFlags checkFlag)
		{
			// True when any bit of checkFlag is set, not necessarily all of them.
			return ((flags & checkFlag) != 0);
		}

		public static bool ReuseMemory(this QueryFlags flags)
		{
			return flags.Flag(QueryFlags.ReuseMemory);
		}
	}

	/// <summary>
	/// This class just wrappes a sorted set and adds some functionality to enqueue/dequeue and sort
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class SortedQueue<T> : IDisposable
	{
		/// <summary>
		/// Being a set, elements the comparer judges equal are stored once; enqueuing a duplicate
		/// is silently ignored.
		/// </summary>
		private SortedSet<T> _queue;

		protected bool disposed;

		/// <summary>
		/// constructor which takes a comparer and a root object to lock on
		/// </summary>
		/// <param name="comparer"></param>
		/// <param name="SyncRoot"></param>
		public SortedQueue(IComparer<T> comparer, object SyncRoot)
		{
			this._queue = new SortedSet<T>(comparer);
			this.SyncRoot = SyncRoot;
		}

		/// <summary>
		/// number of elements at which sorting is enabled. If set to 0 sorting will be priority based
		/// </summary>
		public int SortCount { get; set; }

		/// <summary>
		/// the lock object
		/// </summary>
		public object SyncRoot { get; }

		/// <summary>
		/// Clear the content of the queue and dispose all objects that are elements
		/// </summary>
		public void Clear()
		{
			Clear(false);
		}

		/// <summary>
		/// actual clear method
		/// </summary>
		/// <param name="setNull"></param>
		protected virtual void Clear(bool setNull)
		{
			lock (SyncRoot)
			{
				// clear everything that belongs to the sample
				foreach (var item in _queue.OfType<IDisposable>())
				{
					item.Dispose();
				}

				_queue.Clear();
				if (setNull)
				{
					// Only the disposal path nulls the set; after that any other call throws.
					_queue = null;
				}
			}
		}

		/// <summary>
		/// put in an element to the queue
		/// </summary>
		/// <param name="element"></param>
		public void Enqueue(T element)
		{
			lock (SyncRoot)
			{
				_queue.Add(element);
			}
		}

		/// <summary>
		/// Dequeue based on the sort config
		/// </summary>
		/// <param name="element"></param>
		/// <returns></returns>
		public bool TryDequeue(out T element)
		{
			return TryDequeue(out element, SortCount);
		}

		/// <summary>
		/// Dequeue based on the optional clear parameter
		/// </summary>
		/// <param name="element"></param>
		/// <param name="clear"></param>
		/// <returns></returns>
		public bool TryDequeue(out T element, bool clear)
		{
			// Passing clear removes the minimum size so the queue can be drained completely.
			return TryDequeue(out element, clear ? 0 : SortCount);
		}

		/// <summary>
		/// Dequeue based on the queue sizes
		/// </summary>
		/// <param name="element"></param>
		/// <param name="minQueueSize"></param>
		/// <returns></returns>
		bool TryDequeue(out T element, int minQueueSize)
		{
			lock (SyncRoot)
			{
				// Elements are held back until more than minQueueSize are waiting, letting late
				// arrivals sort in before the first one leaves; with 0 any element is returned.
				if (_queue.Count > minQueueSize)
				{
					// Take the comparable class to the queue and take first according to the sorting
					element = _queue.First();

					// remove element from the queue
					_queue.Remove(element);
					return true;
				}
			}
			element = default(T);
			return false;
		}

		/// <summary>
		/// Return the amount of samples in the queue
		/// </summary>
		public int Count
		{
			get
			{
				lock (SyncRoot)
				{
					return _queue.Count;
				}
			}
		}

		/// <summary>
		/// actual dispose method
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{

			if (disposed)
			{
				return;
			}
			if (disposing)
			{
				// Clear everything that belongs to the monitoring object set
				Clear(true);
			}
			disposed = true;
		}


		/// <summary>
		/// dispose pattern Dispose method, clean up managed and unmanaged objects
		/// </summary>
		public void Dispose()
		{

			Dispose(true);
			GC.SuppressFinalize(this);

		}

		/// <summary>
		/// dispose pattern Finalizer. Clean up unmanaged code objects
		/// </summary>
		~SortedQueue()
		{
			// The finalizer passes false, so queued elements are not disposed from the finalizer
			// thread.
			Dispose(false);
		}
	}
}
