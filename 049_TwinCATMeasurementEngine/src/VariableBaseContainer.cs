/*
 * A variable that holds child variables in a collection created on first write. Add, remove and
 * clear change the collection first and then go through OnContentChanged. That method connects or
 * disconnects each member's Enabled state and message event before it raises ContentChanged, which
 * is also exposed as IEngineContainer.SubContentChanged. Changes to object state and to Enabled
 * are passed down to the children. Dispose clears the children, so their message handlers are
 * detached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Engine.Config;
using TwinCAT.Measurement.Engine.Config.Helper;

namespace TwinCAT.Measurement.Engine
{
    internal abstract class VariableBaseContainer : VariableBase, IEngineContainer, IDisposable
    {
        /// <summary>
        /// Stays null until MemberCollection is first used; read-only members pass the field
        /// unchanged to the helper, so reading alone does not create it.
        /// </summary>
        private EngineMemberCollection<VariableBase>? _MemberCollection;

        /// <summary>
        /// Once set, later Dispose calls return at once.
        /// </summary>
        protected bool _Disposed;

        internal VariableBaseContainer(Environment env, string name) : base(env, name)
        {
        }

        public IEnumerable<IEngineMember> SubMember
        {
            get
            {
                return LazyInitCollectionHelper<VariableBase>.GetSubMember(_MemberCollection);
            }
        }

        public IEnumerable<IEngineMember> SubMemberRecursive
        {
            get
            {
                return LazyInitCollectionHelper.GetRecursiveSubmember(_MemberCollection);
            }
        }

        public IEnumerable<T> GetSubMember<T>() where T : IEngineMember
        {
            return SubMember.OfType<T>();
        }

        /// <summary>
        /// Uses a ref so that the first access stores the new collection in _MemberCollection, and
        /// every mutator sees the same instance afterwards.
        /// </summary>
        private protected EngineMemberCollection<VariableBase> MemberCollection
        {
            get
            {
                return LazyInitCollectionHelper.LazyInit(ref _MemberCollection);
            }
        }

        internal virtual void Add(VariableBase @add)
        {
            // The collection is changed before the event, so handlers already see the new
            // contents.
            MemberCollection.Add(@add);
            OnContentChanged(ContentChangedEventArgs.CreateAdded(@add));
        }

        internal virtual void AddRange(IEnumerable<VariableBase> range)
        {
            MemberCollection.AddRange(range);
            OnContentChanged(ContentChangedEventArgs.CreateAdded(range));
        }

        internal virtual void Remove(VariableBase rem)
        {
            MemberCollection.Remove(rem);
            OnContentChanged(ContentChangedEventArgs.CreateRemoved(rem));
        }

        internal virtual void RemoveRange(IEnumerable<VariableBase> range)
        {
            MemberCollection.RemoveRange(range);
            OnContentChanged(ContentChangedEventArgs.CreateRemoved(range));
        }

        internal virtual void ClearSubMember()
        {
            //Ereignisargs bevor die Werte gelöscht werden, da sonst nichts im Ereignis zum übergeben da ist
            var e = ContentChangedEventArgs.CreateRemoved(MemberCollection.SubMember.ToList());

            MemberCollection.ClearSubMember();

            OnContentChanged(e);
        }

        internal virtual int SubMemberCount
        {
            get { return LazyInitCollectionHelper.GetCount(_MemberCollection); }
        }

        public event EventHandler<ContentChangedEventArgs>? ContentChanged;

        /// <summary>
        /// Both event names share one invocation list, so handlers added through the interface
        /// receive the same notifications as ContentChanged.
        /// </summary>
        event EventHandler<ContentChangedEventArgs> IEngineContainer.SubContentChanged
        {
            add
            {
                this.ContentChanged += value;
            }

            remove
            {
                this.ContentChanged -= value;
            }
        }

        /// <summary>
        /// Added members are processed before removed ones, and both before the public event;
        /// handlers therefore find each new member already enabled like this container and wired to
        /// it.
        /// </summary>
        private void OnContentChanged(ContentChangedEventArgs e)
        {
            if (e.Added != null)
            {
                foreach (var item in e.Added)
                {
                    OnMemberAdded(item);
                }
            }

            if (e.Removed != null)
            {
                foreach (var item in e.Removed)
                {
                    OnMemberRemoved(item);
                }
            }

            ContentChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Overrides should call the base so that new members still inherit Enabled and forward
        /// their messages to OnMessage.
        /// </summary>
        protected virtual void OnMemberAdded(IEngineMember member)
        {
            member.Enabled = this.Enabled;
            member.MessageEvent += OnMessage;
        }

        protected virtual void OnMemberRemoved(IEngineMember member)
        {
            // Without this, a removed member would keep routing its messages to this container.
            member.MessageEvent -= OnMessage;
        }

        public IEngineContainer? FindParent(IEngineMember member)
        {
            return LazyInitCollectionHelper.RefFindParent(
                _MemberCollection,
                this,
                member);
        }

        public T? FindParent<T>(IEngineMember member) where T : IEngineContainer
        {
            return LazyInitCollectionHelper.RefFindParent<T>(_MemberCollection, this, member);
        }

        internal override void ChangeObjectState(ObjectState prevState, ObjectState newState)
        {
            // The base handles this object first; then every VariableBase child gets the same
            // prevState and newState, and nested containers pass them further down.
            base.ChangeObjectState(prevState, newState);

            //alle Kinder, auch die, die defaultmaäßig Disabled sind, sollen den neuen Status bekommen
            foreach (var item in this.SubMember.OfType<VariableBase>())
            {
                item.ChangeObjectState(prevState, newState);
            }
        }

        private protected override void OnEnabledChanged()
        {
            //Auch die defaultmaäßig deaktivierten...
            foreach (var item in SubMember)
            {
                // Children are updated before the base reacts, so they already match this
                // container's state.
                item.Enabled = this.Enabled;
            }

            base.OnEnabledChanged();
        }

        public bool Disposed => _Disposed;

        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed)
            {
                return;
            }

            // Only the explicit Dispose passes true; the finalizer path skips ClearSubMember and
            // its events and only marks the object disposed.
            if (disposing)
            {
                ClearSubMember();
            }

            _Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is already done, so the finalizer does not need to run.
            GC.SuppressFinalize(this);
        }

        ~VariableBaseContainer()
        {
            Dispose(false);
        }

    }
}
