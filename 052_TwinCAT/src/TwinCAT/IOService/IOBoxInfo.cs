namespace TwinCAT.IOService
{
	#region using

	using System.ServiceProcess;

	using TwinCAT.Core;
	using TwinCAT.Ads;
	using TwinCAT.SystemService;
	#endregion

	#region class:IOBoxInfo
	/// <summary>
	/// Class <see cref="IOBoxInfo"/>, defining an I/O box.
	/// </summary>
	public class IOBoxInfo
	{
		#region fields
		/// <summary>
		/// Set only from inside this assembly; the public surface of this class is read-only.
		/// </summary>
		internal int boxNumber;
		internal BoxType boxType;
		internal int fieldBusAddress;
		/// <summary>
		/// Holds whatever was assigned internally; no property here replaces it, so it may stay
		/// null.
		/// </summary>
		internal AmsAddress address;
		internal string name;
		internal string comment;
		#endregion

		#region properties
		/// <summary>
		/// Denotes the counting index of a I/O box within a I/O driver.
		/// </summary>
		public int BoxNumber
		{
			// Counts boxes within one I/O driver, so the same number can recur under another
			// driver.
			get { return this.boxNumber; }
		}

		/// <summary>
		/// Denotes the <see cref="BoxType"/> of the box.
		/// </summary>
		public BoxType BoxType
		{
			get{ return this.boxType; }
		}

		/// <summary>
		/// Denotes the fieldbus address
		/// </summary>
		public int FieldBusAddress
		{
			get { return this.fieldBusAddress; }
		}

		/// <summary>
		/// Returns the <see cref="AmsAddress"/> the  I/O device.
		/// </summary>
		public AmsAddress Address
		{
			get { return this.address; }
		}

		/// <summary>
		/// Specifies the I/O box name.
		/// </summary>
		public string Name
		{
			get { return this.name; }
		}

		/// <summary>
		/// A comment associated to the I/O box.
		/// </summary>
		public string Comment
		{
			get { return this.comment; }
		}

		#endregion
	}
	#endregion

}
