/*
 * Connects a data source to a module input (the sink), keeps validation flags on the pair up to
 * date, and writes the source's address to a protocol stream. The constructor rejects null ends,
 * copies the source's Enabled state, builds the name and runs a first validation. It then
 * subscribes to refresh events on both ends and to source property changes, and registers the sink
 * with the source. Refresh events re-run validation; a symbol change also makes the sink refresh
 * against the source. Dispose removes those subscriptions and the registration.
 */
using System;
using System.ComponentModel;
using System.IO;

using TwinCAT.TypeSystem;
using TwinCAT.Measurement.Server.Client;

namespace TwinCAT.Measurement.Engine;

internal class Link : EngineMemberBase, ILink
{
    protected bool _Disposed;

    #region Construction..
    internal Link(Environment env, IDataPointerSource_Internal source, IModuleInputPointer_Internal sink)
    {

        // Both null checks run before Enabled, BuildTitle and ValidateLinkSize, which dereference
        // Source and Sink.
        Sink = sink ?? throw new EngineException("Invalid sink on Link");
        Source = source ?? throw new EngineException("Invalid source on Link");
        Enabled = source.Enabled;
        Name = BuildTitle();
        ValidateLinkSize();

        Source.ExternalRefresh += SinkSource_ExternalRefresh;
        Source.PropertyChanged += Source_PropertyChanged;
        Sink.ExternalRefresh += SinkSource_ExternalRefresh;
        Source.RegisterLinkedInput(Sink);
    }

    /// <summary>
    /// Only changes reported under the name "Enabled" are copied; any other source property change
    /// is ignored.
    /// </summary>
    private void Source_PropertyChanged(object sender, PropertyChangedArgs e)
    {
        if (e.PropertyName == nameof(Enabled))
        {
            Enabled = Source.Enabled;
        }
    }

    /// <summary>
    /// Source address
    /// </summary>
    public IDataPointerSource_Internal Source { get; }
    IEngineVariable ILink.Source => Source;

    /// <summary>
    /// Sink address
    /// </summary>
    public IModuleInputPointer_Internal Sink { get; }
    IModuleInputPointer ILink.Sink => Sink;
    #endregion

    #region IEngineVariable.Status
    /// <summary>
    /// Both ends share this handler, so sender tells them apart. Validation runs for every refresh
    /// type. On SymbolChanged the sink first refreshes against the source, and size propagation
    /// runs only when the source raised the event. Validation then runs again, since the callback
    /// and propagation may have changed the sizes.
    /// </summary>
    protected virtual void SinkSource_ExternalRefresh(object sender, RefreshEventArgs e)
    {
        ValidateLinkSize();
        if (e.RefreshType == RefreshType.SymbolChanged)
        {
            Sink.LinkCallbackRefresh(Source);
            if (sender == Source)
            {
                PropagateSize();
            }
            ValidateLinkSize();
        }
    }

    private void PropagateSize()
    {
        // Only sinks with an auto-size parameter take the source's size; other sinks keep theirs,
        // and a mismatch then shows up as InvalidSize.
        if (Sink.HasAutoSizeParameter)
        {
            Sink.SetAutoSizeParameter(Source);
        }
    }

    private void ValidateLinkSize()
    {
        // The second argument means the check passed: true clears the flag and false sets it. For
        // example, if CheckDataType returns false, InvalidDataType is ORed into Valid.
        SetValidationFlag(LinkValidation.InvalidDataType, Sink.CheckDataType(Source));

        SetValidationFlag(LinkValidation.InvalidSize, IsValidSize());

        // EmptySource is cleared only for a non-null source whose ByteSize is not zero.
        SetValidationFlag(LinkValidation.EmptySource, Source != null && Source.ByteSize != 0);
    }

    /// <summary>
    /// Each call goes through the Valid setter, so one pass of ValidateLinkSize can raise
    /// ValidChanged up to three times.
    /// </summary>
    internal void SetValidationFlag(LinkValidation flag, bool removeFlag)
    {
        if (removeFlag)
            Valid &= ~flag;
        else
            Valid |= flag;
    }

    /// <summary>
    /// Image sinks accept any source size, and String sinks accept any STRING(n) source. Otherwise
    /// sizes must match exactly: an 8-byte source feeding a sink whose DynamicDataSize is 4 returns
    /// false, and InvalidSize is set.
    /// </summary>
    protected virtual bool IsValidSize()
    {
        if (Sink.Category == "Image")
            return true;

        if (Sink.Category == "String" && Source.TypeName.StartsWith("STRING("))
            return true;

        if (Source.ByteSize == 0)
            return false;

        return Sink.DynamicDataSize == SourceByteSize;
    }

