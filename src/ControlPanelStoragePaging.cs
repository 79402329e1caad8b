/*
 * Splits a station's storage rows in the control panel inspector into pages of five. A prefix on
 * the row's SetData shifts each requested row index by the current page's start, so row i shows
 * slot start+i. A per-frame postfix on the inspector reads PageUp/PageDown, the mouse wheel and
 * the arrow buttons, clamps the page, re-sends rows through Rebind and updates a page label. Page
 * numbers are stored per station object. The inspector, row array and label are static, so only
 * one paged inspector is tracked at a time. Opening a station also moves the delivery group below
 * the visible rows.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using CatAPI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace StationAssistant
{
    /// <summary>控制面板机仓物品「分页滚动」。</summary>
    [HarmonyPatch]
    public static class ControlPanelStoragePaging
    {
        /// <summary>
        /// Rows per page. It is also the number of rows kept active and the row count used to place
        /// the delivery group.
        /// </summary>
        internal const int ControlPageSize = 5;

        // ---- 反射缓存 ----
        private static FieldInfo storageUIsField;
        private static FieldInfo stationField;
        private static FieldInfo factoryField;
        /// <summary>
        /// Set on the first EnsureFields call, so a failed reflection lookup is not retried every
        /// frame; the fields stay null and paging stays off.
        /// </summary>
        private static bool fieldsTried;

        // ---- UI 运行态 ----
        private static UIControlPanelStationInspector lastInspector;
        /// <summary>
        /// Together with lastInspector, holds the inspector and row array from the latest frame
        /// that showed more than one page; Step and CursorOverPagingArea act on these.
        /// </summary>
        private static UIControlPanelStationStorage[] lastUis;
        private static Text pageLabel;
        /// <summary>
        /// Root of the page indicator and its two arrow buttons, built once by EnsureChrome and
        /// afterwards only shown or hidden.
        /// </summary>
        private static RectTransform chrome;
        /// <summary>
        /// Last nonzero wheel delta that turned a page; the same delta is ignored until a frame
        /// with no wheel input resets this to zero.
        /// </summary>
        private static float lastWheel;
        /// <summary>
        /// Unscaled time before which wheel input cannot turn another page, set 0.15 s after each
        /// wheel turn.
        /// </summary>
        private static float nextPageTime;

        /// <summary>
        /// LastStationId starts at -1, so the first update for a station always resets Page to 0.
        /// </summary>
        private sealed class PageState
        {
            public int Page;
            public int LastStationId = -1;
        }

        /// <summary>
        /// Keyed by the station object itself, so an entry lives only as long as that object is
        /// reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<StationComponent, PageState> states =
            new ConditionalWeakTable<StationComponent, PageState>();

        /// <summary>
        /// True only while scroll paging is on, a multi-page inspector was recorded and is active
        /// in the hierarchy, and the mouse is over one of its active rows.
        /// </summary>
        internal static bool CursorOverPagingArea()
        {
            if (!Settings.ControlScroll || lastInspector == null || lastUis == null)
            {
                return false;
            }
            if (!lastInspector.gameObject.activeInHierarchy)
            {
                return false;
            }
            return MouseOverAny(lastUis);
        }

        // ---- SetData 前缀 ----
        [HarmonyPrefix]
        [HarmonyPatch(typeof(UIControlPanelStationStorage), nameof(UIControlPanelStationStorage.SetData))]
        [Guard("61111e7e94b232ee")]
        public static void SetData_Prefix(StationComponent __1, ref int __2)
        {
            // __1 is the station and __2 the row index passed by reference; stations with five or
            // fewer slots are left unchanged.
            if (!Settings.ControlScroll || __1 == null)
            {
                return;
            }
            int total = CountOf(__1);
            if (total <= ControlPageSize)
            {
                return;
            }
            int start = Pages.Start(StateOf(__1).Page, total, ControlPageSize);
            // Example: if the page starts at slot 5, row 2 maps to slot 7. A shifted index at or
            // past the slot count is discarded and the row keeps its original index.
            int actual = start + __2;
            if (actual < total)
            {
                __2 = actual;
            }
        }

        // ---- 打开机仓时修正数据栏 rect ----
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIControlPanelStationInspector), nameof(UIControlPanelStationInspector.OnStationIdChange))]
        [Guard("2e0ac06ebe9e0453")]
        public static void OnStationIdChange_Postfix(UIControlPanelStationInspector __instance)
        {
            if (!Settings.ControlScroll || __instance.deliveryGroupRectTransform == null)
            {
                return;
            }
            var transport = __instance.transport;
            // The station is taken from the pool only when stationId is between 1 and pool length
            // minus 1; otherwise nothing is moved.
            var station = (transport != null && __instance.stationId > 0 && __instance.stationId < transport.stationPool.Length)
                ? transport.stationPool[__instance.stationId]
                : null;
            // Collectors are skipped, matching CountOf, which gives them no paged rows.
            if (station == null || station.storage == null || station.isCollector || station.isVeinCollector)
            {
                return;
            }
            // Example: 8 slots with 30-unit rows give visible = 5 and y = -144 - 5 * 36 = -324, so
            // the delivery group sits below five rows instead of eight.
            int visible = Mathf.Min(station.storage.Length, ControlPageSize);
            float h = ((RectTransform)__instance.storageUIPrefab.transform).sizeDelta.y;
            RectTransform rt = __instance.deliveryGroupRectTransform;
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, -144f - visible * (h + 6f));
        }

        // ---- 每帧：换页后重新下发 ----
        [HarmonyPostfix]
        [HarmonyPatch(typeof(UIControlPanelStationInspector), "_OnUpdate")]
        [Guard("b89aade680ae7db9")]
        public static void OnUpdate_Postfix(UIControlPanelStationInspector __instance)
        {
            // If a reflected field is missing, paging stays off and the indicator is hidden.
            if (!Settings.ControlScroll || !EnsureFields())
            {
                Hide();
                return;
            }
            // Leaving the storage tab forgets the inspector, so Step and CursorOverPagingArea stop
            // acting on it.
            if (__instance.currentTabPanel != EUIControlPanelStationPanel.Storage)
            {
                lastInspector = null;
                Hide();
                return;
            }
            // Both values come from private fields looked up once in EnsureFields.
            var station = stationField.GetValue(__instance) as StationComponent;
            var uis = storageUIsField.GetValue(__instance) as UIControlPanelStationStorage[];
            if (station == null || uis == null || uis.Length == 0)
            {
                Hide();
                return;
            }

            int total = CountOf(station);
            // A result of one page or fewer means no paging, so the indicator is hidden and the
            // inspector is forgotten.
            int pages = Pages.Count(total, ControlPageSize);
            if (pages <= 1)
            {
                lastInspector = null;
                Hide();
                return;
            }
            lastInspector = __instance;
            lastUis = uis;

            // 池子大于每页条数时把多余槽位藏掉。
            for (int i = ControlPageSize; i < uis.Length; i++)
            {
                if (uis[i] != null && uis[i].gameObject.activeSelf)
                {
                    uis[i].gameObject.SetActive(false);
                }
            }

            var state = StateOf(station);
            // State belongs to the station object; if the same object now carries a different id,
            // paging restarts at the first page.
            if (state.LastStationId != station.id)
            {
                state.LastStationId = station.id;
                state.Page = 0;
            }

            // Keys take priority over the wheel. The wheel counts only while the mouse is over an
            // active row.
            int delta = 0;
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                delta = 1;
            }
            else if (Input.GetKeyDown(KeyCode.PageUp))
            {
                delta = -1;
            }
            else if (MouseOverAny(uis))
            {
                // A wheel turn pages once: a repeated identical delta is ignored until a zero
                // frame clears lastWheel, and turns within 0.15 s of the last one are dropped. A
                // positive delta (scrolling up) goes back a page.
                float wheel = Input.mouseScrollDelta.y;
                if (wheel == 0f)
                {
                    lastWheel = 0f;
                }
                else if (wheel != lastWheel && Time.unscaledTime >= nextPageTime)
                {
                    lastWheel = wheel;
                    nextPageTime = Time.unscaledTime + 0.15f;
                    delta = wheel > 0f ? -1 : 1;
                }
            }
            if (delta != 0)
            {
                // Key and wheel steps are clamped to 0..pages-1, and Rebind runs only when the
                // page actually changes. Example: PageDown on the last of 3 pages gives 3, which
                // is clamped to 2, so nothing is re-sent.
                int next = state.Page + delta;
                if (next < 0)
                {
                    next = 0;
                }
                if (next >= pages)
                {
                    next = pages - 1;
                }
                if (next != state.Page)
                {
                    state.Page = next;
                    Rebind(__instance, station, uis);
                }
            }

            // The label is built on first need and rewritten every frame as the 1-based page over
            // the page count, e.g. 2/3.
            EnsureChrome(__instance, uis);
            if (pageLabel != null)
            {
                pageLabel.text = (state.Page + 1) + "/" + pages;
            }
            if (chrome != null && !chrome.gameObject.activeSelf)
            {
                chrome.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Calls SetData on rows 0..4 with their row index, which SetData_Prefix turns into the
        /// page's slot. Rows with no slot on this page, and rows past the fifth, are hidden.
        /// Nothing happens if the inspector has no factory.
        /// </summary>
        private static void Rebind(UIControlPanelStationInspector inspector, StationComponent station, UIControlPanelStationStorage[] uis)
        {
            if (!(factoryField.GetValue(inspector) is PlanetFactory planet))
            {
                return;
            }
            int total = CountOf(station);
            int start = Pages.Start(StateOf(station).Page, total, ControlPageSize);
            for (int i = 0; i < uis.Length; i++)
            {
                if (uis[i] == null)
                {
                    continue;
                }
                if (i < ControlPageSize && start + i < total)
                {
                    if (!uis[i].gameObject.activeSelf)
                    {
                        uis[i].gameObject.SetActive(true);
                    }
                    uis[i].SetData(planet, station, i);
                }
                else if (uis[i].gameObject.activeSelf)
                {
                    uis[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Collectors count as zero slots so they never page; a null storage array also gives zero.
        /// </summary>
        private static int CountOf(StationComponent station)
        {
            if (station.isCollector || station.isVeinCollector)
            {
                return 0;
            }
            return station.storage == null ? 0 : station.storage.Length;
        }

        /// <summary>
        /// Returns the station's state, adding a page-0 entry on first use.
        /// </summary>
        private static PageState StateOf(StationComponent station)
        {
            if (!states.TryGetValue(station, out PageState s))
            {
                s = new PageState();
                states.Add(station, s);
            }
            return s;
        }

        /// <summary>
        /// Looks up the three private inspector fields once and reports whether all were found;
        /// later calls only report that cached result.
        /// </summary>
        private static bool EnsureFields()
        {
            if (fieldsTried)
            {
                return storageUIsField != null && stationField != null && factoryField != null;
            }
            fieldsTried = true;
            Type t = typeof(UIControlPanelStationInspector);
            storageUIsField = AccessTools.Field(t, "storageUIs");
            stationField = AccessTools.Field(t, "station");
            factoryField = AccessTools.Field(t, "factory");
            return storageUIsField != null && stationField != null && factoryField != null;
        }

        // ---- 鼠标判定（canvas camera 可能为 null，走 ScreenSpaceOverlay 口径）----
        private static bool MouseOverAny(UIControlPanelStationStorage[] uis)
        {
            for (int i = 0; i < uis.Length; i++)
            {
                if (uis[i] == null || !uis[i].gameObject.activeInHierarchy)
                {
                    continue;
                }
                var rt = uis[i].transform as RectTransform;
                if (rt != null && MouseOver(rt))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool MouseOver(RectTransform rect)
        {
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // Other render modes use the canvas's worldCamera for the hit test.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
        }

        // ---- 页码指示 ----
        private static void EnsureChrome(UIControlPanelStationInspector inspector, UIControlPanelStationStorage[] uis)
        {
            // Built once; later calls return at once, so the indicator stays under the inspector
            // it was first created in.
            if (chrome != null)
            {
                return;
            }
            if (uis.Length == 0 || uis[0] == null)
            {
                return;
            }
            var content = inspector.transform as RectTransform;
            if (content == null)
            {
                return;
            }
            // Borrows the font of the first row's Text, inactive children included; CreateLabel
            // falls back to the built-in Arial font when there is none.
            Text proto = uis[0].GetComponentInChildren<Text>(true);
            Font font = proto != null ? proto.font : null;

            var go = new GameObject("station-assistant-cpanel-page", typeof(RectTransform));
            go.transform.SetParent(content, false);
            chrome = (RectTransform)go.transform;
            // Anchored at the inspector's top centre, 8 units down, 140 by 24.
            chrome.anchorMin = new Vector2(0.5f, 1f);
            chrome.anchorMax = new Vector2(0.5f, 1f);
            chrome.pivot = new Vector2(0.5f, 1f);
            chrome.anchoredPosition = new Vector2(0f, -8f);
            chrome.sizeDelta = new Vector2(140f, 24f);

            pageLabel = CreateLabel(chrome, font);
        }

        private static Text CreateLabel(RectTransform parent, Font font)
        {
            // The arrows sit 48 units left and right of centre. The arrows and the label are all
            // moved down by twice the arrow height (20, so -40).
            GameObject left = Arrow(parent, font, true);
            RectTransform leftRt = left.GetComponent<RectTransform>();
            leftRt.anchoredPosition = new Vector2(-48f, -leftRt.sizeDelta.y * 2f);

            GameObject right = Arrow(parent, font, false);
            RectTransform rightRt = right.GetComponent<RectTransform>();
            rightRt.anchoredPosition = new Vector2(48f, -rightRt.sizeDelta.y * 2f);

            var go = new GameObject("label", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(60f, 22f);
            rt.anchoredPosition = new Vector2(0f, -rightRt.sizeDelta.y*2f);

            Text text = go.GetComponent<Text>();
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.text = "1/1";
            text.font = font != null ? font : Resources.GetBuiltinResource<Font>("Arial.ttf");
            // 13 * 1.4 = 18.2, rounded up to 19.
            text.fontSize = Mathf.CeilToInt(13 * 1.4f);
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(0.75f, 0.88f, 1f, 0.95f);
            // The label takes no raycasts, so it does not catch clicks in its area.
            text.raycastTarget = false;
            return text;
        }

        private static GameObject Arrow(RectTransform parent, Font font, bool left)
        {
            // Each arrow is a button: the left one calls Step(-1) and the right one Step(+1). Its
            // child text fills the button and takes no raycasts.
            var btnGo = new GameObject(left ? "prev" : "next",
                typeof(RectTransform), typeof(Image), typeof(Button));
            btnGo.transform.SetParent(parent, false);
            var rt = (RectTransform)btnGo.transform;
            rt.sizeDelta = new Vector2(22f, 20f);
            btnGo.GetComponent<Image>().color = new Color(0.62f, 0.84f, 1f, 0.55f);
            btnGo.GetComponent<Button>().onClick.AddListener(() => Step(left ? -1 : 1));

            var tgo = new GameObject("t", typeof(RectTransform), typeof(Text));
            tgo.transform.SetParent(btnGo.transform, false);
            RectTransform tr = (RectTransform)tgo.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero;
            tr.offsetMax = Vector2.zero;
            Text t = tgo.GetComponent<Text>();
            t.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            t.fontSize = 14;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = Color.white;
            t.raycastTarget = false;
            t.text = left ? "<" : ">";
            return btnGo;
        }

        /// <summary>
        /// Arrow clicks act on the last recorded inspector. Unlike keys and wheel, a step outside
        /// 0..pages-1 is ignored instead of clamped.
        /// </summary>
        private static void Step(int delta)
        {
            if (lastInspector == null || !EnsureFields())
            {
                return;
            }
            var station = stationField.GetValue(lastInspector) as StationComponent;
            var uis = storageUIsField.GetValue(lastInspector) as UIControlPanelStationStorage[];
            if (station == null || uis == null)
            {
                return;
            }
            PageState state = StateOf(station);
            int pages = Pages.Count(CountOf(station), ControlPageSize);
            int next = state.Page + delta;
            if (next < 0 || next >= pages || next == state.Page)
            {
                return;
            }
            state.Page = next;
            Rebind(lastInspector, station, uis);
        }

        /// <summary>
        /// Only hides the indicator; page state and the recorded inspector are left as they are.
        /// </summary>
        private static void Hide()
        {
            if (chrome != null && chrome.gameObject.activeSelf)
            {
                chrome.gameObject.SetActive(false);
            }
        }
    }
}
