// Stand-in for TextMeshPro's UI text and input field (TMPro); not the real package. Text is kept as
// data and never drawn; the input field keeps its character limit and raises onValueChanged.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles
    {
        /// <summary>
        /// Bold is this enum's zero, so a text whose fontStyle is never set reads as Bold. In
        /// TextMeshPro, zero is Normal and Bold is 1.
        /// </summary>
        Bold
    }

    public enum TextAlignmentOptions
    {
        Capline,
        CaplineLeft,
        CaplineRight
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Ellipsis
    }

    /// <summary>
    /// A blank placeholder font.
    /// </summary>
    public class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : MaskableGraphic
    {
        public string text { get; set; } = "";

        public TMP_FontAsset font { get; set; }

        public float fontSize { get; set; } = 36f;

        public FontStyles fontStyle { get; set; }

        public TextAlignmentOptions alignment { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; }

        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string _text = "";

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        public SelectionEvent onSelect { get; set; } = new SelectionEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public Graphic placeholder { get; set; }

        /// <summary>
        /// 0 means no limit.
        /// </summary>
        public int characterLimit { get; set; }

        /// <summary>
        /// Focus here only means being the event system's selected object. In TextMeshPro, a
        /// selected field counts as focused only once it has been activated for typing.
        /// </summary>
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;

        public string text
        {
            get { return _text; }
            set
            {
                string limited = value ?? "";
                if (characterLimit > 0 && limited.Length > characterLimit)
                {
                    limited = limited.Substring(0, characterLimit);
                }

                if (limited != _text)
                {
                    _text = limited;
                    onValueChanged.Invoke(limited);
                }
            }
        }
    }
}
