using System;
using System.Collections.ObjectModel;
using System.Xml;
using TwinCAT.TypeSystem;
using TwinCAT.Utilities.Properties;

namespace TwinCAT.Utilities. DataTypes
{
    /// <summary>
    /// The EnumType class
    /// </summary>
    public class EnumType: DataType, TwinCAT.TypeSystem.IEnumType<ushort>
    {
        /// <summary>
        /// XML element string for the enumeration
        /// </summary>
        public const string XML_ENUM_ELEMENT = "Enum";
        /// <summary>
        /// XML element name for the enumeration base type
        /// </summary>
        public const string XML_ENUM_BASETYPE = "BaseType";

        /// <summary>
        /// A collection of zero or more enumeration field objects
        /// </summary>
        protected  EnumFieldCollection fieldColl;
        /// <summary>
        /// Data type info object for the enumeration base type
        /// </summary>
        protected TypeInfo baseTypeInfo;
        /// <summary>
        /// Reference to the enumeration base type
        /// </summary>
        private DataType baseType;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumType"/> class
        /// </summary>
        /// <param name="name">Enumeration type name</param>
        /// <param name="nSpace">Enumeration namespace this belongs to</param>
        /// <param name="enumBaseType">Enumeration base type</param>     
        /// <param name="fields">The enumeration fields</param>
        /// <param name="site">Data type site object for the enumeration base type</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="enumBaseType"/> is null</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="fields"/> is null</exception>
        public EnumType(string name, string nSpace, TypeInfo enumBaseType, EnumFieldCollection fields, INamespace site)
                : base(DataTypeCategory.Enum, name,nSpace,enumBaseType.BitSize, site)
        {
            // The base constructor call reads enumBaseType.BitSize before this check runs, so a
            // null base type fails with a NullReferenceException there rather than the
            // ArgumentNullException here.
            if( enumBaseType == null )
                throw new ArgumentNullException("enumBaseType");
            if( fields == null )
                throw new ArgumentNullException("fields");

            // The base type is kept as a type info and resolved to a DataType only on first access
            // of BaseType, so the base type need not be in the namespace when the enumeration is
            // built.
            this.baseTypeInfo = enumBaseType;
            this.fieldColl = fields;
            // The pre-check runs last because it depends on both the base type info and the field
            // collection being set.
            dataTypePreCheck();

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumType"/> class
        /// using an existing one.
        /// </summary>
        /// <remarks>
        /// As the new instance, has the same data type ID as the original one,
        /// assigning it to the same site will result in an error.
        /// This copy constructor can however be used to allow for
        /// hierarchical copy of a complete namespace tree.
        /// </remarks>
        /// <param name="other">the existing enumeration instance</param>
        /// <param name="site">new site object</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="other"/>is null</exception>
        public  EnumType(EnumType other, INamespace site) 
                : base(other, site)
        {
            this.baseTypeInfo = other.baseTypeInfo;
            // The field list is cloned so the copy and the original can gain or lose fields
            // independently; the EnumField objects themselves are shared, which is fine because
            // they cannot change.
            this.fieldColl  = other.fieldColl.Clone();
            this.dataTypePreCheck();
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="EnumType"/> class
        /// from its XML representation
        /// </summary>
        /// <param name="reader">Xml reader representing the current namespace</param> 
        /// <param name="site">new site object</param>
        public EnumType(XmlReader reader, INamespace site)
            : base(site)
        {                
            // get readonly and hidden from the base class
            ReadDataTypeAttributes(reader);
            // Attributes must be read before ReadStartElement, because ReadStartElement moves the
            // reader past the element's attributes.
            reader.ReadStartElement();
            reader.MoveToContent();
            // read the base type reference
            string baseTypeName = reader.ReadElementString(XML_ENUM_BASETYPE);
            DataType baseType;
            // A base type name that the site already knows supplies its own type info; otherwise a
            // reference in the root namespace is made and resolved later.
            if (site.TryGetShortNameType(baseTypeName, out baseType))
            {
                baseTypeInfo = baseType.CreateTypeInfo(false);
            }
            else
            {
                 // This fallback uses typeBitSize as the base type's size, so the reference
                 // carries whatever size the data type attributes just read.
                 baseTypeInfo = new TypeInfo(site.RootNamespaceName, baseTypeName, typeBitSize);
            }
            reader.MoveToContent();
            // read fields
            fieldColl = new EnumFieldCollection(reader);
            // This closes the Enum element; the field collection has already consumed its own
            // Fields end tag.
            reader.ReadEndElement();
            dataTypePreCheck();
        }

        /// <summary>
        /// Serialize this class instance to Xml
        /// </summary>
        /// <param name="writer">XML writer associated with the current namespace</param>
        public override void SerializeType(XmlWriter writer)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }
            //write out root element type as Enum for deserialisation
            writer.WriteStartElement(XML_ENUM_ELEMENT);
            // Attributes go onto the Enum start element before any child, since an XmlWriter
            // cannot add attributes once content has been written.
            SerializeDataTypeAttributes(writer);

            //base type we need to write        
            writer.WriteElementString(XML_ENUM_BASETYPE, this.baseTypeInfo.Name);

            //write field collection
            fieldColl.Serialize(writer);

            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the enumeration field collection
        /// </summary>
        public EnumFieldCollection FieldsInternal
        {
            get
            {
                // This returns the live collection, so changes made through it alter this
                // enumeration directly.
                return this.fieldColl;
            }
        }

        /// <summary>
        /// Clones and returns the enumeration field collection
        /// </summary>
        /// <remarks>
        /// When the data type gets added to a namespace, the returned collection
        /// will replace this one.
        /// </remarks>
        public EnumFieldCollection Fields
        {
            get
            {
                //do not allow to directly change the fields collection
                return this.fieldColl.Clone();
            }
        }

        /// <summary>
        /// Returns the base type of this enumeration
        /// </summary>        
        public IDataType BaseType
        {
            get
            {
                //resolve reference if necessary
                if (this.baseType == null)
                {
                   //should be part of the global data type table one way or the other
                   this.site.TryGetFullNameType(this.baseTypeInfo.FullName, out this.baseType);
                }

                // This can still be null if the full name is not found in the site; the lookup is
                // tried again on the next access.
                return this.baseType;
            }
        }

   
        /// <summary>
        /// Perform basic checking of the data type
        /// </summary>
        /// <remarks>This function is called after the construction
        /// of the data type object is complete or after assigning a new 
        /// site.</remarks>
        protected internal override void CheckDataType()
        {
            DataType resolvedBaseType = (DataType)this.BaseType;
            if (resolvedBaseType != null)
                resolvedBaseType.dataTypePreCheck();
            // The base type is checked first, so a broken base type shows up before this
            // enumeration's own checks.
            base.CheckDataType();
        }

        /// <summary>
        /// Gets a value indicating whether this enumeration is a user defined type
        /// </summary>        
        public  override bool IsUserType
        {
            get
            {
                // Every enumeration counts as user defined, whatever its base type.
                return  true;
            }
        }

        #region IEnumType Members

        /// <summary>
        /// Returns the names of all fields
        /// </summary>
        /// <returns>Array of strings</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public string[] GetNames()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the enumeration values
        /// </summary>
        /// <returns>Array of primitive types</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public ushort[] GetValues()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Return the enumeration value
        /// </summary>
        /// <param name="name">The enumeration value</param>
        /// <returns>Integral enumeration value in the enumeration</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public ushort Parse(string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Return a string for the specific enumeration value
        /// </summary>
        /// <param name="val">The enumeration value</param>
        /// <returns>A value string or an empty string</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public string ToString(ushort val)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Attempts to return the enumeration value for a corresponding string
        /// </summary>
        /// <param name="name">The string to parse</param>
        /// <param name="value">The new enumeration value</param>
        /// <returns>True if the attempted conversion was successful</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public bool TryParse(string name, out ushort value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Attempts to return the enumeration value for a corresponding string
        /// </summary>
        /// <param name="name">The string to parse</param>
        /// <returns>True if the attempted conversion was successful</returns>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public bool Contains(string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the base type name of the enumeration
        /// </summary>
        public string BaseTypeName
        {
            get { return this.baseTypeInfo.Name; }
        }

        /// <summary>
        /// Returns the enumeration values
        /// </summary>
        /// <exception cref="NotImplementedException">Thrown in all cases</exception>
        public IEnumValueCollection EnumValues
        {
            get { throw new NotImplementedException(); }
        }

        #endregion
    }

