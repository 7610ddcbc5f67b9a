using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CartographyAdmin
{
    /// <summary>
    /// A shared (table) map pin, including who created it.
    /// </summary>
    internal class SharedMapPin
    {
        public long OwnerId;
        public string Name;
        public Vector3 Pos;
        public Minimap.PinType Type;
        public bool Checked;
        /// <summary>
        /// User id of the pin's author (format version 3+); lets the UI name the owner from the
        /// server's player list.
        /// </summary>
        public string Author;
    }

    /// <summary>
    /// A decoded CartographyTable map: the explored bits and the shared markers.
    /// </summary>
    internal class SharedMapData
    {
        public const int CurrentVersion = 3;

        private const int PinsVersion = 2;
        private const int PinsAuthorVersion = 3;

        public bool[] Explored = new bool[0];
        public List<SharedMapPin> Pins = new List<SharedMapPin>();

        public static SharedMapData Read(byte[] decompressed)
        {
            var data = new SharedMapData();

            if (decompressed == null)
            {
                return data;
            }

            var pkg = new ZPackage(decompressed);
            // Versions below 2 hold only explored bits; the pin block is read only from version 2.
            int version = pkg.ReadInt();
            int exploredLength = pkg.ReadInt();

            // The length comes from the data, so a bad count fails here or in the reads below, and
            // Read throws; the AddSharedMapData prefix catches that.
            data.Explored = new bool[exploredLength];

            for (int i = 0; i < exploredLength; i++)
            {
                data.Explored[i] = pkg.ReadBool();
            }

            if (version >= PinsVersion)
            {
                int count = pkg.ReadInt();

                for (int i = 0; i < count; i++)
                {
                    var pin = new SharedMapPin
                    {
                        OwnerId = pkg.ReadLong(),
                        Name = pkg.ReadString(),
                        Pos = pkg.ReadVector3(),
                        Type = (Minimap.PinType)pkg.ReadInt(),
                        Checked = pkg.ReadBool()
                    };
                    // Version 2 data has no author, so it is set to empty, which turns off the
                    // server list lookup in OwnerLabel.
                    pin.Author = version >= PinsAuthorVersion ? pkg.ReadString() : "";
                    data.Pins.Add(pin);
                }
            }

            return data;
        }

        /// <summary>
        /// Encodes the data in the current format: explored bits, then each pin's
        /// owner/name/pos/type/checked/author.
        /// </summary>
        public byte[] Write()
        {
            var pkg = new ZPackage();
            // Always writes version 3 with all fields, so saving turns older table data into the
            // current format.
            pkg.Write(CurrentVersion);
            pkg.Write(Explored.Length);

            foreach (bool b in Explored)
            {
                pkg.Write(b);
            }

            pkg.Write(Pins.Count);

            foreach (SharedMapPin pin in Pins)
            {
                pkg.Write(pin.OwnerId);
                // Nulls are written as empty strings so the string reads in Read stay aligned.
                pkg.Write(pin.Name ?? "");
                pkg.Write(pin.Pos);
                pkg.Write((int)pin.Type);
                pkg.Write(pin.Checked);
                pkg.Write(pin.Author ?? "");
            }

            return pkg.GetArray();
        }

        public static SharedMapData Load(MapTable table)
        {
            // Any missing link (view, ZDO or data) gives an empty map rather than an error.
            byte[] compressed = table.GetComponent<ZNetView>()?.GetZDO()?.GetByteArray(ZDOVars.s_data);

            // The stored bytes are compressed; Read expects them decompressed.
            return compressed != null ? Read(Utils.Decompress(compressed)) : new SharedMapData();
        }

        public bool Save(MapTable table)
        {
            var view = table.GetComponent<ZNetView>();

            // With no valid view nothing is sent, and false tells Save in MarkerSession so.
            if (view == null || !view.IsValid())
            {
                return false;
            }

            // Compressed, then sent to the table through its map data RPC.
            view.InvokeRPC("MapData", new ZPackage(Utils.Compress(Write())));
            return true;
        }
    }

    /// <summary>
    /// Access checks for managing a table's markers and the hotkey that opens the manager.
    /// </summary>
    internal static class TableAccess
    {
        internal const KeyCode MenuKey = KeyCode.E;

        /// <summary>
        /// The MapTable the local player is currently looking at, if any.
        /// </summary>
        internal static MapTable GetHoveredTable()
        {
            Player player = Player.m_localPlayer;
            GameObject hovered = player != null ? player.GetHoverObject() : null;

            return hovered != null ? hovered.GetComponentInParent<MapTable>() : null;
        }

        /// <summary>
        /// Who may edit the table: on "Server admins only", admins only; otherwise any server
        /// admin, the player who built it or someone with access to an active ward covering it.
        /// When access is denied the reason is given for display.
        /// </summary>
        internal static bool CanManage(MapTable table, out string reason)
        {
            reason = null;

            if (table == null)
            {
                return false;
            }

            bool isAdmin = ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();

            // With admins only set, builder and ward access are never looked at.
            if (CartographyAdminPlugin.Permission.Value == EditPermission.AdminsOnly)
            {
                if (isAdmin)
                {
                    return true;
                }

                reason = "Only server admins can manage this table's markers.";
                return false;
            }

            // Admin is checked first, then builder, then wards.
            if (isAdmin || IsBuilder(table) || HasWardAccess(table.transform.position))
            {
                return true;
            }

            reason = "Only the table's builder, players on a ward here,\nor server admins can manage these markers.";
            return false;
        }

        /// <summary>
        /// The player who built this table, from its Piece component; false when there's no
        /// creator id to compare with.
        /// </summary>
        private static bool IsBuilder(MapTable table)
        {
            Piece piece = table.GetComponentInParent<Piece>();
            Player local = Player.m_localPlayer;

            // A creator id of 0 means unknown and never matches, even a local id of 0.
            return piece != null && local != null && piece.GetCreator() != 0L &&
                   piece.GetCreator() == local.GetPlayerID();
        }

        /// <summary>
        /// Found by reflection because these members are not public; if the game renames one, the
        /// first call fails.
        /// </summary>
        private static readonly FieldInfo AllAreasField = AccessTools.Field(typeof(PrivateArea), "m_allAreas");
        private static readonly System.Func<PrivateArea, bool> AreaEnabled =
            AccessTools.MethodDelegate<System.Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        private static readonly System.Func<PrivateArea, Vector3, float, bool> AreaContains =
            AccessTools.MethodDelegate<System.Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
        private static readonly System.Func<PrivateArea, bool> AreaGrantsLocal =
            AccessTools.MethodDelegate<System.Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "HaveLocalAccess"));

        /// <summary>
        /// True when an enabled ward covers the point and grants the local player access.
        /// </summary>
        private static bool HasWardAccess(Vector3 point)
        {
            var all = AllAreasField.GetValue(null) as System.Collections.Generic.List<PrivateArea>;

            if (all == null)
            {
                return false;
            }

            foreach (PrivateArea area in all)
            {
                // The ward must be enabled, hold the point with no extra radius and grant the
                // local player access; all three are needed.
                if (area != null && AreaEnabled(area) && AreaContains(area, point, 0f) && AreaGrantsLocal(area))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The full binding, e.g. "Ctrl+E".
        /// </summary>
        internal static string HotkeyLabel => $"{CartographyAdminPlugin.OpenMenuModifier.Value}+{MenuKey}";

        /// <summary>
        /// Either the left or the right key of the chosen modifier is held.
        /// </summary>
        internal static bool ModifierHeld()
        {
            switch (CartographyAdminPlugin.OpenMenuModifier.Value)
            {
                case MenuModifier.Ctrl:
                    return ZInput.GetKey(KeyCode.LeftControl, false) || ZInput.GetKey(KeyCode.RightControl, false);
                case MenuModifier.Alt:
                    return ZInput.GetKey(KeyCode.LeftAlt, false) || ZInput.GetKey(KeyCode.RightAlt, false);
                default:
                    // Shift is the fallback for any value other than Ctrl or Alt.
                    return ZInput.GetKey(KeyCode.LeftShift, false) || ZInput.GetKey(KeyCode.RightShift, false);
            }
        }

        /// <summary>
        /// Key press with the chosen modifier held.
        /// </summary>
        internal static bool HotkeyPressed()
        {
            // Fires once on the frame E goes down; the modifier can be pressed earlier.
            return ZInput.GetKeyDown(MenuKey, false) && ModifierHeld();
        }

        /// <summary>
        /// Key held with the chosen modifier (keeps the table's own interaction off the key).
        /// </summary>
        internal static bool HotkeyHeld()
        {
            // True on every frame the keys are down, so the switch patch blocks the interaction
            // for the whole press.
            return ZInput.GetKey(MenuKey, false) && ModifierHeld();
        }
    }
}
