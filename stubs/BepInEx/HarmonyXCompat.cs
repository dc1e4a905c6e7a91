// Stand-in for HarmonyX's Harmony.UnpatchSelf, which the real Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyXCompat
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