    /// <summary>
    /// A collection of zero or more enumeration fields
    /// </summary>
    public class EnumFieldCollection : Collection<EnumField>
    {
        /// <summary>
        /// XML element name for the container of fields within an enumeration type
        /// </summary>
        public const string XML_FIELDS_ELEMENT = "Fields";


        /// <summary>
        /// Initializes a new instance of the <see cref="EnumFieldCollection"/> class
        /// </summary>
        public EnumFieldCollection()
        {
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="EnumFieldCollection"/> class
        /// </summary>
        /// <param name="coll">a field collection</param>
        public EnumFieldCollection(System.Collections.Generic.IList<EnumField> coll)
            : base(coll)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumFieldCollection"/> class
        /// from its XML representation
        /// </summary>
        /// <param name="reader">Xml reader representing the current namespace</param>      
        internal EnumFieldCollection(XmlReader reader)
            : base()
        {
            bool isEmptyFields = reader.IsEmptyElement;
            reader.ReadStartElement();
            reader.MoveToContent();
            if (isEmptyFields)
                return;

            while (!reader.EOF)
            {                         
                // The loop ends only at the Fields end tag; other end tags are stepped over.
                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == XML_FIELDS_ELEMENT)
                {
                    reader.ReadEndElement();
                    reader.MoveToContent();
                    // we are done with the fields collection, return
                    return;
                }
                else
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        if (reader.Name == EnumField.XML_ENUMFIELD_ELEMENT)
                        {
                            EnumField field = new EnumField(reader);
                            Add(field);
                        }
                      
                        else
                        {
                            // Unknown child elements are skipped with their whole subtree, so
                            // newer content does not stop reading.
                            reader.Skip();
                            reader.MoveToContent();
                        }
                    }
                    else
                    {
                        // Text, comments and whitespace between fields are stepped over one node
                        // at a time.
                        reader.Read();
                        reader.MoveToContent();
                    }
                }
            }         
        }

 
        /// <summary>
        /// Clone this field collection
        /// </summary>
        /// <returns>a new instance with the same field elements</returns>
        public EnumFieldCollection Clone()
        {
            EnumFieldCollection newColl = new EnumFieldCollection(new System.Collections.Generic.List<EnumField>(this));
            return newColl;
        }

