using System;

namespace TwinCAT.IoT.Communication
{
    internal static class FrameworkHandler
    {
        /// <summary>
        /// The shared empty array of <typeparamref name="T"/>
        /// </summary>
        internal static T[] EmptyBuffer<T>() => Array.Empty<T>();
    }
}
