using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Engine.Config.Helper;
using TwinCAT.Measurement.Engine.Definition;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Input whose elements are held as sub members; the pid passed to the base is UInt32.MaxValue.
    /// </summary>
    internal class CustomInputPointerArray : CustomInputPointer, ICustomInputPointerArray, IArrayModuleMember
    {
        private EngineMemberCollection<IEngineMember> _SubMember;

        public CustomInputPointerArray(Environment env, uint moduleId, IReflectionProperty prop)
            : base(env, moduleId, prop, System.UInt32.MaxValue)
        {
            this._SubMember = new EngineMemberCollection<IEngineMember>();
        }

        public virtual DimensionInfo[] Dimensions
        {
            get
            {
                // Always one dimension starting at 0, sized by the count of sub members that are
                // custom inputs.
                return new[]
                {
                    new DimensionInfo
                    {
                        Lower = 0,
                        Size = (uint)this.SubMember.OfType<ICustomInputPointer>().Count()
                    }
                };
            }
        }

        /// <summary>
        /// Counts every sub member, not only custom inputs, so it can differ from
        /// Dimensions[0].Size.
        /// </summary>
        public long SubSymbolSize { get { return this.SubMember.Count(); } }

        /// <summary>
        /// Gets a collection of member elements.
        /// </summary>
        /// <value>A collection of member elements.</value>
        public IEnumerable<IEngineMember> SubMember { get { return this._SubMember.SubMember; } }
        public IEnumerable<IEngineMember> SubMemberRecursive { get { return LazyInitCollectionHelper.GetRecursiveSubmember(this._SubMember); } }

        /// <summary>
        /// Gets the dynamic display name of the module member.
        /// </summary>
        /// <value>The dynamic display name.</value>
        public DynamicName DynamicDisplayName { get { return DynamicName.FromString(this.Name); } }

        /// <summary>
        /// Occurs when [content changed].
        /// </summary>
        public event EventHandler<ContentChangedEventArgs> ContentChanged;

        /// <summary>
        /// Occurs when [sub content changed].
        /// </summary>
        public event EventHandler<ContentChangedEventArgs> SubContentChanged;

        /// <summary>
        /// Adds a element to the sub member collection.
        /// </summary>
        /// <param name="member">The member element.</param>
        /// <exception cref="System.ArgumentNullException">If collection or member is null.</exception>
        /// <exception cref="System.ArgumentException">If collection contains member.</exception>
        public virtual void Add(IEngineMember member)
        {
            // Null and duplicate members are rejected so each element appears once.
            if (member == null) throw new ArgumentNullException("member");
            if (this.SubMember.Contains(member)) throw new ArgumentException("Member already exists in collection.", "member");
            this._SubMember.Add(member);
            if (member is IEngineContainer container) container.SubContentChanged += this.OnSubContentChanged;
            this.ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateAdded(new[] { member }));
        }
        /// <summary>
        /// Removes a element from the sub member collection.
        /// </summary>
        /// <param name="member">The member element.</param>
        /// <exception cref="System.ArgumentNullException">If collection or member is null.</exception>
        public virtual void Remove(IEngineMember member)
        {
            if (member == null) throw new ArgumentNullException("member");
            // Removing a member not in the collection is a no-op and raises no event.
            if (this.SubMember.Contains(member))
            {
                this._SubMember.Remove(member);
                if (member is IEngineContainer container) container.SubContentChanged -= this.OnSubContentChanged;
                this.ContentChanged?.Invoke(this, ContentChangedEventArgs.CreateRemoved(new[] { member }));
            }
        }
        /// <summary>
        /// Called when [sub content changed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void OnSubContentChanged(object sender, ContentChangedEventArgs e)
        {
            this.SubContentChanged?.Invoke(this, e);
        }

        public IEngineContainer FindParent(IEngineMember member) { return LazyInitCollectionHelper.RefFindParent(this._SubMember, this, member); }
        public T FindParent<T>(IEngineMember member) where T : IEngineContainer { return LazyInitCollectionHelper.RefFindParent<T>(this._SubMember, this, member); }

        /// <summary>
        /// Gets the sub member.
        /// </summary>
        /// <typeparam name="T">The interface type</typeparam>
        /// <returns>All submembers of the interface type.</returns>
        public IEnumerable<T> GetSubMember<T>() where T : IModuleMember
        {
            return this.SubMember.OfType<T>();
        }
        public void Update()
        {
            Console.WriteLine("Update");
        }
    }

}
