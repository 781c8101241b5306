using System;
using System.Diagnostics.CodeAnalysis;

namespace TwinCAT.PlcOpen
{
    /// <summary>
    /// Determines the nativ type of the PLC types TIME, LTIME, TOD, DATE,...
    /// </summary>
    public static class PlcOpenConverter
    {
        /// <summary>
        /// Returns the equivalent/corresponding nativ tpe for the PLC type.
        /// </summary>
        /// <param name="plcOpenType">Type that support the <see cref="IPlcOpenTimeBase{PlcType, ValueType}"/> interface.</param>
        /// <returns></returns>
        public static Type? GetManagedType([DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.Interfaces)]Type plcOpenType)
        {
            // A type that does not implement IPlcOpenTimeBase throws ArgumentOutOfRangeException
            // rather than returning null.
            if (!typeof(IPlcOpenTimeBase).IsAssignableFrom(plcOpenType))
                throw new ArgumentOutOfRangeException(nameof(plcOpenType));

            // A generic definition's Name includes its arity suffix, so any closed
            // IPlcOpenTimeBase<,> is found. The result is null if only the non-generic interface
            // is implemented.
            var iface = plcOpenType.GetInterface(typeof(IPlcOpenTimeBase<,>).Name);
            // The first type argument is the managed type. The method returns null when the
            // generic interface is absent.
            return iface?.GetGenericArguments()![0];
        }

        /// <summary>
        /// Returns the tick type of the native type.
        /// </summary>
        /// <param name="plcOpenType">PLC type value.</param>
        /// <returns>.NET tick type.</returns>
        public static Type GetTicksType(Type plcOpenType)
        {
            if (!typeof(IPlcOpenTimeBase).IsAssignableFrom(plcOpenType))
                throw new ArgumentOutOfRangeException(nameof(plcOpenType));

            // Reads the generic arguments of the implemented IPlcOpenTimeBase<,> interface.
            // The second type argument is the tick type.
            var ifaceTypeArgs = plcOpenType.GetInterface(typeof(IPlcOpenTimeBase<,>).Name)!.GetGenericArguments();
            return ifaceTypeArgs[1];
        }
    }
}
