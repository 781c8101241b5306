using TwinCAT.Measurement.Engine.Config.Helper;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// A container that hands over members between containers (<see cref="EngineContainer{T}.Move"/>).
    /// </summary>
    internal interface IInternalEngineContainer : IEngineContainer
    {
        void Add(IEngineMember member);

        bool Remove(IEngineMember member);
    }

    /// <summary>
    /// An engine object that owns members: adds, removes and moves them, passes on their messages and content changes,
    /// and drives the states of the members of one kind.
    /// </summary>
    internal abstract class EngineContainer<T> : EngineMember<T>, IInternalEngineContainer where T : MeasurementObjectContent
    {
        private readonly EngineMemberCollection<IEngineMember> _SubMember = new EngineMemberCollection<IEngineMember>();

        internal EngineContainer(Environment env, string title) : base(env, title)
        {
        }

        public event EventHandler<ContentChangedEventArgs> SubContentChanged;

        public IEnumerable<IEngineMember> SubMember => _SubMember.SubMember;

        public IEnumerable<IEngineMember> SubMemberRecursive => LazyInitCollectionHelper.GetRecursiveSubmember(_SubMember);

        public IEngineContainer FindParent(IEngineMember member) => LazyInitCollectionHelper.RefFindParent(_SubMember, this, member);

        public TParent FindParent<TParent>(IEngineMember member) where TParent : IEngineContainer
            => LazyInitCollectionHelper.RefFindParent<TParent>(_SubMember, this, member);

        public virtual void Add(IEngineMember member)
        {
            if (member == null || SubMember.Contains(member)) return;
            _SubMember.Add(member);
            OnMemberAdded(member);
            SubContentChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(member));
        }

        /// <summary>Removes and disposes a member of this container or of a container below it; false if none holds it.</summary>
        public bool Remove(IEngineMember member)
        {
            if (member == null) return false;
            if (!SubMember.Contains(member))
                return FindParent(member) is IInternalEngineContainer parent && !ReferenceEquals(parent, this) && parent.Remove(member);
            member.ValidateRemove();
            OnMemberRemoved(member);
            _SubMember.Remove(member);
            SubContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(member));
            return true;
        }

        public void RemoveRange(IEnumerable<IEngineMember> members)
        {
            foreach (var member in members.ToList()) Remove(member);
        }

        /// <summary>The member with the object id (below this container), or null.</summary>
        public TMember FindParent<TMember>(uint id) where TMember : IEngineObject
            => SubMemberRecursive.OfType<TMember>().FirstOrDefault(m => m.Id == id);

        /// <summary>Hands a member over to another container (it is not disposed).</summary>
        public void Move(IEngineMember member, IInternalEngineContainer target)
        {
            if (member == null || target == null || !SubMember.Contains(member)) return;
            var collection = new EngineReferenceCollection<IEngineMember>();
            OnMemberRemoved(member);
            _SubMember.Move(member, collection);
            SubContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(member));
            target.Add(member);
        }

        protected virtual void OnMemberAdded(IEngineMember member)
        {
            member.MessageEvent += OnMessage;
            if (member is IEngineContainer container) container.SubContentChanged += Container_SubContentChanged;
        }

        protected virtual void OnMemberRemoved(IEngineMember member)
        {
            member.MessageEvent -= OnMessage;
            if (member is IEngineContainer container) container.SubContentChanged -= Container_SubContentChanged;
        }

        /// <summary>Content changes of sub containers are passed on.</summary>
        protected virtual void Container_SubContentChanged(object sender, ContentChangedEventArgs e) => SubContentChanged?.Invoke(sender, e);

        private IEnumerable<IControlEngineObject> Controlled<TMember>() =>
            SubMemberRecursive.OfType<TMember>().OfType<IControlEngineObject>().ToList();

        internal void SetSafeOp<TMember>()
        {
            foreach (var member in Controlled<TMember>()) member.SetSafeOp();
        }

        internal void SetOp<TMember>()
        {
            foreach (var member in Controlled<TMember>()) member.SetOp();
        }

        internal void ResetSafeOp<TMember>()
        {
            foreach (var member in Controlled<TMember>()) member.ResetSafeOp();
        }

        internal void ResetPreOp<TMember>()
        {
            foreach (var member in Controlled<TMember>()) member.ResetPreOp();
        }

        /// <summary>Removes (and disposes) all members but the excluded ones, the last added first.</summary>
        public void ClearSubMember(ICollection<IEngineMember> excludeList = null)
        {
            foreach (var member in SubMember.Reverse().Where(m => excludeList == null || !excludeList.Contains(m)).ToList())
            {
                try
                {
                    Remove(member);
                }
                catch (EngineException ex)
                {
                    Errorhandler(ex);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (_Disposed) return;
            if (disposing) ClearSubMember();
            base.Dispose(disposing);
        }
    }
}
