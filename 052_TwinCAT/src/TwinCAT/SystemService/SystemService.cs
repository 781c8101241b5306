namespace TwinCAT.SystemService
{
	#region Usings
	using System;
	using System.Collections;
	using System.Net;
	#endregion

	[Serializable]
	// Broadcast Device Upload Information

	#region Proprietary Broadcast Information Uploads

	#region class:BoxInfo
	/// <summary>
	/// Business class for the broadcast information.
	/// </summary>
	public class BoxInfo
	{
		private EthernetUploadBroadcast broadcast;

		internal BoxInfo(EthernetUploadBroadcast broadcast)
		{
			this.broadcast = broadcast;
		}

		/// <summary>
		/// Name of the connected I/O device.
		/// </summary>
		public string Name
		{
			get
			{
				string name = string.Empty;
				EthernetUploadBroadcastTab tab = this.GetTab(100);
				if (tab == null || tab.data == null)
				{
					return name;
				}
				// The tab length is counted in 16-bit words, so it is doubled to bytes and capped
				// at the real buffer size, which guards against a length that is too big or
				// negative.
				int byteCount = Math.Min(Math.Max(tab.dataLength * 2, 0), Buffer.ByteLength(tab.data));
				sbyte[] sBytes = new sbyte[byteCount];
				Buffer.BlockCopy(tab.data, 0, sBytes, 0, byteCount);
				// The name ends at the first zero byte, or at byteCount when there is none.
				int length = Array.IndexOf(sBytes, (sbyte)0);
				if (length < 0)
				{
					length = byteCount;
				}
				if (length > 0)
				{
					unsafe
					{
						fixed (sbyte * uName = sBytes)
						{
							// The sbyte string constructor decodes with the system default ANSI
							// code page.
							name = new string(uName, 0, length);
							name = name.Trim();
						}
					}
				}
				return name;
			}
		}

		/// <summary>
		/// Gets the IP address of the I/O device.
		/// </summary>
		public IPAddress IPAddress
		{
			get { return this.broadcast.outAddr.IPAddress; }
		}

		private EthernetUploadBroadcastTab GetTab(int n)
		{
			foreach (EthernetUploadBroadcastTab tab in this.broadcast.tabs)
			{
				if (tab.tab == n)
				{
					return tab;
				}
			}
			return null;
		}

		private UInt16[] getArrT0()
		{
			// Tab 0 can arrive in several pieces; each piece is copied at its word offset, and
			// pieces that would go out of range are dropped. Words that never arrive read as 0.
			UInt16[] retVal = new UInt16[256];	// Broadcast Tabs are 256 words in size
			foreach (EthernetUploadBroadcastTab tab in this.broadcast.tabs)
			{
				if(tab.tab == 0 && tab.data != null
					&& tab.offset >= 0 && tab.offset <= retVal.Length - tab.data.Length)
				{
					tab.data.CopyTo(retVal, tab.offset);
				}
			}
			return retVal;
		}

		/// <summary>
		/// Gets the <see cref="BoxTypeInternal"/> of the I/O device.
		/// </summary>
		public BoxTypeInternal BoxType
		{
			get
			{
				return this.getBoxType();
			}
		}

		private BoxTypeInternal getBoxType()
		{
			UInt16[] arr0 = this.getArrT0();
			// A fixed word offset inside tab 0; it reads 0 when that piece was not received.
			return (BoxTypeInternal)arr0[246]; 
		}

		/// <summary>
		/// Gets the <see cref="CouplerCategory"/> of the I/O device.
		/// </summary>
		public CouplerCategory Category
		{
			get
			{
				return this.getBoxCategory();
			}
		}

		private CouplerCategory getBoxCategory()
		{
			UInt16[] arr0 = this.getArrT0();
			return (CouplerCategory)arr0[247]; 
		}
	}

	#region BoxInfoCollection

	/// <summary>
	/// Collection of BoxInfo objects.
	/// </summary>
	public class BoxInfoCollection : ICollection
	{
		private ArrayList targets = new ArrayList();

		/// <summary>
		/// Constructor
		/// </summary>
		public BoxInfoCollection()
		{
		}

		/// <summary>
		/// Add new <see cref="BoxInfo"/> item to colleciton.
		/// </summary>
		public void Add(BoxInfo target)
		{
			targets.Add(target);
		}

		internal BoxInfoCollection(BoxInfoCollection coll)
		{
			// Shallow copy: the two collections share the same BoxInfo objects.
			targets = (ArrayList)coll.targets.Clone();
		}

		/// <summary>
		/// Clone this <see cref="BoxInfoCollection"/>.
		/// </summary>
		public BoxInfoCollection Clone()
		{
			return new BoxInfoCollection(this);
		}

		#region ICollection Members

		/// <summary>
		/// Gets a <see cref="bool"/> value, if this is synchronized or not.
		/// </summary>
		public bool IsSynchronized
		{
			get { return targets.IsSynchronized; }
		}

		/// <summary>
		/// Gets the number of items.
		/// </summary>
		public int Count
		{
			get { return targets.Count; }
		}

		public void CopyTo(Array array, int index)
		{
			targets.CopyTo(array, index);
		}

		public object SyncRoot
		{
			get { return targets.SyncRoot; }
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Gets the <see cref="BoxInfo"/> at given index <pararef name="index"/>
		/// </summary>
		public BoxInfo this[int index]
		{
			get
			{
				return (BoxInfo)targets[index];
			}
		}

		/// <summary>
		/// Returns an <see cref="IEnumerator"/>, that can be used to iterate through the collection.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return targets.GetEnumerator();
		}

		#endregion
	}
	#endregion

	#endregion
	#endregion
}
