using System;
using System.Text;
using System.Threading;

using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Command to Execute AdsReadWrite on symbol or indexgroup, offset.
    /// </summary>
    public class AdsReadWriteCommand : AdsSymbolCommand
    {
        #region Fields

        /// <summary>
        /// Never null, since the constructor rejects null.
        /// </summary>
        private object _writeValue;
        private object _readResult;
        private int _readLength;
        private Encoding _encoding = Encoding.Default;
        /// <summary>
        /// Default read type; a null read type always falls back to byte arrays.
        /// </summary>
        private Type _readType = typeof(byte[]);

        #endregion // Fields

        #region Constructors

        /// <summary>
        /// The read length is validated before use, and -1 asks for it to be derived from the read
        /// type.
        /// </summary>
        private AdsReadWriteCommand(ISession session, SymbolInfo symbol, object writeValue, Type readType, int readLength, Encoding encoding, SystemServiceContext context)
            : base("AdsReadWriteCommand", session, symbol, context)
        {
            if (readLength < -1)
                throw new ArgumentOutOfRangeException("returnLength");
            if (encoding == null)
                throw new ArgumentNullException(nameof(encoding));
            if (writeValue == null)
                throw new ArgumentNullException(nameof(writeValue));

            this._writeValue = writeValue;
            if (readType != null)
            {
                this._readType = readType;
                // This marshaler uses the encoding field before it is assigned from the parameter
                // below.
                var marshaler = new PrimitiveTypeMarshaler(_encoding);

                // Only a length of -1 is derived; an explicit length is kept as given.
                if (readLength == -1)
                {
                    if (readType == typeof(string))
                    {
                        readLength = new AnyTypeMarshaler().MarshalSize(typeof(string), new[] { 80 }, _encoding);
                    }
                    else
                    {
                        // Fixed-size types take their marshalled size as the read length.
                        readLength = marshaler.MarshalSize(readType);
                    }
                }
            }
            else
            {
                _readType = typeof(byte[]);
            }

            this._readLength = readLength;
            this._encoding = encoding;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsReadWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="writeValue">The write value.</param>
        /// <param name="writeLength">The write length. If smaller than 0 The length of the data type is used. Can be 
        ///     smaller if writeValue is array</param>
        /// <param name="returnType">The read Type.</param>
        /// <param name="returnLength">The read length containing the requested length.</param>
        /// <param name="encoding">Name of the encoding.</param>
        public AdsReadWriteCommand(ISession session, uint indexGroup, uint indexOffset, object writeValue, int writeLength, Type returnType, int returnLength, Encoding encoding, SystemServiceContext context)
            : this(session, SymbolInfo.Empty, writeValue, returnType, returnLength, encoding, context)
        {
            // The marshaler uses the passed encoding for the write-size checks.
            var marshaller = new PrimitiveTypeMarshaler(encoding);

            // Calculate length
            var size = marshaller.MarshalSize(writeValue);
            var marhsalledReturnLength = 0;
            // A negative writeLength keeps the marshalled size of the value.
            if (writeLength >= 0)
            {
                if (writeLength != size)
                {
                    object obj;
                    // Same reshaping rules as the write command: padded or truncated byte arrays,
                    // or 1, 2, 4 or 8 byte integers.
                    if (AdsSymbolWriteCommand.TryConvertValueToSize(writeValue, writeLength, size, out obj))
                    {
                        size = writeLength;
                        writeValue = obj;
                        this._writeValue = obj;
                    }
                    else
                    {
                        throw new MarshalException($"Cannot marshal value type '{this._writeValue.GetType()} (Size: {size})' to a byte length of '{writeLength}!");
                    }
                }
            }

            // Calculate Return Type Length
            if (returnType != null)
            {
                // String and byte array lengths are free, so the requested length is accepted as
                // is; other types must match their marshalled size exactly.
                if ((returnType == typeof(string)) || (returnType == typeof(byte[])))
                {
                    marhsalledReturnLength = returnLength;
                }
                else
                {
                    marhsalledReturnLength = marshaller.MarshalSize(returnType);
                }

                // For a fixed type, e.g. a 4-byte integer, any return length other than 4 is
                // rejected.
                if (marhsalledReturnLength != returnLength)
                {
                    throw new MarshalException($"The Return Length of '{returnLength}' mismatches the return type '{returnType}'!");
                }
            }

            // The recorded size is taken again from the value after any conversion, so it equals
            // the enforced write length.
            this.symbolInfo = new AnySymbolInfo(indexGroup, indexOffset, writeValue.GetType(), marshaller.MarshalSize(writeValue));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsReadWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="writeValue">The write value.</param>
        /// <param name="writeOffset">The write buffer offset.</param>
        /// <param name="writeLength">The write buffer length (in bytes).</param>
        /// <param name="returnLength">The read length (in bytes).</param>
        /// <param name="encoding">Name of the encoding.</param>
        /// <param name="context">The context.</param>
        public AdsReadWriteCommand(ISession session, uint indexGroup, uint indexOffset, byte[] writeValue, int writeOffset, int writeLength, int returnLength, Encoding encoding, SystemServiceContext context)
            : this(session, new ByteArraySymbolInfo(indexGroup, indexOffset, writeValue, writeOffset, writeLength), writeValue, typeof(byte[]), returnLength, encoding, context)
        {
            // Only the given range of the buffer is written.
            var data = new byte[writeLength];
            Array.Copy(writeValue, writeOffset, data, 0, writeLength);
            this._writeValue = data;
        }

        #endregion // Constructors

        #region Properties

        /// <summary>
        /// Gets the write value.
        /// </summary>
        /// <value>
        /// The write value.
        /// </value>
        public object WriteValue
        {
            get
            {
                return this._writeValue;
            }
            set
            {
                this._writeValue = value;
            }
        }

        /// <summary>
        /// Gets the write length.
        /// </summary>
        /// <value>
        /// The write length.
        /// </value>
        public int WriteLength
        {
            get
            {
                return this.symbolInfo.Size;
            }
        }

        /// <summary>
        /// Gets the result returned from the ADS Device.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public object ReadResult
        {
            get
            {
                return this._readResult;
            }
        }

        /// <summary>
        /// Gets or sets the type of the read.
        /// </summary>
        /// <value>
        /// The type of the read.
        /// </value>
        public Type ReadType
        {
            get
            {
                return this._readType;
            }
            set
            {
                if (value != null)
                {
                    this._readType = value;
                }
                else
                {
                    _readType = typeof(byte[]);
                }
            }
        }

        /// <summary>
        /// Gets or sets the length of the read.
        /// </summary>
        /// <value>
        /// The length of the read.
        /// </value>
        public int ReadLength
        {
            get { return _readLength; }
            // No validation here; a value set after construction bypasses the constructor's range
            // check.
            set { _readLength = value; }
        }

        #endregion // Properties

        #region OnExecute

        /// <summary>
        /// Handles the execution of the commands.
        /// </summary>
        protected override async System.Threading.Tasks.Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            if (!this.Disposed)
            {
                if (cancel.IsCancellationRequested)
                {
                    this.SetCanceled();
                    return this.IsSucceeded;
                }

                // The cast yields null for non-ADS connections, and no check follows before the
                // connection is used.
                AdsConnection connection = this.Session.EnsureConnection() as AdsConnection;

                // If force resetup Ads Communication
                if (force)
                {
                    FailFastHandlerResetter.Reset(connection);
                }

                var marshaller = new PrimitiveTypeMarshaler(_encoding);
                var writeSize = marshaller.MarshalSize(_writeValue);

                var isString = _readType == typeof(string);

                // The buffer follows the current write value, so a WriteValue set after
                // construction is sent at its own size.
                var datarw = new byte[marshaller.MarshalSize(_writeValue)];
                marshaller.Marshal(_writeValue, datarw);

                var connection1 = connection;
                using (new AdsTimeoutSetter(connection1, this.communicationTimeout))
                {
                    var result = await connection.ReadWriteAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, _readLength, datarw, cancel).ConfigureAwait(continueOnCapturedContext: false);

                    if (result.Succeeded)
                    {
                        // A short read is tolerated only for strings and byte arrays; fixed types
                        // need every requested byte.
                        var diffSize = result.ReadBytes < this._readLength;
                        var isByteArr = _readType == typeof(byte[]);
                        if (diffSize && (!isByteArr) && (!isString))
                        {
                            throw new ErrorException(String.Format("ReadWrite command read '{0}' bytes but requested '{1}' bytes. Cannot marshal to type '{2}'!", result.ReadBytes, this._readLength, this._readType.Name));
                        }

                        if(result.Data.Length >= 0)
                        {
                            if (result.ReadBytes >= 0)
                            {
                                // Only the bytes actually read are unmarshalled, so a short string
                                // or byte array read yields a shorter result.
                                marshaller.Unmarshal(_readType, result.Data.Span.Slice(0, result.ReadBytes), out _readResult);
                            }
                        }
                        
                        this.SetSucceeded();
                        return this.IsSucceeded;
                    }

                    // Device errors are recorded instead of thrown, leaving ReadResult unset.
                    this.SetError(AdsErrorException.Create(result.ErrorCode));
                    return this.IsSucceeded;
                }
            }

            return this.IsSucceeded;
        }

        #endregion // OnExecute
    }
}
