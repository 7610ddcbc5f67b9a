/*
 * Declares shared types: a hotkey-drawing delegate, and enums for edit permission, menu modifier
 * key, window style and sort column.
 */
using BepInEx;
using BepInEx.Logging;
using GUIFramework;
using UnityEngine;
using BepInEx.Configuration;
using HarmonyLib;


namespace CartographyAdmin
{
    /// <summary>
    /// Because isEditing is passed by ref, an implementation can change the caller's editing flag
    /// as well as return its bool.
    /// </summary>
    internal delegate bool CustomHotkeyDrawerFunc(ConfigEntryBase setting, ref bool isEditing);

    public enum EditPermission
    {
        BuilderOrWard,
        AdminsOnly
    }

    public enum MenuModifier
    {
        Shift,
        Ctrl,
        Alt
    }

    public enum WindowStyle
    {
        Valheim,
        Simple
    }

    internal enum SortColumn
    {
        Name,
        Distance
    }
}
