/*
 * Finds logger classes by reflecting over the assembly that holds Logger_Base, keeps them in one
 * shared cached instance, and looks them up by class name or by a Guid derived from the name. For
 * a given type it builds a tree of IReflectionProperty objects from the public instance
 * properties. It descends into each property's type until it reaches a value-like type or one of
 * the listed special types, and it can flatten that tree. Loggers that carry a Usage attribute are
 * turned into module-info records built from their ClientAttribute-derived attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Attributes;

namespace TwinCAT.Measurement.Engine
{
    public class ServerClientReflector
    {
        /// <summary>
        /// Created on the first read of Instance and reused afterwards; the constructor is private,
        /// so Instance is the only way to get the object.
        /// </summary>
        private static ServerClientReflector _Instance;

        private ServerClientReflector() { }

        public static ServerClientReflector Instance
        {
            get
            {
                if(_Instance == null)
                {
                    _Instance = new ServerClientReflector();
                }

                return _Instance;
            }
        }

        private List<Type> _LoggerTypes { get; set; }
        /// <summary>
        /// Gets all <see cref="Logger_Base"/> types
        /// </summary>
        public List<Type> LoggerTypes
        {
            get
            {
                // The assembly scan runs once, on first access; every lookup and filter below
                // reuses this cached list.
                if(_LoggerTypes == null)
                {
                    _LoggerTypes = new List<Type>(GetLoggerTypes());
                }

                return _LoggerTypes;
            }
        }

        /// <summary>
        /// Gets all availabe <see cref="Logger_Base"/> types
        /// </summary>
        public IEnumerable<Type> AvailableLoggerTypes
        {
            get
            {
                return LoggerTypes.Where(t => t.GetCustomAttributes<Usage>().Any());
            }
        }

        /// <summary>
        /// Gets all visible <see cref="Logger_Base"/> types
        /// </summary>
        public IEnumerable<Type> VisibleLoggerTypes
        {
            get
            {
                // A type counts as visible only if at least one Usage attribute has the exact,
                // case-sensitive value "Show"; AvailableLoggerTypes accepts any Usage value.
                return LoggerTypes.Where(t => t.GetCustomAttributes<Usage>().Any(att => att.Value == "Show"));
            }
        }

        /// <summary>
        /// Gets <see cref="Type"/> with given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public Type GetLoggerType(string name)
        {
            // Matches the simple Name, not FullName, and returns the first hit or null.
            return LoggerTypes.FirstOrDefault(t => t.Name == name);
        }

        public Type GetLoggerType(Guid clsid)
        {
            // Hashes every cached type name on each call, so a clsid made by
            // GenerateGuidFromString from a class name maps back to that class; returns null when
            // nothing matches.
            return LoggerTypes.FirstOrDefault(t => GenerateGuidFromString(t.Name) == clsid);
        }

        private IEnumerable<Type> GetLoggerTypes()
        {
            Type[] types = typeof(Logger_Base).Assembly.GetTypes();

            // Public types whose direct base is Logger_Base.
            var loggers = types.Where(t => t.IsPublic && t.BaseType == typeof(Logger_Base)).ToList();

            // Adds types whose direct base is already in loggers, whatever their visibility;
            // because the check reads the list as it grows, a deeper descendant is also picked up
            // when it comes after its base in the array.
            foreach (var item in types.Where(t => loggers.Any(type => type == t.BaseType)))
            {
                loggers.Add(item);
            }

            return loggers;
        }

        public Guid GenerateGuidFromString(string input)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(input));

                // SHA-1 gives 20 bytes; keeping the first 16 fits the Guid constructor, so the
                // same name always gives the same Guid.
                Array.Resize(ref hash, 16);

                return new Guid(hash);
            }
        }

        /// <summary>
        /// Gets all public <see cref="PropertyInfo"/> of the <see cref="Logger_Base"/> with given name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public IEnumerable<PropertyInfo> GetPropertyInfos(string name)
        {
            Type type = GetLoggerType(name);
            return GetPropertyInfos(type);
        }

        /// <summary>
        /// Gets all public <see cref="PropertyInfo"/> of the given <see cref="Type"/>
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public IEnumerable<PropertyInfo> GetPropertyInfos(Type type)
        {
            // A null type, such as an unknown name passed through GetLoggerType, yields an empty
            // sequence instead of an error.
            if (type == null)
            {
                return Enumerable.Empty<PropertyInfo>();
            }
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// Gets all settable <see cref="IReflectionProperty"/> of <typeparamref name="T"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IEnumerable<IReflectionProperty> GetReflectionProperties<T>()
        {
            return GetReflectionProperties(typeof(T));
        }

        /// <summary>
        /// Gets all settable <see cref="IReflectionProperty"/> of the given <see cref="Type"/>
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public List<IReflectionProperty> GetReflectionProperties(Type type)
        {
            List<IReflectionProperty> list = new List<IReflectionProperty>();
            if (type == null)
            {
                return list;
            }
            foreach (PropertyInfo info in GetPropertyInfos(type))
            {
                // Each property becomes a top-level entry; its own properties become sub-members
                // rather than list items.
                IReflectionProperty prop = ReflectionPropertyFactory.Create(info);
                list.Add(prop);

                // Recursion stops at value-like types and at the special types; e.g. an int
                // property is a leaf, while a class-typed property is expanded into that class's
                // public properties.
                if (!IsPrimitiveType(info.PropertyType) && !IsCollectionOrSpecial(info.PropertyType))
                {
                    GetReflectionProperties_Recursive(info.PropertyType, prop);
                }

            }
            return list;
        }

        private void GetReflectionProperties_Recursive(Type type, IReflectionProperty parentProp)
        {
            if (type == null)
            {
                return;
            }
            foreach (PropertyInfo info in GetPropertyInfos(type))
            {
                IReflectionProperty prop = ReflectionPropertyFactory.Create(info);
                // Builds the tree depth-first: children attach to this parent, and their own
                // properties attach to them in turn.
                parentProp.AddSubMember(prop);

                if (!IsPrimitiveType(info.PropertyType) && !IsCollectionOrSpecial(info.PropertyType))
                {
                    GetReflectionProperties_Recursive(info.PropertyType, prop);
                }

            }
        }

        public List<IReflectionProperty> GetReflectionPropertiesFlat(Type type)
        {
            var list = new List<IReflectionProperty>();
            foreach (var parent in GetReflectionProperties(type).ToList())
            {
                list.Add(parent);
                // Each top-level entry is followed by all of its nested entries, so the flat list
                // holds every node of the tree; OfType drops sub-members that are not
                // IReflectionProperty.
                foreach (var submember in parent.SubMemberRecursive.OfType<IReflectionProperty>())
                {
                    list.Add(submember);
                }
            }

            return list;
        }

        /// <summary>
        /// Properties of these types are kept as leaves and not expanded.
        /// </summary>
        private static bool IsCollectionOrSpecial(Type type)
        {
            // Use typeof to compare against the specific generic type
            return type == typeof(PayloadCollection<Property>)
                || type == typeof(PayloadCollection<Symbol>)
                || type == typeof(AdsVersion);
        }

        /// <summary>
        /// For example, string and TimeSpan return true though they are not CLR primitives, while
        /// enums and other structs return false.
        /// </summary>
        public static bool IsPrimitiveType(Type type)
        {
            // Direct check for all primitive types
            if (type.IsPrimitive) return true;

            // Common non-primitive types used as value-like types in object properties
            if (type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid))
                return true;

            // Handle common framework types that are typically treated as terminal value types
            if (type == typeof(string) || type == typeof(TimeSpan))
                return true;

            return false;
        }

        /// <summary>
        /// Get all available loggers as <see cref="IModuleInfo"/>
        /// </summary>
        /// <returns></returns>
        public IEnumerable<IModuleInfo> GetLoggerModuleInfos()
        {
            foreach (var item in AvailableLoggerTypes)
            {
                var attributes = GetCustomProperties(item);

                // Loggers with fewer than five client attributes are skipped.
                if (attributes.Count >= 5)
                {
                    yield return new LoggerBaseModuleInfo(item.Name, attributes);
                }
            }
        }

        private List<KeyValuePair<string, string>> GetCustomProperties(Type type)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();

            // Only attributes whose direct base is ClientAttribute count; each gives the attribute
            // class name paired with its first constructor argument as text.
            foreach (CustomAttributeData item in type.CustomAttributes.Where(t => t.AttributeType.BaseType == typeof(ClientAttribute)))
            {
                CustomAttributeTypedArgument argument = item.ConstructorArguments.FirstOrDefault();
                result.Add(new KeyValuePair<string, string>(item.AttributeType.Name, argument.Value.ToString()));
            }

            return result;
        }
    }
}
