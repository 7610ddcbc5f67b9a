// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIUtility, Event); not the real engine.
// One pass runs per OnGUI; each control drawn is recorded for the frame so the host can show it, and
// the host's queued clicks and typing reach the control they name when it is drawn enabled.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        KeyDown,
        Repaint,
        Used
    }

    public class Event
    {
        public static Event current { get; private set; } = new Event();

        public EventType type { get; set; } = EventType.Repaint;

        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }

        // The frame's key press, if any, is the one event of the pass.
        internal static void BeginFrame()
        {
            KeyCode key = Input.Pressed;
            current = new Event { type = key != KeyCode.None ? EventType.KeyDown : EventType.Repaint, keyCode = key };
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();

        public string text = "";
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            border = other.border;
            normal.background = other.normal.background;
            onNormal.background = other.onNormal.background;
        }

        public RectOffset border { get; set; }

        public GUIStyleState normal { get; } = new GUIStyleState();

        public GUIStyleState onNormal { get; } = new GUIStyleState();
    }

    public class GUISkin
    {
        public GUIStyle window { get; } = new GUIStyle();
    }

    public class GUILayoutOption
    {
        internal readonly bool Wide;
        internal readonly float Value;

        internal GUILayoutOption(bool wide, float value)
        {
            Wide = wide;
            Value = value;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>
        /// Stand-in only: one control as drawn this frame.
        /// </summary>
        public class Control
        {
            public string Kind;
            public string Text;
            public bool Enabled;
            public bool On;
        }

        internal class Action
        {
            public string Kind;
            public string Label;
            public int Index;
            public string Text;
        }

        private static readonly List<Action> Queued = new List<Action>();
        private static readonly Dictionary<string, int> Seen = new Dictionary<string, int>();
        internal static Rect LastRect;

        /// <summary>
        /// Stand-in only: the controls drawn in the last frame, in order.
        /// </summary>
        public static readonly List<Control> Drawn = new List<Control>();

        public static bool enabled { get; set; } = true;

        public static Color color { get; set; } = Color.white;

        public static Matrix4x4 matrix { get; set; }

        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Stand-in only: a click on the n-th (from 1) Button or Toggle drawn with this label.
        /// </summary>
        public static void QueueClick(string kind, string label, int index)
        {
            Queued.Add(new Action { Kind = kind, Label = label, Index = index });
        }

        /// <summary>
        /// Stand-in only: new text typed into the n-th (from 1) TextField.
        /// </summary>
        public static void QueueText(int index, string text)
        {
            Queued.Add(new Action { Kind = "TextField", Index = index, Text = text });
        }

        internal static void BeginFrame()
        {
            Drawn.Clear();
            Seen.Clear();
            Event.BeginFrame();
        }

        internal static void EndFrame()
        {
            Queued.Clear();
        }

        // Records the control and hands back the host's action for it, if one was queued and the control
        // is enabled.
        internal static Action Record(string kind, string text, GUILayoutOption[] options, bool on = false)
        {
            Drawn.Add(new Control { Kind = kind, Text = text, Enabled = enabled, On = on });
            LastRect = GUILayoutUtility.GetRect(0f, 0f, options);
            string key = kind == "TextField" ? kind : kind + "\n" + text;
            Seen[key] = Seen.TryGetValue(key, out int seen) ? seen + 1 : 1;
            Action action = Queued.FirstOrDefault(a => a.Kind == kind && a.Index == Seen[key] && (kind == "TextField" || a.Label == text));

            if (action == null || !enabled)
            {
                return null;
            }

            Queued.Remove(action);

            // The field being typed in takes the keyboard; a click elsewhere takes it away.
            GUIUtility.keyboardControl = kind == "TextField" ? Seen[key] : 0;
            return action;
        }

        // There is no mouse drag here to move the window with.
        public static void DragWindow(Rect position)
        {
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            Record("Texture", image.name, null);
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);

        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style,
            params GUILayoutOption[] options)
        {
            GUI.Record("Window", text, options);
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Record("Label", text, options);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Record("Button", text, options) != null;
        }

        public static bool Button(GUIContent content, params GUILayoutOption[] options)
        {
            return Button(content.text, options);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Record("Toggle", text, options, value) != null ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return TextField(text, -1, options);
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed = GUI.Record("TextField", text, options)?.Text ?? text;
            return maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        // The end of a row is recorded, so the host can show the controls row by row.
        public static void EndHorizontal()
        {
            GUI.Record("EndRow", "", null);
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView()
        {
        }
    }

    public static class GUILayoutUtility
    {
        // Nothing is laid out: a rectangle is as big as its options ask.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (GUILayoutOption option in options ?? new GUILayoutOption[0])
            {
                if (option.Wide)
                {
                    width = option.Value;
                }
                else
                {
                    height = option.Value;
                }
            }

            return GUI.LastRect = new Rect(0f, 0f, width, height);
        }

        public static Rect GetLastRect()
        {
            return GUI.LastRect;
        }
    }
}
