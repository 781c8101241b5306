/*
 * An external input that holds a text value and a selected type name, plus an enum of elementary
 * type names from BOOL to STRING.
 */
namespace TwinCAT.Measurement.Engine
{
    public interface IStaticInput : IExternalInput
    {
        string SelectedTypeName { get; set; }

        string Value { get; set; }
    }

    public enum SupportedStaticInputType 
    {
        BOOL,

        BYTE,
        WORD,
        DWORD,

        SINT,
        USINT,
        INT,
        UINT,
        DINT,
        UDINT,
        LINT,
        ULINT,

        REAL,
        LREAL,

        LWORD,
        BIT,

        STRING,
    }
}
