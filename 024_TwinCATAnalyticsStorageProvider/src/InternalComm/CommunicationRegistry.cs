using System;
using System.Collections.Generic;
using System.Linq;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.InternalComm
{
    /// <summary>
    /// Process-wide map from a base type and communication type to a factory, used before
    /// reflection to create transports. All access is under one lock.
    /// </summary>
    public static class CommunicationRegistry
    {
        private static readonly Dictionary<(Type BaseType, Enums.CommunicationType Type), Func<object>> _factories = new();
        private static readonly object _lock = new();

        /// <summary>
        /// Registers a communication implementation for a given base type and type identifier.
        /// Call this before any communication objects are created.
        /// </summary>
        /// <typeparam name="TBase">The base class or interface type under which the implementation is registered.</typeparam>
        /// <typeparam name="TImplementation">The concrete implementation type to create.</typeparam>
        /// <param name="communicationType">The type identifier used for selecting the correct implementation at runtime.</param>
        public static void Register<TBase, TImplementation>(Enums.CommunicationType communicationType)
            where TBase : InternalCommunication_Base
            where TImplementation : TBase, new()
        {
            lock (_lock)
            {
                // The key uses the base type the caller asks for, so a lookup must use that same
                // base type to find the entry.
                var key = (typeof(TBase), communicationType);
                if (_factories.ContainsKey(key))
                {
                    ASP_Logging.LogStorageDebug(
                        $"Communication type '{typeof(TImplementation).Name}' is already registered " +
                        $"for base type '{typeof(TBase).Name}' and CommunicationType '{communicationType}'. " +
                        $"Overwriting existing registration.", "", "");

                }

                // A later registration for the same key replaces the earlier one.
                _factories[key] = () => new TImplementation();
                ASP_Logging.LogStorageDebug(
                    $"Registered communication: {typeof(TImplementation).Name} " +
                    $"for {typeof(TBase).Name} ({communicationType})", "", "");
            }
        }

        /// <summary>
        /// Creates an instance of a registered communication implementation.
        /// </summary>
        /// <typeparam name="T">The expected base type.</typeparam>
        /// <param name="communicationType">The type identifier used to select the correct implementation.</param>
        /// <returns>An instance of the requested communication.</returns>
        internal static T Create<T>(Enums.CommunicationType communicationType) where T : InternalCommunication_Base
        {
            // The factory runs while the lock is held, so a constructor that calls back into the
            // registry on another thread will wait.
            lock (_lock)
            {
                var key = (typeof(T), communicationType);
                if (_factories.TryGetValue(key, out var factory))
                {
                    try
                    {
                        return (T)factory();

                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageError($"Error creating instance of communication type '{typeof(T).Name}': {ex.Message}", "", "");
                        // The error is logged and then rethrown with its original stack.
                        throw;
                    }
                }

                // The message lists every registered key to help diagnose a missing registration.
                var availableTypes = string.Join(", ", _factories.Keys
                    .Select(k => $"{k.BaseType.Name}({k.Type})"));

                throw new InvalidOperationException(
                    $"No communication implementation registered for type '{typeof(T).Name}' " +
                    $"with CommunicationType '{communicationType}'. " +
                    $"Registered types: {availableTypes}. " +
                    $"Call CommunicationRegistry.Register<TBase, TImplementation>() during startup.");
            }
        }

        /// <summary>
        /// Checks whether a communication implementation is registered for the given base type and type.
        /// </summary>
        public static bool IsRegistered<T>(Enums.CommunicationType communicationType) where T : InternalCommunication_Base
        {
            lock (_lock)
            {
                return _factories.ContainsKey((typeof(T), communicationType));
            }
        }

        /// <summary>
        /// Clears all registrations.
        /// </summary>
        public static void Clear()
        {
            lock (_lock)
            {
                _factories.Clear();
                ASP_Logging.LogStorageDebug("Communication registry cleared.","", "");

            }
        }

    }
}
