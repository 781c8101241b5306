using System;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    public class InputConfiguration_Base
    {
        /// <summary>
        /// TIMELINE_NAME = "Timeline"
        /// </summary>
        public const string TIMELINE_NAME = "Timeline";
        /// <summary>
        /// A new instance on every access, so callers may not share or mutate one copy.
        /// </summary>
        internal static InputConfiguration_Base Timeline_Config => new InputConfiguration_Base(TIMELINE_NAME, "LTIME", "");

        public InputConfiguration_Base(string name, string typeName, string dataTypeDescription)
        {
            TypeName = typeName;
            Name = name;
            DataTypeDescription = dataTypeDescription;
        }


        /// <summary>
        /// Initializes a new instance of the InputConfiguration_Base class.
        /// </summary>
        protected InputConfiguration_Base()
        {
        }

        /// <summary>
        /// Gets the TypeName property.
        /// </summary>
        public string TypeName { get; private protected set; }

        /// <summary>
        /// Gets the Name property.
        /// </summary>
        public string Name { get; private protected set; }

        /// <summary>
        /// Gets or Sets the Comment property.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets the DataTypeDescription property.
        /// </summary>
        public string DataTypeDescription { get; private protected set; }

        /// <summary>
        /// A null left side is equal only to null.
        /// </summary>
        public static bool operator ==(InputConfiguration_Base config, object obj)
        {
            if (config is null)
            {
                return obj is null;
            }
            return config.Equals(obj);
        }

        public static bool operator !=(InputConfiguration_Base config, object obj)
        {
            if (config is null)
            {
                return !(obj is null);
            }
            return !config.Equals(obj);
        }

        /// <summary>
        /// Data type description is not compared, so configs that differ only there count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is InputConfiguration_Base config))
            {
                return false;
            }
            if (string.Compare(config.TypeName, TypeName) != 0)
            {
                return false;
            }
            if (string.Compare(config.Name, Name) != 0)
            {
                return false;
            }
            if (string.Compare(config.Comment, Comment) != 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Constant hash keeps hash-based lookups consistent with Equals, at the cost of putting
        /// every instance in one bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }
    }

}
