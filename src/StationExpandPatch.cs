/*
 * Runs slot auto-expansion after each StationComponent.Init, as the build case, so ExpandOnBuild
 * gates it.
 */
using CatAPI;
using HarmonyLib;

namespace StationAssistant
{
    [HarmonyPatch]
    public static class StationExpandPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "Init")]
        [Guard("7f968c39fde5bbec")]
        public static void StationComponent_Init_Postfix(StationComponent __instance)
        {
            SlotStorage.ExpandIfNeeded(__instance, true);
        }
    }
}
