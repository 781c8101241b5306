using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Net;
using System.IO;
using TwinCAT;
using TwinCAT.Core;
using TwinCAT.Utilities.IO;
using TwinCAT.Ads;

namespace TwinCAT.SystemService
{
	/// <summary>
	/// This is a collection of <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo "/>
	/// objects.
	/// </summary>
	public class RemoteSystemInfoCollection : ICollection<RemoteSystemConfigInfo>, IEnumerable<RemoteSystemConfigInfo>, IEnumerable, IXmlSerializer
	{
        /// <summary>
        /// Creates an empty collection.
        /// </summary>
        public RemoteSystemInfoCollection()
        {
        }
        /// <summary>
        /// Creates the collection and loads its elements from the given reader.
        /// </summary>
        /// <param name="rootElement">The name of the root element for the collection.</param>
        /// <param name="reader">A <see cref="System.Xml.XmlReader "/> object for reading the xml file.</param>
        /// <param name="version">The file version of the file that is being loaded.</param>
        public RemoteSystemInfoCollection(string rootElement, XmlReader reader, Version version)
        {
            this.Deserialize(rootElement, reader, version, null);
        }
        /// <summary>
        /// Deserializes the elements in this collection from old style route files. 
        /// </summary>
        /// <param name="root">The L root element for the collection</param>
        /// <param name="reader">A <see cref="System.Xml.XmlReader "/> object for reading the xml file.</param>
        /// <param name="fileVersion">The file version of the file that is being loaded.</param>
        /// <param name="progress">A <see cref="TwinCAT.IProgressProvider" /> object for reporting the load progress.</param>
        public void Deserialize(string root, XmlReader reader, Version fileVersion, IProgressProvider progress)
        {
            // Version 1.0 files hold only a project path; the date comes from the file on disk,
            // the id is the local net id and the namespace is the host name.
            if (fileVersion == new Version(1, 0))
            {
                string systemManagerProject = reader.ReadElementString("SystemManagerProject");
                // If the file does not exist, GetLastWriteTime returns a fixed placeholder date
                // instead of throwing.
                DateTime lastWriteTime = File.GetLastWriteTime(systemManagerProject);
                string nSpace = Dns.GetHostName();
                this.Add(new RemoteSystemConfigInfo(systemManagerProject, lastWriteTime, AmsNetId.Local, nSpace));
                return;
            }
            if (fileVersion == new Version(1, 1))
            {
                // The attribute must be read before ReadElementString moves the reader past this
                // element.
                string attribute = reader.GetAttribute("LastWritten");
                DateTime minValue = DateTime.MinValue;
                string path = reader.ReadElementString("SystemManagerProject");
                reader.MoveToContent();
                // An empty or missing LastWritten falls back to the file's time on disk.
                if (attribute != null && attribute != string.Empty)
                {
                    minValue = RemoteSystemConfigInfo.ParseFileTime(attribute);
                }
                else
                {
                    minValue = File.GetLastWriteTime(path);
                }
                // Version 1.1 takes its namespace from the local route's name rather than the host
                // name.
                RouteTarget localRoute = RegisteredRoute.Local;
                string nSpace = localRoute.Name;
                this.Add(new RemoteSystemConfigInfo(path, minValue, AmsNetId.Local, nSpace));
                return;
            }
            // Files of version 2.0 or later hold a root element with a list of SystemConfiguration
            // children; versions between 1.1 and 2.0 add nothing.
            if (fileVersion >= new Version(2, 0))
            {
                // An empty root such as <SystemConfigurations/> has no end tag, so the start tag
                // is consumed and loading stops here.
                if (reader.IsEmptyElement)
                {
                    reader.ReadStartElement();
                    reader.MoveToContent();
                    return;
                }
                reader.ReadStartElement();
                reader.MoveToContent();
                while (!reader.EOF)
                {
                    // Reaching the end tag named by root ends the list; the reader is left on the
                    // content after it.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == root)
                    {
                        reader.ReadEndElement();
                        reader.MoveToContent();
                        return;
                    }
                    // Any non-element node or any element other than SystemConfiguration aborts
                    // the load, and the items added so far stay in the collection.
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        throw new ErrorException("Load failed");
                    }
                    if (!(reader.Name == "SystemConfiguration"))
                    {
                        throw new ErrorException("Load failed");
                    }
                    // Each item consumes its own element, which moves the loop forward; a
                    // duplicate net id makes Add throw.
                    RemoteSystemConfigInfo item = new RemoteSystemConfigInfo(reader, fileVersion);
                    this.Add(item);
                }
            }
        }
        /// <summary>
        /// See <see cref="Deserialize(XmlReader, Version, IProgressProvider)"/>
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void Deserialize(XmlReader reader, IProgressProvider progress)
        {
            // This overload always throws; the one taking a file version loads the data.
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Accesses a route without the <see cref="TwinCAT.SystemService.RemoteSystemInfoCollection" /> collection
        /// </summary>
        /// <param name="n">Array lookup</param>
        /// <returns>Returns the <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo" /> object</returns>
        public RemoteSystemConfigInfo this[int n]
        {
            get
            {
                return this.list[n];
            }
        }
        /// <summary>
        /// Gets the <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo" /> with the specified 
        /// ams net id
        /// </summary>
        public RemoteSystemConfigInfo this[AmsNetId netId]
        {
            get
            {
                RemoteSystemConfigInfo result = null;
                // Uses the same local-id fallbacks as TryGet, and throws KeyNotFoundException when
                // none match.
                if (!this.TryGet(netId, out result))
                {
                    throw new KeyNotFoundException();
                }
                return result;
            }
        }
        /// <summary>
        /// Lookup's a <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo "/> using
        /// the specified one.
        /// </summary>
        /// <param name="netId">The <see cref="TwinCAT.AmsNetId" /> to lookup.</param>
        /// <returns>Returns the <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo" /> object from the collection
        /// or null if not found in the collection</returns>
        public RemoteSystemConfigInfo Lookup(AmsNetId netId)
        {
            RemoteSystemConfigInfo result = null;
            // Returns null when no entry matches, including the local fallbacks.
            this.TryGet(netId, out result);
            return result;
        }
        /// <summary>
        /// Attempts to retrieve a value by the key of type <see cref="TwinCAT.AmsNetId"/>
        /// </summary>
        /// <param name="netId"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public bool TryGet(AmsNetId netId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RemoteSystemConfigInfo? info)
        {
            bool found = this.dictionary.TryGetValue(netId, out info);
            // A local id also matches an entry stored under LocalHost, and LocalHost matches one
            // stored under Local, so both spellings of the local system find the same item.
            if (!found && netId.IsLocal)
            {
                found = this.dictionary.TryGetValue(AmsNetId.LocalHost, out info);
            }
            if (!found && netId == AmsNetId.LocalHost)
            {
                found = this.dictionary.TryGetValue(AmsNetId.Local, out info);
            }
            return found;
        }
        /// <summary>
        /// Contains the <see cref="TwinCAT.AmsNetId"/> value in the underlying dictionary
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        public bool Contains(AmsNetId netId)
        {
            // Uses the same local-id fallbacks as TryGet, so the two always agree.
            bool found = this.dictionary.ContainsKey(netId);
            if (!found && netId.IsLocal)
            {
                found = this.dictionary.ContainsKey(AmsNetId.LocalHost);
            }
            if (!found && netId == AmsNetId.LocalHost)
            {
                found = this.dictionary.ContainsKey(AmsNetId.Local);
            }
            return found;
        }
        /// <summary>
        /// Add's a elements the collection using the <see cref="TwinCAT.SystemService.RemoteSystemConfigInfo "/> object.
        /// </summary>
        /// <param name="item"></param>
        public void Add(RemoteSystemConfigInfo item)
        {
            // The list keeps insertion order for indexing and serializing; the dictionary indexes
            // by net id. If the net id is already present, the list add has run but the dictionary
            // add throws, and the two get out of step.
            this.list.Add(item);
            this.dictionary.Add(item.NetId, item);
        }
        /// <summary>
        /// Adds a range of route items from another <see cref="TwinCAT.SystemService.RemoteSystemInfoCollection "/> collection
        /// </summary>
        /// <param name="coll"></param>
        public void AddRange(IEnumerable<RemoteSystemConfigInfo> coll)
        {
            foreach (RemoteSystemConfigInfo item in coll)
            {
                this.Add(item);
            }
        }
        ///<inheritdoc/>
        public void Clear()
        {
            this.list.Clear();
            this.dictionary.Clear();
        }
        /// <summary>
        /// Determines if the collection contains the specifed member
        /// </summary>
        public bool Contains(RemoteSystemConfigInfo item)
        {
            // Matches by net id only, with no local fallback, unlike Contains(AmsNetId).
            return this.dictionary.ContainsKey(item.NetId);
        }
        /// <summary>
        /// Copies the elements to the specified array
        /// </summary>
        /// <param name="array">The given array</param>
        /// <param name="arrayIndex">The copy index</param>
        public void CopyTo(RemoteSystemConfigInfo[] array, int arrayIndex)
        {
            this.list.CopyTo(array, arrayIndex);
        }
        /// <summary>
        /// Gets the range of the collection
        /// </summary>
        public int Count
        {
            get
            {
                return this.list.Count;
            }
        }
        /// <summary>
        /// ReadOnly is never true
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Removes a specifed item from the internal lists
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        public bool Remove(RemoteSystemConfigInfo item)
        {
            // Removes the dictionary entry by the item's net id, even when the list holds a
            // different object with that id.
            this.dictionary.Remove(item.NetId);
            return this.list.Remove(item);
        }
        /// <summary>
        /// Remove's the specified member, based upon an <see cref="TwinCAT.AmsNetId"/>
        /// </summary>
        /// <param name="netId"></param>
        /// <returns></returns>
        public bool Remove(AmsNetId netId)
        {
            if (this.Contains(netId))
            {
                // Through the local fallback, this may find and remove the entry stored under the
                // other local id.
                RemoteSystemConfigInfo item = this[netId];
                return this.Remove(item);
            }
            return false;
        }
        /// <summary>
        /// Remove's a range from the current collection based upon a given list of entries in
        /// <see cref="TwinCAT.SystemService.RemoteSystemInfoCollection"/> collection 
        /// </summary>
        /// <param name="items"></param>
        public void RemoveRange(RemoteSystemInfoCollection items)
        {
            // If items is this same collection, removing while enumerating it throws
            // InvalidOperationException.
            foreach (RemoteSystemConfigInfo item in items)
            {
                this.Remove(item);
            }
        }
        /// <summary>
        /// GetEnumerator for internal members
        /// </summary>
        /// <returns></returns>
        public IEnumerator<RemoteSystemConfigInfo> GetEnumerator()
        {
            return this.list.GetEnumerator();
        }
        /// <summary>
        /// GetEnumerator for IEnumerable 
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.list.GetEnumerator();
        }
        /// <summary>
        /// Serializes the elements using the default root element. See <see cref="Serialize(string, XmlWriter, IProgressProvider)"> for usage</see>
        /// </summary>
        public void Serializes(XmlWriter writer, IProgressProvider progress)
        {
            this.Serialize(XML_SYSTEMCONFIGURATIONS, writer, progress);
        }
        /// <summary>
        /// Serializes the elements in this collection.
        /// </summary>
        /// <param name="root">
        /// The name of the root element for serializing collection.
        /// The <see cref="TwinCAT.SystemService.RemoteSystemInfoCollection.XML_SYSTEMCONFIGURATIONS" /> is the
        /// default value provided by unspecified invocation.
        /// </param>
        /// <param name="writer">A <see cref="System.Xml.XmlWriter "/> object for writing the xml file.</param>
        /// <param name="progress">A <see cref="TwinCAT.IProgressProvider" /> object for reporting the save progress.</param>
        public void Serialize(string root, XmlWriter writer, IProgressProvider progress)
        {
            writer.WriteStartElement(root);
            // Items are written in list order, that is, the order they were added.
            foreach (RemoteSystemConfigInfo item in this.list)
            {
                item.Serialize(writer, null);
            }
            writer.WriteEndElement();
        }
        /// <summary>
        /// Deserializes the elements in this collection.
        /// </summary>
        /// <param name="reader">A <see cref="System.Xml.XmlReader "/> object for reading the xml file.</param>
        /// <param name="fileVersion">The file version of the file that is being loaded.</param>
        /// <param name="progress">A <see cref="TwinCAT.IProgressProvider" /> object for reporting the load progress.</param>
        public void Deserialize(XmlReader reader, Version fileVersion, IProgressProvider progress)
        {
            this.Deserialize(XML_SYSTEMCONFIGURATIONS, reader, fileVersion, progress);
        }
        /// <summary>
        /// Makes a deep copy of this instance.
        /// </summary>
        /// <returns>This routine returns a <see cref="TwinCAT.SystemService.RemoteSystemInfoCollection" /> instance.</returns>
        public RemoteSystemInfoCollection Clone()
        {
            // Only the collection is new; the new one holds the same item objects, so changing an
            // item changes it in both collections.
            RemoteSystemInfoCollection remoteSystemInfoCollection = new RemoteSystemInfoCollection();
            remoteSystemInfoCollection.AddRange(this);
            return remoteSystemInfoCollection;
        }
        /// <summary>
        /// See Serialize
        /// </summary>
        public void Serialize(XmlWriter writer, IProgressProvider progress)
        {
            this.Serialize(XML_SYSTEMCONFIGURATIONS, writer, progress);
        }
        /// <summary>
        /// Returns a new list of the stored keys, in dictionary order rather than list order; local
        /// ids are not normalized.
        /// </summary>
        public IList<AmsNetId> ToNetIds()
        {
            return new List<AmsNetId>(this.dictionary.Keys);
        }

        /// <summary>
        /// The XML root tag for this document
        /// </summary>
        public const string XML_SYSTEMCONFIGURATIONS = "SystemConfigurations";
        /// <summary>
        /// The dictionary and list must always hold the same items; every add and remove updates
        /// both.
        /// </summary>
        private Dictionary<AmsNetId, RemoteSystemConfigInfo> dictionary = new Dictionary<AmsNetId, RemoteSystemConfigInfo>();
        private List<RemoteSystemConfigInfo> list = new List<RemoteSystemConfigInfo>();
	}
}
