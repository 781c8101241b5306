/*
 * Abstract base for slot stores, which keep an in-memory catalog of containers and slots in two
 * case-insensitive dictionaries. Slots are keyed by SlotInfo.GetKey, and containers by their ID.
 * Load must move the manager to the Opened state before the lookup and change methods work; those
 * methods throw while it is closed or disposed. Creating, deleting and renaming a slot changes the
 * catalog, sets dirty and then calls the overridable Save. Derived classes supply the actual
 * storage through the abstract stream, XML, import and export members and the protected hooks, and
 * may report catalog changes through SlotChange.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;

using TwinCAT.Services;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;

namespace TwinCAT.Persistence
{
    /// <summary>
    /// Base class for SlotManager implementatuion
    /// </summary>
    public abstract class SlotManager : ISlotManager, ISlotManagerEvents, IDisposable
    {
        protected IPlugIn plugIn;
        protected ISystemMessageService messageService;

        private string _id;

        #region Catalog/Save Interface
        /// <summary>
        /// Reset to null by Close; nothing in this class sets it.
        /// </summary>
        protected IApplicationInfo loadedApplicationInfo;
        private SlotManagerType slotManagerType;

        /// <summary>
        /// Set by catalog changes and cleared by the base Save; exposed through IsDirty.
        /// </summary>
        protected bool dirty;
        /// <summary>
        /// IsOpen is true only while this equals Opened; Load sets it to Opened and Close sets it
        /// to Closed.
        /// </summary>
        protected SlotManagerState state;

        #endregion

        /// <summary>
        /// Keyed by SlotID with OrdinalIgnoreCase, so "Plc.Vars" and "PLC.vars" are the same entry,
        /// and adding a second key that differs only in case throws ArgumentException.
        /// </summary>
        protected Dictionary<string, Slot> hashSlots = new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by SlotContainerInfo.ID, which is also case-insensitive.
        /// </summary>
        protected Dictionary<string, SlotContainerInfo> hashComponents = new Dictionary<string, SlotContainerInfo>(StringComparer.OrdinalIgnoreCase);

        protected SlotManager(SlotManagerType type, string id, IPlugIn service)
        {
            slotManagerType = type;
            _id = id;
            plugIn = service;
            // The message service is taken from the SystemMessageService singleton at
            // construction, not passed in.
            messageService = SingletonPlugIn<SystemMessageService>.Instance;
        }

        #region CLR Object Overrides
        #region IDisposable
        /// <summary>
        /// Calls Dispose(false), which does nothing in this class, so a finalized manager is not
        /// closed.
        /// </summary>
        ~SlotManager()
        {
            Dispose(false);
        }
        #endregion

        #endregion

        #region ISlotManager Members

        public string ID
        {
            get { return _id; }
        }

        public IApplicationInfo LoadedApplication
        {
            get
            {
                return loadedApplicationInfo;
            }
        }

        #region Slot Lookup

        /// <summary>
        /// Checks if slot is known
        /// </summary>
        /// <param name="slotId">The ID of the slot (as returned by <see cref="M:TwinCAT.Persistence.SlotInfo.GetKey(string,string)">SlotInfo.GetKey()</see>)</param>
        /// <param name="slot">Out. The slot info</param>
        /// <returns>true if found</returns>
        public bool TryGetSlot(string slotId, out Slot slot)
        {
            // Arguments are checked first, then disposal, then the open state, so a bad argument
            // is reported even on a closed manager.
            if (slotId == null)
                throw new ArgumentNullException("slotId");

            if (slotId == String.Empty)
                throw new ArgumentException();


            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            // On a miss, TryGetValue sets slot to null.
            return this.hashSlots.TryGetValue(slotId, out slot);
        }

        /// <summary>
        /// Checks if slot is known.
        /// </summary>
        /// <param name="info">Info for slot to look for</param>
        /// <param name="slot">Out. The slot info if found, null otherwise.</param>
        /// <returns>true if found</returns>
        public bool TryGetSlot(SlotInfo info, out Slot slot)
        {
            if (info == null)
                throw new ArgumentNullException("slot");

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            // Only the key built from the container ID and name matters; the slot's service and
            // type play no part in the match.
            return this.hashSlots.TryGetValue(info.SlotID, out slot);
        }

        /// <summary>
        /// Checks if slot is known
        /// </summary>
        /// <param name="slot">Info for slot to look for</param>
        /// <returns>true if found</returns>
        public bool ContainsSlot(SlotInfo slot)
        {
            // Shares TryGetSlot's checks, so a null info, a disposed manager or a closed manager
            // throws instead of returning false.
            Slot container = null;
            return this.TryGetSlot(slot, out container);
        }

        /// <summary>
        /// Looks up slot by slot info
        /// </summary>
        /// <param name="info">Info for slot to look for</param>
        /// <returns>The slot, or null if not found</returns>
        public Slot LookupSlot(SlotInfo info)
        {
            // Returns null when no slot matches, but still throws in every case where TryGetSlot
            // throws.
            Slot slot;
            this.TryGetSlot(info, out slot);
            return slot;
        }
        #endregion

        #region Container Lookup
        /// <summary>
        /// The name is matched case-insensitively against the container IDs in hashComponents.
        /// </summary>
        public bool TryGetContainer(string serviceName, out SlotContainerInfo slotContainer)
        {
            if (serviceName == null)
                throw new ArgumentNullException("serviceName");

            if (serviceName == String.Empty)
                throw new ArgumentException();

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            return this.hashComponents.TryGetValue(serviceName, out slotContainer);
        }

        public SlotContainerInfo LookupContainer(string serviceName)
        {
            SlotContainerInfo slotContainer;
            this.TryGetContainer(serviceName, out slotContainer);
            return slotContainer;
        }

        /// <summary>
        /// Finds a container only if its ID equals the plug-in name, which is the default ID when
        /// no explicit container ID was given.
        /// </summary>
        public SlotContainerInfo LookupContainer(IPlugIn service)
        {
            return this.LookupContainer(service.PlugInName);
        }
        #endregion

        public SlotManagerType SlotManagerType
        {
            get { return slotManagerType; }

        }

        /// <summary>
        /// Lists the availables services in the database, just copyies the slots to new list
        /// </summary>
        /// <param name="serviceName">Name of the service, test is case insensitive</param>
        /// <returns>List of all available services</returns>
        /// <exception cref="ObjectDisposedException">Manager has been disposed</exception>
        /// <exception cref="ArgumentNullException">serviceName is null</exception>
        /// <exception cref="ArgumentException">serviceName is an empty string</exception>
        /// <exception cref="SlotManagerNotOpenedException">SlotManager is not in 'Open' state</exception>
        public IList<Slot> GetSlots(string serviceName)
        {
            if (serviceName == null)
                throw new ArgumentNullException("slot");

            if (serviceName == String.Empty)
                throw new ArgumentException();

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            // Scans every slot with a case-insensitive invariant comparison of ContainerID. The
            // list holds copies made by the Slot copy constructor, so a caller renaming an entry
            // does not change the catalog or its keys. It is empty when nothing matches.
            List<Slot> list = new List<Slot>();

            foreach (Slot slot in this.Slots)
            {
                if (CaseInsensitiveComparer.DefaultInvariant.Compare(slot.ContainerID, serviceName) == 0)
                {
                    list.Add(new Slot(slot));
                }
            }

            return list;
        }

        /// <summary>
        /// Lists the availables services in the database
        /// </summary>
        /// <param name="serviceName">Name of the service, test is case insensitive</param>
        /// <returns>List of all available services</returns>
        protected IList<Slot> GetSlotsInternal(string serviceName)
        {
            if (serviceName == null)
                throw new ArgumentNullException("slot");

            if (serviceName == String.Empty)
                throw new ArgumentException();

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            // Unlike GetSlots, adds the stored instances themselves, so changes to them change the
            // catalog entries.
            List<Slot> list = new List<Slot>();

            foreach (Slot slot in this.Slots)
            {
                if (CaseInsensitiveComparer.DefaultInvariant.Compare(slot.ContainerID, serviceName) == 0)
                {
                    list.Add(slot);
                }
            }

            return list;
        }

        #region Stream Slots
        /// <summary>
        /// Creates a new Stream Slot.
        /// </summary>
        /// <param name="slotInfo">SlotInfo with name, type,.. of to be created stream slot.</param>
        /// <returns></returns>
        public Stream CreateStreamAndOpen(SlotInfo slotInfo)
        {
            // The catalog entry is created and saved before the stream is opened; if the slot
            // already exists, the method throws before any stream is created.
            Slot slot = this.CreateStreamSlot(slotInfo);
            return this.OnCreateNewSlotStream(slot);
        }

        /// <summary>
        /// Creates a new Stream Slot.
        /// </summary>
        /// <param name="slotInfo">SlotInfo with name, type,.. of to be created stream slot.</param>
        /// <returns>SlotInfo of created stream slot</returns>
        public Slot CreateStreamSlot(SlotInfo slotInfo)
        {
            if (!this.IsOpen)
                throw new SlotManagerNotOpenedException(this);

            if (slotInfo.ContainerID == null)
                throw new ArgumentNullException("componentName");

            if (slotInfo.Name == null)
                throw new ArgumentNullException("slotName");

            Slot retVal = null;
            SlotContainerInfo component = null;

            // The existence test uses the case-insensitive key, so "plc.vars" counts as already
            // present when "Plc.Vars" exists.
            if (!ContainsSlot(slotInfo))
            {
                if (!TryGetContainer(slotInfo.ContainerID, out component))
                {
                    // TryGetValue leaves component null on a miss, so an unknown container ID is
                    // always registered here. Its service fields come from slotInfo.Service, which
                    // may be null.
                    if (component == null)
                    {
                        component = new SlotContainerInfo(slotInfo.ContainerID, slotInfo.Service);
                        // Inserts straight into the dictionary without setting dirty;
                        // Add(SlotContainerInfo) is the path that sets it.
                        hashComponents.Add(component.ID, component);
                    }
                }

                // This method does not put the returned slot into hashSlots; the protected
                // Add(Slot) is the member that inserts a slot and raises SlotAdded.
                retVal = this.OnCreateStreamSlot(slotInfo, component);
                // Persists right away with a progress object that reports nowhere, so creating a
                // slot also clears dirty through the base Save.
                this.Save(new NullProgress());
            }
            else
            {
                throw new SlotAlreadyExistException(slotInfo);
            }

            return retVal;
        }

        protected abstract Slot OnCreateStreamSlot(SlotInfo slotInfo, SlotContainerInfo container);
        protected abstract Stream OnCreateNewSlotStream(Slot slot);

        #endregion

        #region Xml Slots

        protected abstract Slot OnCreateXmlSlot(SlotInfo slotInfo, bool deleteContents, SlotContainerInfo container);

        /// <summary>
        /// Unlike CreateStreamSlot, this does not reject an existing slot; OnCreateXmlSlot is
        /// called either way with deleteContents, and Save is not called.
        /// </summary>
        public XmlWriter GetXmlSlotWriter(SlotInfo info, bool deleteContents)
        {
            if (disposed) throw new ObjectDisposedException("FileSlotManager");

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            if (info.ContainerID == null)
                throw new ArgumentNullException("componentName");

            if (info.Name == null)
                throw new ArgumentNullException("slotName");

            Slot slot = null;

            if (IsOpen)
            {
                SlotContainerInfo component = null;
                // Registers the container on first use, just as CreateStreamSlot does.
                if (!TryGetContainer(info.ContainerID, out component))
                {
                    if (component == null)
                    {
                        component = new SlotContainerInfo(info.ContainerID, info.Service);
                        hashComponents.Add(component.ID, component);
                    }
                }

                slot = OnCreateXmlSlot(info, deleteContents, component);
                return this.GetXml(slot);
            }
            else
            {
                throw new SlotManagerNotOpenedException(this);
            }
        }

        protected abstract XmlWriter GetXml(Slot slotInfo);
        #endregion

        #region Import/Export

        public abstract bool OnImportFile(SlotInfo slotInfo, string file, IProgressProvider progress);

        public bool ImportFile(SlotInfo slotInfo, string file, IProgressProvider progress)
        {
            return OnImportFile(slotInfo, file, progress);
        }

        public abstract void ExportFile(SlotInfo slotInfo, string file, IProgressProvider progress);

        public abstract void MoveSlot(SlotInfo sourceSlot, SlotInfo targetSlot, string targetRelativePath, string targetFileName, IProgressProvider progress);

        public abstract void CopySlot(SlotInfo sourceSlot, SlotInfo targetSlot, string targetRelativePath, string targetFileName, IProgressProvider progress);
        #endregion

        /// <summary>
        /// Delete a slot.
        /// Checks top if InfoItem is known(exists)yes just releases the stream
        /// </summary>
        /// <param name="info">Slot name to delete</param>
        /// <param name="deleteData">if true the data in slot is lost, if false data is moved to paren slot</param>
        /// <param name="preventEvents">if true the OnSlotRemoved is not fired.</param>
        /// <returns>true if the slot has been found</returns>
        /// <remarks>Removes the Slot Entry from the catalog!, also calls Save.</remarks>
        public bool DeleteSlot(SlotInfo info, bool deleteData, bool preventEvents)
        {

            // Save runs even when the slot was not found, so dirty is cleared in both cases.
            bool ret = this.deleteSlot(info, deleteData, preventEvents);

            this.Save(new NullProgress());
            return ret;
        }

        /// <summary>
        /// Returns false and changes nothing when the slot is missing. Otherwise the derived class
        /// is told first through OnDeletingSlot, while the entry is still in the catalog; then the
        /// entry is removed, the manager is marked dirty and, unless preventEvents is set,
        /// SlotRemoved is raised.
        /// </summary>
        private bool deleteSlot(SlotInfo info, bool deleteData, bool preventEvents)
        {
            if (info == null)
                throw new ArgumentNullException("slot");

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            Slot slot = null;
            bool ret = false;

            if (this.TryGetSlot(info, out slot))
            {

                this.OnDeletingSlot(slot, deleteData);

                bool removeOK = this.hashSlots.Remove(slot.SlotID);
                this.dirty = true;

                if (!preventEvents)
                    this.OnSlotRemoved(slot);

                ret = true;
            }

            return ret;
        }

        protected virtual void OnDeletingSlot(Slot slot, bool deleteData)
        {
        }

        /// <summary>
        /// Throws SlotNotFoundException when the slot is missing and SlotAlreadyExistException when
        /// the new key is taken; Save runs only after a successful rename.
        /// </summary>
        public void RenameSlot(SlotInfo info, string newSlotName)
        {
            this.renameSlot(info, newSlotName);

            this.Save(new NullProgress());
        }

        private void renameSlot(SlotInfo info, string newSlotName)
        {
            if (info == null)
                throw new ArgumentNullException("slot");

            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            Slot slot = null;

            if (this.TryGetSlot(info, out slot))
            {
                // The target key keeps the source container ID, so renaming slot "Vars" in
                // container "Plc" to "Old" tests for "Plc.Old".
                SlotInfo newSlotInfo = new SlotInfo(info.ContainerID, newSlotName);

                // does the target slot already exist
                if (this.ContainsSlot(newSlotInfo))
                    throw new SlotAlreadyExistException(newSlotInfo);

                string oldSlotName = slot.Name;
                // The entry must be removed under the old key before SetName, because SlotID is
                // computed from the current name.
                this.hashSlots.Remove(slot.SlotID);

                // backend might switch all componennt files..
                slot.SetName(newSlotName);
                // Runs after the name has changed and while the slot is out of hashSlots; if it
                // throws, the slot is not added back under either key.
                this.OnRenaming(slot, newSlotName);

                this.hashSlots.Add(slot.SlotID, slot);
                dirty = true;

                // The event carries both names, so listeners can match the entry they knew under
                // the old name.
                this.OnSlotChanged(slot, newSlotName, oldSlotName);
                return;
            }

            throw new SlotNotFoundException(info);
        }

        public void UpdateService(IPlugIn service)
        {
            // The container must already exist: LookupContainer returns null otherwise, and
            // calling SetService on null throws. Only dirty is set here; Save is not called.
            SlotContainerInfo component = this.LookupContainer(service.PlugInName);
            component.SetService(service);

            this.dirty = true;
        }

        /// <summary>
        /// Saves the manager settings
        /// </summary>
        /// <param name="progress">Used to indicate progress of savings and also used to canceling by returning false for 'ContinueOperation'</param>
        public virtual void Save(IProgressProvider progress)
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);

            // The base version only clears dirty and reports 100 percent; progress must not be
            // null, because it is dereferenced.
            this.dirty = false;
            progress.ProgressPercentage = 100;
        }

        public bool IsDirty
        {
            get { return dirty; }
        }

        public abstract void SetCaption(SlotInfo info, string hint);

        #region Loading / Closing
        public bool IsOpen
        {
            get
            {
                return this.state == SlotManagerState.Opened;
            }
        }

        /// <summary>
        /// Prepares and loads the backing store for Streamslots and Slots read from Stream.
        /// </summary>
        /// <param name="progress"></param>
        public void Load(IProgressProvider progress)
        {
            // Order is BeforeLoading, OnLoading, state set to Opened, then OnLoaded. OnLoaded
            // therefore runs with IsOpen true and can call the checked methods. If an earlier step
            // throws, the state is left as it was, but progress is still set to 100 whenever it is
            // not null.
            try
            {
                this.BeforeLoading(progress);
                this.OnLoading(progress);

                this.state = SlotManagerState.Opened;

                this.OnLoaded(progress);
            }
            finally
            {
                if (progress != null)
                    progress.ProgressPercentage = 100;
            }
        }

        protected virtual void BeforeLoading(IProgressProvider progress)
        {

        }

        protected virtual void OnLoaded(IProgressProvider progress)
        {

        }

        protected virtual void OnLoading(IProgressProvider progress)
        {
            // The default marks the manager open early; Load sets Opened after this hook anyway,
            // so overrides need not do it.
            this.state = SlotManagerState.Opened;
        }

        /// <summary>
        /// Closes the backing store for Streamslots. Remaining Slot and SomponentInfo informations etc
        /// are untouched.
        /// </summary>
        /// <param name="progress"></param>
        public void Close(IProgressProvider progress)
        {
            // There is no disposed check, so Dispose can call this. The application info is
            // cleared and the state set to Closed after OnClosing and before OnClosed. The slot
            // and container dictionaries are left as they are.
            try
            {
                BeforeClosing(progress);
                OnClosing(progress);

                this.loadedApplicationInfo = null;
                this.state = SlotManagerState.Closed;

                OnClosed(progress);

            }
            finally
            {
                if (progress != null)
                    progress.ProgressPercentage = 100;
            }
        }

        protected virtual void BeforeClosing(IProgressProvider progress)
        {
        }

        protected virtual void OnClosed(IProgressProvider progress)
        {
        }

        protected virtual void OnClosing(IProgressProvider progress)
        {
        }

        /// <summary>
        /// Removes all data from this mangager/file.
        /// Can only be called if manager is open.
        /// </summary>
        public virtual void DeleteAll()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name);

            if (!IsOpen)
                throw new SlotManagerNotOpenedException(this);


            if (this.IsOpen)
            {
                throw new ErrorException("Unexpected");
            }
        }

        #endregion

        #endregion

        #region Events

        #region Classwide Event Declarations
        /// <summary>
        /// Load and Close do not raise these events themselves; the protected performer methods
        /// below raise them.
        /// </summary>
        public event SlotManagerEventHandler Closing;
        public event SlotManagerEventHandler Closed;
        public event SlotManagerEventHandler Opened;
        public event SlotManagerEventHandler Saving;
        public event SlotManagerEventHandler Saved;
        public event SlotEventHandler SlotChange;


        #endregion

        #region Event Performers
        /// <summary>
        /// Reports canceled as true both when a handler sets Cancel and when any handler throws;
        /// the exception is swallowed.
        /// </summary>
        protected virtual void OnClosing(SlotManager manager, out bool canceled)
        {
            SlotManagerEventArgs e = new SlotManagerEventArgs(manager);
            try
            {
                if (Closing != null)
                    this.Closing(this, e);
                canceled = e.Cancel;
            }
            catch (Exception)
            {
                canceled = true;
            }
        }
        protected virtual void OnClosed(SlotManager manager)
        {
            // Exceptions thrown by Closed handlers are swallowed, so a failing listener cannot
            // stop the caller.
            SlotManagerEventArgs e = new SlotManagerEventArgs(manager);
            try
            {
                if (Closed != null)
                    this.Closed(this, e);
            }
            catch (Exception)
            {
            }
        }
        protected virtual void OnOpened(SlotManager manager)
        {
            SlotManagerEventArgs e = new SlotManagerEventArgs(manager);
            try
            {
                if (Opened != null)
                    this.Opened(this, e);
            }
            catch (Exception)
            {
            }
        }

        protected virtual void OnSaving(SlotManager manager, bool canceled)
        {
            SlotManagerEventArgs e = new SlotManagerEventArgs(manager);
            try
            {
                // Exceptions thrown by Saving handlers are caught and discarded.
                if (Saving != null)
                    this.Saving(this, e);
                canceled = e.Cancel;
            }
            catch (Exception)
            {
            }
        }
        protected virtual void OnSaved(SlotManager manager)
        {
            SlotManagerEventArgs e = new SlotManagerEventArgs(manager);
            try
            {
                if (Saved != null)
                    this.Saved(this, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Unlike the manager-level performers, SlotChange handler exceptions are not caught and
        /// reach the caller, for example Add or deleteSlot, after the dictionary has already
        /// changed.
        /// </summary>
        protected virtual void OnSlotAdded(SlotInfo slot)
        {
            if (this.SlotChange != null)
                this.SlotChange(this, new SlotEventArgs(SlotChangeReason.Added, this, slot));
        }

        protected virtual void OnSlotRemoved(SlotInfo slot)
        {
            if (this.SlotChange != null)
                this.SlotChange(this, new SlotEventArgs(SlotChangeReason.Removed, this, slot));
        }

        protected virtual void OnSlotChanged(SlotInfo slot, string newSlotName, string oldSlotName)
        {
            if (this.SlotChange != null)
                this.SlotChange(this, new SlotEventArgs(SlotChangeReason.Changed, this, slot, newSlotName, oldSlotName));
        }

        protected virtual void OnAllSlotsRemoved()
        {
            if (this.SlotChange != null)
                this.SlotChange(this, new SlotEventArgs(SlotChangeReason.Changed, this, null));
        }
        #endregion

        #endregion

        #region IDisposable Members
        protected bool disposed;
        /// <summary>
        /// Dispose(true), and through it Close, runs before disposed is set, so Close can still run
        /// its hooks; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                // Give your base class the chance to do cleanup and or
                // unregister for events
                Dispose(true);
                // Mark as disposed and call GC.SuppressFinalize
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Closes only on an explicit Dispose; the finalizer path passes false and does nothing
        /// here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close(new NullProgress());
            }
        }
        #endregion

        #region Members backing up the catalog
        /// <summary>
        /// Returns the dictionary's live value view, so it reflects later changes, and changing the
        /// catalog while enumerating it throws InvalidOperationException. No open or disposed check
        /// is made.
        /// </summary>
        public ICollection<SlotContainerInfo> SlotContainers
        {
            get
            {
                return this.hashComponents.Values;
            }
        }

        public ICollection<Slot> Slots
        {
            get
            {
                return this.hashSlots.Values;
            }
        }

        /// <summary>
        /// Empties both dictionaries without setting dirty or raising events.
        /// </summary>
        protected void Clear()
        {
            hashComponents.Clear();
            hashSlots.Clear();
        }

        protected void Add(SlotContainerInfo container)
        {
            // A container ID already present, compared case-insensitively, makes Dictionary.Add
            // throw ArgumentException.
            hashComponents.Add(container.ID, container);
            dirty = true;
        }



        protected void Add(Slot slot)
        {
            if (slot == null)
                throw new System.ArgumentNullException("slot");

            // Checks run in this order: null slot, Unknown type, then an unregistered container,
            // so a container must be added before its slots.
            if (slot.Type == SlotType.Unknown)
                throw new SlotException(slot, string.Format(CultureInfo.CurrentCulture, "Type of Slot '{0}' is Invalid ({1})", slot.SlotID, slot.Type));

            if (!hashComponents.ContainsKey(slot.ContainerID))
                throw new ErrorException("SlotContainer not registerd");

            // dirty is set before the insert, so a duplicate key leaves it true even though
            // Dictionary.Add throws and SlotAdded is not raised.
            dirty = true;

            hashSlots.Add(slot.SlotID, slot);
            OnSlotAdded(slot);
        }

        #endregion

        #region Support Functions


        protected virtual void OnRenaming(SlotInfo slot, string newSlotName)
        {
            // do nothing
        }

        public abstract Stream GetReadSlotStream(SlotInfo slot);

        public abstract Stream GetWriteSlotStream(SlotInfo slot, bool append);
        #endregion

        #region Xml Support Functions

        public abstract XmlReader GetXmlSlotReader(SlotInfo info);
        #endregion
    }
}
