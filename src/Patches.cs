using System;
using HarmonyLib;
using UnityEngine;

namespace CartographyAdmin
{
    /// <summary>
    /// Refreshes other players' shared markers on the local map from a table's data.
    /// </summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.AddSharedMapData))]
    internal static class Minimap_AddSharedMapData_Patch
    {
        /// <summary>
        /// Right before the table's data is applied: updates shared pins (placed by someone
        /// else) that the table holds a different name, icon or checked state for. Pins that
        /// are not on the local map are left alone.
        /// </summary>
        private static void Prefix(Minimap __instance, byte[] dataArray)
        {
            if (!CartographyAdminPlugin.UpdateSharedMarkersFromTable.Value ||
                Player.m_localPlayer == null)
            {
                return;
            }

            SharedMapData data;

            try
            {
                data = SharedMapData.Read(dataArray);
            }
            catch (Exception e)
            {
                CartographyAdminPlugin.Log.LogWarning("Couldn't read table data, leaving shared markers as they are: " + e.Message);
                return;
            }

            long localId = LocalMap.LocalPlayerId;
            var updates = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Minimap.PinData, SharedMapPin>>();

            foreach (SharedMapPin tablePin in data.Pins)
            {
                // Owner 0 and the local player's own pins are skipped; Save updates your own pins
                // directly.
                if (tablePin.OwnerId == 0 || tablePin.OwnerId == localId)
                {
                    continue; // other players' pins only
                }

                // Found by position and owner; a pin the table has but the local map doesn't is
                // not added here, that is left to the game's method.
                Minimap.PinData pinData = LocalMap.FindPin(__instance, tablePin.Pos, tablePin.OwnerId);

                if (pinData == null)
                {
                    continue; // not on the local map
                }

                // Only pins that really differ are collected; changes are made after the scan so
                // the loop reads a stable map.
                if (pinData.m_name != tablePin.Name || pinData.m_type != tablePin.Type || pinData.m_checked != tablePin.Checked)
                {
                    updates.Add(new System.Collections.Generic.KeyValuePair<Minimap.PinData, SharedMapPin>(pinData, tablePin));
                }
            }

            foreach (System.Collections.Generic.KeyValuePair<Minimap.PinData, SharedMapPin> update in updates)
            {
                LocalMap.UpdatePin(__instance, update.Key, update.Value.Name, update.Value.Type, update.Value.Checked);
            }

            if (updates.Count > 0)
            {
                CartographyAdminPlugin.Log.LogInfo($"Updated {updates.Count} shared marker(s) from the table.");
            }
        }
    }

    /// <summary>
    /// While the manage chord is held, a table's read/write switches ignore the interaction,
    /// so the key only opens the manager.
    /// </summary>
    [HarmonyPatch(typeof(Switch), "Interact")]
    internal static class Switch_Interact_Patch
    {
        private static bool Prefix(Switch __instance, ref bool __result)
        {
            // Only table switches are blocked, and only while the chord is held; every other
            // switch works as usual.
            if (!TableAccess.HotkeyHeld() || __instance.GetComponentInParent<MapTable>() == null)
            {
                return true;
            }

            // Reports the interaction as not done and skips the game's handler.
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Adds the manage prompt to the table's hover texts for players allowed to manage it.
    /// </summary>
    [HarmonyPatch(typeof(MapTable))]
    internal static class MapTable_HoverText_Patch
    {
        [HarmonyPostfix]
        [HarmonyPatch("GetReadHoverText")]
        private static void ReadPostfix(MapTable __instance, ref string __result) => AddLine(__instance, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch("GetWriteHoverText")]
        private static void WritePostfix(MapTable __instance, ref string __result) => AddLine(__instance, ref __result);

        private static void AddLine(MapTable table, ref string text)
        {
            // The prompt shows only to players who would pass the same check Save uses.
            if (!TableAccess.CanManage(table, out _))
            {
                return;
            }

            // The game's own markup for a key hint; the label comes from the chosen modifier.
            text += "\n[<color=yellow><b>" + TableAccess.HotkeyLabel + "</b></color>] Manage markers";
        }
    }

    /// <summary>
    /// Reports text input as visible while the manager is open, so the game holds back input
    /// that checks for it.
    /// </summary>
    [HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
    internal static class TextInput_IsVisible_Patch
    {
        private static void Postfix(ref bool __result)
        {
            // Forced true only while open; otherwise the game's answer stands.
            if (MarkerManagerWindow.IsOpen)
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// While the manager is open the inventory update is skipped; the inventory buttons close
    /// the manager instead.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_Patch
    {
        private static bool Prefix()
        {
            if (!MarkerManagerWindow.IsOpen)
            {
                return true;
            }

            if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
            {
                // Clears the inventory button so the same press doesn't open the inventory once
                // the manager is closed.
                ZInput.ResetButtonStatus("Inventory");
                MarkerManagerWindow.Close();
            }

            // The whole inventory update is skipped every frame while the manager is open, not
            // just the frame with the key press.
            return false;
        }
    }

    /// <summary>
    /// While the manager is open, Escape or the pad's menu/back buttons close it instead of opening
    /// the game menu.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "Update")]
    internal static class Menu_Update_Patch
    {
        private static bool Prefix()
        {
            if (!MarkerManagerWindow.IsOpen)
            {
                return true;
            }

            // The true argument on Escape is kept as in the game's own menu check.
            if (ZInput.GetKeyDown(KeyCode.Escape, true) ||
                ZInput.GetButtonDown("JoyMenu") || ZInput.GetButtonDown("JoyButtonB"))
            {
                MarkerManagerWindow.Close();
            }

            return false;
        }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel))]
    internal static class ZInput_GetMouseScrollWheel_Patch
    {
        /// <summary>
        /// The scroll wheel reads as still while the manager is open.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            if (MarkerManagerWindow.IsOpen)
            {
                // Keeps the camera from zooming while the list is scrolled.
                __result = 0f;
            }
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.InTextInput))]
    internal static class Minimap_InTextInput_Patch
    {
        /// <summary>
        /// Declaring text input open stops the map's own input handling while the manager is up.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (MarkerManagerWindow.IsOpen)
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
    internal static class Hud_UpdateCrosshair_Patch
    {
        /// <summary>
        /// Nothing to name, target or highlight in the world while the manager is open.
        /// </summary>
        private static void Postfix(Hud __instance)
        {
            if (!MarkerManagerWindow.IsOpen)
            {
                return;
            }

            // Also stops the hover name from catching pointer events over the window.
            __instance.m_hoverName.text = "";
            __instance.m_hoverName.raycastTarget = false;
            __instance.m_crosshair.gameObject.SetActive(false);
            __instance.m_crosshairBow.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Hides the stealth indicators while the manager is open.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateStealth")]
    internal static class Hud_UpdateStealth_Patch
    {
        private static void Postfix(Hud __instance)
        {
            if (!MarkerManagerWindow.IsOpen)
            {
                return;
            }

            __instance.m_hidden.SetActive(false);
            __instance.m_targeted.SetActive(false);
            __instance.m_targetedAlert.SetActive(false);
            __instance.m_stealthBar.gameObject.SetActive(false);
        }
    }
}
