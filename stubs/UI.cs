// Stand-in for Unity's UI (namespace UnityEngine.UI): texts, images, buttons and input fields as
// plain components holding what the plug-in sets. Nothing is drawn; the host reads them and acts
// for the player (a click invokes onClick, typing sets text).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public sealed class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
    }

    public sealed class Button : Behaviour
    {
        public UnityEvent onClick { get; } = new UnityEvent();
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; }
    }

    public sealed class InputField : Behaviour
    {
        public enum ContentType { Standard, IntegerNumber }

        // The one field that has the keyboard, as the event system keeps it.
        private static InputField _focused;
        private string _text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public ContentType contentType { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused => _focused == this;

        /// <summary>Setting a different text, cut to the limit, fires onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                value = value ?? "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void Select() => _focused = this;
        public void ActivateInputField() => _focused = this;

        public void DeactivateInputField()
        {
            if (isFocused) _focused = null;
        }
    }
}
