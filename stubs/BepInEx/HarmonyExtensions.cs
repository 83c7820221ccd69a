// Stand-in for BepInEx (the mod loader can't be had here): UnpatchSelf, which BepInEx's HarmonyX has and Lib.Harmony lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
