/*
 * Starts a new game and checks for the load message, five registered item prefabs (the first a
 * Quest) and an error-free log.
 */
using Xunit;

namespace ImmaculateCovenant.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsBuildsItsContentAndReachesTheLoadHandlers()
        {
            // Marks where the log ends now, so the error check below ignores earlier output.
            int from = Host.Log.Length;
            Host.NewGame();
            Assert.Contains("Immaculate Covenant 0.4.0 loaded.", Host.Log);
            foreach (int id in new[] { -71100, -71106, -71110, -71112, -71114 })
                Assert.NotNull(ResourcesPrefabManager.Instance.GetItemPrefab(id));
            Assert.IsAssignableFrom<Quest>(ResourcesPrefabManager.Instance.GetItemPrefab(-71100));
            Assert.DoesNotContain("[Error", Host.Log.Substring(from));
        }
    }
}
