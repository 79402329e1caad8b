/*
 * Checks a station mod end to end by building towers in a fresh game, opening their windows and
 * driving the slot button and its number dialog, then asserting on slot counts, labels, logistics
 * lookups and item picking. Treat sets the mod's options before each step, and Frames.Step runs a
 * frame wherever the UI must refresh. Open, Button, Label, Dialog and Confirm find the mod's
 * controls by their object names. Each test destroys the windows it opens.
 */
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StationAssistant.Tests
{
    public class StationTests : HostTest
    {
        [Fact]
        public void ExpandOnBuildGrowsBothKindsToTheirTargets()
        {
            var factory = NewGame();
            // The asserts below show kind 2 following the stellar target and kind 1 the planetary
            // one.
            Treat.ExpandOnBuild(true);
            Treat.AutoStellarSlots(10);
            Treat.AutoPlanetarySlots(7);
            Assert.Equal(10, Build(factory, 2).storage.Length);
            Assert.Equal(7, Build(factory, 1).storage.Length);
        }

        [Fact]
        public void ExpandOnBuildOnlyGrowsTowersUpToThirtyTwo()
        {
            var factory = NewGame();
            Treat.ExpandOnBuild(true);
            Treat.AutoPlanetarySlots(3);
            Treat.AutoStellarSlots(50);
            // Only growth: a planetary target of 3 is below the default of 4, so 4 stays. The
            // stellar target of 50 is capped at 32, and kinds 3 and 4 keep 2 and 1 slots.
            Assert.Equal(4, Build(factory, 1).storage.Length);
            Assert.Equal(32, Build(factory, 2).storage.Length);
            Assert.Equal(2, Build(factory, 3).storage.Length);
            Assert.Single(Build(factory, 4).storage);
            Treat.ExpandOnBuild(false);
            // With the option off, a kind 2 tower keeps its default of 5 slots.
            Assert.Equal(5, Build(factory, 2).storage.Length);
        }

        [Fact]
        public void ExpandOnOpenGrowsAnExistingTower()
        {
            var factory = NewGame();
            // The tower is built before the option is on, so only opening the window can grow it
            // to 8.
            var station = Build(factory, 2);
            Treat.ExpandOnOpen(true);
            Treat.AutoStellarSlots(8);
            var window = Open(factory, station);
            Assert.Equal(8, station.storage.Length);
            Object.Destroy(window.gameObject);
        }

        [Fact]
        public void SlotButtonOpensTheDialogAndSetsTheCount()
        {
            var factory = NewGame();
            var station = Build(factory, 2);
            var window = Open(factory, station);
            Assert.Equal("Slots: 5", Label(window).text);
            Assert.Equal("5", Dialog(window).transform.GetComponentInChildren<InputField>().text);
            Confirm(window, "12", "ok");
            Assert.Equal(12, station.storage.Length);
            // The label catches up only after a frame, although storage has already grown.
            Frames.Step();
            Assert.Equal("Slots: 12", Label(window).text);
            Object.Destroy(window.gameObject);
        }

        [Fact]
        public void SlotDialogClampsAndIgnoresWhatIsNoCount()
        {
            var factory = NewGame();
            var station = Build(factory, 2);
            var window = Open(factory, station);
            Confirm(window, "40", "ok");
            // The count 40 is capped at 32.
            Assert.Equal(32, station.storage.Length);
            station.storage[2].itemId = 1001;
            // The item placed in slot 2 does not stop the shrink. A count of 0 still leaves one
            // slot.
            Confirm(window, "0", "ok");
            Assert.Single(station.storage);
            Confirm(window, "abc", "ok");
            // Neither text that is no number nor the cancel button changes the single slot.
            // Afterwards no dialog object is left in the scene.
            Confirm(window, "9", "cancel");
            Assert.Single(station.storage);
            Assert.Null(GameObject.Find("station-assistant-pop-number"));
            // Once Chinese is on, the label switches to its localized text on the next frame.
            Localization.isZHCN = true;
            Frames.Step();
            Assert.Equal("槽位数目 : 1", Label(window).text);
            Object.Destroy(window.gameObject);
        }

        [Fact]
        public void SlotCountKeepsWhatLogisticsAddWhileTheResizeWaits()
        {
            var factory = NewGame();
            var station = Build(factory, 2);
            station.storage[0].itemId = 1001;
            var window = Open(factory, station);
            var resize = new Thread(() => Confirm(window, "12", "ok"));
            // The test holds the storage array's lock, so the resize thread blocks on it. The item
            // input runs inside that wait. If the resize copied storage before taking the lock,
            // the 7 items would be lost.
            lock (station.storage)
            {
                resize.Start();
                // Waits up to 5000 ms until the resize thread is blocked, so the input surely
                // lands before the copy.
                Assert.True(SpinWait.SpinUntil(() => resize.ThreadState == ThreadState.WaitSleepJoin, 5000));
                station.InputItem(1001, 0, 7, 0);
            }

            resize.Join();
            Assert.Equal(12, station.storage.Length);
            Assert.Equal(7, station.storage[0].count);
            Object.Destroy(window.gameObject);
        }

        [Fact]
        public void SlotButtonHidesWhenOffAndOnCollectors()
        {
            var factory = NewGame();
            var window = Open(factory, Build(factory, 2));
            Treat.ManualSlotButton(false);
            Frames.Step();
            Assert.False(Button(window).gameObject.activeSelf);
            Object.Destroy(window.gameObject);
            Treat.ManualSlotButton(true);
            window = Open(factory, Build(factory, 3));
            Assert.Null(Button(window));
            Object.Destroy(window.gameObject);
        }

        [Fact]
        public void LogisticsReachTheSlotsBeyondSix()
        {
            var factory = NewGame();
            var station = Tower(factory, 10);
            station.warperMaxCount = 50;
            for (var i = 0; i < 10; i++)
                station.storage[i] = new StationStore { itemId = 1001 + i, max = 100, count = i < 6 ? 100 : 0 };
            station.UpdateNeeds();
            // Slots past six show up in needs by their item ids, and the array has one more entry
            // after the ten slots.
            Assert.Equal(new[] { -1, 0, 0, 0, 0, 0, 1007, 1008, 1009, 1010, 1210 }, station.needs);

            factory.cargoTraffic.beltPool[1].segPathId = 1;
            factory.cargoTraffic.pathPool[1] = new CargoPath { rearItemId = 1009 };
            station.slots[0] = new SlotData { dir = IODir.Input, beltId = 1 };
            // The belt's path carries item 1009, so one item lands in storage[8]. The slot records
            // storageIdx 9, which is the storage index plus one.
            station.UpdateInputSlots(factory.cargoTraffic);
            Assert.Equal(1, station.storage[8].count);
            Assert.Equal(9, station.slots[0].storageIdx);

            var source = Build(factory, 2);
            source.storage[0] = new StationStore { itemId = 1009, count = 5, max = 100 };
            // The source holds 5 of item 1009. Each PickFrom call, with the int id or the uint id,
            // takes a stack of 1, leaving 3.
            Assert.Equal(1009, factory.PickFrom(source.entityId, 0, 0, station.needs, out var stack, out _));
            Assert.Equal(1, stack);
            Assert.Equal(1009, factory.PickFrom((uint)source.entityId, 0, 0, station.needs, out _, out _));
            Assert.Equal(3, source.storage[0].count);
        }

        [Fact]
        public void AddItemAndKeepModeFillExtraSlots()
        {
            var station = Tower(NewGame(), 10);
            station.storage[7] = new StationStore { itemId = 1008, max = 100 };
            station.storage[6] = new StationStore { itemId = 1007, max = 5000, keepMode = 2, keepIncRatio = 0.5f };
            Assert.Equal(3, station.AddItem(1008, 3, 1));
            Assert.Equal(3, station.storage[7].count);
            // An item that no slot holds is refused, and AddItem returns 0.
            Assert.Equal(0, station.AddItem(1999, 3, 1));
            station.UpdateKeepMode();
            // keepMode 2 fills half of max 5000, giving 2500. Inc follows keepIncRatio 0.5 of that
            // count, giving 1250.
            Assert.Equal(2500, station.storage[6].count);
            Assert.Equal(1250, station.storage[6].inc);
        }

        [Fact]
        public void SupplyAndDemandLookUpsFindExtraSlots()
        {
            var station = Tower(NewGame(), 10);
            station.storage[9] = new StationStore
            {
                itemId = 1010, count = 40, max = 100,
                localLogic = ELogisticStorage.Supply, remoteLogic = ELogisticStorage.Demand
            };
            // Supply is found for up to the 40 held. Remote demand is found up to max minus count,
            // which is 60. One past each limit returns -1.
            Assert.Equal(9, station.HasLocalSupply(1010, 40));
            Assert.Equal(9, station.HasRemoteDemand(1010, 60));
            Assert.Equal(-1, station.HasLocalSupply(1010, 41));
            Assert.Equal(-1, station.HasRemoteDemand(1010, 61));
            // Lookups whose logic type does not match the slot's setting return -1.
            Assert.Equal(-1, station.HasLocalDemand(1010, 1));
            Assert.Equal(-1, station.HasRemoteSupply(1010, 1));
        }

        [Fact]
        public void DuplicateItemsKeepBothSlotsUnlessSwitchedOff()
        {
            var factory = NewGame();
            var station = Build(factory, 2);
            var item = LDB.items.Select(2103);
            station.storage[0].itemId = 2103;
            var window = Open(factory, station);
            var slot = window.gameObject.AddComponent<UIStationStorage>();
            slot.stationWindow = window;
            slot.station = station;
            slot.index = 3;
            // Slot 0 already holds 2103, yet picking it for slot 3 here and slot 4 from the
            // control panel row both succeed.
            slot.OnItemPickerReturn(item);
            var inspector = new GameObject("inspector", typeof(RectTransform)).AddComponent<UIControlPanelStationInspector>();
            inspector.transport = factory.transport;
            var row = inspector.gameObject.AddComponent<UIControlPanelStationStorage>();
            row.masterInspector = inspector;
            row.SetData(factory, station, 4);
            row.OnItemPickerReturn(item);
            Assert.Equal(new[] { 2103, 0, 0, 2103, 2103 }, System.Array.ConvertAll(station.storage, s => s.itemId));

            // Binding the same section and key returns the plugin's entry, so this toggles the
            // live setting. It is set back to true afterwards for the other tests.
            var allow = Plugin.Instance.Config.Bind("Items", "AllowDuplicateItems", true, "");
            allow.Value = false;
            slot.index = 1;
            slot.OnItemPickerReturn(item);
            allow.Value = true;
            // With duplicates off, picking 2103 for slot 1 clears every other slot holding it.
            Assert.Equal(new[] { 0, 2103, 0, 0, 0 }, System.Array.ConvertAll(station.storage, s => s.itemId));
            Object.Destroy(window.gameObject);
            Object.Destroy(inspector.gameObject);
        }

        private static UIStationWindow Open(PlanetFactory factory, StationComponent station)
        {
            var window = new GameObject("Station Window", typeof(RectTransform)).AddComponent<UIStationWindow>();
            window.factory = factory;
            window.transport = factory.transport;
            window.stationId = station.id;
            // Fields must be set before OnStationIdChange, and one frame lets the mod add its
            // button.
            window.OnStationIdChange();
            Frames.Step();
            return window;
        }

        private static Transform Button(UIStationWindow window)
        {
            // Returns null when the mod added no button, as on collectors.
            return window.windowTrans.Find("station-assistant-set-slots");
        }

        private static Text Label(UIStationWindow window)
        {
            return Button(window).GetComponentInChildren<Text>();
        }

        private static GameObject Dialog(UIStationWindow window)
        {
            Button(window).GetComponent<Button>().onClick.Invoke();
            // The popup is found by its global name after the click, so only one popup can be open
            // at a time.
            return GameObject.Find("station-assistant-pop-number");
        }

        private static void Confirm(UIStationWindow window, string text, string button)
        {
            var dialog = Dialog(window);
            dialog.transform.GetComponentInChildren<InputField>().text = text;
            // The button name picks a child of the popup's "panel" node, such as "ok" or "cancel".
            dialog.transform.Find("panel").Find(button).GetComponent<Button>().onClick.Invoke();
        }
    }
}
