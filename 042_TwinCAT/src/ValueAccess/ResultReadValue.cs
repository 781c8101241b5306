namespace TwinCAT.ValueAccess;

using System;
using TwinCAT.Ads;
using System.ComponentModel;
using System.Diagnostics;

/// <summary>
/// Contains the result of a call to an ADS service returning a value.
/// </summary>
[DebuggerDisplay("ErrorCode:{_errorResult}, TimeStamp:{timeStamp}")]
public class ResultAccess
{
    uint _invokeId;
    /// <summary>
    /// -1 marks an unset result. It is not NoError, so Failed reports true until a code is
    /// supplied.
    /// </summary>
    int _errorResult = -1;
    DateTimeOffset timeStamp = DateTimeOffset.MinValue;

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="errorResult">ADS error code of the error result.</param>
    /// <param name="invokeId">The ADS invoke id.</param>
    /// <param name="timestamp">The ADS timestamp.</param>
    public ResultAccess(int errorResult, DateTimeOffset timestamp, uint invokeId)
    {
        _errorResult = errorResult;
        _invokeId = invokeId;
        this.timeStamp = timestamp;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="errorResult">ADS error code of the error result.</param>
    /// <param name="invokeId">The ADS invoke id.</param>
    public ResultAccess(int errorResult, uint invokeId)
    {
        _errorResult = errorResult;
        _invokeId = invokeId;
        // Without an explicit timestamp, the local creation time is used.
        this.timeStamp = DateTimeOffset.Now;
    }

    /// <summary>
    /// Gets the ADS error code.
    /// </summary>
    public int ErrorCode
    {
        get { return _errorResult; }
    }

    /// <summary>
    /// Gets the ADS invoke id.
    /// </summary>
    public uint InvokeId
    {
        get { return _invokeId; }
    }

    /// <summary>
    /// Sets the error result
    /// </summary>
    /// <param name="errorCode">ADS error code</param>
    public void SetError(int errorCode)
    {
        _errorResult = errorCode;
        // Setting any error clears the timestamp to MinValue. Setting NoError keeps the existing
        // one, which may already be MinValue.
        if (_errorResult != (int)AdsErrorCode.NoError)
        {
            this.timeStamp = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Obsolete: Gets the request timestamp.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Obsolete("Use ResultAccess.TimeStamp instead!", false)]
    public DateTimeOffset DateTime
    {
        get
        {
            return this.timeStamp;
        }
    }

    /// <summary>
    /// Gets the request timestamp.
    /// </summary>
    public DateTimeOffset TimeStamp
    {
        get
        {
            return this.timeStamp;
        }
    }

    /// <summary>
    /// Gets a value indicating whether the call succeeded.
    /// </summary>
    public bool Succeeded
    {
        get { return ErrorCode == (int)AdsErrorCode.NoError; }
    }

    /// <summary>
    /// Gets a value indicating whether the call failed.
    /// </summary>
    public bool Failed
    {
        get { return ErrorCode != (int)AdsErrorCode.NoError; }
    }
}

/// <summary>
/// Contains the result of a call to an ADS method that reads values.
/// </summary>
[DebuggerDisplay("Value:{this.Value}, ErrorCode:{ErrorCode}, TimeStamp:{TimeStamp}")]
public class ResultReadValueAccess<T> : ResultAccess
{
    T _value;

    /// <summary>
    /// Gets the value read from the service providing the result.
    /// </summary>
    public T Value
    {
        get { return _value; }
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="value">The value providing a value from the ADS service</param>
    /// <param name="errorResult">ADS error code of the error result.</param>
    /// <param name="invokeId">The ADS invoke id.</param>
    /// <param name="timeStamp">The ADS timestamp.</param>
    public ResultReadValueAccess(T value, int errorResult, DateTimeOffset timeStamp, uint invokeId) : base(errorResult, timeStamp, invokeId)
    {
        _value = value;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="value">The value providing a value from the ADS service</param>
    /// <param name="errorResult">ADS error code of the error result.</param>
    /// <param name="invokeId">The ADS invoke id.</param>
    public ResultReadValueAccess(T value, int errorResult, uint invokeId) : base(errorResult, invokeId)
    {
        _value = value;
    }

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="errorResult">ADS error code of the error result.</param>
    /// <param name="invokeId">The ADS invoke id.</param>
    public ResultReadValueAccess(int errorResult, uint invokeId) : base(errorResult, invokeId)
    {
        // Without a value, Value holds default(T), which is null for reference types and zero for
        // numbers.
        _value = default(T);
    }
}
