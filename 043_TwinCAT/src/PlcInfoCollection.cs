/*
 * Holds a list of PlcProjectInfo entries in which no two entries are equal, and reads and writes
 * it as one XML element that wraps one child element per entry. Every insertion goes through Add,
 * which throws when an equal entry is already present. That includes the XML reader constructor,
 * AddRange and Clone. Intersection and Delta build new collections by comparing another collection
 * against this one. Lookups by net id or by project name scan the list linearly.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TwinCAT.Core;
using TwinCAT.Ads;

namespace TwinCAT
{
    public class PlcInfoCollection : ICollection<PlcProjectInfo>
    {
        /// <summary>
        /// Backing store. Insertion order is kept and is the order used for enumeration, indexing
        /// and serialization.
        /// </summary>
        private List<PlcProjectInfo> _list = new List<PlcProjectInfo>();

        public PlcInfoCollection()
        {
        }

        public PlcInfoCollection(string rootElementName, XmlReader reader)
        {
            // A duplicate child entry in the XML makes Add throw partway through the read.
            Deserialize(rootElementName, reader);
        }

        public PlcInfoCollection(IEnumerable<PlcProjectInfo> coll)
        {
            AddRange(coll);
        }

        public void Serialize(string rootElementName, XmlWriter writer, IProgressProvider progress)
        {
            // Each child is written under the fixed PlcProjectInfo element name and gets
            // NullProgress.Create rather than the progress argument.
            writer.WriteStartElement(rootElementName);
            foreach (PlcProjectInfo item in this)
            {
                item.Serialize(PlcProjectInfo.XML_PLCPROJECTINFO_ROOT, writer, NullProgress.Create);
            }
            writer.WriteEndElement();
        }

        private void Deserialize(string rootElementName, XmlReader reader)
        {
            // The name of the opening element is not checked here; rootElementName is used only to
            // recognize the closing tag.
            reader.MoveToContent();
            // Captured before ReadStartElement moves past the element. An empty root such as
            // <List/> has no end tag to wait for, so the method returns at once.
            bool isEmptyRoot = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            if (isEmptyRoot)
                return;
            while (!reader.EOF)
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (reader.Name == rootElementName)
                    {
                        reader.ReadEndElement();
                        reader.MoveToContent();
                        return;
                    }
                }

                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == PlcProjectInfo.XML_PLCPROJECTINFO_ROOT)
                    {
                        // PlcProjectInfo's reader constructor consumes the whole child element, so
                        // the loop continues at the next sibling without an extra Read.
                        PlcProjectInfo info = new PlcProjectInfo(PlcProjectInfo.XML_PLCPROJECTINFO_ROOT, reader);
                        this.Add(info);
                    }
                    else
                    {
                        // Unknown child elements are skipped together with their subtree.
                        reader.Skip();
                        reader.MoveToContent();
                    }
                }
                else
                {
                    // Text, whitespace and end tags other than the root's are stepped over.
                    reader.Read();
                    reader.MoveToContent();
                }
            }
        }

        public PlcProjectInfo this[int n]
        {
            get { return _list[n]; }
        }

        /// <summary>
        /// Is the AmsNetId contained in the collection ?
        /// </summary>
        public bool Contains(AmsNetId netId)
        {
            // Linear scan using AmsNetId's == operator; project name and runtime are not looked
            // at.
            foreach (PlcProjectInfo item in this)
            {
                if (item.NetId == netId)
                    return true;
            }
            return false;
        }

        public PlcInfoCollection Intersection(PlcInfoCollection coll)
        {
            // The result keeps the order of coll. The second check stops a repeated item of coll
            // from being added twice, which Add would reject with an exception.
            PlcInfoCollection intersection = new PlcInfoCollection();
            foreach (PlcProjectInfo info in coll)
            {
                if (this.Contains(info) && !intersection.Contains(info))
                    intersection.Add(info);
            }
            return intersection;
        }

        /// <summary>
        /// Returns the items of the argument that are not in this collection, not the reverse. With
        /// this = {A, B} and remove = {B, C}, the result is {C}.
        /// </summary>
        public PlcInfoCollection Delta(PlcInfoCollection remove)
        {
            PlcInfoCollection delta = new PlcInfoCollection();
            foreach (PlcProjectInfo info in remove)
            {
                if (!this.Contains(info))
                    delta.Add(info);
            }
            return delta;
        }

        #region ICollection<PlcProjectInfo> Members

        public void Add(PlcProjectInfo item)
        {
            // Duplicates are judged by List.Contains, that is, by the element type's equality
            // rather than by reference.
            if (this.Contains(item))
                throw new ErrorException("PlcProjectInfo is already in list");
            _list.Add(item);
        }

        public void AddRange(IEnumerable<PlcProjectInfo> coll)
        {
            foreach (PlcProjectInfo item in coll)
            {
                // The first duplicate throws, and the items added before it stay in the list.
                Add(item);
            }
        }

        public void Clear()
        {
            _list.Clear();
        }

        public bool Contains(PlcProjectInfo item)
        {
            return _list.Contains(item);
        }

        public bool Contains(string projectName)
        {
            // Ordinal match ignoring case, the same rule Equals applies to project names.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            foreach (PlcProjectInfo info in _list)
            {
                if (comparer.Compare(info.ProjectName, projectName) == 0)
                    return true;
            }
            return false;
        }

        public void CopyTo(PlcProjectInfo[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _list.Count; }
        }

        public bool IsReadOnly
        {
            get { return true; }
        }

        public bool Remove(PlcProjectInfo item)
        {
            // Removes the first entry that compares equal to item, which need not be the same
            // instance.
            return _list.Remove(item);
        }

        public void RemoveRange(IEnumerable<PlcProjectInfo> coll)
        {
            foreach (PlcProjectInfo item in coll)
            {
                // Items that are not present are ignored, because Remove just returns false.
                Remove(item);
            }
        }

        #endregion

        #region IEnumerable<PlcProjectInfo> Members

        public IEnumerator<PlcProjectInfo> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion

        public PlcInfoCollection Clone()
        {
            // Shallow copy. The new list holds the same PlcProjectInfo references, so SetHintName
            // on an entry shows up in both collections.
            return new PlcInfoCollection(this);
        }
    }
}
