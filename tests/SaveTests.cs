/*
 * Checks saving through the DSPModSave companion plugin, taken from the chainloader and used
 * through IModCanSave. Saving trims a tower's storage to six slots in GameSave's copy, while the
 * live station keeps its full array. The companion's exported bytes, imported into a fresh station
 * that holds the trimmed copy, bring back the cut slots and priority locks. Import leaves a
 * station alone when the entity id or the blob's first byte differs.
 */
using System.IO;
using BepInEx.Bootstrap;
using crecheng.DSPModSave;
using Xunit;

namespace StationAssistant.Tests
{
    public class SaveTests : HostTest
    {
        private static IModCanSave Companion
        {
            get { return (IModCanSave)Chainloader.PluginInfos[ModSaveBridge.CompanionGuid].Instance; }
        }

        [Fact]
        public void SaveKeepsSixSlotsAndImportPutsTheRestBack()
        {
            var station = Tower(NewGame(), 10);
            // Slots 6 to 9 get distinct values, so the arrays match only if all four cut slots are
            // restored.
            for (var i = 6; i < 10; i++)
            {
                station.storage[i] = new StationStore
                {
                    itemId = 1000 + i, count = 10 + i, inc = i, max = 100, keepMode = 1, keepIncRatio = 0.25f,
                    localLogic = ELogisticStorage.Supply, remoteLogic = ELogisticStorage.Demand
                };
            }
            station.priorityLocks[8] = new StationPriorityLock { priorityIndex = 2, lockTick = 3 };
            var live = station.storage;
            GameSave.AutoSave();
            Assert.Equal(6, GameSave.savedStorage[0].Length);
            GameSave.SaveCurrentGame("test");
            Assert.Equal(6, GameSave.savedStorage[0].Length);
            // Neither AutoSave nor SaveCurrentGame replaces the live array.
            Assert.Same(live, station.storage);
            var blob = Export();

            var loaded = Build(NewGame(), 2);
            loaded.storage = GameSave.savedStorage[0];
            // The import must turn these six empty locks back into the original's, including the
            // one at slot 8.
            loaded.priorityLocks = new StationPriorityLock[6];
            Companion.Import(new BinaryReader(new MemoryStream(blob)));
            Assert.Equal(live, loaded.storage);
            Assert.Equal(station.priorityLocks, loaded.priorityLocks);
        }

        [Fact]
        public void ImportLeavesTowersAloneOnAnotherVersionOrBuilding()
        {
            var station = Tower(NewGame(), 8);
            GameSave.SaveCurrentGame("test");
            var blob = Export();

            var loaded = Build(NewGame(), 2);
            loaded.storage = GameSave.savedStorage[0];
            // An entity id that differs from the saved tower's leaves the loaded tower at six
            // slots.
            loaded.entityId = 7;
            Companion.Import(new BinaryReader(new MemoryStream(blob)));
            Assert.Equal(6, loaded.storage.Length);
            loaded.entityId = station.entityId;
            // The same holds when the blob's first byte is changed to 2, even though the entity id
            // matches again.
            blob[0] = 2;
            Companion.Import(new BinaryReader(new MemoryStream(blob)));
            Assert.Equal(6, loaded.storage.Length);

            // After IntoOtherSave, the export is eight bytes, whatever was saved before.
            Companion.IntoOtherSave();
            Assert.Equal(new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }, Export());
        }

        private static byte[] Export()
        {
            var stream = new MemoryStream();
            Companion.Export(new BinaryWriter(stream));
            return stream.ToArray();
        }
    }
}
