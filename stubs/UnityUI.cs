// Stand-in for Unity's UI layout and uGUI (RectTransform, Canvas, UnityEngine.UI, UnityEngine.Events,
// UnityEngine.EventSystems); not the real engine. The anchor math is real; nothing is drawn, and clicks
// and selection come from the host.
using System.Collections.Generic;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public Vector2 anchoredPosition { get; set; }

        /// <summary>
        /// The rectangle around the pivot: a root canvas covers the scaled screen; otherwise the size
        /// is the anchors' share of the parent's size plus sizeDelta.
        /// </summary>
        public Rect rect
        {
            get
            {
                Vector2 size;
                Canvas canvas = GetComponent<Canvas>();

                if (canvas != null && !(parent is RectTransform))
                {
                    float scale = canvas.ScaleFactor;
                    size = new Vector2(Screen.width / scale, Screen.height / scale);
                }
                else
                {
                    Vector2 parentSize = parent is RectTransform p ? p.rect.size : Vector2.zero;
                    size = Vector2.Scale(anchorMax - anchorMin, parentSize) + sizeDelta;
                }

                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// The pivot's place in the parent's rectangle, measured from the parent's pivot.
        /// </summary>
        public Vector3 localPosition
        {
            get
            {
                if (!(parent is RectTransform p))
                {
                    return Vector3.zero;
                }

                Rect area = p.rect;
                float x = area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x) + anchoredPosition.x;
                float y = area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y) + anchoredPosition.y;
                return new Vector3(x, y, 0f);
            }
        }

        /// <summary>
        /// The lower-left corner relative to the lower-left anchor.
        /// </summary>
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 move = value - offsetMin;
                sizeDelta -= move;
                anchoredPosition += Vector2.Scale(move, Vector2.one - pivot);
            }
        }

        /// <summary>
        /// The upper-right corner relative to the upper-right anchor.
        /// </summary>
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 move = value - offsetMax;
                sizeDelta += move;
                anchoredPosition += Vector2.Scale(move, pivot);
            }
        }

        /// <summary>
        /// The rectangle in screen pixels, measured from the screen's lower-left corner.
        /// </summary>
        internal Rect ScreenRect()
        {
            Vector2 pivotAt = Vector2.zero;
            RectTransform at = this;

            for (; at.parent is RectTransform up; at = up)
            {
                pivotAt += at.localPosition;
            }

            // The root's lower-left corner is the screen's.
            pivotAt -= at.rect.min;
            Canvas canvas = at.GetComponent<Canvas>();
            float scale = canvas != null ? canvas.ScaleFactor : 1f;
            Rect local = rect;
            return new Rect((pivotAt.x + local.x) * scale, (pivotAt.y + local.y) * scale, local.width * scale, local.height * scale);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        // Match-height scaling: the screen's height against the reference height.
        internal float ScaleFactor
        {
            get
            {
                UI.CanvasScaler scaler = GetComponent<UI.CanvasScaler>();
                // This uses the height ratio alone and ignores uiScaleMode, screenMatchMode and
                // matchWidthOrHeight; Unity blends the width and height ratios by
                // matchWidthOrHeight, so only a match value of 1 agrees. Example: a 1080-pixel
                // screen against the default 600 reference height gives 1.8.
                return scaler != null ? Screen.height / scaler.referenceResolution.y : 1f;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            // The camera argument is ignored and the point is tested against ScreenRect alone;
            // Unity uses the camera for canvases that are not screen-space overlay.
            return rect.ScreenRect().Contains(screenPoint);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call)
        {
            _listeners.Add(call);
        }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in _listeners.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// current is set in Awake here; Unity's EventSystem registers itself when it is enabled.
        /// </summary>
        private void Awake()
        {
            current = this;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            // Only the field is set; Unity also sends deselect and select events to the old and
            // new objects.
            currentSelectedGameObject = selected;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;
    using UnityEngine.EventSystems;

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight
        }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public ScreenMatchMode screenMatchMode { get; set; }

        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : UIBehaviour
    {
    }

    public class RectMask2D : UIBehaviour
    {
    }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public virtual Material material { get; set; }

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Empty in this stub; Unity's Image.Type has Simple, Sliced, Tiled and Filled.
        /// </summary>
        public enum Type
        {
        }

        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        public float pixelsPerUnitMultiplier { get; set; } = 1f;

        public bool fillCenter { get; set; } = true;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;

        public Graphic targetGraphic { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>
        /// Stand-in only: the host's click. Only an active, interactable button answers, and it takes
        /// the selection from whatever had it.
        /// </summary>
        public bool Press()
        {
            if (!gameObject.activeInHierarchy || !interactable)
            {
                return false;
            }

            EventSystem.current?.SetSelectedGameObject(gameObject);
            onClick.Invoke();
            return true;
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction
        {
            BottomToTop
        }

        public class ScrollEvent : UnityEvent<float>
        {
        }

        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();

        public Direction direction { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType
        {
            Clamped
        }

        public enum ScrollbarVisibility
        {
            Permanent
        }

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; }

        public float scrollSensitivity { get; set; } = 1f;

        public Scrollbar verticalScrollbar { get; set; }

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// 1 is the top of the content, 0 its bottom.
        /// </summary>
        public float verticalNormalizedPosition
        {
            set
            {
                float hidden = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - value) * hidden);
            }
        }

        // There is no drag inertia here to stop.
        public void StopMovement()
        {
        }
    }
}
