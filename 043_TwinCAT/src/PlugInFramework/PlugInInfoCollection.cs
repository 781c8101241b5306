using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using TwinCAT.Utilities;

namespace TwinCAT.PlugInFramework
{
    /// <summary>
    /// Compilation of found plugins
    /// </summary>
    /// <remarks>
    /// Thread-safe
    /// </remarks>
    public class PlugInInfoCollection : IList<PlugInInfo>, IGetService
    {
        /// <summary>
        /// Name lookup ignores case, so two plug-ins whose names differ only in case cannot both be
        /// added; Add and Insert throw on the second.
        /// </summary>
        Dictionary<string, PlugInInfo> _dictName = new Dictionary<string, PlugInInfo>(StringComparer.OrdinalIgnoreCase);
        List<PlugInInfo> _list = new List<PlugInInfo>();
        /// <summary>
        /// Only infos with a non-empty Guid get an entry here, so this index can hold fewer entries
        /// than the list.
        /// </summary>
        Dictionary<Guid, PlugInInfo> _dictGuid = new Dictionary<Guid, PlugInInfo>();

        /// <summary>
        /// c'tor
        /// </summary>
        public PlugInInfoCollection()
        {
        }

        /// <summary>
        /// Infos are added one by one through Add, so a duplicate name or non-empty Guid in the
        /// source throws part way through and leaves a partly filled collection.
        /// </summary>
        internal PlugInInfoCollection(IEnumerable<PlugInInfo> x)
        {
            lock (this)
            {
                foreach (var v in x)
                {
                    Add(v);
                }
            }
        }

        /// <summary>
        /// Aligns the meta-info with a loaded plug-in
        /// </summary>
        /// <param name="info">meta info of the plug-in</param>
        /// <param name="plugIn">loaded plug-in</param>
        /// <remarks>
        /// This method is commonly called by the plug-in framework when the plug-in is loaded
        /// </remarks>
        public void Align(PlugInInfo info, IPlugIn plugIn)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (plugIn == null)
            {
                throw new ArgumentNullException(nameof(plugIn));
            }

            lock (this)
            {
                // The name and Guid are captured before info.Align runs, because the indexes are
                // keyed by these old values and must be rekeyed afterwards.
                var oldName = info.PlugInName;
                var oldGuid = info.PlugInGuid;
                // Ordinal here, unlike the case-insensitive index, so a name that changes only in
                // case still counts as changed and is rekeyed.
                var comparer = StringComparer.Ordinal;
                info.Align(plugIn);
                var newName = info.PlugInName;
                var newGuid = info.PlugInGuid;
                if (0 != comparer.Compare(oldName, newName))
                {
                    // The new name is indexed only if the old one was found, so an info that was
                    // never added stays out of the name index.
                    if (_dictName.Remove(oldName))
                    {
                        // Throws if another plug-in already holds the new name; by then the old
                        // key is gone, so the info is left without any name entry.
                        _dictName.Add(newName, info);
                    }
                }
                if (oldGuid != newGuid)
                {
                    // An empty Guid was never indexed, so there is nothing to remove.
                    if (oldGuid != Guid.Empty)
                    {
                        _dictGuid.Remove(oldGuid);
                    }
                    // Keyed by plugIn.PlugInGuid rather than newGuid, and added even when that
                    // Guid is empty; a Guid already held by another info throws.
                    _dictGuid.Add(plugIn.PlugInGuid, info);
                }
            }
        }

        #region IGetService Members

        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="serviceName">PlugInName of the service</param>
        /// <returns>the searched-for plug-in, or a <see cref="PlugInNotFoundException"/></returns>
        public IPlugIn GetService(string serviceName)
        {
            IPlugIn? plugIn;
            if (!TryGetService(serviceName, out plugIn))
            {
                throw new PlugInNotFoundException(serviceName);
            }
            return plugIn;
        }

        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <returns>the searched-for plug-in, or a <see cref="PlugInNotFoundException"/></returns>
        /// <exception cref="PlugInNotFoundException">service not found</exception>
        public IPlugIn GetService(Type type)
        {
            var services = LookupServices(type);
            // Exactly one match is required; both zero and several matches throw, so an ambiguous
            // type counts as not found.
            if (services != null && services.Count == 1)
            {
                return services[0];
            }
            else
            {
                throw new PlugInNotFoundException(type, string.Empty);
            }
        }

