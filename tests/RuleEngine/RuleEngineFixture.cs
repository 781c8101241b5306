using System;
using System.Collections.Concurrent;
using TwinCAT.Ams;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>
    /// One rule engine (041) for the tests of a class, created with the service's managers as 034's server creates it (the
    /// storage handle not started: no storage). Init starts the measurement core stand-in from out/Service/RuleEngine/Core,
    /// pointed at the test router; Dispose shuts engine and core down.
    /// </summary>
    public sealed class RuleEngineFixture : IDisposable
    {
        public RuleEngineFixture()
        {
            // the core process registers at the test router
            Environment.SetEnvironmentVariable("AmsRouter__LoopbackPort", AmsConfiguration.RouterLoopbackEndPoint.Port.ToString());
            var storages = new StorageHandle(null);
            Brokers = new ExternalBrokerManager();
            Engine = new RuleEngineInstance("", Guid.NewGuid(), null, new RecordDataManager(storages, Brokers), new ActiveHistoricalStreamsController(storages, Brokers),
                (_, e) => Messages.Enqueue(e), storages, storages, Brokers);
            Initialized = Engine.Init();
        }

        public RuleEngineInstance Engine { get; }

        public ExternalBrokerManager Brokers { get; }

        public bool Initialized { get; }

        public ConcurrentQueue<RuleEngineMessageArgs> Messages { get; } = new();

        public void Dispose() => Engine.Dispose();
    }
}
