/*
 * Holds the name and value of a type attribute. Equality and hashing look only at the name,
 * compared without regard to case, so ("Name","1") equals ("name","2").
 */
namespace TwinCAT.TypeSystem
{
    using System;

    public class TypeAttribute : ITypeAttribute
    {
        private string _name;
        private string _value;

        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public TypeAttribute(string name, string value)
        {
            _name = name;
            _value = value;
        }

        /// <summary>
        /// Copies the name and value from any ITypeAttribute. A null argument throws
        /// ArgumentNullException.
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public TypeAttribute(ITypeAttribute att)
        {
            if (att == null)
                throw new ArgumentNullException("att");
            _name = att.Name;
            _value = att.Value;
        }

        public string Name => _name;

        public string Value => _value;



        public override bool Equals(object? obj)
        {
            // This requires exactly the same runtime type, so a subclass instance or another
            // ITypeAttribute implementation never equals this one.
            if (obj == null)
                return false;
            else if (GetType() != obj.GetType())
                return false;

            TypeAttribute other = (TypeAttribute)obj;

            return StringComparer.OrdinalIgnoreCase.Compare(Name, other.Name) == 0;
        }

        /// <summary>
        /// Check for equality of value
        /// </summary>
        /// <param name="o1">The first object</param>
        /// <param name="o2">The second object</param>
        /// <returns><c>true</c> if the values are equal</returns>
        public static bool operator ==(TypeAttribute o1, TypeAttribute o2)
        {
            // object.Equals tests for null without calling this overloaded ==, which would
            // recurse. Two nulls are equal, and a null never equals a non-null.
            if (object.Equals(o1, null))
            {
                if (object.Equals(o2, null))
                    return true;
                else
                    return false;
            }
            else
                return o1.Equals(o2);
        }

        /// <summary>
        /// Check for inequality of value
        /// </summary>
        /// <param name="o1">The first object</param>
        /// <param name="o2">The second object</param>
        /// <returns><c>true</c> if the values are differnt</returns>
        public static bool operator !=(TypeAttribute o1, TypeAttribute o2)
        {
            return !(o1 == o2);
        }

        /// <summary>
        /// Only the name is hashed, with the same case-insensitive comparer that Equals uses, so
        /// attributes that are equal get equal hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 10;
            hashCode = (91 * hashCode)
                        + StringComparer.OrdinalIgnoreCase.GetHashCode(_name);

            return hashCode;
        }

    }
}
