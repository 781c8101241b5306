using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.Ads;

/// <summary>
/// Descibes a TwinCAT ADS symbolic access interface.
/// </summary>
public interface IAdsSymbolicAccess
{
    /// <summary>
    /// Reads a value using the specified <see cref="ISymbol" /> into the given value.
    /// <example>
    /// <code>Ads.ReadValue(symbol)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <returns></returns>
    [return: NotNull]
    object ReadValue(ISymbol symbol);

    /// <summary>
    /// Reads a value using the specified <see cref="ISymbol" /> into the given value.
    /// <example>
    /// <code>Ads.ReadValue(symbol)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <returns></returns>
    [return: NotNull]
    T ReadValue<T>(ISymbol symbol);

    /// <summary>
    /// Tries to read a value using the specified <see cref="ISymbol" /> into the given value.
    /// <example>
    /// The example below will get the symbol information from the source using the symbol path
    /// global_primitive.bool. Next the value will be read into a value using that symbol information.
    /// <code>Ads.ReadValue(symbol, valueType, out myBool)</code>
    /// </example>
    /// </summary>
    AdsErrorCode TryReadValue(ISymbol symbol, out object value);

    /// <summary>
    /// Tries to read a value using the specified <see cref="ISymbol" /> into the given value.
    /// <example>
    /// The example below will get the symbol information from the source using the symbol path
    /// global_primitive.bool. Next the value will be read into a value using that symbol information.
    /// <code>Ads.ReadValue(symbol, valueType, out myBool)</code>
    /// </example>
    /// </summary>
    AdsErrorCode TryReadValue<T>(ISymbol symbol, [AllowNull] out T value);

    /// <summary>
    /// Reads the value asynchronous.
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAnyValue> ReadValueAsync(ISymbol symbol, CancellationToken cancel);

    /// <summary>
    /// Reads the value asynchronous.
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultValue<T>> ReadValueAsync<T>(ISymbol symbol, CancellationToken cancel);

    /// <summary>
    /// Reads a value of indicated <see cref="Type"/> using a symbol with a given instance path and returns it.
    /// </summary>
    /// <returns>The specified value.</returns>
    object ReadValue(string instancePath, Type type);

    /// <summary>
    /// Reads a primitive value using a symbol with <paramref name="instancePath"/> into the given value.
    /// </summary>
    /// <returns>The specified value.</returns>
    object ReadValue(string instancePath);

    /// <summary>
    /// Reads a value of indicated generic type using a symbol with a given instance path and returns it.
    /// </summary>
    /// <returns>The read value; exceptions if value does not exist.</returns>
    T ReadValue<T>(string instancePath);

    /// <summary>
    /// Tries to read a value of indicated <see cref="Type"/> using a symbol with a given instance path.
    /// </summary>
    /// <returns>The <see cref="AdsErrorCode"/>.</returns>
    AdsErrorCode TryReadValue(string instancePath, Type type, out object value);

    /// <summary>
    /// Tries to read a value of indicated generic type using a symbol with a given instance path.
    /// </summary>
    AdsErrorCode TryReadValue<T>(string instancePath, [AllowNull] out T value);

    /// <summary>
    /// Reads the value asynchronous.
    /// </summary>
    /// <param name="instancePath">The instance path.</param>
    /// <param name="type">The type.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultAnyValue> ReadValueAsync(string instancePath, Type type, CancellationToken cancel);

    /// <summary>
    /// Reads the value asynchronous.
    /// </summary>
    /// <param name="instancePath">The instance path.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultValue<T>> ReadValueAsync<T>(string instancePath, CancellationToken cancel);

    /// <summary>
    /// Reads the symbol with the specified symbol path.
    /// </summary>
    /// <param name="instancePath">The instance path.</param>
    /// <returns></returns>
    IAdsSymbol ReadSymbol(string instancePath);

    /// <summary>
    /// Tries to read an symbol with the specified symbol path.
    /// </summary>
    /// <param name="instancePath">The instance path.</param>
    /// <param name="symbol">The symbol.</param>
    AdsErrorCode TryReadSymbol(string instancePath, out IAdsSymbol symbol);

