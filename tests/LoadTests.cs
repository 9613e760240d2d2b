using System.Linq;
using Xunit;

namespace SourceGolf.Tests
{
    public class LoadTests : GameTest
    {
        static string[] Owners() => HarmonyLib.Harmony.GetAllPatchedMethods()
            .SelectMany(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners).Distinct().ToArray();

        [Fact]
        public void AwakeAppliesEveryPatchAndOnDestroyRemovesThem()
        {
            Range();
            Assert.Contains("Movement patch ready.", Log);
            Assert.True(Plugin.MovementEnabled);
            Assert.Contains(Plugin.Id, Owners());
            BepInEx.Bootstrap.Chainloader.Unload(Plugin);
            Plugin = null;
            Assert.DoesNotContain(Plugin.Id, Owners());
        }
    }
}
