/*
 * Shows the marker manager for one table. Open starts a MarkerSession, sets IsOpen and picks the
 * window style once. Close clears keyboard focus, hides the Valheim panel and ends the session.
 * Every frame, Update forwards the mouse wheel to the Valheim panel and closes the manager when
 * the table or player is gone, the player is dead, or the player is more than 10 units from the
 * table. OnGUI draws the plain IMGUI window only in the simple style. Its rows edit MarkerRow
 * fields directly, and its buttons call MarkerSession to sort, find duplicates, save or undo.
 */
using System;
using UnityEngine;

namespace CartographyAdmin
{
    // The marker manager: opens a session on the table through MarkerSession and shows it either
    // in the Valheim-styled panel or in a plain IMGUI window drawn here.
    internal class MarkerManagerWindow : MonoBehaviour
    {
        /// <summary>
        /// Unity's IMGUI tracks a window across frames by this id, so it must stay the same on
        /// every call.
        /// </summary>
        private const int WindowId = 4433873;

        /// <summary>
        /// The window, list and column widths below are in these virtual units, which OnGUI scales
        /// to the real screen height.
        /// </summary>
        private const float VirtualHeight = 1080f;
        private const float WindowWidth = 1180f;
        private const float ListHeight = 560f;
        /// <summary>
        /// Measured with Vector3.Distance between the two transforms, so height counts as well.
        /// </summary>
        private const float MaxDistanceFromTable = 10f;

        // IsOpen means the manager is on screen, one way or the other.
        // _simple says which style that is, decided once when it opens, so a setting or a
        // failed Valheim build can't change which one keeps receiving input.
        internal static bool IsOpen { get; private set; }
        private static bool _simple;
        /// <summary>
        /// In the simple style, any IMGUI keyboard focus counts as typing. The plugin's Update
        /// checks this so that pressing the hotkey inside a text field does not close the manager.
        /// </summary>
        internal static bool IsTyping
        {
            get { return IsOpen && (_simple ? GUIUtility.keyboardControl != 0 : ValheimMarkerPanel.IsTyping); }
        }

        /// <summary>
        /// Neither field is reset in Open or Close. The simple window therefore reopens at its last
        /// scroll position and last dragged position.
        /// </summary>
        private Vector2 _scroll;
        private bool _positioned;

        private Rect _windowRect;
        private GUIStyle _windowStyle;
        private static readonly Color WindowBackground = new Color(0.12f, 0.12f, 0.12f, 0.95f);

        internal static void Open(MapTable table)
        {
            if (table == null)
            {
                return;
            }

            MarkerSession.Begin(table);
            IsOpen = true;

            // Falls back to the simple window when the Valheim-styled one can't be shown.
            _simple = CartographyAdminPlugin.Style.Value == WindowStyle.Simple || !ValheimMarkerPanel.Show();
        }

        /// <summary>
        /// Static, so both the plugin's hotkey handling and this window's own Update can call it.
        /// Hide is called even when the simple style was in use.
        /// </summary>
        internal static void Close()
        {
            IsOpen = false;
            // Drops any IMGUI text focus left in the simple window, so it does not carry over once
            // the manager is closed.
            GUIUtility.keyboardControl = 0;
            ValheimMarkerPanel.Hide();
            MarkerSession.End();
        }

        private void Update()
        {
            if (!IsOpen)
            {
                return;
            }

            if (!_simple)
            {
                // Only the Valheim panel gets its wheel input here. The simple window's ScrollView
                // handles the wheel itself inside OnGUI.
                ValheimMarkerPanel.HandleWheel();
            }

            MapTable table = MarkerSession.Table;
            Player player = Player.m_localPlayer;
            // For example, a player standing 10.5 units from the table closes the manager on that
            // frame.
            if (table == null || player == null || player.IsDead()
                || Vector3.Distance(player.transform.position, table.transform.position) > MaxDistanceFromTable)
            {
                Close();
            }
        }

