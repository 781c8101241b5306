/*
 * Decides whether two data types are compatible in layout rather than identical: types with equal
 * names match outright, otherwise equal bit size is required and the category of x picks the rule.
 * Alias, enum and subrange types are unwrapped to their base types, and array element types and
 * struct member types are compared by recursion. GetHashCode follows the same shape, hashing
 * wrappers through their base type and folding element and member hashes with a factor of 91 from
 * a seed of 10.
 */
using System.Reflection;
using TwinCAT.TypeSystem;

namespace TwinCAT.Utilities.DataTypes;

/// <summary>
///     Abfragen, ob Datentypen kompatibel sind
/// </summary>
public class DataTypeCompatibilityComparer : System.Collections.Generic.IEqualityComparer<IDataType>
{
	/// <summary>
	///     Are the two data types equal?
	/// </summary>
	/// <param name="x">The first type</param>
	/// <param name="y">The second type</param>
	/// <returns>True if the types are compatible, false otherwise</returns>
	public bool Equals(IDataType x, IDataType y)
	{
		// Two nulls count as compatible; exactly one null never does.
		if (x == null && y == null)
		{
			return true;
		}
		if (x == null)
		{
			return false;
		}
		if (y == null)
		{
			return false;
		}

		// Same reference is compatible; otherwise a name match on the next check is accepted
		// without looking at layout.
		if (x == y)
		{
			return true;
		}
		if (x == null)
		{
			return false;
		}
		if (y == null)
		{
			return false;
		}

		if (!DataTypeComparer.NameComparer.Equals(x, y))
		{
			// Differently named types must agree in bit size before any category rule runs.
			if (x.BitSize != y.BitSize)
			{
				return false;
			}

			switch (x.Category)
			{
				// A primitive x only matches an enum, alias or subrange y whose base type is
				// itself compatible with x; every other y category fails here.
				case DataTypeCategory.Primitive:
					if (y.Category == DataTypeCategory.Enum)
					{
						if (Equals(x, ((EnumType)y).BaseType))
						{
							return true;
						}
						return false;
					}
					if (y.Category == DataTypeCategory.Alias)
					{
						if (Equals(x, ((AliasType)y).BaseType))
						{
							return true;
						}
						return false;
					}
					if (y.Category == DataTypeCategory.SubRange)
					{
						if (Equals(x, ((SubRangeType)y).BaseType))
						{
							return true;
						}
						return false;
					}
					return false;
				// Alias and enum x are replaced by their base type and compared again with y,
				// recursing until no wrapper is left.
				case DataTypeCategory.Alias:
					if (Equals(((AliasType)x).BaseType, y))
					{
						return true;
					}
					return false;
				case DataTypeCategory.Enum:
					if (Equals(((EnumType)x).BaseType, y))
					{
						return true;
					}
					return false;
				// Arrays need the same runtime class, compatible element types and equal
				// Dimensions; leaving the switch by break returns true.
				case DataTypeCategory.Array:
					if (x.GetType() != y.GetType())
					{
						return false;
					}
					var ax = (ArrayType)x;
					var ay = (ArrayType)y;

					if (!Equals(ax.ElementType, ay.ElementType) || ax.Dimensions != ay.Dimensions)
					{
						return false;
					}
					break;
				// Members are compared pairwise by position and only by type, so equal member
				// types in another order fail while differing member names pass.
				case DataTypeCategory.Struct:
				case DataTypeCategory.FunctionBlock:
				case DataTypeCategory.Program:
				case DataTypeCategory.Function:
					if (x.GetType() != y.GetType())
					{
						return false;
					}
					var sx = (StructType)x;
					var sy = (StructType)y;

					if (sx.Members.Count != sy.Members.Count)
					{
						return false;
					}

					for (var i = 0; i < sx.Members.Count; i++)
					{
						if (!Equals(sx.Members[i].DataType, sy.Members[i].DataType))
						{
							return false;
						}
					}
					break;
				case DataTypeCategory.SubRange:
					var st = (SubRangeType)x;

					if (Equals(st.BaseType, y))
					{
						return true;
					}
					return false;
				// Pointers need the same runtime class; bit size was already checked above.
				case DataTypeCategory.Pointer:
					if (x.GetType() != y.GetType())
					{
						return false;
					}

					if (x.BitSize != y.BitSize)
					{
						return false;
					}
					break;
				case DataTypeCategory.String:
					if (x.GetType() != y.GetType())
					{
						return false;
					}

					if (x.BitSize != y.BitSize)
					{
						return false;
					}
					break;
				case DataTypeCategory.Union:
					if (x.GetType() != y.GetType())
					{
						return false;
					}
					var xClassRef = x as PointerType;
					var yClassRef = y as PointerType;
					return false;
				// Any category not listed is never compatible under a different name.
				default:
					return false;
			}
		}
		return true;
	}

	/// <summary>
	///     An optimizing function for determinating hashing values
	/// </summary>
	/// <param name="obj">The type to calculate the hash from</param>
	/// <returns>The hash code</returns>
	public int GetHashCode(IDataType? obj)
	{
		// A null type hashes to -1.
		var hashCode = -1;

		if (obj != null)
		{
			switch (obj.Category)
			{
				case DataTypeCategory.Primitive:
					hashCode = obj.GetHashCode();
					break;
				case DataTypeCategory.Alias:
					hashCode = GetHashCode(((AliasType)obj).BaseType);
					break;
				case DataTypeCategory.Enum:
					hashCode = GetHashCode(((EnumType)obj).BaseType);
					break;
				case DataTypeCategory.Array:
					var array = (ArrayType)obj;

					// For element hash h and dimensions hash d this gives 91 * (910 + h) + d, that
					// is 82810 + 91h + d, wrapping on overflow.
					hashCode = 10;
					hashCode = (91 * hashCode) + GetHashCode(array.ElementType);
					hashCode = (91 * hashCode) + array.Dimensions.GetHashCode();
					break;
				case DataTypeCategory.Struct:
				case DataTypeCategory.FunctionBlock:
				case DataTypeCategory.Program:
				case DataTypeCategory.Function:
					hashCode = 10;

					// Member type hashes are folded in declaration order, matching the positional
					// comparison in Equals.
					foreach (InstanceBase member in ((StructType)obj).Members)
					{
						hashCode = (91 * hashCode) + GetHashCode(member.DataType);
					}
					break;
				case DataTypeCategory.SubRange:
					var subRange = (SubRangeType)obj;

					hashCode = GetHashCode(subRange.BaseType);
					break;
				case DataTypeCategory.String:
					hashCode = 10;
					var s = (StringType)obj;

					// Only bit size enters the string hash, so all strings of one size hash alike,
					// e.g. 91 * 10 + 648 = 1558 for a bit size of 648.
					hashCode = (91 * hashCode) + s.BitSize;
					break;
				case DataTypeCategory.Pointer:
					hashCode = 10;
					hashCode = (91 * hashCode) + obj.BitSize;
					break;
				case DataTypeCategory.Union:
					hashCode = obj.GetHashCode();
					break;
				default:
					hashCode = obj.GetHashCode();
					break;
			}
		}

		return hashCode;
	}
}
