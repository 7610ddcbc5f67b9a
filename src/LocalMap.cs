using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CartographyAdmin
{
    // Access to the pins on the local player's own map.
    internal static class LocalMap
    {
        /// <summary>
        /// These private Minimap fields and the method below are bound by name once, when this
        /// class is first used.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequiredRef =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        private static readonly MethodInfo DestroyPinMarkerMethod =
            AccessTools.Method(typeof(Minimap), "DestroyPinMarker");

        // Pins closer than this count as the same spot
        internal const float SameMarkerRadius = 1f;

        internal static List<Minimap.PinData> Pins(Minimap minimap)
        {
            return PinsRef(minimap);
        }

        internal static long LocalPlayerId
        {
            get
            {
                // With no local player this is 0, so only pins with owner 0 would match it.
                return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            }
        }

        // The closest saved, non-death pin of that owner within SameMarkerRadius, or null.
        internal static Minimap.PinData FindPin(Minimap minimap, Vector3 pos, long ownerId)
        {
            Minimap.PinData best = null;
            // The search starts at the radius and compares with a strict less-than, so a pin
            // exactly 1 m away never matches.
            float bestDistance = SameMarkerRadius;

            foreach (Minimap.PinData pin in Pins(minimap))
            {
                // Unsaved pins and death markers are never treated as the same marker.
                if (!pin.m_save || pin.m_ownerID != ownerId || pin.m_type == Minimap.PinType.Death)
                {
                    continue;
                }

                float distance = Utils.DistanceXZ(pos, pin.m_pos);
                if (distance < bestDistance)
                {
                    best = pin;
                    bestDistance = distance;
                }
            }

            return best;
        }

        // Change a marker that already exists: drop its drawn marker, take the new name/icon/checked,
        // rebuild its name data and mark the map for a redraw
        internal static void UpdatePin(Minimap minimap, Minimap.PinData pin, string name, Minimap.PinType type, bool isChecked)
        {
            // The drawn marker goes first, because it was built for the old type and name.
            DestroyPinMarker(minimap, pin);

            pin.m_name = name ?? "";
            pin.m_type = type;
            pin.m_icon = GetIcon(type);
            pin.m_checked = isChecked;
            // Name data exists only for a non-empty name.
            pin.m_NamePinData = string.IsNullOrEmpty(pin.m_name) ? null : new Minimap.PinNameData(pin);

            // This flag makes the minimap rebuild the markers on its next update.
            PinUpdateRequiredRef(minimap) = true;
        }

        private static void DestroyPinMarker(Minimap minimap, Minimap.PinData pin)
        {
            DestroyPinMarkerMethod.Invoke(minimap, new object[] { pin });
        }

        // What the minimap itself draws each type with (null if it has no icon for it)
        internal static Sprite GetIcon(Minimap.PinType type)
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null)
            {
                return null;
            }

            foreach (Minimap.SpriteData data in minimap.m_icons)
            {
                if (data.m_name == type)
                {
                    return data.m_icon;
                }
            }

            return null;
        }
    }
}
