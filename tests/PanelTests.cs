/*
 * Drives the station plugin's UI changes through stepped frames. One test regrows the hover
 * panel's icon array to thirty-two. The others page a station inspector's storage rows five at a
 * time with keys, the wheel and arrow buttons. Each paging test builds a station in a fresh game
 * and points the one shared inspector at it. It then reads the page back from the active rows and
 * from the label on the chrome object found by name.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StationAssistant.Tests
{
    public class PanelTests : HostTest
    {
        private const string Chrome = "station-assistant-cpanel-page";

        [Fact]
        public void HoverIconsGrowToThirtyTwoWithHiddenClones()
        {
            var info = new GameObject("brief").AddComponent<UIEntityBriefInfo>();
            Assert.Equal(32, info.icons.Length);
            // Cutting the array to six makes the next frame regrow it: the six kept icons plus
            // twenty-six hidden clones that share the first icon's parent, all distinct.
            info.icons = info.icons.Take(6).ToArray();
            info.icons[0].visible = true;
            Frames.Step();
            Assert.Equal(32, info.icons.Length);
            Assert.All(info.icons.Skip(6), icon =>
            {
                Assert.False(icon.visible);
                Assert.Same(info.icons[0].transform.parent, icon.transform.parent);
            });
            Assert.Equal(32, info.icons.Distinct().Count());

            // With no icon to clone from, the array is still lengthened to thirty-two, but every
            // slot stays null.
            info.icons = new UIIconCountInc[6];
            Frames.Step();
            Assert.Equal(32, info.icons.Length);
            Assert.All(info.icons, Assert.Null);
            Object.Destroy(info.gameObject);
        }

        [Fact]
        public void ControlPanelPagesTwelveSlotsFiveAtATime()
        {
            var factory = NewGame();
            var inspector = Inspect(factory, Tower(factory, 12));
            Assert.Equal("1/3", PageLabel());
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Rows(inspector));

            // At five a page, page two starts at slot 5, and the last page starts at 12 - 5 = 7
            // rather than 10, so it overlaps and still shows five rows.
            Press(KeyCode.PageDown);
            Assert.Equal(new[] { 5, 6, 7, 8, 9 }, Rows(inspector));
            Press(KeyCode.PageDown);
            Assert.Equal(new[] { 7, 8, 9, 10, 11 }, Rows(inspector));
            Assert.Equal("3/3", PageLabel());
            Press(KeyCode.PageDown);
            Assert.Equal("3/3", PageLabel());
            inspector.gameObject.SetActive(false);
        }

        [Fact]
        public void WheelTurnsOnePageAndArrowsStopAtTheEnds()
        {
            var factory = NewGame();
            var inspector = Inspect(factory, Tower(factory, 12));
            Input.mousePosition = new Vector3(200f, 630f, 0f);
            Input.mouseScrollDelta = new Vector2(0f, -1f);
            // Twenty frames of wheel-down over the panel, one second of unscaled time in all, move
            // only one page.
            for (var i = 0; i < 20; i++)
            {
                Time.unscaledTime += 0.05f;
                Frames.Step();
            }
            Input.mouseScrollDelta = Vector2.zero;
            Input.mousePosition = new Vector3(-10f, 0f, 0f);
            Frames.Step();
            Assert.Equal("2/3", PageLabel());

            // From page two, the first next reaches the last page and the second changes nothing;
            // prev then returns to page two.
            Arrow("next");
            Arrow("next");
            Assert.Equal(new[] { 7, 8, 9, 10, 11 }, Rows(inspector));
            Arrow("prev");
            Assert.Equal(new[] { 5, 6, 7, 8, 9 }, Rows(inspector));

            inspector.currentTabPanel = EUIControlPanelStationPanel.Setting;
            Frames.Step();
            Assert.Null(GameObject.Find(Chrome));
            inspector.gameObject.SetActive(false);
        }

        [Fact]
        public void FiveSlotsAreNotPagedAndTheDeliveryGroupSitsBelowFiveRows()
        {
            var factory = NewGame();
            var inspector = Inspect(factory, Build(factory, 2));
            // Five slots fit one page, so no paging chrome is found.
            Assert.Null(GameObject.Find(Chrome));
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Rows(inspector));
            Assert.Equal(-374f, inspector.deliveryGroupRectTransform.anchoredPosition.y);
            inspector.gameObject.SetActive(false);
        }

        private static UIControlPanelStationInspector panel;

        private static UIControlPanelStationInspector Inspect(PlanetFactory factory, StationComponent station)
        {
            // The game has one inspector, and the page label is built once under it.
            panel = panel ?? new GameObject("inspector", typeof(RectTransform)).AddComponent<UIControlPanelStationInspector>();
            // Earlier tests leave the inspector inactive, so it is switched back on every time.
            panel.gameObject.SetActive(true);
            panel.currentTabPanel = EUIControlPanelStationPanel.Storage;
            panel.transport = factory.transport;
            panel.stationId = station.id;
            panel.OnStationIdChange();
            // One frame is stepped so the page shown for the new station can be read.
            Frames.Step();
            return panel;
        }

        private static int[] Rows(UIControlPanelStationInspector inspector)
        {
            return inspector.storageUIs.Where(r => r.gameObject.activeSelf).Select(r => r.index).ToArray();
        }

        private static string PageLabel()
        {
            // Throws when the chrome is absent or inactive, since GameObject.Find only returns
            // active objects.
            return GameObject.Find(Chrome).transform.Find("label").GetComponent<Text>().text;
        }

        private static void Press(KeyCode key)
        {
            // Input.keysDown is cleared at the end of each Frames.Step, so the key is down for
            // this one frame only.
            Input.keysDown.Add(key);
            Frames.Step();
        }

        private static void Arrow(string name)
        {
            // Invokes the button's listeners directly, without any pointer input.
            GameObject.Find(Chrome).transform.Find(name).GetComponent<Button>().onClick.Invoke();
        }
    }
}
