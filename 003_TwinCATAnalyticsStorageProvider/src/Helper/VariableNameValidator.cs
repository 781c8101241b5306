/*
 * Decides whether a string can be used as a variable name by rejecting reserved words and
 * malformed identifiers. Field initializers build the word tables first; the static constructor
 * then generates conversion-operator names and merges every table into one set, which Keywords
 * exposes. CheckVariableName upper-cases the whole name for the set lookup and then passes it to
 * CheckInvalidCharacters, which splits it on dots and matches each segment against the identifier
 * pattern.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TwinCAT.Analytics.StorageProvider.Helper;

public static class VariableNameValidator
{
    /// <summary>
    /// A segment starts with a letter, or with an underscore followed by a letter or digit, and
    /// every later underscore must be followed by a letter or digit or end the segment. So "_1a"
    /// and "a_" match, while "1a", "__a", "a__b" and "_" do not.
    /// </summary>
    private static readonly Regex _variableNameRegex = new(
        @"^(?:_[a-zA-Z0-9]|[a-zA-Z])(?:_(?:[a-zA-Z0-9]|$)|[a-zA-Z0-9])*$",
        RegexOptions.Compiled);

    private static readonly string[] _keyWords = {
        "ACTION", "ARRAY", "__VECTOR", "AT", "BY", "CASE", "CONSTANT", "DO", "ELSE", "ELSIF",
        "END_ACTION", "END_CASE", "END_FOR", "END_FUNCTION", "END_FUNCTION_BLOCK", "END_IF",
        "END_PROGRAM", "END_REPEAT", "END_STRUCT", "END_UNION", "END_TYPE", "END_VAR",
        "END_WHILE", "EXIT", "CONTINUE", "FOR", "FROM", "FUNCTION", "FUNCTION_BLOCK",
        "IF", "OF", "PARAMS", "PERSISTENT", "POINTER", "REFERENCE", "PROGRAM",
        "READ_ONLY", "READ_WRITE", "REPEAT", "RETAIN", "RETURN", "STRUCT", "UNION",
        "THEN", "TO", "TYPE", "UNTIL", "VAR", "VAR_ACCESS", "VAR_CONFIG", "VAR_EXTERNAL",
        "VAR_GLOBAL", "VAR_INPUT", "VAR_IN_OUT", "VAR_OUTPUT", "VAR_TEMP", "VAR_STAT",
        "WHILE", "EXTENDS", "IMPLEMENTS", "METHOD", "PROPERTY", "INTERFACE",
        "THIS", "SUPER", "VAR_INST", "VAR_GENERIC"
    };

    private static readonly string[] _ooKeywords = {
        "ABSTRACT", "PUBLIC", "PRIVATE", "PROTECTED", "INTERNAL", "FINAL"
    };

    private static readonly string[] _operatorSymbols = {
        "+", "-", "*", "**", "/", ".", "#", ":", ":=", "=:", "S=", "R=", "REF=", "(", ")",
        "[", "]", ",", ";", "..", "=>", "<", ">", "<=", ">=", "=", "<>", "&", "|", "^"
    };

    private static readonly string[] _ilOperators = {
        "XOR", "XORN", "NOT", "EQ", "NE", "GE", "GT", "LE", "LT", "CAL", "CALC",
        "CALCN", "JMP", "JMPC", "JMPCN", "RET", "RETC", "RETCN", "LD", "LDN",
        "ST", "STN", "MOVE", "TEST_AND_SET", "R", "S"
    };

    private static readonly string[] _vectorOperators = {
        "__VCLOAD_REAL", "__VCLOAD_LREAL", "__VCSTORE", "__VCSET_REAL", "__VCSET_LREAL",
        "__VCADD", "__VCSUB", "__VCMUL", "__VCDIV", "__VCDOT", "__VCSQRT", "__VCMAX", "__VCMIN"
    };

    private static readonly string[] _standardOperators = {
        "LOWER_BOUND", "UPPER_BOUND", "ADR", "BITADR", "INDEXOF", "SIZEOF", "XSIZEOF", "INI", "ABS", "LIMIT", "MIN",
        "MAX", "TRUNC", "TRUNC_INT", "MUX", "SEL", "ROL", "ROR", "SHL", "SHR", "EXP", "EXPT",
        "SQRT", "LN", "LOG", "SIN", "COS", "TAN", "ASIN", "ACOS", "ATAN", "ADD", "SUB",
        "MUL", "DIV", "MOD", "AND", "ANDN", "OR", "ORN"
    };

    private static readonly string[] _specialOperators = {
        "__COPY", "__RELOC", "__CRC", "__MAXOFFSET", "__LOCALOFFSET", "__TYPEOF", "__VARINFO", "__SYSTEM", "__INIT",
        "__CAST", "__ISVALIDREF", "__FCALL", "__PROPERTYINFO", "__ADRINST", "__REFADR", "__MEMORYSET",
        "__GETLTICK", "__QUERYINTERFACE", "__QUERYPOINTER", "__NEW", "__DELETE", "__WAIT", "__TRY",
        "__ENDTRY", "__CATCH", "__FINALLY", "__THROW", "__BITOFFSET", "__XADD", "__COMPARE_AND_SWAP",
        "__MEMORYBARRIER", "__CURRENTTASK", "__CHECKLICENSE", "__CHECKLICENSEBIT", "__CALLINITFUNCTION",
        "__LATECOMPILEDEXPR", "__POUNAME", "__POSITION",
        "AND_THEN", "OR_ELSE"
    };

    private static readonly string[] _dataTypeNames = {
        "BOOL", "BIT", "WSTRING", "STRING", "__XSTRING", "TIME", "LTIME", "DATE", "LDATE", "__LAZY"
    };

    /// <summary>
    /// _shortDataTypeNames and _longDataTypeNames read this array, so it must stay declared above
    /// them. Static initializers run in text order, and the array would still be null if they ran
    /// first.
    /// </summary>
    private static readonly AbbreviatedName[]
        _abbreviatedDataTypes =
        [
            new("DATE_AND_TIME", "DT"),
            new("LDATE_AND_TIME", "LDT"),
            new("TIME_OF_DAY", "TOD"),
            new("LTIME_OF_DAY", "LTOD")
        ];

    private static readonly string[] _shortDataTypeNames =
        _abbreviatedDataTypes.Select(dataType => dataType.Abbreviation).ToArray();

    private static readonly string[] _longDataTypeNames =
        _abbreviatedDataTypes.Select(dataType => dataType.Name).ToArray();

    private static readonly string[] _numericDataTypeNames = {
        "BYTE", "WORD", "DWORD", "LWORD", "SINT", "INT", "DINT", "LINT", "USINT",
        "UINT", "UDINT", "ULINT", "__XWORD", "__UXINT", "__XINT", "REAL", "LREAL"
    };

    private static readonly string[] _anyDataTypeNames = {
        "ANY", "ANY_BIT", "ANY_DATE", "ANY_INT", "ANY_NUM", "ANY_REAL", "ANY_STRING"
    };

    private static readonly string[] _safetyDataTypeNames = {
        "SAFEBOOL", "SAFEBYTE", "SAFESINT", "SAFEUSINT", "SAFEWORD", "SAFEINT", "SAFEUINT",
        "SAFEDWORD", "SAFEDINT", "SAFEUDINT", "SAFELWORD", "SAFELINT", "SAFEULINT",
        "SAFETIME", "SAFEREAL", "SAFELREAL"
    };

    /// <summary>
    /// This is a List because AddConversionOperators appends generated names to it before it is
    /// merged.
    /// </summary>
    private static readonly List<string> _conversionOperators = new() { "REFERENCE_TO_POINTER", "ANY_TO_ANY" };

    /// <summary>
    /// The set uses the default case-sensitive comparer, so lookups only match because all entries
    /// are upper case and names are upper-cased first.
    /// </summary>
    private static readonly HashSet<string> _twinCatKeywords = new();

    static VariableNameValidator()
    {
        InitializeKeywords();
    }

    public static IReadOnlyCollection<string> Keywords => _twinCatKeywords;

    private static void InitializeKeywords()
    {
        // This call has to come before the merge, because it fills _conversionOperators, which is
        // one of the merged collections.
        AddConversionOperators();
        IEnumerable<string>[] keywordCollections =
        [
            _keyWords, _ooKeywords, _operatorSymbols, _ilOperators, _vectorOperators, _standardOperators,
            _specialOperators, _dataTypeNames, _shortDataTypeNames, _longDataTypeNames, _numericDataTypeNames,
            _anyDataTypeNames, _safetyDataTypeNames, _conversionOperators
        ];

        foreach (var collection in keywordCollections) _twinCatKeywords.UnionWith(collection);
    }

    /// <summary>
    /// For each base, numeric, generic, safety and abbreviated type, this adds TO_ plus that type.
    /// It also adds one name for each pairing with another type, so BOOL gives TO_BOOL and
    /// BOOL_TO_INT but not BOOL_TO_BOOL. Long names such as TIME_OF_DAY are not in the list.
    /// </summary>
    private static void AddConversionOperators()
    {
        var typeNames = _dataTypeNames.Concat(_numericDataTypeNames).Concat(_anyDataTypeNames)
            .Concat(_safetyDataTypeNames).Concat(_shortDataTypeNames).ToArray();

        foreach (var dataType in typeNames)
        {
            _conversionOperators.Add("TO_" + dataType);

            // Skipping the type itself leaves out same-type pairs. The loop below adds them back
            // for the abbreviated types only, for example DT_TO_DT.
            foreach (var otherType in typeNames.Where(typeName => typeName != dataType))
                _conversionOperators.Add($"{dataType}_TO_{otherType}");
        }

        foreach (var dataType in _shortDataTypeNames) _conversionOperators.Add($"{dataType}_TO_{dataType}");
    }

    /// <summary>
    /// Returns true only when the upper-cased whole name is not a reserved word and every dotted
    /// segment is well formed, so "Var" is rejected. The keyword check looks at the full string
    /// only, so "a.INT" is judged by the pattern alone. The name must not be null.
    /// </summary>
    public static bool CheckVariableName(string name)
    {
        return !_twinCatKeywords.Contains(name.ToUpperInvariant()) && CheckInvalidCharacters(name);
    }

    public static bool CheckInvalidCharacters(string name)
    {
        var segments = name.Split('.');
        if (segments == null || segments.Length == 0) return _variableNameRegex.IsMatch(name);

        // Leading, trailing or doubled dots and the empty string all produce an empty segment, so
        // "a..b", ".a" and "" fail here.
        if (segments.Any(string.IsNullOrEmpty)) return false;

        // Each segment is matched on its own, so "_a.b_" passes, while "a.1b" fails on its second
        // segment.
        foreach (var segment in segments)
            if (!_variableNameRegex.IsMatch(segment))
                return false;

        return true;
    }
}
