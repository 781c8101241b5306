/*
 * Sets up the output folder for a recording and writes its symbol file on construction, and the
 * partial class's write methods then place their files under Folder. Dispose only clears Folder,
 * after which those methods get an ArgumentNullException from Path.Combine.
 */
using System;
using TwinCAT.IoT.Communication.Processor;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.File
{
    public partial class TcIoTFileWriter : IDisposable
    {
        private bool disposedValue;

        public TcIoTFileWriter(string folderPath, TcIoTFile_Symbols symbolFile, bool appendLayoutFolder = true) :
            this(folderPath, symbolFile.SymbolInfo, appendLayoutFolder)
        {

        }
        public TcIoTFileWriter(string folderPath, TcIoTSymbolStream symbolInfo, bool appendLayoutFolder = true):
            this(folderPath, (TwinCAT.IoT.Definition.ITcIoTSymbolStream)symbolInfo, appendLayoutFolder)
        {

        }

        public TcIoTFileWriter(string folderPath, TwinCAT.IoT.Definition.ITcIoTSymbolStream symbolInfo, 
            bool appendLayoutFolder = true)
        {
            // With appendLayoutFolder set, files go into a subfolder of folderPath named after the
            // layout GUID.
            Folder = appendLayoutFolder ? this.GetLayoutFolder(folderPath, symbolInfo) : folderPath;

            if (!System.IO.Directory.Exists(Folder))
            { 
                System.IO.Directory.CreateDirectory(Folder);
            }
            // Writing Analytics.tas through the interface overload also sets SymbolInfo, which the
            // JSON writer factory depends on.
            WriteSymbolFile(symbolInfo, "Analytics.tas");
        }

        /// <summary>
        /// When the header hash equals Guid.Empty, the GUID returned by CreateLayout names the
        /// folder instead. ToString gives the hyphenated 36-character form, which is then
        /// uppercased.
        /// </summary>
        private string GetLayoutFolder(string folderPath, Definition.ITcIoTSymbolStream symbolInfo)
        {
            System.Guid hash = symbolInfo.Header.Hash;
            if (object.Equals(System.Guid.Empty, hash))
            {
                hash = symbolInfo.CreateLayout();
            }
            return System.IO.Path.Combine(folderPath, hash.ToString().ToUpper());
        }


        public string Folder { get; private set; }
        public TwinCAT.IoT.Definition.ITcIoTSymbolStream SymbolInfo { get; private set; }

        /// <summary>
        /// Only the first call has an effect: it clears Folder, and this class holds no open stream
        /// to close.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Folder = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
    }
}
