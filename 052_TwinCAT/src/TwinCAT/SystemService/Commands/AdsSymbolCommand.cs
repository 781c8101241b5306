using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;
using TwinCAT.Core;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// ADS command.
    /// </summary>
    public abstract class AdsSymbolCommand : SystemServiceCommand
    {
        internal SymbolInfo symbolInfo;
        protected ISession session;
        protected bool extended;
        private bool _forceSymbolic;
        /// <summary>
        /// -1 asks the derived command to use its default timeout.
        /// </summary>
        protected int communicationTimeout = -1;
        protected bool force = false;
        protected bool resetSymbols;

        /// <summary>
        /// Gets the <see cref="SymbolInfo"/>.
        /// </summary>
        internal SymbolInfo Symbol
        {
            get { return this.symbolInfo; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="AdsSymbolCommand"/> is extended.
        /// </summary>
        /// <value><c>true</c> if extended; otherwise, <c>false</c>.</value>
        public bool Extended
        {
            get { return this.extended; }
        }

        public int CommunicationTimeout
        {
            get
            {
                return this.communicationTimeout;
            }
            set
            {
                this.communicationTimeout = value;
            }
        }

        /// <summary>
        /// Gets the <see cref="ISession"/> for this <see cref="AdsSymbolCommand"/>.
        /// </summary>
        public ISession Session
        {
            get { return this.session; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to Force symbolic acccess.
        /// </summary>
        /// <value><c>true</c> if ForceSymbolic; otherwise, <c>false</c>.</value>
        public bool ForceSymbolic { get => _forceSymbolic; set => _forceSymbolic = value; }

        /// <summary>
        /// Gets or sets a value indicating whether to force the command.
        /// </summary>
        /// <value><c>true</c> if forced; otherwise, <c>false</c>.</value>
        public bool Force { get => force; set => force = value; }

        /// <summary>
        /// Gets or sets a value indicating whether to Reset.
        /// </summary>
        /// <value><c>true</c> to reset cached symbolic data.; otherwise, <c>false</c>.</value>
        public bool ResetSymbols { get => resetSymbols; set => resetSymbols = value; }

        /// <summary>
        /// Gets a value indicating whether to use symbolic access.
        /// </summary>
        /// <value><c>true</c> if IsSymbolicAccess; otherwise, <c>false</c>.</value>
        public bool IsSymbolicAccess
        {
            get
            {
                // Symbolic access needs a symbol info; ForceSymbolic then allows it even without a
                // path.
                return (this.symbolInfo != null) && (this.symbolInfo.SymbolAccess.HasFlag(SymbolAccess.SymbolPath) || _forceSymbolic);
            }
        }

        #region ctor/dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="AdsSymbolCommand"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="session">ADS session</param>
        /// <param name="symbol">The symbol.</param>
        /// <param name="context">The context.</param>
        protected AdsSymbolCommand(string name, ISession session, SymbolInfo symbol,
            SystemServiceContext context)
            : base(name, context)
        {
            if (session == null) throw new ArgumentNullException("session");
            this.symbolInfo = symbol;
            this.session = session;
        }

        #endregion ctor/dtor

        #region Methods
        /// <summary>
        /// Resolves the symbol either from a symbol held already, from a path, or by searching for
        /// index group and offset.
        /// </summary>
        protected async Task<ISymbol> getSymbolAsync(CancellationToken cancel)
        {
            ISymbol? symbol = null;
            SymbolInfo2? symbolInfo2 = this.symbolInfo as SymbolInfo2;
            ISymbolServerProvider ssp = (ISymbolServerProvider)this.Session;
			ISymbolServer symbolServer = ssp.SymbolServer;

            // Clearing the cache first makes the following symbol load read the target again.
            if (this.resetSymbols)
            {
                symbolServer.ResetCachedSymbolicData();
            }

            if (symbolInfo2 != null)
            {
                // An already resolved symbol is used as is, without asking the server.
                symbol = symbolInfo2.Symbol;
            }
            else
            {
                cancel.ThrowIfCancellationRequested();

                var sr = await symbolServer.GetSymbolsAsync(cancel).ConfigureAwait(false);
                if (sr.Failed)
                {
                    throw new ErrorException($"Symbol '{symbolInfo.InstancePath}' not found. Target '{this.session.AddressSpecifier} doesn't provide symbolic information!");
                }

                // With no path the whole tree is searched recursively; the first symbol whose
                // index group and offset both match wins.
                if (String.IsNullOrEmpty(this.symbolInfo.InstancePath))
                {
                    // search index for symbol
                    symbol = (new SymbolIterator(sr.Symbols, true))
                        .FirstOrDefault(s =>
                        {
                            var sym = s as TwinCAT.Ads.TypeSystem.IAdsSymbol;
                            if (sym == null)
                            {
                                // Dynamic symbols are unwrapped so their index data can be
                                // compared.
                                DynamicSymbol? ds = s as DynamicSymbol;
                                if (ds is not null)
                                {
                                    sym = ds.Unwrap() as TwinCAT.Ads.TypeSystem.IAdsSymbol;
                                }
                            }
                            return (sym != null) && (sym.IndexGroup == symbolInfo.IndexGroup) && (sym.IndexOffset == symbolInfo.IndexOffset);
                        });
                }
                else
                {
                    // exception when Symbols dictionary is empty
                    if (symbolServer.Symbols == null || symbolServer.Symbols.Count == 0)
                    {
                        throw new ErrorException($"Symbol '{symbolInfo.InstancePath}' not found. Target '{this.session.AddressSpecifier} doesn't provide symbolic information!");
                    }

                    symbol = sr.Symbols?[symbolInfo.InstancePath];
                }
            }
            // Every path that found nothing ends here with the same error.
            if (symbol == null)
            {
                throw new ErrorException("Symbol '" + symbolInfo.InstancePath + "' not found!");
            }
            return symbol;
        }
        #endregion Methods
    }
}
