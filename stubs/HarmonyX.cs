// Stand-in for the one HarmonyX member that the plug-in calls and Lib.Harmony lacks; the patching
// itself is Lib.Harmony's.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>
        /// Removes every patch that this Harmony instance's id applied.
        /// </summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
