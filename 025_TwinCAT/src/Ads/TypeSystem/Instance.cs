/*
 * Base for symbols that holds the instance name, path and data type. Sizes, bit layout and the
 * reference and pointer flags are all read through from the data type. Comment and attributes
 * start empty and are only reachable for filling through the protected fields.
 */
using System.Text;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// Base class of the instances (symbols) of the ADS type system: name, path and data type.
    /// </summary>
    public abstract class Instance : IAttributedInstance
    {
        protected string instanceName;
        protected string instancePath;
        protected IDataType dataType;
        protected string comment = string.Empty;
        protected TypeAttributeCollection attributes = new TypeAttributeCollection();

        protected Instance(string instanceName, string instancePath, IDataType dataType)
        {
            this.instanceName = instanceName;
            this.instancePath = instancePath;
            this.dataType = dataType;
        }

        public IDataType DataType => dataType;

        public string TypeName => dataType.Name;

        public string InstanceName => instanceName;

        public string InstancePath => instancePath;

        /// <summary>
        /// Fixed to false here, as IsProperty is below.
        /// </summary>
        public bool IsStatic => false;

        public bool IsReference => dataType.Category == DataTypeCategory.Reference;

        public bool IsPointer => dataType.Category == DataTypeCategory.Pointer;

        public string Comment => comment;

        public bool IsProperty => false;

        public ITypeAttributeCollection Attributes => attributes;

        /// <summary>
        /// Types that are not strings fall back to StringMarshaler's default encoding.
        /// </summary>
        public Encoding ValueEncoding => (dataType as IStringType)?.Encoding ?? StringMarshaler.DefaultEncoding;

        /// <summary>The instance has a value of its own (virtual containers have none).</summary>
        public virtual bool HasValue => true;

        /// <summary>
        /// Takes the data type's own convention; for a DataType bit type this is a bit count, while
        /// ByteSize rounds up to whole bytes.
        /// </summary>
        public int Size => dataType.Size;

        public bool IsBitType => dataType.IsBitType;

        public int BitSize => dataType.BitSize;

        public int ByteSize => dataType.ByteSize;

        public bool IsByteAligned => dataType.IsByteAligned;

        public override string ToString() => instancePath;
    }
}
