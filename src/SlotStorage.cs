/*
 * Decides whether a StationComponent is a planetary or interstellar logistics tower, then grows or
 * shrinks its storage array. Collectors are excluded first. The kind comes from the entity's model
 * in its owning factory: the model ranges of items 2104 and 2103 are checked first, then the
 * prefab flags. If the factory or entity can't be found, station.isStellar decides. ExpandIfNeeded
 * and SetCount both end in Resize, which swaps in new storage and priority-lock arrays under a
 * lock on the old storage array.
 */
using System;

namespace StationAssistant
{
    /// <summary>Logistics tower slot management (planetary / interstellar only).</summary>
    internal static class SlotStorage
    {
        /// <summary>
        /// Both item ids are looked up in LDB.items to get the model ranges that IsVanillaItemModel
        /// checks.
        /// </summary>
        internal const int PlanetaryItemId = 2103;
        internal const int StellarItemId = 2104;
        /// <summary>Vanilla save / UI fixed prefix.</summary>
        internal const int VanillaKeep = 6;

        internal static bool IsCollectorOrVeinCollector(StationComponent station)
        {
            return station != null && (station.isCollector || station.isVeinCollector);
        }

        /// <summary>
        /// Logistics tower kind from prefab model vs item 2104/2103 only.
        /// false = not a tower; true = tower, stellar output through <paramref name="stellar"/>.
        /// </summary>
        internal static bool TryGetLogisticsTowerKind(StationComponent station, out bool stellar)
        {
            stellar = false;
            // A null storage or any collector means not a tower, and stellar stays false.
            if (station == null || station.storage == null || IsCollectorOrVeinCollector(station)) return false;

            var factory = FindFactory(station);
            // Without a factory or an entityId inside the entity pool, the model can't be read, so
            // the station's own isStellar flag decides the kind.
            if (factory == null || station.entityId <= 0 || station.entityId >= factory.entityPool.Length)
                return Fallback(station, out stellar);

            var modelIndex = factory.entityPool[station.entityId].modelIndex;
            var prefab = LDB.models.Select(modelIndex)?.prefabDesc;
            // Collector prefabs are rejected here even when the station's own flags did not mark
            // them as collectors.
            if (prefab != null && (prefab.isCollectStation || prefab.isVeinCollector)) return false;

            // The model ranges are checked before prefab.isStation, so a model inside item 2104's
            // range counts as interstellar whatever the prefab flags say.
            if (IsVanillaItemModel(modelIndex, StellarItemId))
            {
                stellar = true;
                return true;
            }

            if (IsVanillaItemModel(modelIndex, PlanetaryItemId))
            {
                stellar = false;
                return true;
            }

            if (prefab != null && prefab.isStation)
            {
                stellar = prefab.isStellarStation;
                return true;
            }

            // Reached when the model is neither a known tower model nor a station prefab; the
            // station is still reported as a tower.
            return Fallback(station, out stellar);
        }

        /// <summary>
        /// Always reports a tower, with the kind taken from isStellar.
        /// </summary>
        private static bool Fallback(StationComponent station, out bool stellar)
        {
            stellar = station.isStellar;
            return true;
        }

        /// <summary>
        /// Searches in order: the planet matching planetId, then the local planet's factory, then
        /// every loaded factory. The planetId match is returned without an ownership check, but the
        /// last two must pass Owns. Returns null when there is no game data or nothing matches.
        /// </summary>
        private static PlanetFactory FindFactory(StationComponent station)
        {
            var data = GameMain.data;
            if (data == null) return null;

            if (station.planetId > 0)
            {
                var planet = data.galaxy?.PlanetById(station.planetId);
                var factory = planet?.factory;
                if (factory != null) return factory;
            }

            var local = data.localPlanet?.factory;
            if (Owns(local, station)) return local;

            if (data.factories != null)
            {
                // Bounded by both factoryCount and the array length, so the loop never indexes
                // past the array.
                for (var i = 0; i < data.factoryCount && i < data.factories.Length; i++)
                    if (Owns(data.factories[i], station)) return data.factories[i];
            }

            return null;
        }