        private void OnGUI()
        {
            // OnGUI runs once for each IMGUI event, so this guard runs several times per frame.
            if (!IsOpen || !_simple)
            {
                return;
            }

            // Esc is swallowed while the window is up
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            {
                // Use() marks the event as consumed, so later IMGUI code in this pass treats it as
                // handled.
                Event.current.Use();
            }

            // Everything below is laid out in a fixed 1080p-high canvas and scaled up to the screen,
            // so the window keeps the same relative size on any resolution.
            float scale = Screen.height / VirtualHeight;
            // Example: at a screen height of 1440 the scale is 1440 / 1080 ≈ 1.333, so the
            // 1180-unit window is about 1573 pixels wide.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1f));

            if (!_positioned)
            {
                // Continuing that example on a 2560-wide screen: the virtual width is 2560 / 1.333
                // = 1920 and x is (1920 − 1180) / 2 = 370. A height of 0 lets GUILayout.Window
                // grow to fit its content.
                float virtualWidth = Screen.width / scale;
                _windowRect = new Rect((virtualWidth - WindowWidth) / 2f, 120f, WindowWidth, 0f);
                _positioned = true;
            }

            // GUILayout.Window returns the rect after any drag, and it is stored so the new
            // position holds on the next pass.
            _windowRect = GUILayout.Window(WindowId, _windowRect, DrawWindow, "Cartography table markers",
                WindowStyleFor());
        }

        private void DrawWindow(int id)
        {
            // Read once so that the header label and the enabling of Save and Undo use the same
            // count within this pass.
            int changes = MarkerSession.ChangeCount;

            GUILayout.BeginHorizontal();
            GUILayout.Label(MarkerSession.Rows.Count + " markers on this table"
                + (changes > 0 ? ", " + changes + " unsaved change(s)" : ""), GUILayout.Width(360f));
            GUILayout.Label("Search:", GUILayout.Width(60f));
            MarkerSession.Filter = GUILayout.TextField(MarkerSession.Filter, GUILayout.Width(260f));
            if (CartographyAdminPlugin.DuplicatesView.Value)
            {
                if (GUILayout.Button(MarkerSession.DuplicatesButtonLabel, GUILayout.Width(220f)))
                {
                    // Turning the view on recomputes the duplicate groups. Turning it off only
                    // flips the flag.
                    MarkerSession.DuplicatesOnly = !MarkerSession.DuplicatesOnly;
                    if (MarkerSession.DuplicatesOnly)
                    {
                        MarkerSession.FindDuplicates();
                    }
                }

                GUILayout.Label(MarkerSession.DuplicatesStatus);
            }

            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            // This 28-unit blank matches the 24-unit sprite plus the 4-unit space in each row, so
            // the headers line up with the columns.
            GUILayout.Label("", GUILayout.Width(28f));
            if (GUILayout.Button(SortLabel(SortColumn.Name, "Name", "(A-Z)", "(Z-A)"), GUILayout.Width(270f)))
            {
                MarkerSession.SortOn(SortColumn.Name);
            }
            GUILayout.Label("Icon", GUILayout.Width(160f));
            GUILayout.Label("Crossed out", GUILayout.Width(90f));
            GUILayout.Label("Owner", GUILayout.Width(170f));
            GUILayout.Label("Position (x, z)", GUILayout.Width(130f));
            if (GUILayout.Button(SortLabel(SortColumn.Distance, "Distance", "(near)", "(far)"), GUILayout.Width(110f)))
            {
                MarkerSession.SortOn(SortColumn.Distance);
            }
            GUILayout.EndHorizontal();

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(ListHeight));
            foreach (MarkerRow row in MarkerSession.VisibleRows())
            {
                DrawRow(row);
            }
            GUILayout.EndScrollView();

            GUILayout.Label(MarkerSession.Status);

            GUILayout.BeginHorizontal();
            // Save and Undo are disabled when nothing has changed. GUI.enabled is restored before
            // the Close button, so Close is always clickable.
            GUI.enabled = changes > 0;
            if (GUILayout.Button("Save to table", GUILayout.Width(160f), GUILayout.Height(30f)))
            {
                MarkerSession.Save();
            }
            if (GUILayout.Button("Undo all changes", GUILayout.Width(160f), GUILayout.Height(30f)))
            {
                MarkerSession.UndoAll();
            }
            GUI.enabled = true;
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close (Esc / Tab)", GUILayout.Width(140f), GUILayout.Height(30f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();

            // Only the top 22 virtual units are draggable. The large width simply covers the whole
            // title bar.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 22f));
        }

        private static string SortLabel(SortColumn column, string name, string ascending, string descending)
        {
            // For example, when sorting on Name in descending order, the button reads "Name
            // (Z-A)". The column not being sorted shows just its name.
            return MarkerSession.SortBy == column
                ? name + " " + (MarkerSession.SortDescending ? descending : ascending)
                : name;
        }

