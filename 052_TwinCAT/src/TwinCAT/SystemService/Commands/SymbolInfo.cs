using System;
using TwinCAT.Ads.TypeSystem;
using TwinCAT.TypeSystem;

namespace TwinCAT.SystemService.Commands
{
    /// <summary>
    /// SymbolAccess
    /// </summary>
    [Flags]
    public enum SymbolAccess
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0x00,
        /// <summary>
        /// Indexed
        /// </summary>
        Indexed = 0x01,
        /// <summary>
        /// SymbolPath
        /// </summary>
        SymbolPath = 0x02,
        /// <summary>
        /// ByteArray
        /// </summary>
        ByteArray = 64,
        /// <summary>
        /// IndexedAny
        /// </summary>
        IndexedAny = 0x80
    }

    /// <summary>
    /// SymbolInfo
    /// </summary>
    public class SymbolInfo
    {
        #region Fields

        /// <summary>
        /// The symbol size
        /// </summary>
        protected int size;

        /// <summary>
        /// The index group
        /// </summary>
        protected uint _indexGroup;

        /// <summary>
        /// The index offset
        /// </summary>
        protected uint _indexOffset;

        /// <summary>
        /// The instance path
        /// </summary>
        protected string _instancePath = string.Empty;
        #endregion Fields

        #region ctor/dtor

        /// <summary>
        /// Initializes a new instance of the <see cref="SymbolInfo"/> class.
        /// </summary>
        /// <param name="indexGroup">The index group.</param>
        /// <param name="indexOffset">The index offset.</param>
        /// <param name="size">The symbol size.</param>
        public SymbolInfo(uint indexGroup, uint indexOffset, int size)
        {
            this._indexGroup = indexGroup;
            this._indexOffset = indexOffset;
            this._instancePath = string.Empty;
            this.size = size;
        }

        public int Size { get => size; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SymbolInfo"/> class.
        /// </summary>
        /// <param name="symbolPath">The symbol path.</param>
        public SymbolInfo(string symbolPath)
        {
            this._instancePath = symbolPath;
        }

        #endregion ctor/dtor

        /// <summary>
        /// Gets an empty symbol info
        /// </summary>
        public static SymbolInfo Empty
        {
            get
            {
                return s_empty;
            }
        }

        /// <summary>
        /// Gets the index group.
        /// </summary>
        public uint IndexGroup
        {
            get { return this._indexGroup; }
        }

        /// <summary>
        /// Gets the index offset.
        /// </summary>
        public uint IndexOffset
        {
            get { return this._indexOffset; }
        }

        /// <summary>
        /// Gets the instance path.
        /// </summary>
        public string InstancePath
        {
            get { return this._instancePath; }
        }

        /// <summary>
        /// Gets the symbol access.
        /// </summary>
        public virtual SymbolAccess SymbolAccess
        {
            get
            {
                // Flags combine; a symbol with both index and path gets Indexed | SymbolPath.
                SymbolAccess access = SymbolAccess.None;
                // has index
                if (IndexValid)
                {
                    access |= SymbolAccess.Indexed;
                }
                // has path
                if (PathValid)
                {
                    access |= SymbolAccess.SymbolPath;
                }
                return access;
            }
        }

        /// <summary>
        /// IndexValid
        /// </summary>
        bool IndexValid
        {
            get
            {
                // Index group 0 counts as no index, whatever the offset.
                if (IndexGroup > 0u)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Gets a value indicating whether the instance path of this <see cref="SymbolInfo"/> is valid.
        /// </summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        bool PathValid
        {
            get
            {
                return !string.IsNullOrEmpty(this._instancePath);
            }
        }

        /// <summary>
        /// Empty has neither index nor path, so its access is None.
        /// </summary>
        private static SymbolInfo s_empty = new SymbolInfo(string.Empty);
    }

    /// <summary>
    /// SymbolInfo2
    /// </summary>
    class SymbolInfo2 : SymbolInfo
    {
        #region ctor/dtor
        /// <summary>
        /// SymbolInfo2
        /// </summary>
        /// <param name="symbol"></param>
        public SymbolInfo2(ISymbol symbol)
            : base(symbol.InstancePath)
        {
            // Dynamic wrappers are unwrapped so the stored symbol carries the process image
            // address.
            this._symbol = symbol;
            DynamicSymbol? ds = symbol as DynamicSymbol;
            if (ds != null)
            {
                this._symbol = ds.Unwrap();
            }

            // Path is taken again from the unwrapped symbol, which may differ from the wrapper's.
            _instancePath = _symbol.InstancePath;
            IProcessImageAddress? ipia = _symbol as IProcessImageAddress;
            if (ipia != null)
            {
                // Only symbols with a process image address get index data; others stay path only.
                _indexGroup = ipia.IndexGroup;
                this._indexOffset = ipia.IndexOffset;
            }
        }

        #endregion ctor/dtor

        #region Properties
        /// <summary>
        /// Gets the symbol.
        /// </summary>
        public ISymbol Symbol
        {
            get
            {
                return this._symbol;
            }
        }

        #endregion Properties

        #region Fields
        /// <summary>
        /// The symbol
        /// </summary>
        ISymbol _symbol;

        #endregion Fields
    }

    /// <summary>
    /// AnySymbolInfo
    /// </summary>
    class AnySymbolInfo : SymbolInfo
    {
        #region Fields
        System.Type _anyType;
        #endregion Fields

        #region ctor/dtor
        /// <summary>
        /// AnySymbolInfo
        /// </summary>
        /// <param name="indexGroup"></param>
        /// <param name="indexOffset"></param>
        public AnySymbolInfo(uint indexGroup, uint indexOffset, System.Type anyType, int size)
            : base(indexGroup, indexOffset, size)
        {
            // The any type is required; there is no fallback.
            if (anyType == null) throw new ArgumentNullException("anyType");
            this._anyType = anyType;
        }
        #endregion ctor/dtor

        #region Properties
        /// <summary>
        /// Gets the any type.
        /// </summary>
        public System.Type AnyType
        {
            get { return this._anyType; }
        }

        /// <summary>
        /// Gets the symbol access.
        /// </summary>
        public override SymbolAccess SymbolAccess
        {
            get
            {
                // Always adds IndexedAny to the index and path flags.
                return base.SymbolAccess | SymbolAccess.IndexedAny;
            }
        }
        #endregion Properties
    }

    /// <summary>
    /// ByteArraySymbolInfo
    /// </summary>
    class ByteArraySymbolInfo : SymbolInfo
    {
        #region Fields
        int _offset;
        #endregion Fields

        #region ctor/dtor
        /// <summary>
        /// ByteArraySymbolInfo
        /// </summary>
        /// <param name="indexGroup"></param>
        /// <param name="indexOffset"></param>
        public ByteArraySymbolInfo(uint indexGroup, uint indexOffset, byte[] value, int offset, int length)
            : base(indexGroup, indexOffset, length)
        {
            this._offset = offset;
        }
        #endregion ctor/dtor

        #region Properties
        /// <summary>
        /// Gets the offset.
        /// </summary>
        public int Offset
        {
            get { return this._offset; }
        }

        /// <summary>
        /// Gets the length.
        /// </summary>
        public int Length
        {
            // Length is the size passed to the base constructor.
            get { return Size; }
        }

        /// <summary>
        /// Gets the symbol access.
        /// </summary>
        public override SymbolAccess SymbolAccess
        {
            get
            {
                // Always adds ByteArray to the index and path flags.
                return base.SymbolAccess | SymbolAccess.ByteArray;
            }
        }
        #endregion Properties
    }
}
