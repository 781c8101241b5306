/*
 * Plugs the SQLite database into the TcIoTDataBaseFile base class: the constructor passes its
 * options through unchanged and CreateDataBase supplies a TcIoTSqLiteDB for the folder it is
 * given.
 */
using System.IO;
using System.IO.Compression;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Communication.DataBase;
using TwinCAT.IoT.Communication.File;

namespace TwinCAT.IoT.DataBase
{
	public class TcIoTSqLiteFile : TcIoTDataBaseFile
	{
		public TcIoTSqLiteFile(string path, bool createRecordInfo = true, bool withRecordFileList = false, long recordGenerationMargin_ns = -1, TcIoTFile_DataFileType dataFileType = TcIoTFile_DataFileType.File)
		: base(path, createRecordInfo, withRecordFileList, recordGenerationMargin_ns, dataFileType)
		{

		}

		protected override ITcIoTDataBase CreateDataBase(string FolderPath)
		{
			return new TcIoTSqLiteDB(FolderPath);
		}
	}
}
