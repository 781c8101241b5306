/*
 * Writes analytics description and symbol files into a folder by forwarding each call to a
 * TcIoTFileWriter, which every constructor creates from a folder and symbol information with true
 * as the third argument. Overloads that take stream objects convert them to raw bytes first.
 */
using System.IO;
using TwinCAT.IoT.Communication.Launcher;
using TwinCAT.IoT.Communication.PayLoad;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public class TcIoTEventBasedFileWriter
    {
        private TcIoTFileWriter iotFileWriter;

        public TcIoTEventBasedFileWriter(TcIoTFile file)
        {
            iotFileWriter = new TcIoTFileWriter(file.Folder, file.Symbols, true);
        }
        public TcIoTEventBasedFileWriter(string folderPath, TcIoTFile_Symbols symbolFile)
        {
            iotFileWriter = new TcIoTFileWriter(folderPath, symbolFile, true);
        }
        public TcIoTEventBasedFileWriter(string folderPath, TcIoTSymbolStream symbolInfo)
        {
            iotFileWriter = new TcIoTFileWriter(folderPath, symbolInfo, true);
        }
        public string Folder => iotFileWriter.Folder;

        #region Analytics Description
        /// <summary>
        /// Unless another name is passed, the description is written as "Analytics.tad".
        /// </summary>
        public void WriteDescription(TcIoTStream_Desc desciption, string filename = "Analytics.tad")
        {
            WriteDescription(desciption.RawData, filename);
        }

        public void WriteDescription(byte[] desciption, string filename = "Analytics.tad")
        {
            iotFileWriter.WriteDescription(desciption, filename);
        }
        #endregion

        #region Symbol Information

        /// <summary>
        /// Unless another name is passed, the symbols are written as "Analytics.tas", using the
        /// stream's raw buffer.
        /// </summary>
        public void WriteSymbolFile(TcIoTSymbolStream symbolInfo, string filename = "Analytics.tas")
        {
            WriteSymbolFile(symbolInfo.GetRawBuffer(), filename);
        }

        public void WriteSymbolFile(byte[] symbolInfo, string filename = "Analytics.tas")
        {
            iotFileWriter.WriteSymbolFile(symbolInfo, filename);
        }

        #endregion
    }

}
