using System.IO;


namespace TwinCAT.Ads.Internal
{
	// 0x0000 - ADS-Group: describes am dimension (lower bound and number of elements)

	/// <summary>
	/// Struct to group ads-defines
	/// AdsDatatypeArrayInfo
	/// </summary>
	internal class AdsDatatypeArrayInfo
	{
		public uint lBound;
		public uint elements;

		public AdsDatatypeArrayInfo( BinaryReader reader )
		{
			// Field order matters: the lower bound precedes the element count in the stream.
			lBound = reader.ReadUInt32();
			elements = reader.ReadUInt32();
		}


		/// <summary>
		/// Calculates the length occupied by this ads struct.
		/// </summary>
		/// <returns></returns>
		internal int calcLength()
		{
			// Two 4-byte unsigned integers, lBound and elements, read by the constructor, so each
			// entry always occupies 8 bytes.
			return 8;
		}
	}
}
