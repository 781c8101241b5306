using System;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.Core;
using TwinCAT.PlugInFramework;
using TwinCAT.TypeSystem;
using TwinCAT.Services;
using TwinCAT.ValueAccess;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Command to write a symbol.
    /// </summary>
    public class AdsSymbolWriteCommand : AdsSymbolCommand
    {
        #region Fields

        /// <summary>
        /// Used when the raw write path marshals the value into bytes; symbolic writes ignore it.
        /// </summary>
        private Encoding _encoding;
        private object _value;

        #endregion Fields

        #region Constructors

        private AdsSymbolWriteCommand(ISession session, SymbolInfo symbol, object value, Encoding encoding, SystemServiceContext context)
            : base("AdsSymbolWriteCommand", session, symbol, context)
        {
            // A null value or encoding is rejected here, so every constructor inherits the check
            // and the execute path can assume both are set.
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }
            this._value = value;
            this._encoding = encoding;
        }

        /// <summary>
        /// Tries to reshape a value to exactly enforcedSize bytes; valueSize is not used.
        /// </summary>
        internal static bool TryConvertValueToSize(object @value, int enforcedSize, int valueSize, [NotNullWhen(true)] out object val)
        {
            val = null;
            if (@value is byte[])
            {
                // Byte arrays are zero-padded or truncated to the enforced size, e.g. 3 bytes to 4
                // gives the 3 bytes plus one zero byte. A size of 0 or below cannot be enforced
                // and returns false.
                if (enforcedSize > 0)
                {
                    var data = (byte[])@value;
                    var ret = new byte[enforcedSize];
                    var length = Math.Min(data.Length, ret.Length);
                    Array.Copy(data, ret, length);
                    val = ret;
                    return true;
                }
                return false;
            }
            Type convertType = null;
            // Other values are converted only to a signed integer of 1, 2, 4 or 8 bytes; any other
            // size fails.
            if (enforcedSize == 8)
            {
                convertType = typeof(Int64);
            }
            else if (enforcedSize == 4)
            {
                convertType = typeof(Int32);
            }
            else if (enforcedSize == 2)
            {
                convertType = typeof(Int16);
            }
            else if (enforcedSize == 1)
            {
                convertType = typeof(Byte);
            }
            else
            {
                return false;
            }
            // Conversion may fail when the value does not fit or convert to the target type; val
            // is then not usable.
            return PrimitiveTypeMarshaler.TryConvert(@value, convertType, null, out val);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="value">The value.</param>
        /// <param name="writeLength">The write length.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolWriteCommand(ISession session, uint indexGroup, uint indexOffset, object value, int writeLength, Encoding encoding, SystemServiceContext context)
            : 
            this(session, SymbolInfo.Empty, value, encoding, context)
        {

            // -1 means use the marshalled size of the value; values below -1 are invalid.
            if (writeLength < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(writeLength));
            }

            var marshaller = new PrimitiveTypeMarshaler(encoding);
            var size = marshaller.MarshalSize(value);

            // Only a non-negative length different from the marshalled size triggers conversion;
            // an equal length keeps the value as given.
            if (writeLength >= 0)
            {
                if (writeLength != size)
                {
                    object obj;
                    if (TryConvertValueToSize(value, writeLength, size, out obj))
                    {
                        size = writeLength;
                        value = obj;
                        // The stored value is replaced so that execution marshals the converted
                        // value of the enforced size.
                        this._value = obj;
                    }
                    else
                    {
                        throw new MarshalException($"Cannot marshal value type '{this._value?.GetType()} (Size: {size})' to a byte length of '{writeLength}!");

                    }
                }
            }

            // Set last, after any conversion, so the recorded size matches the value that will be
            // written.
            this.symbolInfo = new SymbolInfo(indexGroup, indexOffset, size);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="value">The value.</param>
        /// <param name="offset">The offset.</param>
        /// <param name="length">The length.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolWriteCommand(ISession session, uint indexGroup, uint indexOffset, byte[] value, int offset, int length, SystemServiceContext context)
            : this(session, new ByteArraySymbolInfo(indexGroup, indexOffset, value, offset, length), value, Encoding.Default, context)
        {
            // Only the selected slice of the array is kept as the value to write.
            var slice = new byte[length];
            Array.Copy(value, offset, slice, 0, length);
            this._value = slice;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="value">The value.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolWriteCommand(ISession session, string symbol, object value, Encoding encoding, SystemServiceContext context)
            : this(session, new SymbolInfo(symbol), value, encoding, context)
        {
            // Intentionally left empty.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolWriteCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="value">The value.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolWriteCommand(ISession session, ISymbol symbol, object value, Encoding encoding, SystemServiceContext context)
            : this(session, new SymbolInfo2(symbol), value, encoding, context)
        {
            // Intentionally left empty.
        }

        #endregion Constructors

        #region Internal Members
        /// <summary>
        /// Gets the symbols service.
        /// </summary>
        /// <value>The symbols service.</value>
        private ISymbolsService SymbolsService
        {
            get
            {
                // Throws when the symbols service singleton is not available.
                return SingletonPlugIn<SymbolsService>.GetInstanceOrThrow();

            }
        }
        #endregion // Internal Members

        #region Properties

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public object Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Gets the length of the write.
        /// </summary>
        /// <value>
        /// The length of the write.
        /// </value>
        public int WriteLength
        {
            get
            {
                // Reports the size fixed at construction; setting Value afterwards does not change
                // it.
                return this.symbolInfo.Size;
            }
        }

        #endregion // Properties

        #region OnExecute force Session creation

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

                // The connection is ensured before the optional reset so the reset has a
                // connection to act on.
                IConnection connection = this.Session.EnsureConnection();

                // If force resetup Ads Communication
                if (force)
                {
                    // The reset is applied only to ADS connections; other connections skip it
                    // silently.
                    if(connection is AdsConnection)
                    {
                        TwinCAT.Ads.FailFastHandlerResetter.Reset(connection as AdsConnection);
                    }
                }

                if (IsSymbolicAccess)
                {
                    var symbolServer = ((ISymbolServerProvider)this.Session).SymbolServer;
                    var symbol = await this.getSymbolAsync(cancel).ConfigureAwait(continueOnCapturedContext: false);

                    // Write symbol
                    CancellationToken cancel2 = cancel;
                    using (new AdsTimeoutSetter(connection, this.communicationTimeout))
                    {
                        // Unlike the read command, a failed write is recorded with SetError
                        // instead of thrown.
                        var result = await (symbol as IValueSymbol).WriteValueAsync(this._value, cancel2).ConfigureAwait(continueOnCapturedContext: false);
                        if (result.Succeeded)
                        {
                            this.SetSucceeded();
                        }
                        else
                        {
                            this.SetError(AdsErrorException.Create((AdsErrorCode)result.ErrorCode));
                        }
                    }
                }
                else
                {
                    AdsConnection connection2 = connection as AdsConnection;
                    if (connection2 == null)
                    { 
                        throw new NotSupportedException("IndexGroup Read/Write is not supported by this session!");
                    }

                    CancellationToken cancel2 = cancel;
                    var marshaller = new PrimitiveTypeMarshaler(this._encoding);
                    // The buffer is sized from the current value, not from symbolInfo.Size, so a
                    // Value set after construction writes its own length.
                    var data = new byte[marshaller.MarshalSize(_value)];
                    marshaller.Marshal(_value, data);

                    // Write rawdata
                    using (new AdsTimeoutSetter(connection, this.communicationTimeout))
                    {
                        // Writes the full marshalled buffer at the stored group and offset.
                        var result = await connection2.WriteAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, data, cancel2).ConfigureAwait(continueOnCapturedContext: false);
                        if (result.Succeeded)
                        {
                            this.SetSucceeded();
                        }
                        else
                        {
                            this.SetError(AdsErrorException.Create(result.ErrorCode));
                        }
                    }
                }
            }

            return this.IsSucceeded;
        }

        #endregion // OnExecute
    }
}
