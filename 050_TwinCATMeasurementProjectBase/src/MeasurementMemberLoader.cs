using System.Text;
using System.IO;
using System.Reflection;
using System.Xml;
using System;

namespace TwinCAT.Measurement.ProjectBase
{
    public static class MeasurementMemberLoader
    {
        /// <summary>
        /// Read a member from an Xml configuration
        /// </summary>
        /// <param name="XmlConfiguration"></param>
        /// <param name="ReferenceType"></param>
        /// <param name="asmbly"></param>
        /// <returns></returns>
        public static MeasurementMemberBase ReadMemberFromXmlConfig(string XmlConfiguration, Type ReferenceType = null, Assembly asmbly = null)
        {
            MeasurementMemberBase member = null;

            // Parses configuration text; the reader must be placed on the root element before the
            // member reads it.
            using (XmlReader reader = XmlReader.Create(new StringReader(XmlConfiguration)))
            {
                reader.MoveToContent();
                member = ReadMember(reader, ReferenceType, asmbly);
            }

            return member;
        }

        /// <summary>
        /// Read a member from a Filepath.
        /// </summary>
        /// <param name="asmbly">this parameter is neccessary for the load context</param>
        /// <param name="FilePath">File path</param>
        /// <returns>MemberBase</returns>
        public static MeasurementMemberBase ReadMember(string FilePath, Type ReferenceType = null, Assembly asmbly = null)
        {
            MeasurementMemberBase member = null;

            // The file is read as UTF-8 whatever its declared encoding, and the path is passed on
            // as the member's FilePath.
            using (XmlReader reader = XmlReader.Create(new StreamReader(FilePath, Encoding.GetEncoding("UTF-8")), new XmlReaderSettings { CloseInput = true }))
            {
                reader.MoveToContent();
                member = ReadMember(reader, ReferenceType, asmbly, FilePath);
            }

            return member;
        }

        /// <summary>
        /// The element name, prefixed with its AssemblyName attribute as namespace, gives the type
        /// to build. Returns null when no assembly yields a MeasurementMemberBase type.
        /// </summary>
        public static MeasurementMemberBase ReadMember(XmlReader reader, Type ReferenceType = null, Assembly asmbly = null, string FilePath = "")
        {
            Type type = null;
            MeasurementMemberBase member = null;
            if (asmbly != null)
                type = asmbly.GetType(string.Format("{0}.{1}", reader.GetAttribute("AssemblyName"), reader.Name));
            //If the Assembly from the context does not contain the project file try with the Assembly from the Reference.
            //This Way the Source Code management gives us for free if a file shall me moved.
            //For Example a policy that shall be moved from Task to Producer.
            if (type == null)
            {
                // Second try uses the assembly of the reference type's base class, skipped when it
                // is the assembly already tried.
                if (ReferenceType != null && ReferenceType.BaseType.Assembly != asmbly)
                {
                    asmbly = ReferenceType.BaseType.Assembly;
                    type = asmbly.GetType(string.Format("{0}.{1}", reader.GetAttribute("AssemblyName"), reader.Name));
                }
                //Viele Typen sind generisch und tauchen nur einmal im selben Assembly auf.
                //Somit müssten auch alle Behavier hinzugefügt werden für die jeweiligen Klassen/Modelle/BitModelle/Axis etc.
                //Bei Änderungen am/im Gerät müssten im Anschluss dann auch alle Projekte konvertiert werden.
                //Da es bei uns in der Regel nur serialisierungsänderungen am Assembly gab, die allerdings nicht zwingend gefolgt mit 
                //Gerätetypenänderungen kam, reicht hier diese kleine Hilfsmethode.
                if (type == null) 
                {
                    //Hm, dann der letzte Versuch
                    if (reader.AttributeCount > 0)
                    {
                        // Last try uses the AssemblyQualifiedName attribute. When Type.GetType
                        // returns null, asmbly is left as it was.
                        string assemblyQualifiedName = reader.GetAttribute("AssemblyQualifiedName");
                        type = assemblyQualifiedName != null ? Type.GetType(assemblyQualifiedName) : null;
                        if (type != null)
                            asmbly = type.Assembly;
                    }
                }
            }
            if (asmbly != null)
            {
                // The type name is built again from asmbly, whichever lookup set it, so that
                // assembly must define the type under AssemblyName.ElementName.
                var typeName = string.Format("{0}.{1}", reader.GetAttribute("AssemblyName"), reader.Name);
                var memberType = asmbly.GetType(typeName);
                if (memberType != null && typeof(MeasurementMemberBase).IsAssignableFrom(memberType))
                {
                    var instance = asmbly.CreateInstance(typeName);
                    // CreateInstance needs a public parameterless constructor.
                    if (instance != null && instance is MeasurementMemberBase)
                    {
                        member = (MeasurementMemberBase)instance;
                        // FilePath is set before ReadXml so the member can use it while reading.
                        member.FilePath = FilePath;
                        member.ReadXml(reader);
                    }
                }
            }
            return member;
        }
       
    }
}
