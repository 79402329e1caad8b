/*
 * Adds a button to the top-right of the station window that shows a tower's slot count and opens a
 * number dialog to change it. Ensure is the entry point. It reads the station behind the window
 * and hides the button when the setting is off or the station is not a tower. If the button
 * already exists, it refreshes the label and layout; otherwise it builds the button, copying
 * sprite, font and size from the window's station-setting tab button where one is present. On
 * click, Open reads the station again and passes the entered number to SlotStorage.SetCount.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace StationAssistant
{
    // 照着站点设置那个按钮的底图和字体自己长一个按钮; 没找着样板就用固定底色。
    internal static class ManualSlotButton
    {
        private const string ButtonName = "station-assistant-set-slots";

        /// <summary>
        /// Can run on every window refresh: the button is found by name under windowTrans, so it is
        /// built once per window and reused after that.
        /// </summary>
        internal static void Ensure(UIStationWindow window)
        {
            if (window == null || window.windowTrans == null)
            {
                return;
            }
            Transform existing = window.windowTrans.Find(ButtonName);
            bool tower = false;
            int slots = 0;
            // stationId is bounds-checked before the pool is indexed; id 0 or an out-of-range id
            // leaves tower false, which hides the button.
            if (window.transport != null && window.stationId > 0
                && window.stationId < window.transport.stationPool.Length)
            {
                StationComponent station = window.transport.stationPool[window.stationId];
                tower = SlotStorage.IsTower(station);
                if (tower)
                {
                    slots = station.storage.Length;
                }
            }
            if (!Settings.ManualSlotButton || !tower)
            {
                if (existing != null)
                {
                    existing.gameObject.SetActive(false);
                }
                return;
            }
            // Reuse path: the label is rewritten on each call so it follows the station now shown,
            // and the layout is applied again in case the sample button's size changed.
            if (existing != null)
            {
                existing.gameObject.SetActive(true);
                ApplyLayout((RectTransform)existing, window);
                Text label = existing.GetComponentInChildren<Text>();
                if (label != null)
                {
                    label.text = SlotButtonText(slots);
                    label.color = Color.white;
                }
                return;
            }
            UIButton sampleButton = window.stationSettingTabBtn;
            Image sampleImage = sampleButton != null ? sampleButton.GetComponent<Image>() : null;
            Text sampleText = sampleButton != null ? sampleButton.GetComponentInChildren<Text>(true) : null;
            // Falls back to the title text's font; if neither is found the label gets a null font.
            Font font = sampleText != null ? sampleText.font
                : window.titleText != null ? window.titleText.font : null;
            GameObject buttonObject = new GameObject(ButtonName, new Type[]
            {
                typeof(RectTransform),
                typeof(Image),
                typeof(Button)
            });
            // worldPositionStays is false so the object takes local coordinates under the window
            // instead of keeping world coordinates.
            buttonObject.transform.SetParent(window.windowTrans, false);
            Image image = buttonObject.GetComponent<Image>();
            if (sampleImage != null && sampleImage.sprite != null)
            {
                image.sprite = sampleImage.sprite;
                image.type = sampleImage.type;
                image.color = sampleImage.color;
            }
            else
            {
                image.color = new Color(0.16f, 0.28f, 0.38f, 0.9f);
            }
            // The click handler keeps this window.
            buttonObject.GetComponent<Button>().onClick.AddListener(() => Open(window));
            GameObject labelObject = new GameObject("t", new Type[]
            {
                typeof(RectTransform),
                typeof(Text)
            });
            labelObject.transform.SetParent(buttonObject.transform, false);
            // Anchors from 0 to 1 with zero offsets stretch the label over the whole button.
            RectTransform rect = (RectTransform)labelObject.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Text text = labelObject.GetComponent<Text>();
            text.font = font;
            text.fontSize = sampleText != null ? sampleText.fontSize : 13;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.white;
            // The label does not take raycasts, so clicks reach the button beneath it.
            text.raycastTarget = false;
            text.text = SlotButtonText(slots);
            ApplyLayout((RectTransform)buttonObject.transform, window);
        }

        // 尺寸照原生设置按钮, 没有就用默认值; 靠右上角摆。
        private static void ApplyLayout(RectTransform rt, UIStationWindow window)
        {
            RectTransform sample = window.stationSettingTabBtn != null
                ? window.stationSettingTabBtn.transform as RectTransform : null;
            // A sample size of 1 or less counts as not yet laid out; for example, a 0x0 sample
            // gives 132 by 26, and the button height becomes 26 * 1.3 = 33.8.
            float width = sample != null && sample.rect.width > 1f ? sample.rect.width : 132f;
            float height = sample != null && sample.rect.height > 1f ? sample.rect.height : 26f;
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(width, height * 1.3f);
            // Anchors and pivot sit at the top-right corner, so this is an inset: 16 to the left
            // of the right edge and height + 18 below the top, for example 44 down when height is
            // 26.
            rt.anchoredPosition = new Vector2(-16f, -(height + 18f));
        }

        private static string SlotButtonText(int count)
        {
            // Lang pairs an English and a Chinese string, and the cast yields the one to show.
            return (string)CatAPI.Lang.En("Slots: " + count.ToString()).ZhCN("槽位数目 : " + count.ToString());
        }

        private static string DialogTitle()
        {
            return (string)CatAPI.Lang.En("Set slot count").ZhCN("设置槽位数目");
        }

        private static void Open(UIStationWindow window)
        {
            // The station is read from the window at click time, not at build time.
            if (window.transport == null || window.stationId <= 0)
            {
                return;
            }
            StationComponent station = window.transport.stationPool[window.stationId];
            if (!SlotStorage.IsTower(station))
            {
                return;
            }
            // The current length seeds both the input field and the hint line.
            int current = station.storage.Length;
            PopNumber.Show(DialogTitle(), current.ToString(),
                (string)CatAPI.Lang.En(string.Format("Item kinds this station can hold. Current: {0}", current))
                    .ZhCN(string.Format("物流塔可容纳的物品数种类，目前为{0}", current)),
                InputField.ContentType.IntegerNumber,
                text =>
                {
                    int value;
                    // Text that is not an integer leaves the station unchanged; any parsed
                    // integer, including zero or a negative, goes to SlotStorage.SetCount as it
                    // is.
                    if (!int.TryParse(text.Trim(), out value))
                    {
                        return;
                    }
                    SlotStorage.SetCount(window.factory, station, value);
                });
        }
    }
}
