using System;
using System.Collections.Concurrent;
using System.Reflection;
using TwinCAT.Ams;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>
    /// One rule engine (041) for the tests of a class: Init starts the measurement core stand-in from out/Service/RuleEngine/Core
    /// (as the service does), pointed at the test router; Dispose shuts engine and core down. The storage handle and the
    /// record and stream managers are empty placeholders: the rules these tests run reach none of them.
    /// </summary>
    public sealed class RuleEngineFixture : IDisposable
    {
        public RuleEngineFixture()
        {
            // the core process registers at the test router
            Environment.SetEnvironmentVariable("AmsRouter__LoopbackPort", AmsConfiguration.RouterLoopbackEndPoint.Port.ToString());
            Brokers = new ExternalBrokerManager();
            Engine = new RuleEngineInstance("", Guid.NewGuid(), null, Empty<IRecordDataMan>.Create(), Empty<IHistoricalStreamMan>.Create(),
                (_, e) => Messages.Enqueue(e), Empty<IStorageHandle>.Create(), Empty<IStorageController>.Create(), Brokers);
            Initialized = Engine.Init();
        }

        public RuleEngineInstance Engine { get; }

        public ExternalBrokerManager Brokers { get; }

        public bool Initialized { get; }

        public ConcurrentQueue<RuleEngineMessageArgs> Messages { get; } = new();

        public void Dispose() => Engine.Dispose();

        /// <summary>An implementation that does nothing and answers defaults.</summary>
        public class Empty<T> : DispatchProxy
        {
            public static T Create() => DispatchProxy.Create<T, Empty<T>>();

            protected override object Invoke(MethodInfo method, object[] args)
                => method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
        }
    }
}
