/*
 * Equality comparers for IDataType. Default is the name comparer, which DataType.Equals and
 * GetHashCode use: two types of the same runtime class are equal when they share an id, or else
 * when bit size, category and full name (ignoring case) all match. The local hash comparer
 * requires a shared id.
 */
namespace TwinCAT.Utilities.DataTypes;

using System;
using System.Collections.Generic;

using TwinCAT.TypeSystem;


public static class DataTypeComparer
{
    public static IEqualityComparer<IDataType> Default
    {
        get { return NameComparer; }
    }
    public static readonly DataTypeNameComparer NameComparer = new DataTypeNameComparer();
    public static readonly DataTypeLocalHashComparer LocalHashComparer = new DataTypeLocalHashComparer();
    public static readonly DataTypeCompatibilityComparer CompatibilityComparer = new DataTypeCompatibilityComparer();
}


public class DataTypeNameComparer : IEqualityComparer<IDataType>
{
    #region IEqualityComparer<IDataType> Members

    public bool Equals(IDataType x, IDataType y)
    {
        if (x == null && y == null)
            return true;
        if (x == null)
            return false;
        if (y == null)
            return false;

        // With IDataType operands this is a reference comparison; the DataType operator is not
        // used, so this does not recurse into Equals.
        if (x == y)
            return true;

        // Both objects must be of the same runtime class, so an ArrayType never equals a plain
        // DataType with the same name; the casts below then need DataType instances.
        if (x.GetType() != y.GetType())
            return false;

        // A shared id, as with a copied built-in type in another namespace, is enough on its own;
        // otherwise all three properties must match.
        if ((((DataType)x).LocalHashCode != ((DataType)y).LocalHashCode))
        {
            if (x.BitSize != y.BitSize) return false;

            if (x.Category != y.Category) return false;

            if (StringComparer.OrdinalIgnoreCase.Compare(x.FullName, y.FullName) != 0)
            {
                return false;
            }
        }
        return true;
    }

    public int GetHashCode(IDataType obj)
    {
        if (obj == null)
            throw new ArgumentNullException("obj");

        return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.FullName);
    }

    #endregion
}


public class DataTypeLocalHashComparer : IEqualityComparer<IDataType>
{

    #region IEqualityComparer<IDataType> Members

    public bool Equals(IDataType x, IDataType y)
    {
        if (x == null && y == null)
            return true;
        if (x == null)
            return false;
        if (y == null)
            return false;

        if (x == y)
            return true;

        if (x.GetType() != y.GetType())
            return false;

        if ((((DataType)x).LocalHashCode != ((DataType)y).LocalHashCode))
            return false;

        return true;
    }

    /// <summary>
    /// Hashes by id, in line with Equals, which requires equal ids.
    /// </summary>
    public int GetHashCode(IDataType obj)
    {
        return ((DataType)obj).LocalHashCode;
    }

    #endregion
}
