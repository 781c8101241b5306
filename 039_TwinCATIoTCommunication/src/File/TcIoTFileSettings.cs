namespace TwinCAT.IoT.Communication.File
{
    /// <summary>
    /// Classs describing the file settings to open the TcIoTFile
    /// </summary>
    public class TcIoTFileSettings
    {
        /// <summary>
        /// Default constructor with default settings.
        /// </summary>
        public TcIoTFileSettings()
        {
            // - Set default settings for property to match the default constructor values
            this.ReadData = true;
            // Per the property comment, this is ignored when ReadData is true, which is the
            // default.
            this.CreateRecordInfo = true;
            this.DataProcessing = DataProcessingType.inMemory;
            this.RecordInfoContainsFileList = false;
            // When false, RecordGenerationMargin is not applied, so the 0 set here only matters if
            // this is switched on.
            this.UseGloblRecordGenMargin = false;
            this.RecordGenerationMargin = 0;
            // Null keeps the base types from the files being read.
            this.BaseTypesPath = null;
            // Selects which file set is opened; the default is Tay.
            this.DataFileType = TcIoTFile_DataFileType.Tay;
        }


        /// <summary>
        /// Are we going to read the openend file into memory. For live recording reading has no impact
        /// </summary>
        public bool ReadData { get; set; }

        /// <summary>
        /// Are we going to create an in file index. Parameter will be ignored if ReadData is true
        /// </summary>
        public bool CreateRecordInfo { get; set; }

        public DataProcessingType DataProcessing { get; set; }

        /// <summary>
        /// On reading in record info do we need to create the fileList to have a fast access to the record files or are they created on opening the file
        /// </summary>
        public bool RecordInfoContainsFileList { get; set; }

        /// <summary>
        /// Shall the record gen margin be overriden in the opening of a TcIoTFile
        /// </summary>
        public bool UseGloblRecordGenMargin { get; set; }

        /// <summary>
        /// overriden RecordGeneration Margin to be used when UseGloblRecordGenMargin is set to true
        /// </summary>
        public long RecordGenerationMargin { get; set; }

        /// <summary>
        /// BaseTypesPath to overwrite the BaseTypes when reading in files.
        /// </summary>
        public string BaseTypesPath { get; set; }

        /// <summary>
        /// Define if this is a RAW or RAL/RAT file set
        /// </summary>
        public TcIoTFile_DataFileType DataFileType { get; set; }
    }
}
