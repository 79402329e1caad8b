/*
 * Builds a small number-entry dialog entirely from code: an overlay canvas holding a panel with
 * two labels, an input field, and OK and Cancel buttons. Show first removes any dialog still open,
 * found by its fixed GameObject name. OK hands the field's text to the caller's callback, while
 * Cancel only destroys the dialog. Box places every element by its center inside its parent.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace StationAssistant
{
    // 自己长一个输入数字的小对话框: 标题、说明、输入栏、确定和取消; 同一时间只留一个。
    internal static class PopNumber
    {
        /// <summary>
        /// Name used to find a dialog that is still open, so only one is ever shown.
        /// </summary>
        private const string DialogName = "station-assistant-pop-number";

        internal static void Show(string title, string initial, string description,
            InputField.ContentType contentType, Action<string> onConfirm)
        {
            // A dialog left open is replaced by the new one.
            Close();
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            // Its own overlay canvas, so the dialog draws above the game's windows.
            GameObject root = new GameObject(DialogName, typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // The panel is 320 by 170 at the canvas center, so its half-height is 85. The title at
            // +60, the description at +30, the field at -10 and the buttons at -58 therefore stack
            // from top to bottom inside it.
            RectTransform panel = Box(root.transform, "panel", new Vector2(0f, 0f), new Vector2(320f, 170f),
                typeof(RectTransform), typeof(Image));
            panel.GetComponent<Image>().color = new Color(0.16f, 0.28f, 0.38f, 0.95f);
            Label(panel, font, title, 16, new Vector2(0f, 60f));
            Label(panel, font, description, 13, new Vector2(0f, 30f));

            RectTransform fieldRect = Box(panel, "input", new Vector2(0f, -10f), new Vector2(200f, 28f),
                typeof(RectTransform), typeof(Image), typeof(InputField));
            fieldRect.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
            InputField field = fieldRect.GetComponent<InputField>();
            field.textComponent = Label(fieldRect, font, initial, 14, Vector2.zero);
            field.contentType = contentType;
            field.text = initial;

            // OK reads the field before the dialog goes, then hands the text on.
            MakeButton(panel, font, "ok", (string)CatAPI.Lang.En("OK").ZhCN("确定"), -60f, () =>
            {
                string text = field.text;
                Close();
                onConfirm(text);
            });
            MakeButton(panel, font, "cancel", (string)CatAPI.Lang.En("Cancel").ZhCN("取消"), 60f, Close);
        }

        private static void Close()
        {
            // GameObject.Find returns one active object with this name, so each call removes at
            // most one dialog. Destroy takes effect at the end of the frame.
            GameObject open = GameObject.Find(DialogName);
            if (open != null)
            {
                UnityEngine.Object.Destroy(open);
            }
        }

        /// <summary>
        /// Centering the anchors and pivot makes position an offset from the parent's center and
        /// size the actual width and height. The components must include RectTransform, or the cast
        /// fails.
        /// </summary>
        private static RectTransform Box(Transform parent, string name, Vector2 position, Vector2 size, params Type[] components)
        {
            GameObject go = new GameObject(name, components);
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return rt;
        }

        private static Text Label(RectTransform parent, Font font, string content, int fontSize, Vector2 position)
        {
            // Each label is 16 narrower than its parent and 24 high: 304 wide in the panel, 184 in
            // the field and 80 on a button.
            Text text = Box(parent, "t", position, new Vector2(parent.sizeDelta.x - 16f, 24f),
                typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.color = Color.white;
            // Labels ignore raycasts so clicks reach the field and buttons below them.
            text.raycastTarget = false;
            text.text = content;
            return text;
        }

        private static void MakeButton(RectTransform parent, Font font, string name, string label, float x, UnityAction onClick)
        {
            // OK at -60 and Cancel at +60, each 96 wide, span -108..-12 and 12..108, which leaves
            // a gap of 24 between them.
            RectTransform rt = Box(parent, name, new Vector2(x, -58f), new Vector2(96f, 28f),
                typeof(RectTransform), typeof(Image), typeof(Button));
            rt.GetComponent<Image>().color = new Color(0.62f, 0.84f, 1f, 0.55f);
            rt.GetComponent<Button>().onClick.AddListener(onClick);
            Label(rt, font, label, 14, Vector2.zero);
        }
    }
}
