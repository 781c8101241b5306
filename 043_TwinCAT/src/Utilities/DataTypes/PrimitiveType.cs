using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes
{
    /// <summary>
    /// Defines a class of primitive types.
    /// </summary>
    public class PrimitiveType : DataType
    {
        /// <summary>
        /// The system type of this primitive type
        /// </summary>
        protected System.Type dotNetRef;
   

        /// <summary>
        /// Initializes a new instance of the <see cref="PrimitiveType"/> class
        /// </summary>
        /// <param name="category">The data type category</param>       
        /// <param name="typeName">The primitive type name</param>
        /// <param name="nSpace">The namespace identifier</param>
        /// <param name="bitSize">The primitive type data width</param>
        /// <param name="dotNetType">Dot net type reference</param>
        /// <param name="dataTypeSite">Site object</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="typeName"/> is null</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="dataTypeSite"/> is null</exception>
        public PrimitiveType(DataTypeCategory category,
                              string typeName,
                              string nSpace,
                              int bitSize,
                              System.Type dotNetType,
                              INamespace dataTypeSite)
            : base(category, typeName, nSpace, bitSize, dataTypeSite)
        {
            // The runtime type may be null; DotNetType then also returns null.
            this.dotNetRef = dotNetType;
        }

         /// <summary>
        /// Initializes a new instance of the <see cref="PrimitiveType"/> class
        /// </summary>
        /// <param name="category">The data type category</param>        
        /// <param name="id">Type system Id (type counter)</param>
        /// <param name="typeName">The primitive type name</param>
        /// <param name="nSpace">The namespace identifier</param>
        /// <param name="dotNetType">Dot net type reference</param>
        /// <param name="dataTypeSite">Site object</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="typeName"/> is null</exception>
        /// <exception cref="System.ArgumentNullException"><paramref name="dataTypeSite"/> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is &lt; 0</exception>
        protected PrimitiveType(DataTypeCategory category,
            int id,
            string typeName,                    
            string nSpace,
            System.Type dotNetType,
            INamespace dataTypeSite)
            : base(id, typeName, nSpace, dataTypeSite)
        {            
            // The base constructor takes no category, so it is set here.
            this.typeCategory = category;
            this.dotNetRef = dotNetType;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrimitiveType"/> class
        /// </summary>
        /// <param name="id">Type system Id (type counter)</param>
        /// <param name="typeName">The primitive type name</param>
        /// <param name="nSpace">The namespace name</param>
        /// <param name="dataTypeSite">Site object</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="typeName"/> is null</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is &lt; 0</exception>
        protected PrimitiveType(int id,
            string typeName,
            string nSpace,
            INamespace dataTypeSite)
            : base(id, typeName, nSpace, dataTypeSite)
        {            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PrimitiveType"/> class
        /// using an existing one.
        /// </summary>
        /// <remarks>
        /// As the new instance, has the same data type ID as the original one,
        /// assigning it to the same site will result in an error.
        /// This copy constructor can however be used to allow for
        /// hierarchical copy of a complete namespace tree.
        /// </remarks>
        /// <param name="other">the existing primitive type instance</param>
        /// <param name="dataTypeSite">new site object</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="other"/> is null</exception>
        protected PrimitiveType(PrimitiveType other, INamespace dataTypeSite)
            : base(other, dataTypeSite)
        {           
            // The runtime type reference is shared, not copied, since a System.Type stands for one
            // type.
            this.dotNetRef = other.dotNetRef;
        }


        /// <summary>
        /// Returns the dot net type for this one
        /// </summary>
        /// <remarks>The value can be null</remarks>
        public System.Type DotNetType
        {
            get { return this.dotNetRef; }
        }
    }
}
