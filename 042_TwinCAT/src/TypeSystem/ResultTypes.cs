/*
 * Wraps the results of type and symbol queries: each class pairs an AdsErrorCode with a value held
 * by the ResultValue base, and a typed property returns that value under a fitting name. The
 * CreateSuccess factories set NoError with the given collection. The CreateError factories pass
 * null as the value, so DataTypes or Symbols is null after an error.
 */
namespace TwinCAT.TypeSystem
{
    using System.Collections.Generic;
    using TwinCAT.Ads;

    public class ResultDataTypes : ResultValue<IDataTypeCollection<IDataType>>
    {
        public ResultDataTypes(AdsErrorCode errorCode, IDataTypeCollection<IDataType> dataTypes) : base(errorCode, dataTypes)
        {
        }

        public IDataTypeCollection<IDataType> DataTypes => this.Value;

        public static ResultDataTypes CreateSuccess(IDataTypeCollection<IDataType> dataTypes)
        {
            return new ResultDataTypes(AdsErrorCode.NoError, dataTypes);
        }

        public static ResultDataTypes CreateError(AdsErrorCode error)
        {
            return new ResultDataTypes(error, null);
        }
    }

    /// <summary>
    /// This is the generic base for symbol results. T must be a reference type that enumerates
    /// ISymbol, so the derived classes can pass null for it.
    /// </summary>
    public class ResultSymbols<T> : ResultValue<T>
        where T : class, IEnumerable<ISymbol>
    {
        public ResultSymbols(AdsErrorCode errorCode, T symbols) : base(errorCode, symbols)
        {
        }

        public T Symbols => this.Value;
    }

    public class ResultSymbols : ResultSymbols<ISymbolCollection<ISymbol>>
    {
        public ResultSymbols(AdsErrorCode errorCode, ISymbolCollection<ISymbol> symbols) : base(errorCode, symbols)
        {
        }

        public static ResultSymbols CreateError(AdsErrorCode errorCode)
        {
            return new ResultSymbols(errorCode, null);
        }

        public static ResultSymbols CreateSuccess(ISymbolCollection<ISymbol> symbols)
        {
            return new ResultSymbols(AdsErrorCode.NoError, symbols);
        }
    }

    /// <summary>
    /// Has the same shape as ResultSymbols but is typed for a dynamic symbol collection.
    /// </summary>
    public class ResultDynamicSymbols : ResultSymbols<IDynamicSymbolsCollection>
    {
        public ResultDynamicSymbols(AdsErrorCode errorCode, IDynamicSymbolsCollection symbols) : base(errorCode, symbols)
        {
        }

        public static ResultDynamicSymbols CreateError(AdsErrorCode errorCode)
        {
            return new ResultDynamicSymbols(errorCode, null);
        }

        public static ResultDynamicSymbols CreateSuccess(IDynamicSymbolsCollection symbols)
        {
            return new ResultDynamicSymbols(AdsErrorCode.NoError, symbols);
        }
    }
}