        private void DrawRow(MarkerRow row)
        {
            // The tint is restored at the end, so one row's colour does not leak into the next row
            // or into the footer.
            Color previousColor = GUI.color;
            if (row.Deleted)
            {
                GUI.color = new Color(1f, 0.5f, 0.5f);
            }
            else if (row.Changed)
            {
                GUI.color = new Color(1f, 0.92f, 0.5f);
            }

            GUILayout.BeginHorizontal();

            DrawSprite(GUILayoutUtility.GetRect(24f, 24f, GUILayout.Width(24f), GUILayout.Height(24f)),
                LocalMap.GetIcon(row.Type));
            GUILayout.Space(4f);

            // Editing controls are disabled for a deleted row. Enabling is switched back on before
            // the owner columns and the Delete/Undo button, so Undo stays usable.
            GUI.enabled = !row.Deleted;
            // Limits the name to 40 characters.
            row.Name = GUILayout.TextField(row.Name, 40, GUILayout.Width(270f));

            // Only player icon types get a picker of alternatives. Any other type is shown as text
            // and cannot be changed here.
            if (MarkerSession.IsPlayerIcon(row.Type))
            {
                foreach (Minimap.PinType type in MarkerSession.PlayerIcons)
                {
                    Color beforeIcon = GUI.color;
                    if (type != row.Type)
                    {
                        // Icons other than the current one are dimmed to 45% alpha, keeping the
                        // row's tint colour.
                        GUI.color = new Color(beforeIcon.r, beforeIcon.g, beforeIcon.b, 0.45f);
                    }

                    bool picked = GUILayout.Button(GUIContent.none, GUILayout.Width(28f), GUILayout.Height(24f));
                    // The sprite is drawn over the empty button afterwards. The button's 28×24
                    // rect is shrunk by 3 on each side to 22×18.
                    DrawSprite(Shrink(GUILayoutUtility.GetLastRect(), 3f), LocalMap.GetIcon(type));

                    if (picked)
                    {
                        row.Type = type;
                    }
                    GUI.color = beforeIcon;
                }
            }
            else
            {
                GUILayout.Label(row.Type.ToString(), GUILayout.Width(160f));
            }

            row.Checked = GUILayout.Toggle(row.Checked, "", GUILayout.Width(90f));
            GUI.enabled = true;

            GUILayout.Label(MarkerSession.OwnerLabel(row.Original), GUILayout.Width(170f));
            GUILayout.Label($"{row.Original.Pos.x:0}, {row.Original.Pos.z:0}", GUILayout.Width(130f));
            GUILayout.Label($"{MarkerSession.DistanceTo(row):0} m", GUILayout.Width(80f));

            if (GUILayout.Button(row.Deleted ? "Undo" : "Delete", GUILayout.Width(80f)))
            {
                row.Deleted = !row.Deleted;
            }
            // Reset appears only for a changed row that is not deleted. A deleted row is restored
            // with Undo instead.
            if (row.Changed && !row.Deleted && GUILayout.Button("Reset", GUILayout.Width(60f)))
            {
                row.Reset();
            }

            GUILayout.EndHorizontal();
            GUI.color = previousColor;
        }

        private GUIStyle WindowStyleFor()
        {
            // The style and its texture are built on first use and cached for the life of this
            // component.
            if (_windowStyle != null)
            {
                return _windowStyle;
            }

            // HideAndDontSave keeps the texture out of the hierarchy and out of scene unloading.
            Texture2D background = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            background.SetPixel(0, 0, WindowBackground);
            background.Apply();

            // A zero border lets the 1×1 texture stretch across the whole window.
            _windowStyle = new GUIStyle(GUI.skin.window) { border = new RectOffset(0, 0, 0, 0) };
            _windowStyle.normal.background = background;
            _windowStyle.onNormal.background = background;
            return _windowStyle;
        }

        private static Rect Shrink(Rect rect, float by)
        {
            return new Rect(rect.x + by, rect.y + by, rect.width - 2f * by, rect.height - 2f * by);
        }

        // Draws just the sprite's own rect out of its atlas
        private static void DrawSprite(Rect rect, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            Texture2D atlas = sprite.texture;
            Rect uv = sprite.textureRect;
            // UVs are normalised to the atlas size. For example, a sprite at x = 64 in a 512-wide
            // atlas starts at u = 0.125.
            GUI.DrawTextureWithTexCoords(rect, atlas, new Rect(
                uv.x / atlas.width, uv.y / atlas.height, uv.width / atlas.width, uv.height / atlas.height));
        }
    }
}
