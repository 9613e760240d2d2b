// Stand-in for HarmonyX's Harmony.UnpatchSelf(), written over Lib.Harmony's UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyUnpatchExtensions
    {
        /// <summary>Removes every patch that this Harmony instance's id applied.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