    protected long SourceByteSize
    {
        get
        {
            // A ModuleOutput source is measured by its DynamicDataSize; any other source uses
            // ByteSize.
            var moduleOutput = Source as ModuleOutput;
            if (moduleOutput != null)
            {
                return moduleOutput.DynamicDataSize;
            }

            return Source.ByteSize;
        }
    }

    /// <summary>
    /// Whether the Link is valid
    /// </summary>
    /// <remarks>Valid means bot Source and Sink are valid, and Sink can handle Source data format</remarks>
    public bool IsValid => Valid == LinkValidation.Valid;

    /// <summary>
    /// The setter raises ValidChanged only when the flag set actually changes, so assigning the
    /// same value again is silent.
    /// </summary>
    LinkValidation _Valid;
    /// <summary>
    /// Whether the Link is valid
    /// </summary>
    /// <remarks>Valid means bot Source and Sink are valid, and Sink can handle Source data format</remarks>
    public LinkValidation Valid
    {
        get => _Valid;
        set
        {
            if (_Valid != value)
            {
                _Valid = value;
                OnValidChanged();
            }
        }
    }

    /// <summary>
    /// Raised when Link.Valid changes
    /// </summary>
    public event EventHandler ValidChanged;

    /// <summary>
    /// Raises Link.ValidChanged
    /// </summary>
    protected internal virtual void OnValidChanged()
        => ValidChanged?.Invoke(this, EventArgs.Empty);

    private protected virtual string BuildTitle()
    {
        return "Link: " + GetName(Source) + " -> " + GetName(Sink);
    }

    protected virtual string GetName(IEngineVariable variable)
    {
        if (variable == null)
            return "empty";

        if (variable is IModuleMember moduleMember)
            return moduleMember.DisplayName;

        return variable.Name;
    }

    /// <summary>
    /// String representation of the Link
    /// </summary>
    public override string ToString() => Name;

    #endregion

    #region Status
    /// <summary>
    /// Host status of link
    /// </summary>
    public override string Status
    {
        get
        {
            // While any flag differs from Valid, Status shows the flag set's enum text in place of
            // the sink's status.
            if (Valid != LinkValidation.Valid)
                return Valid.ToString();

            return Sink.Status;
        }
    }
    #endregion


    #region Protocol
    /// <summary>
    /// Write protocol
    /// </summary>
    public virtual void Write(BinaryWriter writer)
    {
        var otcid = 0u;
        var adi = 0u;
        var offs = 0u;
        var size = 0u;

        // Module outputs take the object id from Oid, and the area number and byte offset from
        // Pid. Input mappings take them from the container id and the acquisition index offset.
        // Any other source kind leaves all four values zero.
        if (Source is IModuleOutput sourceVar)
        {
            otcid = sourceVar.Oid;
            adi = IndexOffsetHelper.TcDataAreaPidGetAreaNo(sourceVar.Pid);
            offs = IndexOffsetHelper.TcDataAreaPidGetByteOffset(sourceVar.Pid);
            size = (uint)sourceVar.DynamicDataSize;
        }
        else if (Source is Input_Mapping sourceMapping)
        {
            otcid = sourceMapping.Container.Id;
            adi = IndexOffsetHelper.TcDataAreaPidGetAreaNo(sourceMapping.Acquisition.IndexOffset);
            offs = IndexOffsetHelper.TcDataAreaPidGetByteOffset(sourceMapping.Acquisition.IndexOffset);
            size = (uint)sourceMapping.ByteSize;
        }

        Write(writer, otcid, adi, offs, size);
    }

    /// <summary>
    /// Write protocol
    /// </summary>
    public virtual void Write(BinaryWriter writer, uint otcid, uint adi, uint offs, uint size)
    {
        // A zero size also zeroes the id, area and offset, so an empty link writes a record of
        // four zeros.
        if (size == 0)
        {
            DueWrite(writer, 0, 0, 0, 0);
        }
        else
        {
            DueWrite(writer, otcid, adi, offs, size);
        }
    }

    void DueWrite(BinaryWriter writer, uint otcid, uint adi, uint offs, uint size)
    {
        // Each record is four uint values, 16 bytes in all, written in this fixed order.
        writer.Write(otcid);
        writer.Write(adi);
        writer.Write(offs);
        writer.Write(size);
    }
    #endregion

    #region Dispose pattern
    protected virtual void Dispose(bool disposing)
    {
        // Repeated Dispose calls unsubscribe and unregister only once.
        if (_Disposed)
            return;

        // The finalizer path skips touching Source and Sink, which may already have been
        // finalized.
        if (disposing)
        {
            Source.ExternalRefresh -= SinkSource_ExternalRefresh;
            Source.PropertyChanged -= Source_PropertyChanged;
            Sink.ExternalRefresh -= SinkSource_ExternalRefresh;
            Source.UnRegisterLinkedInput(Sink);
        }

        _Disposed = true;
    }


    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    ~Link()
    {
        Dispose(disposing: false);
    }
    #endregion
}
