using CatAPI;
using HarmonyLib;

namespace StationAssistant
{
    [HarmonyPatch]
    public static class StationWindowPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), nameof(UIStationWindow.OnStationIdChange))]
        [Guard("777ecba6495b5a40")]
        public static void OnStationIdChange_Postfix(UIStationWindow __instance)
        {
            // Opening a window on an existing tower counts as an open, so ExpandOnOpen gates it. The
            // id is checked against the pool as ManualSlotButton does.
            var transport = __instance.transport;
            if (transport == null || __instance.stationId <= 0 || __instance.stationId >= transport.stationPool.Length)
            {
                return;
            }
            SlotStorage.ExpandIfNeeded(transport.stationPool[__instance.stationId], false);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIStationWindow), "_OnUpdate")]
        [Guard("ab67ffa54c1d2acf")]
        public static void OnUpdate_Postfix(UIStationWindow __instance)
        {
            // Every frame, so the button's label follows the slot count.
            ManualSlotButton.Ensure(__instance);
        }
    }
}
