/*
 * Harmony patches that make station logic handle storage beyond the first six slots.
 * UpdateNeeds_Postfix rebuilds needs with one entry per slot plus a trailing warper entry. The
 * input-slot and PickFrom patches then retry vanilla picks with six-entry chunks of needs from
 * index 6, through one thread-static buffer. The AddItem and UpdateKeepMode postfixes extend those
 * operations to the extra slots. The four Has* prefixes replace the vanilla lookup with a scan of
 * all slots once a station has more than six. Storage writes lock on the storage array, the same
 * object Resize locks on.
 */
using System;
using CatAPI;
using HarmonyLib;

namespace StationAssistant
{
    [HarmonyPatch]
    public static class StationLogicPatch
    {
        /// <summary>
        /// This is the number of needs entries vanilla reads, and also the chunk size handed to
        /// vanilla pick calls.
        /// </summary>
        private const int VanillaNeedsLength = 6;
        private const int WarperItemId = 1210;

        /// <summary>
        /// Each thread gets its own buffer, so station updates on different threads don't overwrite
        /// each other's chunk. Allocation is lazy because a field initializer would run for one
        /// thread only. The contents are valid only until the next GetNeedsChunk call on the same
        /// thread.
        /// </summary>
        [ThreadStatic] private static int[] needsChunk;

        /// <summary>
        /// Copies needs[start..start+5] into the buffer, padding past the end with 0. Returns null
        /// when no copied entry is positive, so callers skip empty chunks. For example, needs of
        /// length 10 with start 6 copies entries 6–9 followed by two zeros.
        /// </summary>
        private static int[] GetNeedsChunk(int[] needs, int start)
        {
            var chunk = needsChunk ?? (needsChunk = new int[VanillaNeedsLength]);
            var any = false;
            for (var i = 0; i < VanillaNeedsLength; i++)
            {
                var j = start + i;
                chunk[i] = j < needs.Length ? needs[j] : 0;
                any |= chunk[i] > 0;
            }

            return any ? chunk : null;
        }

