using System;
using System.Xml;
using TwinCAT.Core;

namespace TwinCAT.Utilities.IO
{
    /// <summary>
    /// Interface for serializable collections.
    /// </summary>
    public interface IXmlSerializer
    {
        /// <summary>
        /// Serializes the specified writer.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <param name="progress">The progress indicator.</param>
        void Serialize(XmlWriter writer, IProgressProvider progress);

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="progress">The progress indicator.</param>
        void Deserialize(XmlReader reader, IProgressProvider progress);

        /// <summary>
        /// Deserializes the specified reader.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="fileVersion">Version of the file.</param>
        /// <param name="progress">The progress indicator.</param>
        void Deserialize(XmlReader reader, Version fileVersion, IProgressProvider progress);
    }
}
