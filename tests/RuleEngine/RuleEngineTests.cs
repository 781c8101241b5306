using System.Linq;
using TF3520.Tests.Ads;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using Xunit;

namespace TF3520.Tests.RuleEngine
{
    /// <summary>The rule engine (041) with the measurement core stand-in, through the router.</summary>
    [Collection(AdsRouterFixture.Collection)]
    public class RuleEngineTests : IClassFixture<RuleEngineFixture>
    {
        private readonly RuleEngineFixture _engine;

        public RuleEngineTests(AdsRouterFixture router, RuleEngineFixture engine)
        {
            _engine = engine;
        }

        [Fact]
        public void Init_starts_the_measurement_core_and_the_engine()
        {
            Assert.True(_engine.Initialized, string.Join("\n", _engine.Messages.Select(m => m.ToString())));
            Assert.Equal(TcIoTAlySPRuleEngineInfo.Available, _engine.Engine.RuleEngineInfo);
            var info = _engine.Engine.GetRuleEngineInfo();
            // the default settings: 512 MB of real-time memory for the runtime at the core
            Assert.Equal((512, 0), ((int)info.AvailableMemoryRT, info.TotalRules));
        }
    }
}
