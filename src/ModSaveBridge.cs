/*
 * Keeps tower slots beyond the sixth out of the normal save and carries them in a separate binary
 * blob. Before a manual or auto save, Shrink copies each tower's slots from index 6 onward into
 * the held list and swaps in six-slot arrays. After the save, RestoreLive puts the original arrays
 * back. Export writes the tails from the latest Shrink. On load, Import reads a blob and rebuilds
 * each tower's longer arrays through Restore. held is the state shared by these calls, and
 * IntoOtherSave empties it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace StationAssistant
{
    // 和 DSPModSave 借底座: 塔上第 6 格以后的格子另存一份。
    // 存档时把塔的第 7 格起复制下来、截回 6 格交给存档, 存档落完再接回去。
    // 读档时由 Import 把这些格子接回对应的塔上。
    [HarmonyPatch]
    public static class ModSaveBridge
    {
        internal const string DspModSaveGuid = "crecheng.DSPModSave";
        internal const string CompanionGuid = "com.jalnomex.dsp.stationassistant.modsave";

        /// <summary>
        /// All three must hold: the setting, plus both plugins loaded. Otherwise Shrink and Import
        /// do nothing, and saves keep full-length arrays.
        /// </summary>
        internal static bool Active
        {
            get
            {
                return Settings.SaveExtraSlots && Chainloader.PluginInfos.ContainsKey(DspModSaveGuid)
                    && Chainloader.PluginInfos.ContainsKey(CompanionGuid);
            }
        }

        /// <summary>
        /// Checked by Import; a blob with any other version is skipped whole.
        /// </summary>
        private const int BlobVersion = 1;
        private const int BaseSlots = 6;
        /// <summary>
        /// Cap applied on load, so any tail entries past 26 are lost.
        /// </summary>
        private const int MaxSlots = 32;

        public static void Export(BinaryWriter writer)
        {
            writer.Write(BlobVersion);
            // A first pass counts non-empty tails so the reader knows how many records follow.
            int records = 0;
            for (int i = 0; i < held.Count; i++)
            {
                if (held[i].Tail != null && held[i].Tail.Length > 0)
                {
                    records++;
                }
            }
            writer.Write(records);
            for (int i = 0; i < held.Count; i++)
            {
                Held h = held[i];
                if (h.Tail == null || h.Tail.Length == 0 || h.Station == null)
                {
                    continue;
                }
                // Record layout is planet id, station id, entity id, slot count, then eight ints
                // and two bytes per slot. This is the same order Import reads them.
                writer.Write(h.PlanetId);
                writer.Write(h.Station.id);
                writer.Write(h.Station.entityId);
                writer.Write(h.Tail.Length);
                for (int j = 0; j < h.Tail.Length; j++)
                {
                    TailSlot t = h.Tail[j];
                    writer.Write(t.ItemId);
                    writer.Write(t.Count);
                    writer.Write(t.Inc);
                    writer.Write(t.LocalLogic);
                    writer.Write(t.RemoteLogic);
                    writer.Write(t.Max);
                    writer.Write(t.KeepMode);
                    writer.Write(t.KeepInc);
                    writer.Write(t.PriorityIndex);
                    writer.Write(t.LockTick);
                }
            }
        }

        public static void Import(BinaryReader reader)
        {
            if (!Active)
            {
                return;
            }
            // On a version mismatch, nothing after the version int is read.
            if (reader.ReadInt32() != BlobVersion)
            {
                return;
            }
            int count = reader.ReadInt32();
            GameData data = GameMain.data;
            for (int i = 0; i < count; i++)
            {
                int planetId = reader.ReadInt32();
                int stationId = reader.ReadInt32();
                int entityId = reader.ReadInt32();
                int n = reader.ReadInt32();
                TailSlot[] tail = new TailSlot[n];
                for (int j = 0; j < n; j++)
                {
                    tail[j] = new TailSlot
                    {
                        ItemId = reader.ReadInt32(),
                        Count = reader.ReadInt32(),
                        Inc = reader.ReadInt32(),
                        LocalLogic = reader.ReadInt32(),
                        RemoteLogic = reader.ReadInt32(),
                        Max = reader.ReadInt32(),
                        KeepMode = reader.ReadInt32(),
                        KeepInc = reader.ReadInt32(),
                        PriorityIndex = reader.ReadByte(),
                        LockTick = reader.ReadByte()
                    };
                }
                // Each record is applied as soon as it is read; Restore drops records that match
                // no suitable station.
                Restore(data, planetId, stationId, entityId, tail);
            }
        }

        public static void IntoOtherSave()
        {
            // Emptying held means a later Export writes no tails captured for a different save.
            held.Clear();
        }

        /// <summary>
        /// The prefix shrinks the arrays before the game writes, so the game's own save sees only
        /// six slots per tower.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameSave), "SaveCurrentGame")]
        [CatAPI.Guard("642a7f58031c1335")]
        public static void SaveCurrentGame_Prefix()
        {
            Shrink();
        }

        /// <summary>
        /// Priority.Last puts this postfix after the other postfixes on SaveCurrentGame, so the
        /// full arrays stay detached until those have run.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameSave), "SaveCurrentGame")]
        [HarmonyPriority(Priority.Last)]
        [CatAPI.Guard("642a7f58031c1335")]
        public static void SaveCurrentGame_Postfix()
        {
            RestoreLive();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(GameSave), "AutoSave")]
        [CatAPI.Guard("1b2c479f0b09b60d")]
        public static void AutoSave_Prefix()
        {
            Shrink();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameSave), "AutoSave")]
        [HarmonyPriority(Priority.Last)]
        [CatAPI.Guard("1b2c479f0b09b60d")]
        public static void AutoSave_Postfix()
        {
            RestoreLive();
        }

        private static void Shrink()
        {
            // Cleared first, so arrays from an earlier save are never put back onto stations.
            held.Clear();
            if (!Active || GameMain.data?.factories == null)
            {
                return;
            }
            GameData data = GameMain.data;
            for (int fi = 0; fi < data.factoryCount; fi++)
            {
                PlanetFactory factory = data.factories[fi];
                PlanetTransport transport = factory?.transport;
                if (transport?.stationPool == null)
                {
                    continue;
                }
                // Index 0 is skipped and only ids below stationCursor are scanned; an entry whose
                // id differs from its index is ignored.
                for (int id = 1; id < transport.stationCursor; id++)
                {
                    StationComponent station = transport.stationPool[id];
                    if (station == null || station.id != id || station.storage == null
                        || station.storage.Length <= BaseSlots
                        || !SlotStorage.IsTower(station))
                    {
                        continue;
                    }
                    // For example, a 10-slot tower gives n = 4, copying storage[6] to storage[9].
                    int n = station.storage.Length - BaseSlots;
                    TailSlot[] tail = new TailSlot[n];
                    for (int i = 0; i < n; i++)
                    {
                        StationStore s = station.storage[BaseSlots + i];
                        // When the lock array is missing or too short, default lock values are
                        // recorded.
                        StationPriorityLock p = station.priorityLocks != null
                            && BaseSlots + i < station.priorityLocks.Length
                            ? station.priorityLocks[BaseSlots + i]
                            : default(StationPriorityLock);
                        // keepIncRatio becomes a fixed-point int scaled by 100000 and truncated:
                        // 0.5 is stored as 50000, and Restore multiplies by 0.00001 to get it
                        // back.
                        tail[i] = new TailSlot
                        {
                            ItemId = s.itemId,
                            Count = s.count,
                            Inc = s.inc,
                            LocalLogic = (int)s.localLogic,
                            RemoteLogic = (int)s.remoteLogic,
                            Max = s.max,
                            KeepMode = s.keepMode,
                            KeepInc = (int)(s.keepIncRatio * 100000f),
                            PriorityIndex = p.priorityIndex,
                            LockTick = p.lockTick
                        };
                    }
                    // The original arrays are held by reference so RestoreLive can reattach them
                    // as they were, tail included.
                    held.Add(new Held
                    {
                        Station = station,
                        PlanetId = factory.planetId,
                        Storage = station.storage,
                        Locks = station.priorityLocks,
                        Tail = tail
                    });
                    // The head arrays hold slots 0 to 5 only; the station keeps them until the
                    // save postfix runs.
                    StationStore[] head = new StationStore[BaseSlots];
                    Array.Copy(station.storage, head, BaseSlots);
                    StationPriorityLock[] headLocks = new StationPriorityLock[BaseSlots];
                    if (station.priorityLocks != null)
                    {
                        Array.Copy(station.priorityLocks, headLocks,
                            Math.Min(station.priorityLocks.Length, BaseSlots));
                    }
                    station.storage = head;
                    station.priorityLocks = headLocks;
                }
            }
        }

        private static void RestoreLive()
        {
            for (int i = 0; i < held.Count; i++)
            {
                Held h = held[i];
                if (h.Station != null)
                {
                    // Reattaches the exact arrays taken in Shrink. held is not cleared here, so
                    // its tails remain available to Export.
                    h.Station.storage = h.Storage;
                    h.Station.priorityLocks = h.Locks;
                }
            }
        }

        private static void Restore(GameData data, int planetId, int stationId, int entityId, TailSlot[] tail)
        {
            if (data?.galaxy == null || tail == null || tail.Length == 0)
            {
                return;
            }
            PlanetFactory factory = data.galaxy.PlanetById(planetId)?.factory;
            StationComponent[] pool = factory?.transport?.stationPool;
            if (pool == null || stationId <= 0 || stationId >= pool.Length)
            {
                return;
            }
            StationComponent station = pool[stationId];
            // Both station id and entity id must match the record, so a record is ignored if
            // another station now sits at that index.
            if (station == null || station.id != stationId || station.entityId != entityId
                || station.storage == null)
            {
                return;
            }
            // Only a station loaded with exactly six slots is extended; any other length drops the
            // record.
            if (station.storage.Length != BaseSlots)
            {
                return;
            }
            // For example, a 30-slot tail gives want = 36, which is capped to 32; then n = 26 and
            // the last four tail entries are not restored.
            int want = BaseSlots + tail.Length;
            if (want > MaxSlots)
            {
                want = MaxSlots;
            }
            // The first six slots are copied from the loaded station; lock entries beyond those
            // copied keep default values.
            StationStore[] store = new StationStore[want];
            Array.Copy(station.storage, store, BaseSlots);
            StationPriorityLock[] locks = new StationPriorityLock[want];
            if (station.priorityLocks != null)
            {
                Array.Copy(station.priorityLocks, locks,
                    Math.Min(station.priorityLocks.Length, BaseSlots));
            }
            int n = Math.Min(want - BaseSlots, tail.Length);
            for (int i = 0; i < n; i++)
            {
                TailSlot t = tail[i];
                store[BaseSlots + i] = new StationStore
                {
                    itemId = t.ItemId,
                    count = t.Count,
                    inc = t.Inc,
                    localLogic = (ELogisticStorage)t.LocalLogic,
                    remoteLogic = (ELogisticStorage)t.RemoteLogic,
                    max = t.Max,
                    keepMode = t.KeepMode,
                    keepIncRatio = t.KeepInc * 0.00001f
                };
                locks[BaseSlots + i] = new StationPriorityLock
                {
                    priorityIndex = t.PriorityIndex,
                    lockTick = t.LockTick
                };
            }
            // Both arrays are replaced together so storage and locks have the same length.
            station.storage = store;
            station.priorityLocks = locks;
        }

        /// <summary>
        /// Shared by Shrink, Export, RestoreLive and IntoOtherSave; it holds one entry per tower
        /// shrunk in the latest save.
        /// </summary>
        private static readonly List<Held> held = new List<Held>();

        /// <summary>
        /// A station together with its original full-length arrays and the copied tail.
        /// </summary>
        private sealed class Held
        {
            public StationComponent Station;
            public int PlanetId;
            public StationStore[] Storage;
            public StationPriorityLock[] Locks;
            public TailSlot[] Tail;
        }

        /// <summary>
        /// A flat copy of one slot, with the enums and the float stored as ints, matching the blob
        /// layout field for field.
        /// </summary>
        private struct TailSlot
        {
            public int ItemId;
            public int Count;
            public int Inc;
            public int LocalLogic;
            public int RemoteLogic;
            public int Max;
            public int KeepMode;
            public int KeepInc;
            public byte PriorityIndex;
            public byte LockTick;
        }
    }
}
