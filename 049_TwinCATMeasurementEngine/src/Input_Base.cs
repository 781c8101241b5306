using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Base class for inputs to an <see cref="Source_Base{T}"/>
    /// </summary>
    internal abstract class Input_Base : VariableBase, IInputBase
    {
        private ILinkableSource _SourceInput;
        private bool _IsLinked;

        #region Base classes
        internal Input_Base(Environment env, string symbolName) : base(env, symbolName)
        {
            // Inputs whose symbol name ends in "Timeline" are treated as timelines; a linked root
            // timeline also sets this in OnSourceInputChanged.
            IsTimeline = symbolName != null && symbolName.EndsWith("Timeline");
            LinkedInputsContent = new EngineReferenceCollection<ILinkableSink>();
        }
        /// <summary>
        /// sourceInput must not be null, as its SymbolName is read before the base call.
        /// </summary>
        internal Input_Base(Environment env, ILinkableSource sourceInput) : this(env, sourceInput.SymbolName)
        {
            SourceInput = sourceInput;
        }
        #endregion

        /// <summary>
        /// Describes how the object shall be connected to other objects
        /// </summary>
        public override LinkMode LinkType => LinkMode.Source;

        /// <summary>
        /// Setting the same instance does nothing; otherwise the old source is unhooked before and
        /// the new one hooked after the assignment.
        /// </summary>
        private protected ILinkableSource SourceInput
        {
            get => _SourceInput;
            set
            {
                if (!ReferenceEquals(_SourceInput, value))
                {
                    OnBeforeSourceInputChanged(value);
                    _SourceInput = value;
                    OnSourceInputChanged();                    
                }
            }
        }
        private protected virtual void OnBeforeSourceInputChanged(ILinkableSource neo)
        {
            if(_SourceInput != null)
            {
                _SourceInput.UnRegisterLinkedInput(this);
                _SourceInput.ExternalRefresh -= SourceInput_ExternalRefresh;
            }
        }

        /// <summary>
        /// Order matters: properties are refreshed from the new source before listeners receive
        /// SymbolChanged. IsTimeline only ever turns true here, never back.
        /// </summary>
        private protected virtual void OnSourceInputChanged()
        {                        
            IsTimeline |= (RootInput is Input_Base rootInput) && rootInput.IsTimeline;
            OnExternalRefresh();

            if(SourceInput != null)
            {
                _SourceInput.RegisterLinkedInput(this);
                _SourceInput.ExternalRefresh += SourceInput_ExternalRefresh;
            }            
            ExternalRefresh?.Invoke(this, new RefreshEventArgs(RefreshType.SymbolChanged));
        }

        internal bool IsMapped => _SourceInput is not null;

        #region IInputStructure

        /// <summary>
        /// The input on which this input points to
        /// </summary>
        public ILinkableSource BaseInput => _SourceInput;
        /// <summary>
        /// Follows the chain of linked sinks to the first input that has no base input.
        /// </summary>
        public ILinkableSource RootInput => IsRootInput ? this : (BaseInput is ILinkableSink derivedInput) ? derivedInput.RootInput : BaseInput;

        /// <summary>
        /// Gets a value whether this is a directly linked input instead of a derived child of it.
        /// </summary>
        public virtual bool IsRootInput => BaseInput == null;
        #endregion
        #region IProcessDataInput members
        /// <summary>
        /// Used to notify registered inputs that the symbol on an external source has changed. Ex on finishing the download phase or a newly added input.
        /// </summary>        
        public event EventHandler<RefreshEventArgs> ExternalRefresh;

        private void SourceInput_ExternalRefresh(object sender, RefreshEventArgs e)
        {
            OnExternalRefresh();
            ExternalRefresh?.Invoke(this, e);
        }

        /// <summary>
        /// Call to refresh the input from the externally linked object.
        /// </summary>
        private protected virtual void OnExternalRefresh()
        {
            // With no source, IsArray is false, ArrayLength null and NumSubSymbols 0.
            IsArray = _SourceInput?.IsArray ?? false;
            ArrayLength = _SourceInput?.ArrayLength;
            NumSubSymbols = _SourceInput?.NumSubSymbols ?? 0;
        }
        private protected EngineReferenceCollection<ILinkableSink> LinkedInputsContent { get; }

        /// <summary>
        /// Gets a row of registered inputs to the output
        /// </summary>
        public IEnumerable<ILinkableSink> LinkedInputs => LinkedInputsContent.SubMember;
        /// <summary>
        /// Gets/sets a value indicating whether an input points to this output instance.
        /// </summary>
        public bool IsLinked
        {
            get => _IsLinked;
            set
            {
                // The event fires only on an actual change, which the link counter in Source_Base
                // relies on.
                if (_IsLinked != value)
                {
                    _IsLinked = value;
                    OnIsLinkedChanged();
                }
            }
        }
        public event EventHandler IsLinkedChanged;
        private void OnIsLinkedChanged()
        {
            IsLinkedChanged?.Invoke(this, System.EventArgs.Empty);
        }
        /// <summary>
        /// Gets a value whether this object can be removed
        /// </summary>
        public virtual bool IsRemoveable => !IsLinked;

        /// <summary>
        /// Gets or sets a value if this symbol is an oversampling input.
        /// </summary>
        public bool IsArray { get; private protected set; }
        /// <summary>
        /// Gets the array lengths of the input.
        /// </summary>
        public long[] ArrayLength { get; private protected set; }
        /// <summary>
        /// Gets the number of subsymbols. If this is an oversampling input.
        /// </summary>
        public long NumSubSymbols { get; private protected set; }
        /// <summary>
        /// Namespace
        /// </summary>
        public string Namespace { get; private protected set; }
        public string FullName { get; private protected set; }



        #endregion
        #region bool isTimeline
        public bool IsTimeline { get; private protected set; }
        #endregion

        public override IEnumerable<object> ValuePreview
        {
            get
            {
                yield return "todo";
            }
        }
        public virtual string Comment => _SourceInput?.Comment ?? string.Empty;
        public virtual long ByteSize => _SourceInput?.ByteSize ?? 0;
        public virtual string TypeName => _SourceInput?.TypeName ?? string.Empty;
        public virtual string BaseTypeName => _SourceInput?.BaseTypeName ?? string.Empty;
        public Guid BaseTypeGuid => _SourceInput?.BaseTypeGuid ?? Guid.Empty;
        public virtual string SymbolName => _SourceInput?.SymbolName ?? string.Empty;
        public virtual Guid TypeGuid => _SourceInput?.TypeGuid ?? Guid.Empty;
        public virtual bool IsEnum => _SourceInput?.IsEnum ?? false;
        public virtual IEnumerable<EnumInfo> EnumInfos => _SourceInput?.EnumInfos ?? Enumerable.Empty<EnumInfo>();
        public virtual ITcType SymbolType => _SourceInput?.SymbolType;
        public virtual bool CanReadType => _SourceInput?.CanReadType ?? false;
        public virtual uint[] LookupDimSizes()
        {
            return Env.TypeSystemHelper.LookupDimSizes(TypeName);
        }

        #region IProcessDataInput members
        /// <summary>
        /// Any registration marks the input as linked.
        /// </summary>
        public virtual void RegisterLinkedInput(ILinkableSink input)
        {
            LinkedInputsContent.Add(input);
            IsLinked = true;
        }
        /// <summary>
        /// The input stays linked while at least one registration remains.
        /// </summary>
        public virtual void UnRegisterLinkedInput(ILinkableSink input)
        {
            LinkedInputsContent.Remove(input);
            IsLinked = LinkedInputsContent.SubMember.Any();
        }
        public void UnregisterOnBase()
        {
            BaseInput?.UnRegisterLinkedInput(this);
        }
        #endregion

        private protected abstract void CreateNamespace();

    }
}
