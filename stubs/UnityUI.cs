/*
 * Stand-in for Unity's UI (canvas and scaler, images, buttons, scroll views, events) and TextMeshPro.
 * Components keep the state that the plug-in sets; buttons run their listeners when clicked; a text's preferred
 * width grows with its length and font size. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>Screen pixels per canvas unit, as the scaler on the same object sets it.</summary>
        public float scaleFactor => GetComponent<CanvasScaler>() is { uiScaleMode: CanvasScaler.ScaleMode.ScaleWithScreenSize } scaler
            ? MathF.Pow(2, float.Lerp(MathF.Log2(Screen.width / scaler.referenceResolution.x),
                MathF.Log2(Screen.height / scaler.referenceResolution.y), scaler.matchWidthOrHeight))
            : 1;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var listener in listeners.ToArray()) listener(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var listener in listeners.ToArray()) listener(arg0); }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    public sealed class GraphicRaycaster : Behaviour { }
    public sealed class RectMask2D : Behaviour { }

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool fillCenter { get; set; } = true;
        public float pixelsPerUnitMultiplier { get; set; } = 1;
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor;
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public class Selectable : Behaviour
    {
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
    }

    public sealed class Button : Selectable
    {
        public sealed class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new();
    }

    public sealed class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; }
        public void StopMovement() { }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { MidlineLeft, Center, MidlineRight }
    public enum FontStyles { Normal, Bold }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { NoWrap, Normal }

    /// <summary>Also the blank placeholder of the game's font.</summary>
    public sealed class TMP_FontAsset : Object { }

    public static class TMP_Settings
    {
        /// <summary>The stand-in ships no default font asset.</summary>
        public static TMP_FontAsset defaultFontAsset => null;
    }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>About half an em a character, one line high.</summary>
        public Vector2 GetPreferredValues(string value) => new(value.Length * fontSize * .55f, fontSize * 1.25f);
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum LineType { SingleLine, MultiLineSubmit }
        public sealed class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public SubmitEvent onEndEdit { get; } = new();

        /// <summary>No edit is ever in progress between frames here: an edit starts and ends within one call.</summary>
        public bool isFocused => false;

        public string text
        {
            get => textComponent?.text ?? "";
            set => textComponent.text = value;
        }

        public void SetTextWithoutNotify(string value) => text = value;
    }
}

namespace StandIn
{
    using System.Linq;
    using System.Text;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>What the overlay shows, read off the live UI objects, and clicks and edits on it.</summary>
    public static class Overlay
    {
        private static IEnumerable<Transform> Below(Transform parent)
        {
            for (var i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (!child.gameObject.activeSelf) continue;
                yield return child;
                foreach (var grandchild in Below(child)) yield return grandchild;
            }
        }

        /// <summary>
        /// The visible texts and row icons of a panel in the order they were made, a line per row (items of one row stand
        /// at one height), each left to right. Rows that the panel would scroll into view are listed too.
        /// </summary>
        public static IEnumerable<List<(Vector3 At, string Text, Transform Item)>> Rows(Transform panel)
        {
            var row = new List<(Vector3 At, string Text, Transform Item)>();
            foreach (var item in Below(panel))
            {
                var text = item.GetComponent<TextMeshProUGUI>()?.text ?? (item.gameObject.name == "SpellIcon" ? "[icon]" : "");
                if (text.Length == 0) continue;
                var at = Center(item);
                if (row.Count > 0 && Math.Abs(row[0].At.y - at.y) > 4)
                {
                    yield return row.OrderBy(i => i.At.x).ToList();
                    row = new();
                }
                row.Add((at, text, item));
            }
            if (row.Count > 0) yield return row.OrderBy(i => i.At.x).ToList();
        }

        private static Vector3 Center(Transform item) => ((RectTransform)item).TransformPoint(((RectTransform)item).rect.center);

        public static IEnumerable<Transform> Panels() =>
            Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.gameObject.activeInHierarchy).SelectMany(c => Below(c.transform).Where(p => p.parent == c.transform));

        /// <summary>Each visible panel and its rows, a line a row; a row's visible spell icon shows as [icon].</summary>
        public static string Show()
        {
            var text = new StringBuilder();
            foreach (var panel in Panels())
            {
                text.AppendLine($"[{panel.gameObject.name}]");
                foreach (var row in Rows(panel)) text.AppendLine("  " + string.Join(" | ", row.Select(item => item.Text)));
            }
            return text.ToString();
        }

        /// <summary>Ends an edit of the visible input field with the text.</summary>
        public static void Type(string value)
        {
            var field = Resources.FindObjectsOfTypeAll<TMP_InputField>().First(f => f.gameObject.activeInHierarchy);
            field.text = value;
            field.onEndEdit.Invoke(value);
        }

        /// <summary>
        /// The button that shows the label; else the button on the row whose title is the label, and with a trailing + or −,
        /// that stepper button.
        /// </summary>
        public static void Click(string label)
        {
            var rows = Panels().SelectMany(Rows).ToList();
            Button Of((Vector3 At, string Text, Transform Item) item) => item.Item.parent.GetComponent<Button>();
            var button = rows.SelectMany(row => row).Where(item => item.Text == label).Select(Of).FirstOrDefault(b => b != null);
            if (button == null)
            {
                var step = label.Length > 2 && label[^2] == ' ' && "+-−".Contains(label[^1]) ? label[^1] : ' ';
                var title = step == ' ' ? label : label[..^2];
                var row = rows.First(r => r.Any(item => item.Text == title && Of(item) == null));
                var buttons = row.Select(Of).Where(b => b != null).ToList();
                button = step == '+' ? buttons.Last() : buttons.First();
            }
            button.onClick.Invoke();
        }
    }
}
