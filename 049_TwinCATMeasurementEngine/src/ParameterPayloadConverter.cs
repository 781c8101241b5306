/*
 * Copies values by reflection between a payload's properties and the module's parameter members. A
 * parameter matches a property when its reflected property is that same PropertyInfo. ToParameter
 * copies from the payload into the parameters and ToPayload copies the other way; both recurse
 * into the sub-properties of non-primitive properties. ToInputPointer sets the channel-count
 * parameters to the payload's symbol count.
 */
using System.Reflection;

namespace TwinCAT.Measurement.Engine;
internal class ParameterPayloadConverter : IParameterPayloadConverter
{
    public bool ToInputPointer(IEnumerable<IEngineMember> symbols, IPayloadContent payload)
    {
        // Returns false for null input or a logger payload with no symbols. A payload that is not
        // a Logger_Base returns true without changing anything.
        if (symbols == null || payload == null)
            return false;

        if (payload is Logger_Base loggerPayload)
        {
            if (loggerPayload.Symbols == null || loggerPayload.Symbols.Count == 0)
                return false;

            foreach (var symbol in symbols.OfType<NumChannelLoggerParameter>())
                symbol.WriteParameterValue(loggerPayload.Symbols.Count);
        }

        return true;
    }

    public bool ToPayload(IEnumerable<IEngineMember> symbols, IPayloadContent payload)
    {
        // Public and non-public instance properties are included; read-only ones are skipped
        // below.
        var props = payload.GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                   System.Reflection.BindingFlags.NonPublic |
                                                   System.Reflection.BindingFlags.Instance);

        foreach (var prop in props)
        {
            if (prop == null || prop.CanWrite == false) continue;

            SetPrimitiveValue(symbols, payload, prop);
        }

        return true;
    }

    private void SetPrimitiveValue(IEnumerable<IEngineMember> symbols, object payload, PropertyInfo propInfo)
    {
        if (payload == null || propInfo == null)
            return;

        if (ServerClientReflector.IsPrimitiveType(propInfo.PropertyType))
        {
            // The match uses reference equality of PropertyInfo, and the first matching parameter
            // wins.
            var s = symbols.OfType<ICustomParameter>().FirstOrDefault(s => s.ReflectionProperty != null && s.ReflectionProperty.Raw == propInfo);
            if (s == null)
                return;

            object? obj = s.ReadValue();
            // A parameter with no value, or a collection on either side, leaves the payload value
            // unchanged.
            if (obj == null || obj is IPayloadCollection || payload is IPayloadCollection)
                return;

            if (propInfo.PropertyType != obj.GetType())
            {
                // For example, the string "5" becomes 5 for an int property; values that cannot be
                // converted throw FormatException or InvalidCastException.
                obj = Convert.ChangeType(obj, propInfo.PropertyType);
            }

            propInfo.SetValue(payload, obj);
        }
        else
        {
            // For a non-primitive property, its current value becomes the target of the recursion;
            // a null value ends it at the null check above.
            var subProps = propInfo.PropertyType.GetProperties(System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            foreach (var subProp in subProps)
            {
                if (subProp == null || subProp.CanWrite == false || payload is IPayloadCollection) continue;

                var subObj = propInfo.GetValue(payload);
                SetPrimitiveValue(symbols, subObj, subProp);
            }
        }
    }

    /// <summary>
    /// A null payload throws at GetType.
    /// </summary>
    public bool ToParameter(IEnumerable<IEngineMember> symbols, IPayloadContent payload)
    {
        var props = payload.GetType().GetProperties(System.Reflection.BindingFlags.Public |
                                                    System.Reflection.BindingFlags.NonPublic |
                                                    System.Reflection.BindingFlags.Instance);

        foreach (var prop in props)
        {
            // Only readable properties can supply values.
            if (prop == null || prop.CanRead == false) continue;

            ReadPrimitiveValue(symbols, payload, prop);
        }

        return true;
    }

    private void ReadPrimitiveValue(IEnumerable<IEngineMember> symbols, object payload, PropertyInfo propInfo)
    {
        if (ServerClientReflector.IsPrimitiveType(propInfo.PropertyType))
        {
            var s = symbols.OfType<ICustomParameter>().FirstOrDefault(s => s.ReflectionProperty != null && s.ReflectionProperty.Raw == propInfo);
            if (s == null)
                return;

            object? obj = propInfo.GetValue(payload);

            // A null property value leaves the parameter unchanged.
            if (obj == null)
                return;

            s.WriteParameterValue(obj);
        }
        else
        {
            var subProps = propInfo.PropertyType.GetProperties(System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            foreach (var subProp in subProps)
            {
                // Sub-properties of collection payloads are not read.
                if (subProp == null || subProp.CanRead == false || payload is IPayloadCollection) continue;

                var subObj = propInfo.GetValue(payload);
                // A null sub-object is skipped, because its properties cannot be read.
                if (subObj == null) continue;
                ReadPrimitiveValue(symbols, subObj, subProp);
            }
        }
    }
}