        private static bool Owns(PlanetFactory factory, StationComponent station)
        {
            if (factory == null || factory.transport == null || factory.transport.stationPool == null)
                return false;
            var pool = factory.transport.stationPool;
            // Uses reference equality, so a different station object at the same id does not
            // count.
            return station.id > 0 && station.id < pool.Length && pool[station.id] == station;
        }

        /// <summary>
        /// True when modelIndex lies in [ModelIndex, ModelIndex + ModelCount) for the item. For
        /// example, ModelIndex 50 with ModelCount 2 accepts 50 and 51.
        /// </summary>
        private static bool IsVanillaItemModel(int modelIndex, int itemId)
        {
            var item = LDB.items.Select(itemId);
            if (item == null || item.ModelCount < 1) return false;
            return modelIndex >= item.ModelIndex && modelIndex < item.ModelIndex + item.ModelCount;
        }

        /// <summary>Any logistics tower (planetary / interstellar).</summary>
        internal static bool IsTower(StationComponent station)
        {
            return TryGetLogisticsTowerKind(station, out _);
        }

        /// <summary>
        /// Returns -1 for non-towers, or when the matching setting is -1; otherwise a value from 0
        /// to 32.
        /// </summary>
        internal static int AutoTarget(StationComponent station)
        {
            if (!TryGetLogisticsTowerKind(station, out var stellar)) return -1;
            return stellar ? Settings.AutoStellar : Settings.AutoPlanetary;
        }

        /// <summary>
        /// onBuild picks which setting gates the call. Expansion only grows storage: a station with
        /// 8 slots and a target of 6 keeps 8, and a target of 0 never resizes.
        /// </summary>
        internal static void ExpandIfNeeded(StationComponent station, bool onBuild)
        {
            if (onBuild ? !Settings.ExpandOnBuild : !Settings.ExpandOnOpen) return;
            if (!IsTower(station)) return;
            var target = AutoTarget(station);
            if (target < 0) return;
            // storage is non-null here because IsTower rejects a null storage.
            if (station.storage.Length >= target) return;
            Resize(station, target);
        }

        /// <summary>Resize storage; removed slots are cleared on transport. Priority locks reset. 1–32 effective.</summary>
        internal static void SetCount(PlanetFactory factory, StationComponent station, int count)
        {
            if (!IsTower(station) || factory == null) return;
            // Clamped to 1–32; for example, 0 becomes 1 and 40 becomes 32.
            if (count < 1) count = 1;
            if (count > Settings.MaxSlots) count = Settings.MaxSlots;
            if (count == station.storage.Length) return;

            if (count < station.storage.Length)
            {
                // Each dropped slot is reset through the transport from the highest index down.
                // This happens before Resize, while those indexes still exist in storage.
                for (var i = station.storage.Length - 1; i >= count; i--)
                {
                    factory.transport.SetStationStorage(
                        station.id, i, 0, 0,
                        ELogisticStorage.None, ELogisticStorage.None,
                        GameMain.mainPlayer);
                }
            }

            Resize(station, count);
        }

        /// <summary>
        /// Existing slots keep their index and contents. New trailing slots and locks start at
        /// default values, and dropped ones are discarded. A null priorityLocks becomes a default
        /// array of the new length.
        /// </summary>
        internal static void Resize(StationComponent station, int count)
        {
            // Both arrays are copied and swapped under a lock on the old storage array, the same
            // object the logic patches lock on, so no change made meanwhile is lost.
            lock (station.storage)
            {
                var store = new StationStore[count];
                Array.Copy(station.storage, store, Math.Min(station.storage.Length, count));

                var locks = new StationPriorityLock[count];
                if (station.priorityLocks != null)
                    Array.Copy(station.priorityLocks, locks, Math.Min(station.priorityLocks.Length, count));

                // Locks are assigned before storage.
                station.priorityLocks = locks;
                station.storage = store;
            }
        }
    }
}
