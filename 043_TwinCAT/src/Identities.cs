using System;
using System.Diagnostics.CodeAnalysis;


namespace TwinCAT
{
#pragma warning disable CA1000

	/// <summary>
	/// Provides unified identification for various items.
	/// The identification always supports two distinct identification numbers:
	///	First, an unique identifier (Unique-ID) for each type for persistent storage.
	///	Second, a counter usable for ease of identifying items in low level programming (Runtime-ID).
	/// </summary>
	/// <typeparam name="T">The type of the first ID, which might be an UInt8, UInt16, Int32, string or similar.</typeparam>
	public abstract class Identity<T>
		: IIdentity<T> where T : class
#pragma warning restore CA1000
	{
		/// <summary>
		/// Backing member of identifier value ("value type").
		/// </summary>
		protected T uniqueID;
		/// <summary>
		/// Interface to the lifetime identifier ("reference type").
		/// </summary>
		protected int runtimeID = ++_runtimeIDCounter;
		/// <summary>
		/// Do not use.
		/// </summary>
		private static int _runtimeIDCounter = 0;

		/// <summary>
		/// Initializes the identifiers.
		/// </summary>
		/// <param name="uniqueID"></param>
		protected Identity(T uniqueID)
		{
			// The runtime ID is already assigned by the field initializer before this line runs.
			this.uniqueID = uniqueID;
		}



		/// <summary>
		/// Unique-ID, which can be used for persistent indexing during runtime.
		/// </summary>
		/// <remarks>
		/// The intention of the <b>Unique-ID</b> is to be unique across all data sources (like Automation Interface, DB access or!
		/// TwinCAT CLR Library). The general approach to define IDs in TwinCAT is to use any 16-Bit number that is not equal to zero.
		/// To be able to use the persistency for data exchange between different systems we encourage to edit messuments manually
		/// into the XML files and restrict to a certain range of ID numbers or in suggesting the use of the Vendor-ID/Product-ID approach
		/// of the computer hardware business - of which we / Privalix Automation is a trustet VID and PID owner.
		/// </remarks>
		public T UniqueID
		{
			get
			{
				return this.uniqueID;
			}
		}

		/// <summary>
		/// Runtime-ID, which can be used for indexing during the lifetime of a dataprovider instance.
		/// This ensures for instance that within the lifetime of the data providers object you may reference the real object
		/// by the value, without (boxed/unboxed) copies of it.
		/// </summary>
		public int RuntimeID
		{
			get
			{
				return this.runtimeID;
			}
		}

		/// <summary>
		/// Checks for identity by Runtime-ID 
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		public bool EqualsRuntimeID(IIdentity<T>? b)
		{
			if (b == null)
			{
				return false;
			}
			return this.RuntimeID.Equals(b.RuntimeID);
		}

		/// <summary>
		/// Checks for identity by Unique-ID.
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		public bool EqualsUniqueID(IIdentity<T>? b)
		{
			if (b == null)
			{
				return false;
			}
			return this.UniqueID.Equals(b.UniqueID);
		}

		/// <summary>
		/// Gets a hash code that uses the Runtime-ID for equality 
		/// </summary>
		/// <returns></returns>
		public int GetRuntimeIDHash()
		{
#pragma warning disable CA1307                       
            // Offset by 91 so this hash and GetUniqueIDHash share a scheme.
            return 91 + this.RuntimeID.GetHashCode();
#pragma warning restore CA1307
        }

        /// <summary>
        /// Gets a hash code that uses the Unique-ID for equality 
        /// </summary>        /// <returns></returns>
        public int GetUniqueIDHash()
		{
#pragma warning disable CA1307
			// Throws NullReferenceException when the unique ID is null.
			return 91 + this.UniqueID.GetHashCode();
#pragma warning restore CA1307
		}
	}


	/// <summary>
	/// Provides unified named identification for various items.
	/// The identification always supports two distinct identification numbers:
	///	First, an unique identifier for each type for persistent storage.
	///	Second, a counter usable for ease of identifying items in low level programming.
	///	Additionally a name is used for user oriented identification.
	/// </summary>
	/// <typeparam name="T">The type of the first ID, which might be an UInt8, UInt16, Int32, string or similar.</typeparam>
	public abstract class NamedIdentity<T>
		: Identity<T>, INamedIdentity<T> where T : class
	{
		/// <summary>
		/// Backing member of the name propery
		/// </summary>
		protected string name = string.Empty;

		/// <summary>
		/// Initializes the name and the identifiers.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="id"></param>
		protected NamedIdentity(string name, T id)
			: base(id)
		{
			this.name = name;
		}


		/// <summary>
		/// Symbol name of the instance.
		/// </summary>
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				// Ordinal comparison; OnNameChanged fires only on a real change. A containing
				// NamedIdentityCollection is not told, so its name index keeps the old name.
				if (this.name != value)
				{
					this.name = value;
					this.OnNameChanged();
				}
			}
		}

		/// <summary>
		/// Called when the name is changed.
		/// </summary>
		protected virtual void OnNameChanged()
		{
		}
	}
}
