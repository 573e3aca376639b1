using System;
using System.IO;
using System.Linq;
using Example;
using Xunit;

// every test starts the plug-in in the one stand-in world of this process, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Iaido_Katana.Tests
{
    public class StartTests
    {
        internal static string NewRoot() => Path.Combine(Path.GetTempPath(), "iaido_tests", Guid.NewGuid().ToString("N"), "BepInEx");

        [Fact]
        public void PluginStartsAndMakesTheKatanas()
        {
            Host.Start(NewRoot());
            var names = ObjectDB.instance.m_items.Select(i => i.name).ToList();
            Assert.Contains("IaidoKatanaSteel", names);
            Assert.Contains("IaidoKatanaFlametal", names);
            Assert.Contains("IaidoKatanaThunderblood", names);
            Assert.Equal("IaidoKatanaSteel", Host.Player.GetRightItem().m_dropPrefab.name);
        }
    }
}