    /// <summary>
    /// Reads the symbol asynchronous.
    /// </summary>
    /// <param name="instancePath">The instance path.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultValue<IAdsSymbol>> ReadSymbolAsync(string instancePath, CancellationToken cancel);

    /// <summary>
    /// Reads the data type with the specified data type name.
    /// First the whole symbol table is loaded. If the whole symbol table must not be
    /// loaded, use IAdsSymbolLoader. It allows you to load single data types with their
    /// full type info using the recursive algorithm.
    /// </summary>
    /// <param name="typeName">The type name.</param>
    IDataType ReadDataType(string typeName);

    /// <summary>
    /// Attempts to reads the data type with the specified data type name.
    /// First the whole symbol table is loaded. If the whole symbol table must not be
    /// loaded, use IAdsSymbolLoader. It allows you to load single data types with their
    /// full type info using the recursive algorithm.
    /// </summary>
    /// <param name="typeName">The type name.</param>
    /// <param name="dataType">The data type.</param>
    AdsErrorCode TryReadDataType(string typeName, out IDataType dataType);

    /// <summary>
    /// Reads the data type asynchronous.
    /// </summary>
    /// <param name="typeName">The type name.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultValue<IDataType>> ReadDataTypeAsync(string typeName, CancellationToken cancel);
    /// <summary>
    /// Writes the value some-where using <paramref name="symbol"/> information.
    /// <example>
    /// <code>Ads.WriteValue(myTarget, myValue)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="value">The value to write.</param>
    void WriteValue(ISymbol symbol, object value);

    /// <summary>
    /// Writes the value some-where using <paramref name="symbol"/> information.
    /// <example>
    /// <code>Ads.WriteValue(myTarget, myValue)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="value">The value to write.</param>
    void WriteValue<T>(ISymbol symbol, [DisallowNull] T value);

    /// <summary>
    /// Writes the value some-where using <paramref name="symbol"/> information.
    /// <example>
    /// <code>Ads.WriteValue(myTarget, myValue)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The target entry.</param>
    /// <param name="value">The value to write.</param>
    AdsErrorCode TryWriteValue(ISymbol symbol, object value);

    /// <summary>
    /// Writes the value some-where using <paramref name="symbol"/> information.
    /// <example>
    /// <code>Ads.WriteValue(myTarget, myValue)</code>
    /// </example>
    /// </summary>
    /// <param name="symbol">The target entry.</param>
    /// <param name="value">The value to write.</param>
    AdsErrorCode TryWriteValue<T>(ISymbol symbol, [DisallowNull] T value);

    /// <summary>
    /// Writes the value asynchronous.
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="value">The value.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultWrite> WriteValueAsync(ISymbol symbol, object value, CancellationToken cancel);

    /// <summary>
    /// Writes the value asynchronous.
    /// </summary>
    /// <param name="symbol">The symbol.</param>
    /// <param name="value">The value.</param>
    /// <param name="cancel">The cancel.</param>
    /// <returns></returns>
    Task<ResultWrite> WriteValueAsync<T>(ISymbol symbol, T value, CancellationToken cancel);

    /// <summary>
    /// Writes the specified value with symbol name <paramref name="symbolPath"/>.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="value">The value.</param>
    void WriteValue(string symbolPath, object value);

    /// <summary>
    /// Writes the specified value with symbol name <paramref name="symbolPath"/>.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="value">The value.</param>
    void WriteValue<T>(string symbolPath, T value);

    /// <summary>
    /// Writes the specified value with symbol name <paramref name="symbolPath"/>.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="value">The value.</param>
    AdsErrorCode TryWriteValue(string symbolPath, object value);

    /// <summary>
    /// Writes the specified value with symbol name <paramref name="symbolPath"/>.
    /// </summary>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="value">The value.</param>
    AdsErrorCode TryWriteValue<T>(string symbolPath, T value);

    /// <summary>
    /// Writes the value asynchronous.
    /// </summary>
    /// <param name="value">The value.</param>
    /// <param name="symbolPath">The symbol path.</param>
    /// <param name="cancel">The cancel token.</param>
    /// <returns></returns>
    Task<ResultWrite> WriteValueAsync<T>(string symbolPath, T value, CancellationToken cancel);

    /// <summary>
    /// Cleanups the symbol table.
    /// </summary>
    void CleanupSymbolTable();
}
