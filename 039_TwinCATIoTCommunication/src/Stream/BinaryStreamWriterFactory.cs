using System;

namespace TwinCAT.IoT.Communication.Stream
{
	/// <summary>
	/// Extended <see cref="TcIoTBinaryStreamHeader"/> class to create a ITcIotBinaryStreamWriter
	/// </summary>
	public static class BinaryStreamWriterFactory
	{
		/// <summary>
		/// Create a writer object for the choosen settings
		/// </summary>
		/// <param name="compressionMethod"><see cref="TcIoTBinaryStreamHeader.AnalyticsCompressionMethod"/></param>
		/// <param name="compressionWidth">1 - 64</param>
		/// <param name="uncompressedShift">0 - ignored | other: decimal placing</param>
		/// <returns><see cref="ITcIotBinaryStreamWriter"/></returns>
		public static ITcIotBinaryStreamWriter CreateBinaryStreamWriter(this TcIoTBinaryStreamHeader.AnalyticsCompressionMethod compressionMethod, Int32 compressionWidth, Int32 uncompressedShift)
		{
			// With no compression, width and shift are ignored.
			if (compressionMethod == TcIoTBinaryStreamHeader.AnalyticsCompressionMethod.Analytics_Compression_None)
			{
				return new TcIoTBinaryStreamWriter();
			}
			// A width of zero or below falls back to 8. Values above 64 are passed on unchanged.
			if (compressionWidth <= 0) compressionWidth = 8;
			// A positive shift selects the indexed writer. A shift of zero or below selects the
			// plain compressed writer.
			if (uncompressedShift > 0)
			{
				return new TcIoTBinaryIndexedCompressedWriter(compressionMethod, compressionWidth, uncompressedShift);
			}
			else
			{
				return new TcIoTBinaryCompressedStreamWriter(compressionMethod, compressionWidth);
			}
		}
	}
}
