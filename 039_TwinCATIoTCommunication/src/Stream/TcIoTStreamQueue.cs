using System;
namespace TwinCAT.IoT.Communication.Stream
{
	/// <summary>
	/// Queue of <see cref="TcIoTStream">stream</see>, sorted by StartTimestamp
	/// </summary>
	public class TcIoTStreamQueue : SortedQueue<TcIoTStream>
	{
		/// <summary>
		/// ctor
		/// </summary>
		public TcIoTStreamQueue(object SyncRoot) : base(TcIoTStreamComparer.Instance, SyncRoot) { }
	}
	/// <summary>
	/// Comparer of <see cref="TcIoTStreamQueue"/>
	/// </summary>
	class TcIoTStreamComparer : System.Collections.Generic.IComparer<TcIoTStream>
	{
		/// <summary>
		/// The comparer keeps no state, so one shared instance serves every queue.
		/// </summary>
		internal static readonly TcIoTStreamComparer Instance = new TcIoTStreamComparer();
		/// <summary>
		/// Compare by timestamps
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <returns></returns>
		public int Compare(TcIoTStream x, TcIoTStream y)
		{
			// Streams are ordered by ascending StartTimestamp. A null stream throws here.
			return x.StartTimestamp.CompareTo(y.StartTimestamp);
		}
	}
}