        /// <summary>
        /// Serialize this class instance to Xml
        /// </summary>
        /// <param name="writer">XML writer associated with the current namespace</param>
        internal void Serialize(XmlWriter writer)
        {        
            writer.WriteStartElement(EnumFieldCollection.XML_FIELDS_ELEMENT);

            for (int i= 0; i < this.Count;++i)
            {
                EnumField field = this[i];
                field.Serialize(writer);
            }
    
            writer.WriteEndElement();
        }

        /// <summary>
        /// Returns the enumeration field corresponding to <paramref name="name"/>
        /// </summary>
        /// <param name="name">The name of the field in that enumeration</param>
        /// <returns>No value or the enumeration field whose value is equal to the specified name</returns>
        public EnumField this[string name]
        {
            get
            {
                EnumField returnField = null;

                // Field names are compared ordinal and case insensitive, so "Red" and "RED" match
                // the same field; where names repeat, the first one in order wins.
                System.StringComparer stringComparer = System.StringComparer.OrdinalIgnoreCase;

                foreach (EnumField testField in this)
                {
                    //IEC is case insensitive
                    if (stringComparer.Compare(testField.Name, name) == 0)
                    {
                        returnField = testField;
                        break;
                    }
                }

                // A missing name throws instead of returning null, so callers cannot test for
                // absence with this indexer.
                if (returnField == null)
                {
                    throw new ArgumentException(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                                              Resources.EnumFieldCollection_InvalidFieldName_Error, name));
                }

                return returnField;
            }
        }
    }

    /// <summary>
    /// A type system enumeration field
    /// </summary>
    public class EnumField
    {
        /// <summary>
        /// XML element name for the enumeration field element
        /// </summary>
        public const string XML_ENUMFIELD_ELEMENT = "Field";
        /// <summary>
        /// XML element name for the name within an enumeration
        /// </summary>
        public const string XML_ENUMFIELD_NAME = "Name";
        /// <summary>
        /// XML element name for the fieldvalue within an enumeration
        /// </summary>
        public const string XML_ENUMFIELD_VALUE = "Value";

        /// <summary>
        /// Enumeration field name
        /// </summary>
        private string name;
        /// <summary>
        /// Enumeration field value
        /// </summary>
        private int value;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumField"/> class
        /// </summary>
        /// <param name="name">Name of the enum field</param>
        /// <param name="value">Value of the field</param>
        public EnumField(string name, int value)
        {
            this.name = name;
            this.value = value;
        }

          
        /// <summary>
        /// Initializes a new instance of the <see cref="EnumField"/> class
        /// from its XML representation
        /// </summary>
        /// <param name="reader">Xml reader representing the current namespace</param>      
        internal EnumField(XmlReader reader)
        {
            // The element layout is fixed: Field, then Name, then Value; any other order throws.
            reader.ReadStartElement(EnumField.XML_ENUMFIELD_ELEMENT);
            reader.MoveToContent();
            this.name = reader.ReadElementString(EnumField.XML_ENUMFIELD_NAME);
            reader.MoveToContent();
            // The value is parsed with the invariant culture to match Serialize, so "-5" reads the
            // same on every machine; text outside the int range throws an OverflowException.
            this.value = int.Parse(reader.ReadElementString(EnumField.XML_ENUMFIELD_VALUE), System.Globalization.CultureInfo.InvariantCulture);
            reader.MoveToContent();
            reader.ReadEndElement();
            reader.MoveToContent();
        }

        /// <summary>
        /// Returns the enumeration field name
        /// </summary>
        /// <remarks>You cannot change it after field creation</remarks>
        public string Name
        {
            get { return this.name; }
        }

        /// <summary>
        /// Returns the enumeration field value
        /// </summary>
        /// <remarks>You cannot change it after field creation</remarks>
        public int Value
        {
            get { return this.value; }
        }

        /// <summary>
        /// Serialize this class instance to Xml
        /// </summary>
        /// <param name="writer">XML writer associated with the current namespace</param>
        internal void Serialize(XmlWriter writer)
        {   
            writer.WriteStartElement(EnumField.XML_ENUMFIELD_ELEMENT);
                writer.WriteElementString(EnumField.XML_ENUMFIELD_NAME, this.name);
                // Written with the invariant culture so the XML parses back identically under any
                // regional setting.
                writer.WriteElementString(EnumField.XML_ENUMFIELD_VALUE, this.value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndElement();
        }
    }
}
