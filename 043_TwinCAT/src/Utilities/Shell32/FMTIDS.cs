namespace TwinCAT.Utilities.Shell32
{
    using System;

    /// <summary>
    /// Exposes fields that contain GUIDs specifying the standard built-in
    /// property sets.
    /// </summary>
    /// <remarks>
    /// The specified codes are used in the C and C++ language with the 
    /// FMTID data type.
    /// http://msdn.microsoft.com/en-us/library/aa380374(VS.85).aspx
    /// </remarks>
    public static class FMTIDS
    {
        /// <summary>
        /// Storage property set
        /// </summary>
        public static Guid Storage = new Guid("{B725F130-47EF-101A-A5F1-02608C9EEBAC}");
        /// <summary>
        /// Explorer details shown when letting the mouse pointer rest over the file.
        /// </summary>
        public static Guid ShellDetails = new Guid("{28636AA6-953D-11D2-B5D6-00C04FD918D0}");
        /// <summary>
        /// Displaced
        /// </summary>
        public static Guid Displaced = new Guid("{9B174B33-40FF-11D2-A27E-00C04FC30871}");
        /// <summary>
        /// Miscellaneous
        /// </summary>
        public static Guid Miscellaneous = new Guid("{9B174B34-40FF-11D2-A27E-00C04FC30871}");
        /// <summary>
        /// Volume
        /// </summary>
        public static Guid Volume = new Guid("{9B174B35-40FF-11D2-A27E-00C04FC30871}");
        /// <summary>
        /// Query
        /// </summary>
        public static Guid Query = new Guid("{49691C90-7E17-101A-A91C-08002B2ECDA9}");
        /// <summary>
        /// SummaryInformation
        /// </summary>
        public static Guid SummaryInformation = new Guid("{F29F85E0-4FF9-1068-AB91-08002B27B3D9}");
        /// <summary>
        /// DocumentSummaryInformation
        /// </summary>
        public static Guid DocSummaryInformation = new Guid("{D5CDD502-2E9C-101B-9397-08002B2CF9AE}");
        /// <summary>
        /// UserDefinedProperties
        /// </summary>
        public static Guid UserDefinedProperties = new Guid("{D5CDD505-2E9C-101B-9397-08002B2CF9AE}");
    }
}
