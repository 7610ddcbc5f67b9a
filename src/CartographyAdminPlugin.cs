/*
 * Adds a cartography-table marker manager to the game. On load it binds every setting into static
 * ConfigEntry fields, attaches MarkerManagerWindow to its own GameObject and applies all Harmony
 * patches in the assembly. Each frame, Update either closes an open manager on the hotkey or, when
 * no game menu is up, looks up the hovered table and opens the manager if the permission check
 * passes. The static settings are read elsewhere; the window reads Style when it opens and
 * DuplicatesView while it draws.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace CartographyAdmin
{
    // Manages the markers on a cartography table: rename, change the icon, cross out and delete,
    // then save it all back to the table. Hold the configured modifier key (default Shift) and
    // press E at a cartography table.
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class CartographyAdminPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so the UnpatchAll in OnDestroy removes only the patches
        /// made under this id.
        /// </summary>
        public const string PluginGuid = "raldaVia.CartographyAdmin";
        public const string PluginName = "CartographyAdmin";
        public const string PluginVersion = "1.0.1";

        private const string GeneralSection = "General";
        private const string DuplicatesSection = "Duplicates";

        /// <summary>
        /// Static so the window and other classes can read settings without a reference to the
        /// plugin. They are assigned in BindConfig during Awake and are null before then.
        /// </summary>
        internal static ConfigEntry<MenuModifier> OpenMenuModifier;
        internal static ConfigEntry<EditPermission> Permission;
        internal static ConfigEntry<bool> UpdateSharedMarkersFromTable;
        internal static ConfigEntry<WindowStyle> Style;

        internal static ConfigEntry<bool> KeepScrollPosition;
        internal static ConfigEntry<int> ScrollRowsPerStep;

        internal static ConfigEntry<bool> DuplicatesView;
        internal static ConfigEntry<float> DuplicateDistance;

        internal static ManualLogSource Log;
        private static Harmony _harmony;

        private void Awake()
        {
            // Log is set before BindConfig and patching, so anything that logs during those steps
            // already finds it assigned.
            Log = Logger;
            BindConfig();

            // The window is a component on this plugin's own GameObject, so its Update and OnGUI
            // run every frame next to this Update.
            gameObject.AddComponent<MarkerManagerWindow>();

            _harmony = new Harmony(PluginGuid);
            // PatchAll on the assembly applies every Harmony patch class declared in this
            // assembly.
            _harmony.PatchAll(typeof(CartographyAdminPlugin).Assembly);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded.");
        }

        private void OnDestroy()
        {
            // The null-conditional covers the case where Awake never got as far as creating the
            // Harmony instance.
            _harmony?.UnpatchAll(_harmony.Id);
        }

        private void Update()
        {
            // While the manager is open, this method only handles closing. The return keeps the
            // same press that closes it from reaching Open further down.
            if (MarkerManagerWindow.IsOpen)
            {
                // The hotkey closes the open manager, unless a text field has the keyboard.
                if (TableAccess.HotkeyPressed() && !MarkerManagerWindow.IsTyping)
                {
                    MarkerManagerWindow.Close();
                }

                return;
            }

            // The hotkey is checked first, so the menu checks in OtherMenuOpen run only on frames
            // where the hotkey was pressed.
            if (!TableAccess.HotkeyPressed() || OtherMenuOpen())
            {
                return;
            }

            MapTable table = TableAccess.GetHoveredTable();
            if (table == null)
            {
                return;
            }

            // When the check fails, the reason comes back in denied and is shown in the centre of
            // the screen. The null-conditional skips the message when there is no local player.
            if (!TableAccess.CanManage(table, out string denied))
            {
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, denied);
                return;
            }

            MarkerManagerWindow.Open(table);
        }

        // The manager doesn't open while one of the game's own menus or text inputs is up.
        private static bool OtherMenuOpen()
        {
            // Chat.instance is null-checked before HasFocus. The other checks are static calls.
            return InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible()
                || Console.IsVisible() || TextInput.IsVisible()
                || (Chat.instance != null && Chat.instance.HasFocus());
        }

        private void BindConfig()
        {
            // Config.Bind returns the value already saved in the config file, or the default if
            // none is saved. The Order values set the display order within each section.
            OpenMenuModifier = Config.Bind(GeneralSection, "OpenMenuModifier", MenuModifier.Shift,
                new ConfigDescription(
                    "The key you hold while pressing E at a cartography table to open its marker manager: "
                    + "Shift (Shift+E), Ctrl (Ctrl+E) or Alt (Alt+E). While the key is held, E doesn't "
                    + "read from or save to the table, so opening the manager never uses the table by "
                    + "accident. Ctrl is also the game's crouch key, so Ctrl+E also crouches or stands you up.",
                    null, new ConfigurationManagerAttributes { DispName = "Open Menu Modifier", Order = 40,
                        Description = "Hold this key and press E at a cartography table to open the marker manager." }));
            // Only this local setting is bound here. The check that applies it is
            // TableAccess.CanManage.
            Permission = Config.Bind(GeneralSection, "EditPermission", EditPermission.BuilderOrWard,
                new ConfigDescription(
                    "Who can open the marker manager on a table."
                    + " BuilderOrWard: the player who built the table, players permitted on a ward that covers it, and server admins or the host."
                    + " A table no ward covers can only be managed by its builder and admins."
                    + " AdminsOnly: server admins and the host only."
                    + " This setting only limits your own game; the BuilderOrWard rule always applies to everyone with the mod.",
                    null, new ConfigurationManagerAttributes { DispName = "Edit Permission", Order = 30,
                        Description = "Who you allow yourself to manage tables as. It can only make the fixed rule stricter for you." }));
            UpdateSharedMarkersFromTable = Config.Bind(GeneralSection, "UpdateSharedMarkersFromTable", true,
                new ConfigDescription("When on, reading a cartography table updates the name, icon and checked state of "
                    + "shared markers you already have. Vanilla never updates a shared marker once you have it. "
                    + "Your own markers are never changed. Off = vanilla behavior.",
                    null, new ConfigurationManagerAttributes { DispName = "Update Shared Markers From Table", Order = 20 }));
            // MarkerManagerWindow.Open reads Style only when the manager opens, so a change
            // applies from the next open.
            Style = Config.Bind(GeneralSection, "WindowStyle", WindowStyle.Valheim,
                new ConfigDescription(
                    "Valheim: the marker manager is built from the game's own menu parts, including the "
                    + "warm/cool tint that follows the day/night cycle. Simple: a plain window, as a fallback "
                    + "if the Valheim-styled one looks wrong. Takes effect the next time you open the manager.",
                    null, new ConfigurationManagerAttributes { DispName = "Window Style", Order = 10 }));

            KeepScrollPosition = Config.Bind(GeneralSection, "KeepScrollPosition", true,
                new ConfigDescription(
                    "When on, the marker list stays where you had it scrolled after Save to table, and "
                    + "when you reopen the manager at the same table. Off: the list starts at the top. "
                    + "Valheim window style only.",
                    null, new ConfigurationManagerAttributes { DispName = "Keep Scroll Position", Order = 8 }));
            // AcceptableValueRange clamps the value to 1 through 20.
            ScrollRowsPerStep = Config.Bind(GeneralSection, "ScrollRowsPerStep", 3,
                new ConfigDescription(
                    "How many markers the list moves per mouse-wheel step. Higher is faster. "
                    + "Valheim window style only.",
                    new AcceptableValueRange<int>(1, 20),
                    new ConfigurationManagerAttributes { DispName = "Scroll Rows Per Step", Order = 6 }));

            DuplicatesView = Config.Bind(DuplicatesSection, "DuplicatesView", false,
                new ConfigDescription(
                    "Adds a \"Show only possible duplicates\" button to the marker manager, which lists only "
                    + "markers that have the same icon and are close together, grouped.",
                    null, new ConfigurationManagerAttributes { DispName = "Duplicates View", Order = 20 }));
            // Compared against distances between markers with the same icon. The value is clamped
            // to 1 through 500.
            DuplicateDistance = Config.Bind(DuplicatesSection, "DuplicateDistance", 50f,
                new ConfigDescription(
                    "How close (in meters) two markers with the same icon must be to count as possible duplicates.",
                    new AcceptableValueRange<float>(1f, 500f),
                    new ConfigurationManagerAttributes { DispName = "Duplicate Distance", Order = 10 }));
        }
    }
}
