/*
 * Builds symbol objects and picks the concrete Symbol subclass from a data type's category: for
 * root entries whose type name a binder resolves, for array elements, for struct members, and for
 * the target of a reference or pointer. Each method tests Struct, Array, Reference and Pointer and
 * otherwise falls back to a plain Symbol. Child symbols get their parent passed in; the root
 * method passes the binder and value loader to the new symbol.
 */
using System;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
	internal static class InstanceFactory
	{
		internal static Symbol CreateArrayElement(int[] currentIndex, ArrayType arrType, ArrayInstance parent)
		{
			Symbol newSymbol = null;
			// The branch is chosen by the array's element type, so every element of one array gets
			// the same subclass; the Primitive case and the final fallback both build a plain
			// Symbol.
			if (arrType.ElementType.Category == DataTypeCategory.Primitive)
			{
				newSymbol = new Symbol(currentIndex, parent);
			}
			else if (arrType.ElementType.Category == DataTypeCategory.Array)
			{
				newSymbol = new ArrayInstance(currentIndex, parent);
			}
			else if (arrType.ElementType.Category == DataTypeCategory.Struct)
			{
				newSymbol = new StructInstance(currentIndex, parent);
			}
			else if (arrType.ElementType.Category == DataTypeCategory.Reference)
			{
				newSymbol = new ReferenceInstance(currentIndex, parent);
			}
			else if (arrType.ElementType.Category == DataTypeCategory.Pointer)
			{
				newSymbol = new PointerInstance(currentIndex, parent);
			}
			else
			{
				newSymbol = new Symbol(currentIndex, parent);
			}

			return newSymbol;
		}

		internal static Symbol CreateMember(Member member, StructInstance parent)
		{
			Symbol newSymbol = null;
			// Here the member's own category decides, unlike array elements, which use the element
			// type of the parent array.
			if (member.Category == DataTypeCategory.Primitive)
			{
				newSymbol = new Symbol(member, parent);
			}
			else if (member.Category == DataTypeCategory.Array)
			{
				newSymbol = new ArrayInstance(member, parent);
			}
			else if (member.Category == DataTypeCategory.Struct)
			{
				newSymbol = new StructInstance(member, parent);
			}
			else if (member.Category == DataTypeCategory.Reference)
			{
				newSymbol = new ReferenceInstance(member, parent);
			}
			else if (member.Category == DataTypeCategory.Pointer)
			{
				newSymbol = new PointerInstance(member, parent);
			}
			else
			{
				newSymbol = new Symbol(member, parent);
			}

			return newSymbol;
		}

		internal static Symbol Create(ITypeBinder resolver, ISymbolValueLoader symbolLoader, TwinCAT.Ads.Internal.AdsSymbolEntry entry)
		{
			Symbol newSymbol = null;
			IDataType t1 = null;
			// An empty type name or one the binder cannot resolve falls through to the untyped
			// Symbol constructor instead of failing. Any resolved category not tested below, such
			// as Primitive or String, becomes a plain typed Symbol.
			if (entry.type != string.Empty && resolver.TryResolveType(entry.type, out t1))
			{
				if (t1.Category == DataTypeCategory.Struct)
				{
					newSymbol = new StructInstance(entry, (StructType)t1, resolver, symbolLoader);
				}
				else if (t1.Category == DataTypeCategory.Array)
				{
					newSymbol = new ArrayInstance(entry, (ArrayType)t1, resolver, symbolLoader);
				}
				else if (t1.Category == DataTypeCategory.Reference)
				{
					newSymbol = new ReferenceInstance(entry, (ReferenceType)t1, resolver, symbolLoader);
				}
				else if (t1.Category == DataTypeCategory.Pointer)
				{
					newSymbol = new PointerInstance(entry, (PointerType)t1, resolver, symbolLoader);
				}
				else
				{
					newSymbol = new Symbol(entry, (DataType)t1, resolver, symbolLoader);
				}
			}
			else
			{
				newSymbol = new Symbol(entry, resolver, symbolLoader);
			}

			return newSymbol;
		}
		
		internal static Symbol CreateReference(IReferenceType type, IReferenceInstance parent)
		{
			if (type == null) throw new ArgumentNullException("type");
			if (parent == null) throw new ArgumentNullException("parent");

			Symbol newSymbol = null;
			DataType rType = (DataType)type.ReferencedType;
			// A reference type with no referenced type yields null rather than an exception, so
			// callers must handle a null result.
			if (rType == null) return null;
			string path = parent.InstanceName;
			bool parentIsPointer = (parent is IPointerInstance);
			// Pointer parents get 0xF014 and other reference parents get 0xF016. The pointer's
			// path also gains "^", so a pointer named p yields a target path of "p^".
			long refMask = (uint)(parentIsPointer ? 0xF014 : 0xF016);
			if (parentIsPointer) path += "^";
			if (rType.Category == DataTypeCategory.Struct)
			{
				newSymbol = new StructInstance(refMask, 0, (Symbol)parent, (StructType)rType, path);
			}
			else if (rType.Category == DataTypeCategory.Array)
			{
				newSymbol = new ArrayInstance(refMask, 0, (Symbol)parent, (ArrayType)rType, path);
			}
			else if (rType.Category == DataTypeCategory.Reference)
			{
				newSymbol = new ReferenceInstance(refMask, 0, (Symbol)parent, (ReferenceType)rType, path);
			}
			else if (rType.Category == DataTypeCategory.Pointer)
			{
				newSymbol = new PointerInstance(refMask, 0, (Symbol)parent, (PointerType)rType, path);
			}
			else
			{
				// Only this plain-symbol branch passes the parent's type resolver and value loader
				// explicitly.
				newSymbol = new Symbol(refMask, 0, (Symbol)parent, rType, path, ((Symbol)parent).DataTypeResolver, ((Symbol)parent).loader);
			}

			return newSymbol;
		}
	}
}
