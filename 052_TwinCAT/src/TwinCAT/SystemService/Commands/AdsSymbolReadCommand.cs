using System;
using System.Text;
using System.Threading;
using System.Diagnostics.CodeAnalysis;

using TwinCAT.Core;
using TwinCAT.Ads;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;
using TwinCAT.Services;
using TwinCAT.ValueAccess;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// Reads a symbol based on a symbol info or symbol.
    /// </summary>
    public class AdsSymbolReadCommand : AdsSymbolCommand
    {
         #region Fields

        /// <summary>
        /// Stays null until a read succeeds, so a failed, canceled or disposed command leaves
        /// Result null.
        /// </summary>
        private object _result;
        /// <summary>
        /// Used only to size string and array reads by address; symbolic reads let the symbol's own
        /// type decide the encoding.
        /// </summary>
        private Encoding _encoding = StringMarshaler.DefaultEncoding;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// All public constructors funnel here, so the base command always receives a SymbolInfo
        /// subtype that decides between symbolic and address access.
        /// </summary>
        private AdsSymbolReadCommand(ISession session, SymbolInfo symbol, Encoding encoding, SystemServiceContext context)
            : base("AdsSymbolReadCommand", session, symbol, context)
        {
            _encoding = encoding;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolReadCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="size">The size.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolReadCommand(IAdsSession session, uint indexGroup, uint indexOffset, int size, Encoding encoding, SystemServiceContext context)
            : this(session, new SymbolInfo(indexGroup, indexOffset, size), encoding, context)
        {
            // Intentionally left empty.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolReadCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="anyType">Type of the any.</param>
        /// <param name="size">The size.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolReadCommand(IAdsSession session, uint indexGroup, uint indexOffset, Type anyType, int size, Encoding encoding, SystemServiceContext context)
            : this(session, new AnySymbolInfo(indexGroup, indexOffset, anyType, size), encoding, context)
        {
            // Intentionally left empty.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolReadCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolReadCommand(ISession session, string symbol, Encoding encoding, SystemServiceContext context)
            : this(session, new SymbolInfo(symbol), encoding, context)
        {
            // Intentionally left empty.
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolReadCommand"/> class.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="encoding">The encoding.</param>
        /// <param name="context">The context.</param>
        public AdsSymbolReadCommand(ISession session, ISymbol symbol, Encoding encoding, SystemServiceContext context)
            : this(session, new SymbolInfo2(symbol), encoding, context)
        {
            // Intentionally left empty.
        }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Gets the command output after execution.
        /// May have several values and is null if the execution did not succeed.
        /// </summary>
        public object Result
        {
            get
            {
                return _result;
            }
        }

        #endregion // Properties

        #region Protected Methods

        /// <summary>
        /// Handles the execution of the commands.
        /// </summary>
        protected override async System.Threading.Tasks.Task<bool> OnExecuteAsync(IProgressProvider progress, CancellationToken cancel)
        {
            // A disposed command does nothing and returns the current success state.
            if (!this.Disposed)
            {
                // Checked before the connection is ensured, so a pre-canceled token never opens a
                // session.
                if (cancel.IsCancellationRequested)
                {
                    this.SetCanceled();
                    return this.IsSucceeded;
                }

                // The connection is ensured before the force reset, because the reset needs a live
                // connection object to act on.
                IConnection connection = this.Session.EnsureConnection();

                // If force resetup Ads Communication
                if (force)
                {
                    TwinCAT.Ads.FailFastHandlerResetter.Reset(connection);
                }

                // Symbolic access resolves the symbol by name or instance; address access uses
                // index group and offset directly.
                if (IsSymbolicAccess)
                {

                    var symbol = await this.getSymbolAsync(cancel).ConfigureAwait(continueOnCapturedContext: false);

                    IValueSymbol rsymbol = symbol as IValueSymbol;
                    ResultReadValueAccess result;

                    // Read value
                    using (new AdsTimeoutSetter(connection, this.communicationTimeout))
                    {
                        // The timeout setter scope covers only the device call, so the previous
                        // connection timeout is restored afterwards even if the read throws.
                        result = await rsymbol.ReadValueAsync(cancel).ConfigureAwait(continueOnCapturedContext: false);
                    }

                    // A failed read throws instead of calling SetError, so the error reaches the
                    // caller as an exception and Result stays null.
                    if (result.Failed)
                    {
                        throw AdsErrorException.Create((AdsErrorCode)result.ErrorCode);
                    }

                    // Success is set before the value is stored; both happen before the method
                    // returns, so callers see them together.
                    this.SetSucceeded();
                    this._result = result.Value;
                }
                else
                {
                    // Validate the session state
                    if (!this.session.IsConnected)
                    {
                        throw new SessionNotConnectedException(this.session);
                    }

                    // Raw index group access needs the concrete ADS connection; other connection
                    // kinds are rejected.
                    AdsConnection connection2 = connection as AdsConnection;
                    if (connection2 == null)
                    {
                        throw new NotSupportedException("IndexGroup Read/Write is not supported by this session!");
                    }

                    // Set timeout
                    using (new AdsTimeoutSetter(connection, this.communicationTimeout))
                    {
                        // Prepare the read data
                        var anySymbolInfo = symbolInfo as AnySymbolInfo;
                        var symbolInfo2 = symbolInfo as SymbolInfo2;
                        Type type = null;
                        // AnySymbolInfo carries an explicit managed type; SymbolInfo2 only yields
                        // one when its data type maps to a managed type.
                        if (anySymbolInfo != null)
                        {
                            type = anySymbolInfo.AnyType;
                        }
                        else if (symbolInfo2 != null)
                        {
                            if (symbolInfo2.Symbol.DataType is IManagedMappableType mappedObject)
                            {
                                type = mappedObject.ManagedType;
                            }
                        }

                        CancellationToken cancellationToken = cancel;
                        // Only IndexedAny access is unmarshalled into a typed value; plain index
                        // access returns the raw bytes.
                        if (symbolInfo.SymbolAccess.HasFlag(SymbolAccess.IndexedAny))
                        {
                            ResultAnyValue result = null;
                            if (type == null)
                            {
                                // With no known type the value is read as a byte array, which uses
                                // the array branch below.
                                type = typeof(byte[]);
                            }
                            if (type == typeof(string))
                            {
                                // Default string length when no size is given.
                                var strLength = 81;
                                if (symbolInfo.Size > 0)
                                {
                                    // The character count comes from the byte size divided by the
                                    // bytes of one character, e.g. 80 bytes in a two-byte encoding
                                    // gives 40 characters.
                                    strLength = symbolInfo.Size / this._encoding.GetByteCount("a");
                                }
                                var task = connection2.ReadAnyAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, type, new[] { strLength }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                                result = await task;
                            }
                            else
                            if (type.IsArray)
                            {
                                // Array calculation is different than others
                                var marshaler = new AnyTypeMarshaler();
                                // The element size comes from the marshaler, so a size of 12 with
                                // 4-byte elements reads an array of 3.
                                var elementSize = marshaler.MarshalSize(type.GetElementType(), null, this._encoding);
                                // Integer division drops a trailing partial element, and a size
                                // below one element gives a length of 0.
                                var arrayLength = symbolInfo.Size / elementSize;

                                var task = connection2.ReadAnyAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, type, new[] { arrayLength }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                                result = await task;
                            }
                            else
                            {
                                // Scalar types carry their own size, so no length argument is
                                // passed.
                                var task = connection2.ReadAnyAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, type, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                                result = await task;
                            }

                            if (result.Failed)
                            {
                                throw AdsErrorException.Create(result.ErrorCode);
                            }

                            this.SetSucceeded();
                            this._result = result.Value;
                            // Returns early so the raw byte read below is skipped.
                            return this.IsSucceeded;
                        }

                        var readTask = connection2.ReadAsync(symbolInfo.IndexGroup, symbolInfo.IndexOffset, symbolInfo.Size, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                        var resultBytes = await readTask;
                        if (resultBytes.Succeeded)
                        {
                            // The data is copied into a new array so the result does not depend on
                            // the read buffer after the call.
                            this._result = resultBytes.Data.ToArray();
                            this.SetSucceeded();
                            return this.IsSucceeded;
                        }

                        throw AdsErrorException.Create(resultBytes.ErrorCode);
                    }
                }
            }

            // Reached only when the command was already disposed; every other path returns or
            // throws above.
            return this.IsSucceeded;
        }

        #endregion // Methods
    }
}