        public IPlugIn GetService(Guid guid)
        {
            IPlugIn? service;
            if (!TryGetService(guid, out service))
            {
                throw new PlugInNotFoundException(guid, string.Empty);
            }
            else
            {
                return service;
            }
        }


        #endregion IGetService Members

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="serviceName">PlugInName of the service</param>
        /// <param name="service">found service, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public bool TryGetService(string serviceName, [NotNullWhen(returnValue: true)] out IPlugIn? service)
        {
            PlugInInfo? info = null;
            service = null;
            // An info can be registered before its plug-in is loaded; in that case the lookup
            // succeeds on the info but this returns false with a null service.
            if (TryGetInfo(serviceName, out info))
            {
                service = info!.PlugIn;
                return service is not null;
            }
            return false;
        }

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="guid">PlugInGuid of the service</param>
        /// <param name="service">found service, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public bool TryGetService(Guid guid, [NotNullWhen(returnValue: true)] out IPlugIn? service)
        {
            lock (this)
            {
                PlugInInfo? info = null;
                service = null;
                if (TryGetInfo(guid, out info))
                {
                    service = info!.PlugIn;
                    return service is not null;
                }
                return false;
            }
        }

        /// <summary>
        /// Tries to lookup an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <param name="service">found service, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if a service has been found.</returns>
        public bool TryGetService(Type type, [NotNullWhen(returnValue: true)] out IPlugIn? service)
        {
            service = null;
            lock (this)
            {
                // Only loaded plug-ins are checked, in list order, and the first assignable one
                // wins. An entry with no plug-in yet is skipped.
                foreach (var v in PlugInsLoaded)
                {
                    if (type.IsAssignableFrom(v.GetType()))
                    {
                        service = v;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="name">PlugInName of the service</param>
        /// <param name="info">found info, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public bool TryGetInfo(string name, [NotNullWhen(returnValue: true)] out PlugInInfo? info)
        {
            lock (this)
            {
                return _dictName.TryGetValue(name, out info!);
            }
        }

        /// <summary>
        /// Tries to get the service from the list
        /// </summary>
        /// <param name="guid">PlugInGuid of the service</param>
        /// <param name="info">found info, or <c>null</c> if not found</param>
        /// <returns><c>true</c> if container has service</returns>
        public bool TryGetInfo(Guid guid, [NotNullWhen(returnValue: true)] out PlugInInfo? info)
        {
            lock (this)
            {
                return _dictGuid.TryGetValue(guid, out info!);
            }
        }

        /// <summary>
        /// Tries to get infos for a type
        /// </summary>
        /// <param name="type">type of plug-in</param>
        /// <param name="found">found info, or <c>null</c> if not found</param>
        /// <param name="notLoaded">specifies the infos that have not been loaded yet</param>
        /// <returns><c>true</c> if container has service</returns>
        public bool TryGetInfos(Type type, out IList<PlugInInfo> found, out IList<PlugInInfo> notLoaded)
        {
            // Both lists are filled on every call, so the caller gets the not-yet-loaded infos
            // even when the result is false.
            found = new List<PlugInInfo>();
            notLoaded = new List<PlugInInfo>();
            lock (this)
            {
                // Infos without a loaded plug-in go to notLoaded whatever their type, because
                // their type is not known until they are loaded.
                foreach (var v in this)
                {
                    if (v.PlugIn != null)
                    {
                        var plugIn = v.PlugIn;
                        if (type.IsAssignableFrom(plugIn.GetType()))
                        {
                            found.Add(v);
                        }
                    }
                    else
                    {
                        notLoaded.Add(v);
                    }
                }
            }

            // True only when a loaded match exists; infos waiting to be loaded alone still give
            // false.
            if (found.Count > 0)
            {
                return true;
            }

            if (notLoaded.Count > 0)
            {
                //info found
                return false;
            }

            //no info found!
            return false;
        }

        /// <summary>
        /// Gets the service from the container
        /// </summary>
        /// <param name="name">PlugInName of the service</param>        
        /// <returns>the searched-for service, or <c>null</c> if not found.</returns>
        public IPlugIn? LookupService(string name)
        {
            IPlugIn? outService;
            // The bool result is dropped; outService is null both when the name is unknown and
            // when the plug-in is not loaded yet.
            TryGetService(name, out outService);
            return outService;
        }

        internal PlugInInfo? LookupInfo(string name)
        {
            PlugInInfo? result;
            TryGetInfo(name, out result);
            return result;
        }

        /// <summary>
        /// Tries to lookup services supporting an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <returns>found plug-ins, or an empty collection is none are found</returns>
        /// <remarks>
        /// If the plug-in has more than one returned interface it may appear more than once in the list <br></br>
        /// </remarks>
        public IList<IPlugIn> LookupServices(Type type)
        {
            lock (this)
            {
                var retValue = new List<IPlugIn>();
                // PlugInsLoaded builds a fresh snapshot, and a new list is returned, so callers
                // may change the result without touching the collection.
                foreach (var v in PlugInsLoaded)
                {
                    if (type.IsAssignableFrom(v.GetType()))
                    {
                        retValue.Add(v);
                    }
                }
                return retValue;
            }
        }

        /// <summary>
        /// Tries to lookup a service that supports an interface or an object that derives from the type
        /// </summary>
        /// <param name="type">Interface type expected</param>
        /// <returns>found plug-in, or null if none were found</returns>
        /// <remarks>
        /// If the same object returns more than one interface it will arppear more than once in the list
        /// </remarks>
        public IPlugIn? LookupSupportingService(Type type)
        {
            var supports = LookupServices(type);
            // The first match is taken in list order, that is, in order of addition.
            if (supports != null && supports.Count > 0)
            {
                return supports[0];
            }
            return null;
        }

        #region ICollection<PlugInInfo> Members

        /// <summary>
        /// Gets a value indicating whether this container is read-only.
        /// </summary>
        /// <returns>true if the <see cref="ICollection{T}"/> is read-only; otherwise, false.</returns>
        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Removes the first occurrence of a specific descriptor from the container.
        /// </summary>
        /// <param name="item">The descriptor to remove from the container.</param>
        /// <returns>true if <paramref name="item"/> was successfully removed from the container; otherwise, false. This method also returns false if <paramref name="item"/> is not found in the <see cref="ICollection{T}"/>.</returns>
        public bool Remove(PlugInInfo item)
        {
            lock (this)
            {
                // Each index is cleaned before the list, and keys are matched by the item's current
                // name and Guid. If these changed after the item was added without Align, the old keys
                // stay.
                _dictName.Remove(item.PlugInName);
                if (item.PlugInGuid != Guid.Empty)
                {
                    _dictGuid.Remove(item.PlugInGuid);
                }
                return _list.Remove(item);
            }
        }

        /// <summary>
        /// Removes the plug-in from the list
        /// </summary>
        /// <param name="plugInName"></param>
        /// <returns></returns>
        public bool Remove(string plugInName)
        {
            if (TryGetInfo(plugInName, out PlugInInfo? v))
            {
                return Remove(v);
            }
            return false;
        }

        #endregion ICollection<PlugInInfo> Members

        #region IList<PlugInInfo> Members

        /// <summary>
        /// Determines the index of a specific plugInName in the container.
        /// </summary>
        /// <param name="item">The PlugInName to locate in the container.</param>
        /// <returns>The index of <paramref name="item"/> if found in the list; otherwise, -1.</returns>
        public int IndexOf(PlugInInfo item)
        {
            return _list.IndexOf(item);
        }

        /// <summary>
        /// Inserts a plugInName to the container at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which <paramref name="item"/> should be inserted.</param>
        /// <param name="item">The PlugInName to insert into the container.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index"/> is not a valid index in the <see cref="IList{T}"/>.</exception>
        /// <exception cref="T:System.NotSupportedException">The <see cref="IList{T}"/> is read-only.</exception>
        public void Insert(int index, PlugInInfo item)
        {
            lock (this)
            {
                // The name and Guid indexes are filled before the list insert; an out-of-range index
                // throws only after they have already been updated.
                _dictName.Add(item.PlugInName, item);
                if (item.PlugInGuid != Guid.Empty)
                {
                    _dictGuid.Add(item.PlugInGuid, item);
                }
                _list.Insert(index, item);
            }
        }

        /// <summary>
        /// Removes the plugInName at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of plugInName to remove.</param>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index"/> is not a valid index in the <see cref="IList{T}"/>.</exception>
        /// <exception cref="T:System.NotSupportedException">The <see cref="IList{T}"/> is read-only.</exception>
        public void RemoveAt(int index)
        {
            lock (this)
            {
                // Reading the item first gives its keys for the index removal, and also throws on a
                // bad index before anything changes.
                PlugInInfo item = _list[index];
                _dictName.Remove(item.PlugInName);
                if (item.PlugInGuid != Guid.Empty)
                {
                    _dictGuid.Remove(item.PlugInGuid);
                }
                _list.RemoveAt(index);
            }
        }

        /// <summary>
        /// Gets or sets the element at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to get or set.</param>
        /// <returns>The element at the specified index.</returns>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="index"/> is not a valid index in the <see cref="IList{T}"/>.</exception>
        /// <exception cref="T:System.NotSupportedException">The property is set.</exception>
        public PlugInInfo this[int index]
        {
            get
            {
                return _list[index];
            }
            set
            {
                // Setting by position is refused, because replacing an item would leave the name
                // and Guid indexes pointing at the old one.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets the element with the specified name.
        /// </summary>
        /// <param name="name">name of the plugin</param>
        /// <returns>The element with the specified name.</returns>
        /// <exception cref="T:System.Collections.Generic.KeyNotFoundException">No element with <paramref name="name"/> exists.</exception>
        public PlugInInfo this[string name]
        {
            get
            {
                return _dictName[name];
            }
        }

        #endregion IList<PlugInInfo> Members

        #region ICollection<PlugInInfo> Members

        /// <summary>
        /// Adds a plugInName to the container.
        /// </summary>
        /// <param name="item">The plugInName to add to the <see cref="ICollection{T}"/>.</param>
        /// <exception cref="T:System.NotSupportedException">The <see cref="ICollection{T}"/> is read-only.</exception>
        public void Add(PlugInInfo item)
        {
            lock (this)
            {
                // Once the plug-in is loaded, its own name and Guid are the index keys rather than the
                // info's, so a loaded plug-in is found under the identity it reports.
                if (item.PlugIn == null)
                {
                    // A duplicate name or non-empty Guid throws; the name throw comes before any
                    // change, but a Guid throw leaves the name entry without a list entry.
                    _dictName.Add(item.PlugInName, item);
                    if (item.PlugInGuid != Guid.Empty)
                    {
                        _dictGuid.Add(item.PlugInGuid, item);
                    }
                }
                else
                {
                    _dictName.Add(item.PlugIn.PlugInName, item);
                    if (item.PlugIn.PlugInGuid != Guid.Empty)
                    {
                        _dictGuid.Add(item.PlugIn.PlugInGuid, item);
                    }
                }
                _list.Add(item);
            }
        }

        /// <summary>
        /// Removes all references to the plug-ins.
        /// </summary>
        /// <exception cref="T:System.NotSupportedException">The <see cref="ICollection{T}"/> is read-only.</exception>
        public void Clear()
        {
            lock (this)
            {
                _dictName.Clear();
                _dictGuid.Clear();
                _list.Clear();
            }
        }

        /// <summary>
        /// Determines whether the container contains a specific plugInName.
        /// </summary>
        /// <param name="item">The plugInName to locate in the container.</param>
        /// <returns><c>true</c> if <paramref name="item"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
        public bool Contains(PlugInInfo item)
        {
            // Membership is by name only, case-insensitive, so a different info with the same name
            // also counts as contained.
            return _dictName.ContainsKey(item.PlugInName);
        }

        /// <summary>
        /// Determines whether the container contains a specific service.
        /// </summary>
        /// <param name="plugInName">Name of the plug-in to locate in the container.</param>
        /// <returns><c>true</c> if <paramref name="plugInName"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
        public bool ContainsService(string plugInName)
        {
            return _dictName.ContainsKey(plugInName);
        }

        /// <summary>
        /// Determines whether the container contains a specific service.
        /// </summary>
        /// <param name="plugIn">plugin to locate in the container.</param>
        /// <returns><c>true</c> if <paramref name="plugIn"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
        public bool ContainsService(IPlugIn plugIn)
        {
            return ContainsService(plugIn.PlugInName);
        }

        /// <summary>
        /// Determines whether the container contains a specific service.
        /// </summary>
        /// <param name="guid">Guid of the plug-in to locate in the container.</param>
        /// <returns><c>true</c> if <paramref name="guid"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
        public bool ContainsService(Guid guid)
        {
            return _dictGuid.ContainsKey(guid);
        }

        /// <summary>
        /// Determines whether the container contains a specific service.
        /// </summary>
        /// <param name="type">Type of the service to locate in the container.</param>
        /// <returns><c>true</c> if <paramref name="type"/> is found in the <see cref="ICollection{T}"/>; otherwise, <c>false</c>.</returns>
        public bool ContainsService(Type type)
        {
            return LookupServices(type).Count > 0;
        }

        /// <summary>
        /// Copies the elements of the container to an <see cref="T:System.Array"/>, starting at a particular <see cref="T:System.Array"/> index.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="T:System.Array"/> that is the destination of the elements copied from <see cref="ICollection{T}"/>. The <see cref="T:System.Array"/> must have zero-based indexing.</param>
        /// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="array"/> is null.</exception>
        /// <exception cref="T:System.ArgumentOutOfRangeException"><paramref name="arrayIndex"/> is less than 0.</exception>
        /// <exception cref="T:System.ArgumentException">The number of elements in the source <see cref="ICollection{T}"/> is greater than the available space from <paramref name="arrayIndex"/> to the end of the destination <paramref name="array"/>.</exception>
        public void CopyTo(PlugInInfo[] array, int arrayIndex)
        {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Gets the number of elements contained in the container.
        /// </summary>
        /// <returns>The number of elements contained in the <see cref="ICollection{T}"/>.</returns>
        public int Count
        {
            get { return _list.Count; }
        }

        #endregion ICollection<PlugInInfo> Members

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>
        /// A <see cref="IEnumerator"/> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator<PlugInInfo> GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return _list.GetEnumerator();
        }

        #endregion IEnumerable Members

        /// <summary>
        /// Gets a clone of the collection
        /// </summary>
        /// <returns>a clone of the collection</returns>
        public PlugInInfoCollection Clone()
        {
            lock (this)
            {
                // The new collection holds the same info objects, not copies, so changes to an
                // info appear in both collections.
                return new PlugInInfoCollection(this);
            }
        }

        /// <summary>
        /// Gets a copy of the plugIns currently loaded (not null)
        /// </summary>
        /// <returns>a list of the loaded plug-ins</returns>
        public IList<IPlugIn> PlugInsLoaded
        {
            get
            {
                var v = new List<IPlugIn>();
                // A plug-in appears once per info that holds it.
                foreach (var w in this)
                {
                    if (w.PlugIn != null)
                    {
                        v.Add(w.PlugIn);
                    }
                }
                return v;
            }
        }
    }
}
