/*
 * Wraps a reflected .NET property as an engine member, and a factory chooses the wrapping class by
 * whether the property carries a TcTypeName attribute. ReflectionProperty copies key/value pairs
 * from ClientAttribute annotations into a property list and lets a TcTypeName entry override the
 * CLR type name. It can also export that list as a TwinCAT property collection. Sub-members are
 * held in an EngineMemberCollection, and changes to name, enabled state or sub-members raise
 * events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using TwinCAT.Measurement.Server.Client.Attributes;
using TwinCAT.Measurement.Engine.Config.Helper;

namespace TwinCAT.Measurement.Engine
{
    public class ReflectionPropertyFactory
    {
        /// <summary>
        /// Returns null for null input. The attribute lookup includes inherited attributes, and
        /// only whether the attribute is present decides which class is created.
        /// </summary>
        public static IReflectionProperty Create(PropertyInfo info)
        {
            if (info == null)
            {
                return null;
            }

            var tcTypeName = info.GetCustomAttribute(typeof(TcTypeName), true) as TcTypeName;
            if (tcTypeName == null)
            {
                return new ReflectionProperty(info);
            }
            return new TcReflectionProperty(info);
        }
    }

    [DebuggerDisplay("{Name}")]
    public class ReflectionProperty : IReflectionProperty
    {
        private EngineMemberCollection<IEngineMember> _SubMember;

        private String _Name;

        private bool _Enabled;


        /// <summary>
        /// Chains to the name/type constructor with the property's CLR full type name; Init then
        /// may replace that type name and sets Raw.
        /// </summary>
        public ReflectionProperty(PropertyInfo info) : this(info.Name, info.PropertyType.FullName)
        {
            Init(info);
        }

        /// <summary>
        /// Used on its own, this leaves Raw null and Properties empty. Setting Name here raises
        /// PropertyChanged, though no handler can be attached yet.
        /// </summary>
        public ReflectionProperty(string name, string typeName)
        {
            this._SubMember = new EngineMemberCollection<IEngineMember>();

            Name = name;
            TypeName = typeName;

            Properties = new List<KeyValuePair<string, string>>();
        }

        #region IEngineMember
        public event EventHandler<ContentChangedEventArgs> ContentChanged;
        public event EventHandler<ContentChangedEventArgs> SubContentChanged;
        public event EventHandler<MessageEventArgs> MessageEvent;
        public event EventHandler<PropertyChangedArgs> PropertyChanged;
        #endregion

        public List<KeyValuePair<string, string>> Properties { get; private set; }

        public IEnumerable<IEngineMember> SubMember
        {
            get { return this._SubMember.SubMember; }
        }

        /// <summary>
        /// Delegates to LazyInitCollectionHelper to walk nested sub-members; SubMember gives only
        /// the direct ones.
        /// </summary>
        public IEnumerable<IEngineMember> SubMemberRecursive
        {
            get
            {
                return LazyInitCollectionHelper.GetRecursiveSubmember(this._SubMember);
            }

        }

        public string Name
        {
            get { return this._Name; }
            // The event fires only on a real change, so setting the same name again raises
            // nothing.
            private set
            {
                if (this._Name != value)
                {
                    this._Name = value;
                    OnNameChanged();
                }
            }
        }

        private void OnNameChanged()
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedArgs(nameof(Name)));
        }


        public string TypeName { get; private set; }

        public string Status
        {
            // Always empty for this class.
            get { return string.Empty; }
        }


        /// <summary>
        /// Starts false and, like Name, raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        public bool Enabled
        {
            get { return _Enabled; }
            set
            {
                if (this._Enabled != value)
                {
                    this._Enabled = value;
                    OnEnabledChanged();
                }
            }
        }

        private void OnEnabledChanged()
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedArgs(nameof(Enabled)));
        }

        private void Init(PropertyInfo info)
        {
            Raw = info;

            // Each ClientAttribute, inherited ones included, adds one pair in the order reflection
            // returns them; duplicate keys are kept.
            foreach (var attr in info.GetCustomAttributes(typeof(ClientAttribute), true).OfType<ClientAttribute>())
            {
                Properties.Add(new KeyValuePair<string, string>(attr.Key, attr.Value));
            }

            // A TcTypeName pair with a non-empty value replaces the CLR type name; an empty value
            // leaves the name as it was.
            if (ExistsProperty(nameof(TcTypeName)))
            {
                TypeName = GetPropertyValue(nameof(TcTypeName));
            }
        }

        public void AddProperty(string key, string value)
        {
            this.Properties.Add(new KeyValuePair<string, string>(key, value));
        }

        /// <summary>
        /// True only for a matching key whose value is neither null nor empty.
        /// </summary>
        public bool ExistsProperty(string propertyName)
        {
            return this.Properties.Any(vp => vp.Key == propertyName && !string.IsNullOrEmpty(vp.Value));
        }

        /// <summary>
        /// Returns the value of the first pair with that key. With no match, FirstOrDefault yields
        /// a default pair, so the result is null.
        /// </summary>
        public string GetPropertyValue(string propertyName)
        {
            var valueProperty = this.Properties.FirstOrDefault(vp => vp.Key == propertyName);
            return valueProperty.Value;
        }


        /// <summary>
        /// Copies every pair, duplicates included, into a new TwinCAT property collection, passing
        /// null as the third argument.
        /// </summary>
        public Privalix.TwinCAT.TypeSystem.ITcPropertyCollection ToTcPropertyCollection()
        {
            Privalix.TwinCAT.TypeSystem.ITcPropertyCollection tcPropertyCollection = new Privalix.TwinCAT.TypeSystem.TcPropertyCollection();
            foreach (var prop in Properties)
            {
                tcPropertyCollection.CreateItem(prop.Key, prop.Value, null);
            }
            return tcPropertyCollection;
        }

        /// <summary>
        /// Adds the member first, then raises SubContentChanged with an Added notice for it.
        /// </summary>
        public void AddSubMember(IEngineMember member)
        {
            this._SubMember.Add(member);
            OnSubContentChanged(ContentChangedEventArgs.CreateAdded(member));
        }

        private void OnSubContentChanged(ContentChangedEventArgs contentChangedEventArgs)
        {
            this.SubContentChanged?.Invoke(this, contentChangedEventArgs);
        }

        private void OnContentChanged(ContentChangedEventArgs contentChangedEventArgs)
        {
            this.ContentChanged?.Invoke(this, contentChangedEventArgs);
        }

        private void OnMessageEvent(MessageEventArgs e)
        {
            this.MessageEvent?.Invoke(this, e);
        }

        public PropertyInfo Raw { get; private set; }
    }
}
