/*
 * Lets a tower's storage slot be set to an item that some slot of the same station already holds.
 * There are two prefixes, one for the station window and one for the control panel. Each takes
 * over only when duplicates are allowed, the item is non-null, the station is a tower, the slot
 * index is in range and Uses finds the item in the station. It then calls SetStationStorage for
 * that slot and returns false, so the original handler is skipped. In every other case it returns
 * true and the game handles the pick.
 */
using CatAPI;
using HarmonyLib;

namespace StationAssistant
{
    /// <summary>允许重复物品（原版 SetStationStorage 会把同物品挤掉）。</summary>
    [HarmonyPatch]
    public static class DuplicateItemPatch
    {
        // 物流塔窗口走这条：UIStationStorage.OnItemPickerReturn → SetStationStorage 会擦掉同物品的槽。
        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIStationStorage), nameof(UIStationStorage.OnItemPickerReturn))]
        [Guard("503e7f1250016a66")]
        public static bool Station_Prefix(UIStationStorage __instance, ItemProto itemProto)
        {
            if (!Settings.AllowDuplicate || itemProto == null || __instance.station == null || !SlotStorage.IsTower(__instance.station))
            {
                return true;
            }
            int idx = __instance.index;
            if (idx < 0 || idx >= __instance.station.storage.Length)
            {
                return true;
            }
            if (!Uses(__instance.station, itemProto.ID))
            {
                return true;
            }
            StationStore cur = __instance.station.storage[idx];
            // Keeps the slot's current max, or 1 when it is 0 or below; e.g. a slot with max 0
            // gets 1. Local logic becomes Supply, and remote becomes Supply only for stellar
            // stations.
            int max = cur.max > 0 ? cur.max : 1;
            __instance.stationWindow.transport.SetStationStorage(
                __instance.station.id, idx, itemProto.ID, max,
                ELogisticStorage.Supply, __instance.station.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None,
                GameMain.mainPlayer);
            return false;
        }

        // 机仓控制面板走这条。
        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIControlPanelStationStorage), nameof(UIControlPanelStationStorage.OnItemPickerReturn))]
        [Guard("aa616b132d594380")]
        public static bool Panel_Prefix(UIControlPanelStationStorage __instance, ItemProto itemProto)
        {
            // Here station validity is checked through isStationDataValid instead of a null test.
            if (!Settings.AllowDuplicate || itemProto == null || !__instance.isStationDataValid || !SlotStorage.IsTower(__instance.station))
            {
                return true;
            }
            int idx = __instance.index;
            if (idx < 0 || idx >= __instance.station.storage.Length)
            {
                return true;
            }
            if (!Uses(__instance.station, itemProto.ID))
            {
                return true;
            }
            StationStore cur = __instance.station.storage[idx];
            int max = cur.max > 0 ? cur.max : 1;
            __instance.masterInspector.transport.SetStationStorage(
                __instance.station.id, idx, itemProto.ID, max,
                ELogisticStorage.Supply, __instance.station.isStellar ? ELogisticStorage.Supply : ELogisticStorage.None,
                GameMain.mainPlayer);
            return false;
        }

        /// <summary>
        /// Linear scan over every slot, including the one being set, so re-picking a slot's own
        /// item also takes the direct path.
        /// </summary>
        private static bool Uses(StationComponent station, int itemId)
        {
            StationStore[] s = station.storage;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i].itemId == itemId)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
