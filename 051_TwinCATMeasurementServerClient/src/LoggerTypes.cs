using System.Xml.Serialization;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Server.Client
{
    #region CsvLogger

    /// <summary>
    /// CSV logger
    /// </summary>
    [Usage(UsageType.Hide)]
    public class CsvLogger : Logger_Base {

        /// <summary>
        /// CSV logger flags
        /// </summary>
        [PropertyOrder(9)]
        public uint CsvFlags { get; set; }

        /// <summary>
        /// Number of samples to be written into a destination buffer, 1-65536(1)
        /// </summary>
        [PropertyOrder(10)]
        public uint SamplesPerBuffer { get; set; }

        /// <summary>
        /// Number of data buffer∵s to be written into one csv-file until closed and a new one created, 1-65536(1)
        /// </summary>
        [PropertyOrder(11)]
        public uint BuffersPerFile { get; set; }

        /// <summary>
        /// Number of continously recorded log-files with the same unit prefix. The oldest file is past desctructed mod(% n, >= 0. Value 0 suppresses ring buffer functionality.
        /// </summary>
        [PropertyOrder(12)]
        public uint FilesInRingBuffer { get; set; }


        /// <summary>
        /// Value of the ByteOrder attribute of the newline-element-, for example "&#xD;&#xA;" is rendered to &amp;#xD;&amp;#xA; for parsing of the xml file (default: "&#xD;&#xA;")
        /// </summary>
        [PropertyOrder(13)]
        public uint Newline { get; set; }

        /// <summary>
        /// Value of the ByteOrder attribute of the separator element, for example ";" is rendered to &amp;#x3B; for parsing of the xml file (default: ";")
        /// </summary>
        [PropertyOrder(14)]
        public uint Separator { get; set; }

        /// <summary>
        /// CsvLogger has no constructor of its own, so Header and FilePath rely on these
        /// initializers to start as empty strings instead of null. All the uint settings keep 0, so
        /// FilesInRingBuffer starts at the value its doc says switches the ring buffer off.
        /// </summary>
        [PropertyOrder(15)]
        public string Header { get; set; } = string.Empty;

        /// <summary>
        /// Drive(e.g:C:\\) or folder path (e.g. C:\\Folder1 or Folder1)to which the log-files will be written.(default:.\\Data)
        /// </summary>
        [PropertyOrder(16)]
        public string FilePath { get; set; } = string.Empty;

    }

    #endregion CsvLogger

    #region Hdf5Logger

    /// <summary>
    /// Hdf5 logger
    /// </summary>
    public class Hdf5Logger:Logger_Base {
    
        /// <summary>
        /// Hdf5 logger flags
        /// </summary>
        [PropertyOrder(9)]
        public uint Hdf5Flags { get; set; }
    }

    #endregion Hdf5Logger

    #region Http Logger

    /// <summary>
    /// Http logger
    /// </summary>
    public class HttpLogger:Logger_Base
    {

        /// <summary>
        /// Multiple flags
        /// </summary>
        [PropertyOrder(9)]
        public uint HttpFlags { get; set; }


        /// <summary>
        /// Multiple flags
        /// </summary>
        [PropertyOrder(10)]
        public Http HttpConfig { get; set; }


        /// <summary>
        /// Initializes a new instance of the <see cref="HttpLogger"/> class.
        /// </summary>
        public HttpLogger()
        {
            // The implicit base() call runs before this line, so the shared defaults are already
            // in place here. Creating HttpConfig here means a new HttpLogger never carries a null
            // configuration object.
            this.HttpConfig = new Http();
        }

    }

    #endregion Http Logger

    #region Mat Logger

    /// <summary>
    /// MAT logger
    /// </summary>
    public class MatLogger:Logger_Base
    {

        /// <summary>
        /// Mat logger flags
        /// </summary>
        [PropertyOrder(9)]
        public uint MatFlags { get; set; }


    }

    #endregion Mat Logger

    #region Db logger

    /// <summary>
    /// DB server logger
    /// </summary>
    public class DBServerLogger : Logger_Base
    {

        /// <summary>
        /// Multiple flags instead of Xml attributes
        /// </summary>
        [PropertyOrder(9)]
        public uint DBSrvFlags { get; set; }

    }

    #endregion Db logger
}
