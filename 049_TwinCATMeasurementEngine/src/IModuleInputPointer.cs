/*
 * Declares the public contract for a module input that can be linked to or unlinked from a data
 * pointer source, carry a negation flag, and test whether a described type fits it.
 */
namespace TwinCAT.Measurement.Engine;

public interface IModuleInputPointer : ICopyValueSink, IModuleMember
{
    /// <summary>
    /// XmlIgnore keeps the negation parameter out of XML serialization of implementing objects.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    IModuleParameter NegationParameter { get; }
    bool IsNegated { get; }
    bool CanNegate { get; }
    void WriteNegation(bool value);
    /// <summary>triggered when the link changed</summary>
    event System.EventHandler<LinkChangedEventArgs>? LinkChanged;

    void SetLink(IDataPointerSource source);
    void SetLink(IDataPointerSource source, long[] index, bool isLoading = false);
    void RemoveLink();

    bool Fits(string type, long byteSize, bool isArray, long arrayLength, string baseType);
    bool IsLinkedTo(IDataPointerSource source);

    bool HasDynamicDataType { get; }
}
