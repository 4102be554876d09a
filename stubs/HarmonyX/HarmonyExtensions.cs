// Stand-in for the one HarmonyX member the plug-in calls and Lib.Harmony lacks: UnpatchSelf.
// The mod loader ships HarmonyX; here it hands on to Lib.Harmony's UnpatchAll for this instance's id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
