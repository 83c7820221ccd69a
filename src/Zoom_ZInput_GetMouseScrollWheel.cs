using HarmonyLib;

namespace Spyglass
{
    /// Owns the wheel while the scope is up, so the game does not also act
    /// on it.
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel
    {
        /// <summary>
        /// Runs after the original, so zeroing the result hides the wheel input.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (Zoom.Raised)
                __result = 0f;
        }
    }
}
