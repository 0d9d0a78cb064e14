// Stand-in for Jotunn's GUIManager: builds plain UnityEngine.UI objects (no visuals) whose buttons and
// fields work through onClick and text; only the members the plugin calls.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GameObject _front, _back;
        private static int _blocks;
        private Font _averiaSerif, _averiaSerifBold;

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The layer custom windows go on; made on first use.</summary>
        public static GameObject CustomGUIFront => _front != null ? _front : _front = new GameObject("CustomGUIFront", typeof(RectTransform));
        public static GameObject CustomGUIBack => _back != null ? _back : _back = new GameObject("CustomGUIBack", typeof(RectTransform));

        /// <summary>True while more BlockInput(true) than BlockInput(false) calls were made.</summary>
        public static bool InputBlocked => _blocks > 0;

        public static void BlockInput(bool block) => _blocks = Math.Max(0, _blocks + (block ? 1 : -1));

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);
        public Color ValheimBeige { get; } = new Color(1f, 0.889f, 0.613f, 1f);
        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock();
        public Font AveriaSerif => _averiaSerif ??= new Font { name = "AveriaSerifLibre-Regular" };
        public Font AveriaSerifBold => _averiaSerifBold ??= new Font { name = "AveriaSerifLibre-Bold" };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored here; Jotunn's CreateWoodpanel adds a drag handler
            // to the panel when draggable is true.
            var panel = Make("Woodpanel", parent, typeof(Image));
            Place(panel, anchorMin, anchorMax, position, width, height);
            return panel;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var button = Make(text, parent, typeof(Image), typeof(Button));
            Place(button, anchorMin, anchorMax, position, width, height);
            var label = Make("Text", button.transform, typeof(Text));
            Place(label, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var labelText = label.GetComponent<Text>();
            labelText.text = text;
            labelText.font = AveriaSerifBold;
            labelText.color = ValheimOrange;
            labelText.alignment = TextAnchor.MiddleCenter;
            return button;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            // This stub ignores outline, outlineColor and addContentSizeFitter; Jotunn adds an
            // Outline with outlineColor when outline is true, and a ContentSizeFitter when
            // addContentSizeFitter is true.
            var go = Make("Text", parent, typeof(Text));
            Place(go, anchorMin, anchorMax, position, width, height);
            var component = go.GetComponent<Text>();
            component.text = text;
            component.font = font;
            component.fontSize = fontSize;
            component.color = color;
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = null,
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            var go = Make("InputField", parent, typeof(Image), typeof(InputField));
            Place(go, anchorMin, anchorMax, position, width, height);
            var placeholder = Make("Placeholder", go.transform, typeof(Text)).GetComponent<Text>();
            placeholder.text = placeholderText ?? "";
            placeholder.font = AveriaSerif;
            placeholder.fontSize = fontSize;
            var shown = Make("Text", go.transform, typeof(Text)).GetComponent<Text>();
            shown.font = AveriaSerif;
            shown.fontSize = fontSize;
            var field = go.GetComponent<InputField>();
            field.textComponent = shown;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        /// <summary>
        /// "Scroll View" (ScrollRect) → "Viewport" → "Content", the content carrying a
        /// VerticalLayoutGroup; scrollbars are not made.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar,
            float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor,
            float width, float height)
        {
            var root = Make("Scroll View", parent, typeof(Image), typeof(ScrollRect));
            Place(root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            var viewport = Make("Viewport", root.transform);
            Place(viewport, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var content = Make("Content", viewport.transform, typeof(VerticalLayoutGroup));
            Place(content, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, 0f, 0f);
            var scroll = root.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            return root;
        }

        private static GameObject Make(string name, Transform parent, params Type[] components)
        {
            var types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            var go = new GameObject(name, types);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static void Place(GameObject go, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
