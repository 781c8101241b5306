namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// This represents a group of module members.
    /// It will contain all module members regardless if they are just code generation or for the user
    /// </summary>
    internal class ModuleMemberGroup
        : EngineMemberBase, IModuleMemberGroupInternal
    {
        /// <summary>
        /// Contains all module members (user defined and only code generation)
        /// </summary>
        private readonly List<IModuleMember> _Member;

        /// <summary>
        /// Initializes a new instance of the <see cref="ModuleMemberGroup"/> class
        /// </summary>
        /// <param name="name">The name of the module member group</param>
        public ModuleMemberGroup(string name)
        {
            // A group starts empty. The first member added decides which later members are
            // accepted (see CouldAddToGroup).
            Name = name;
            _Member = new List<IModuleMember>();
        }

        /// <summary>
        /// Gets a value indicating whether this instance is just for code generation or not
        /// </summary>
        public bool CodeGenOnly { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance should be available in the workbench or not
        /// </summary>
        public bool UseInWorkbench
        {
            get
            {
                // True if at least one member is shown in the workbench. An empty group gives
                // false.
                return _Member.Any(x => x.UseInWorkbench);
            }
        }

        public ObjectState State
        {
            get;
            internal set;
        }

        public override string Status
        {
            get
            {
                return State.ToString();
            }
        }

        public IEnumerable<IEngineMember> SubMember
        {
            get
            {
                return _Member.AsEnumerable();
            }
        }

        /// <summary>
        /// Adds the specified module member to this group
        /// NOTE: All other members should have been checked to be allowed in the same group!
        /// Use TryAddToGroup if this is not guaranteed to be the case
        /// </summary>
        /// <param name="moduleMember">The module member to add to the group</param>
        public void Add(IModuleMember moduleMember)
        {
            // CodeGenOnly only ever switches on, and members are never removed here. So one
            // code-generation-only member marks the whole group for the rest of its life.
            if (moduleMember.CodeGenOnly)
            {
                this.CodeGenOnly = true;
            }

            _Member.Add(moduleMember);
        }

        /// <summary>
        /// Tries to add the specified module member to this group.
        /// If the module member is not compatible with the MemberMembers within this group false is returned.
        /// </summary>
        /// <param name="moduleMember">The module member to add to the group</param>
        /// <returns>true if the add was successfull</returns>
        public bool TryAddToGroup(IModuleMember moduleMember)
        {
            // Add itself checks nothing. This is the checked way to add: the new member must be
            // related to the first member in both directions, unless the group and the new member
            // are both code-generation-only.
            if (!CouldAddToGroup(moduleMember))
            {
                return false;
            }

            Add(moduleMember);
            return true;
        }

        /// <summary>
        /// Checks if the specified module member could be added to this group
        /// </summary>
        /// <param name="moduleMember">The module member to check</param>
        /// <returns>true if the specified module member could be added</returns>
        protected bool CouldAddToGroup(IModuleMember moduleMember)
        {
            // Initially all modules could be added
            if (_Member.Count == 0)
            {
                // An empty group accepts anything, and that first member becomes the reference for
                // later relation checks.
                return true;
            }

            // If both are CodeGenOnly then it could be done in any combination
            if (this.CodeGenOnly && moduleMember.CodeGenOnly)
            {
                // Code-generation-only members may be mixed freely with one another, without any
                // relation check.
                return true;
            }

            // If both are related to each other it could be added
            return _Member[0].IsRelatedTo(moduleMember, false)
                && moduleMember.IsRelatedTo(_Member[0], false);
        }
    }
}