        /// <summary>Vanilla reads needs[0..5] only; write extra slot needs at [6+]. Warper need goes in the last entry.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateNeeds")]
        [Guard("87833a246c679fc8")]
        public static void UpdateNeeds_Postfix(StationComponent __instance)
        {
            var store = __instance.storage;
            var slotCount = store.Length;
            // Only stations with six or more slots are rebuilt here.
            if (slotCount <= 5) return;

            lock (store)
            {
                var needs = __instance.needs;
                // The existing array is reused only if its length is exactly slotCount + 1.
                if (needs == null || needs.Length != slotCount + 1)
                    needs = new int[slotCount + 1];

                var hasVanilla = false;
                var hasExtra = false;

                // A slot with count below max contributes its itemId; a full slot, or one with
                // itemId 0, contributes 0.
                for (var i = 0; i < slotCount; i++)
                    needs[i] = store[i].count < store[i].max ? store[i].itemId : 0;

                // For example, with 8 slots, entries 0–7 are the slots, and entry 8 is
                // WarperItemId on an interstellar station with fewer than warperMaxCount warpers.
                needs[slotCount] = __instance.isStellar && __instance.warperCount < __instance.warperMaxCount
                    ? WarperItemId
                    : 0;

                for (var i = 0; i < needs.Length; i++)
                {
                    if (needs[i] == 0) continue;
                    if (i < VanillaNeedsLength)
                        hasVanilla = true;
                    else
                        hasExtra = true;
                }

                // When only entries at index 6 or later are non-zero, needs[0] becomes -1 so the
                // first six entries are not all zero.
                if (!hasVanilla && hasExtra)
                    needs[0] = -1;

                __instance.needs = needs;
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "UpdateInputSlots")]
        [Guard("0f49824d6f59bbd9")]
        public static void UpdateInputSlots_Prefix(StationComponent __instance, out long __state)
        {
            __state = 0;
            if (__instance.needs == null || __instance.needs.Length <= VanillaNeedsLength) return;
            var slots = __instance.slots;
            for (var i = 0; i < slots.Length && i < 64; i++)
                if (slots[i].dir == IODir.Input && slots[i].counter == 0 && slots[i].beltId != 0)
                    __state |= 1L << i;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateInputSlots")]
        [Guard("0f49824d6f59bbd9")]
        public static void UpdateInputSlots_Postfix(StationComponent __instance, CargoTraffic traffic, long __state)
        {
            if (__state == 0) return;
            var needs = __instance.needs;
            var slots = __instance.slots;
            var belts = traffic.beltPool;
            for (var i = 0; i < slots.Length && i < 64; i++)
            {
                if ((__state & 1L << i) == 0) continue;
                ref var slot = ref slots[i];
                // Skips slots that vanilla served during its own pass.
                if (slot.counter != 0 || slot.beltId == 0) continue;
                var path = traffic.GetCargoPath(belts[slot.beltId].segPathId);
                if (path == null) continue;
                for (var start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
                {
                    var chunk = GetNeedsChunk(needs, start);
                    if (chunk == null) continue;
                    var itemId = path.TryPickItemAtRear(chunk, out var pickedNeedIndex,
                        out var stack, out var inc);
                    if (pickedNeedIndex < 0) continue;
                    __instance.InputItem(itemId, start + pickedNeedIndex, stack, inc);
                    slot.storageIdx = start + pickedNeedIndex + 1;
                    slot.counter = 1;
                    break;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.PickFrom),
            new[] { typeof(int), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
        [Guard("c5ca122186e845f3")]
        public static void PickFrom_Entity_Postfix(PlanetFactory __instance, ref int __result,
            int entityId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
        {
            // Runs only when vanilla picked nothing and needs extends past six. It retries the
            // pick with each non-empty chunk from index 6 and keeps the first non-zero result,
            // along with that call's stack and inc.
            if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength) return;
            for (var start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
            {
                var chunk = GetNeedsChunk(needs, start);
                if (chunk == null) continue;
                __result = __instance.PickFrom(entityId, offset, filter, chunk, out stack, out inc);
                if (__result != 0) return;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlanetFactory), nameof(PlanetFactory.PickFrom),
            new[] { typeof(uint), typeof(int), typeof(int), typeof(int[]), typeof(byte), typeof(byte) },
            new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Out })]
        [Guard("fc3da46f7f47bcc2")]
        public static void PickFrom_Typed_Postfix(PlanetFactory __instance, ref int __result,
            uint ioTargetTypedId, int offset, int filter, int[] needs, ref byte stack, ref byte inc)
        {
            // Applies the same chunked retry to the overload that takes a typed target id.
            if (__result != 0 || needs == null || needs.Length <= VanillaNeedsLength) return;
            for (var start = VanillaNeedsLength; start < needs.Length; start += VanillaNeedsLength)
            {
                var chunk = GetNeedsChunk(needs, start);
                if (chunk == null) continue;
                __result = __instance.PickFrom(ioTargetTypedId, offset, filter, chunk, out stack, out inc);
                if (__result != 0) return;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "AddItem")]
        [Guard("806f415ada529868")]
        public static void AddItem_Postfix(StationComponent __instance, ref int __result,
            int itemId, int count, int inc)
        {
            var store = __instance.storage;
            // Acts only when vanilla added nothing and the station has more than six slots.
            if (__result != 0 || itemId <= 0 || store.Length <= VanillaNeedsLength) return;
            lock (store)
            {
                // Adds count and inc to the first slot from index 6 on that holds itemId, then
                // reports the whole count as taken.
                for (var i = VanillaNeedsLength; i < store.Length; i++)
                {
                    if (store[i].itemId != itemId) continue;
                    store[i].count += count;
                    store[i].inc += inc;
                    __result = count;
                    return;
                }
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StationComponent), "UpdateKeepMode")]
        [Guard("368147d80661e649")]
        public static void UpdateKeepMode_Postfix(StationComponent __instance)
        {
            var store = __instance.storage;
            // Covers slots from index 5 on.
            if (store.Length <= 5) return;
            lock (store)
            {
                for (var i = 5; i < store.Length; i++)
                {
                    ref var cell = ref store[i];
                    if (cell.keepMode <= 0 || cell.itemId <= 0) continue;
                    // keepMode 1 or 2 sets count to max / keepMode, so max 1000 with mode 2 gives
                    // 500. Higher modes empty the slot. The small addend keeps a product like
                    // 499.99998 from truncating one low.
                    cell.count = cell.keepMode <= 2 ? cell.max / cell.keepMode : 0;
                    cell.inc = cell.keepMode <= 2 ? (int)(cell.count * cell.keepIncRatio + 1e-05f) : 0;
                }
            }
        }

        /// <summary>
        /// Each of these four prefixes calls Find with its own local/supply pair. Returning false
        /// skips the vanilla method.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "HasLocalSupply")]
        [Guard("68234e7bf877386b")]
        public static bool HasLocalSupply_Prefix(StationComponent __instance, int itemId,
            int countAtLeast, ref int __result)
        {
            return Find(__instance, itemId, countAtLeast, true, true, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "HasLocalDemand")]
        [Guard("e92c52e15b73611e")]
        public static bool HasLocalDemand_Prefix(StationComponent __instance, int itemId,
            int countAtLeast, ref int __result)
        {
            return Find(__instance, itemId, countAtLeast, true, false, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "HasRemoteSupply")]
        [Guard("df30025f5d70ce61")]
        public static bool HasRemoteSupply_Prefix(StationComponent __instance, int itemId,
            int countAtLeast, ref int __result)
        {
            return Find(__instance, itemId, countAtLeast, false, true, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(StationComponent), "HasRemoteDemand")]
        [Guard("9dfdc98090d92471")]
        public static bool HasRemoteDemand_Prefix(StationComponent __instance, int itemId,
            int countAtLeast, ref int __result)
        {
            return Find(__instance, itemId, countAtLeast, false, false, ref __result);
        }

        /// <summary>
        /// With six or fewer slots, returns true so vanilla runs unchanged. Otherwise it always
        /// skips vanilla and sets result to the first slot whose item and logic match and whose
        /// amount reaches countAtLeast, or -1 if none does.
        /// </summary>
        private static bool Find(StationComponent station, int itemId, int countAtLeast,
            bool local, bool supply, ref int result)
        {
            var store = station.storage;
            if (store == null || store.Length <= VanillaNeedsLength) return true;
            result = -1;
            var want = supply ? ELogisticStorage.Supply : ELogisticStorage.Demand;
            for (var i = 0; i < store.Length; i++)
            {
                var logic = local ? store[i].localLogic : store[i].remoteLogic;
                if (store[i].itemId != itemId || logic != want) continue;
                // Supply compares count, while demand compares free space, max minus count. For
                // example, a demand slot with max 100, count 70 and countAtLeast 40 is skipped
                // because 30 < 40.
                var amount = supply ? store[i].count : store[i].max - store[i].count;
                if (amount < countAtLeast) continue;
                result = i;
                return false;
            }

            return false;
        }
    }
}
