using Magic.Packages.MelraDex.Runtime.Loading;
using MelraDexExample;
using Xunit;

namespace MelraDex.Tests
{
    public class StartUpTest : LoadingTest
    {
        [Fact]
        public void StartUpPrepoolsTheGameLoaderAssets()
        {
            Boot(autoCreateDefaultPools: true);

            Assert.True(LoadSchedulerNotifier.IsReady);
            Assert.True(PoolManager.Instances.TryGetValue(GameHost.SparkGuid, out var pool));
            Assert.Equal(6, pool.available.Count);
        }
    }
}
