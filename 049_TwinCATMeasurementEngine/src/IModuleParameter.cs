/*
 * Describes a module parameter that can be validated, written, read back as text and force-read.
 * It raises OnWriteValue on writes and reports a display prefix and negation and read-only flags.
 */
using System;

namespace TwinCAT.Measurement.Engine
{
    public interface IModuleParameter : IParameter
    {
        event EventHandler<ValueEventArgs> OnWriteValue;
        string ParameterDisplayPrefix { get; }

        bool ValidateParameterValue(object value);

        void WriteParameterValue(object value);

        string ReadParameterValue();

        object ForceReadValue();

        bool IsNegation { get; }

        bool IsReadOnly { get; }
    }
}
