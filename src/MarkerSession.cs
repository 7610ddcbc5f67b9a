using System;
using System.Collections.Generic;
using System.Reflection;

namespace CartographyAdmin
{
    /// <summary>
    /// The working copy of the table's markers while the editor is open: everything is done on
    /// these rows and only written back to the table when the user saves.
    /// </summary>
    internal static class MarkerSession
    {
        /// <summary>
        /// The table the rows were loaded from; null whenever the editor is closed, which makes
        /// UndoAll and Save do nothing useful.
        /// </summary>
        internal static MapTable Table { get; private set; }
        /// <summary>
        /// One row per table pin, in the table's own order; row indices are what FindDuplicates
        /// uses as group ids.
        /// </summary>
        internal static readonly List<MarkerRow> Rows = new List<MarkerRow>();
        internal static string Filter = "";
        internal static string Status = "";
        /// <summary>
        /// Starts on distance, and Begin leaves the column and direction as they were, so the last
        /// sort is kept across openings.
        /// </summary>
        internal static SortColumn SortBy = SortColumn.Distance;
        internal static bool DuplicatesOnly;
        internal static bool SortDescending;

        internal static string DuplicatesButtonLabel =>
            DuplicatesOnly ? "Show all markers" : "Show only possible duplicates";

        internal static string DuplicatesStatus =>
            DuplicatesOnly ? "(Showing possible duplicates only)" : "(Showing all markers)";

        /// <summary>
        /// Clicking a column header: the same column flips the direction, a new one starts out
        /// ascending.
        /// </summary>
        internal static void SortOn(SortColumn column)
        {
            if (SortBy == column)
            {
                SortDescending = !SortDescending;
            }
            else
            {
                SortBy = column;
                SortDescending = false;
            }
        }

        /// <summary>
        /// Compare by the displayed name, ignoring case; description keys sort by the name
        /// they resolve to, not by the key.
        /// </summary>
        static int CompareNames(MarkerRow a, MarkerRow b) =>
            string.Compare(DisplayName(a.Name), DisplayName(b.Name), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Nearest first.
        /// </summary>
        static int CompareDistances(MarkerRow a, MarkerRow b) =>
            DistanceTo(a).CompareTo(DistanceTo(b));

        /// <summary>
        /// Primary column first; the other column breaks ties. Descending order reverses the
        /// whole comparison.
        /// </summary>
        static int CompareRows(MarkerRow a, MarkerRow b)
        {
            // Without a local player every distance is 0, so a distance sort then falls back to
            // name order through the tie break.
            int result = SortBy == SortColumn.Name ? CompareNames(a, b) : CompareDistances(a, b);

            if (result == 0)
            {
                result = SortBy == SortColumn.Name ? CompareDistances(a, b) : CompareNames(a, b);
            }

            // Negating the whole result also reverses the tie break, so equal names in a
            // descending sort run farthest first.
            return SortDescending ? -result : result;
        }

        internal static void Begin(MapTable table)
        {
            Table = table;
            Filter = "";
            DuplicatesOnly = false;
            Status = "";
            // Search, duplicate view and status are reset on every opening, while sort settings
            // carry over.
            LoadFrom(SharedMapData.Load(table));
        }

        internal static void End()
        {
            Table = null;
            Rows.Clear();
        }

        /// <summary>
        /// Throw away all unsaved edits by reloading the rows from the table.
        /// </summary>
        internal static void UndoAll()
        {
            if (Table == null)
            {
                return;
            }

            // Reloading rebuilds every row from the table as it is now, so changes saved by others
            // since opening show up as well.
            LoadFrom(SharedMapData.Load(Table));
            Status = "Changes discarded.";
        }

        internal static int ChangeCount
        {
            get
            {
                // Counts rows flagged as changed, deleted ones included.
                int count = 0;

                foreach (MarkerRow row in Rows)
                {
                    if (row.Changed)
                    {
                        count++;
                    }
                }

                return count;
            }
        }

        internal static readonly Minimap.PinType[] PlayerIcons = new[]
        {
            Minimap.PinType.Icon0, Minimap.PinType.Icon1, Minimap.PinType.Icon2,
            Minimap.PinType.Icon3, Minimap.PinType.Icon4
        };

        /// <summary>
        /// Only the five player-placeable icons count; any other pin type gives false.
        /// </summary>
        internal static bool IsPlayerIcon(Minimap.PinType type) => Array.IndexOf(PlayerIcons, type) >= 0;

        /// <summary>
        /// Horizontal distance from the local player to a marker, or 0 when there is no local
        /// player.
        /// </summary>
        internal static float DistanceTo(MarkerRow row)
        {
            Player player = Player.m_localPlayer;

            // Measured in the horizontal plane only, so a marker straight above or below reads as
            // 0.
            return player == null ? 0f : Utils.DistanceXZ(player.transform.position, row.Original.Pos);
        }

        private static void LoadFrom(SharedMapData data)
        {
            Rows.Clear();
            // A pin counts as mine only when its owner id equals the local player id.
            long localId = LocalMap.LocalPlayerId;

            foreach (SharedMapPin pin in data.Pins)
            {
                Rows.Add(new MarkerRow
                {
                    Original = pin,
                    Name = pin.Name ?? "",
                    Type = pin.Type,
                    Checked = pin.Checked,
                    IsMine = pin.OwnerId == localId
                });
            }

            // Group ids are row indices, so they must be worked out again after every reload or
            // they point at the wrong rows.
            FindDuplicates();
        }

        internal static void FindDuplicates()
        {
            // The radius is inclusive: pins exactly this far apart still join a group.
            float radius = CartographyAdminPlugin.DuplicateDistance.Value;
            int count = Rows.Count;
            int[] parent = new int[count];

            int Find(int at)
            {
                while (parent[at] != at)
                {
                    // Path halving: each step points the node at its grandparent, which keeps
                    // later lookups short.
                    parent[at] = parent[parent[at]];
                    at = parent[at];
                }

                return at;
            }

            for (int i = 0; i < count; i++)
            {
                parent[i] = i;
            }

            // Same icon near the same spot: union-find groups anything connected, so a chain of
            // overlapping pins counts as one duplicate group.
            for (int i = 0; i < count; i++)
            {
                // Every pair is checked once, so the work grows with the square of the pin count;
                // 1000 pins make about 500,000 distance checks.
                for (int j = i + 1; j < count; j++)
                {
                    if (Rows[i].Type == Rows[j].Type &&
                        Utils.DistanceXZ(Rows[i].Original.Pos, Rows[j].Original.Pos) <= radius)
                    {
                        // Roots are joined rather than the pins themselves, so A near B and B near
                        // C end up together even when A and C are far apart.
                        parent[Find(i)] = Find(j);
                    }
                }
            }

            var groupSize = new Dictionary<int, int>();

            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                // Counts members per root; a root seen once stands alone.
                groupSize[root] = groupSize.TryGetValue(root, out int size) ? size + 1 : 1;
            }

            for (int i = 0; i < count; i++)
            {
                int root = Find(i);
                // A lone pin gets -1; a group gets its root row index, which is only stable until
                // the rows are reloaded.
                Rows[i].DuplicateGroup = groupSize[root] > 1 ? root : -1;
            }
        }

        /// <summary>
        /// Rows as they should be drawn: filtered by the current search and sorted by column and
        /// direction. When only duplicates are shown, each group's members sit together at the
        /// place of the group's first row in the sort order.
        /// </summary>
        internal static List<MarkerRow> VisibleRows()
        {
            var filtered = new List<MarkerRow>();

            foreach (MarkerRow row in Rows)
            {
                // Ungrouped rows (-1) are dropped before the search filter is checked.
                if (DuplicatesOnly && row.DuplicateGroup < 0)
                {
                    continue;
                }

                // An empty search keeps every row; otherwise a match in either the shown name or
                // the owner label is enough.
                if (Filter.Length > 0 &&
                    DisplayName(row.Name).IndexOf(Filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                    OwnerLabel(row.Original).IndexOf(Filter, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                filtered.Add(row);
            }

            // The grouping below relies on this order: each group takes the place of its first
            // member.
            filtered.Sort(CompareRows);

            if (!DuplicatesOnly)
            {
                return filtered;
            }

            // Groups appear at their first row's place in the sort order and keep that order
            // inside.
            var byGroup = new Dictionary<int, List<MarkerRow>>();
            var groupOrder = new List<int>();

            foreach (MarkerRow row in filtered)
            {
                // A group whose members were all filtered out never appears; a partly filtered
                // group shows only the members left.
                if (!byGroup.TryGetValue(row.DuplicateGroup, out List<MarkerRow> members))
                {
                    members = new List<MarkerRow>();
                    byGroup[row.DuplicateGroup] = members;
                    groupOrder.Add(row.DuplicateGroup);
                }

                members.Add(row);
            }

            var grouped = new List<MarkerRow>(filtered.Count);

            foreach (int group in groupOrder)
            {
                grouped.AddRange(byGroup[group]);
            }

            return grouped;
        }

        /// <summary>
        /// Writes the changed rows back onto the table's pins (renames, icon and checked changes,
        /// removals), then mirrors the result onto the local map.
        /// </summary>
        internal static void Save()
        {
            string denied = null;

            // denied stays null when there is no table, which picks the generic message.
            if (Table == null || !TableAccess.CanManage(Table, out denied))
            {
                Status = denied != null ? Localization.instance.Localize(denied) : "Can't save to this table.";
                return;
            }

            // Changes are applied to a fresh read of the table, not to the copy loaded when the
            // editor opened, so edits made by others in between are kept.
            SharedMapData data = SharedMapData.Load(Table);
            int applied = 0;
            int missing = 0;
            var sharedChanges = new List<MarkerRow>();

            foreach (MarkerRow row in Rows)
            {
                if (!row.Changed)
                {
                    continue;
                }

                sharedChanges.Add(row);

                // Pins are matched on owner and a spot within 0.01 units; when two pins of one
                // owner share that spot, only the first found gets the change.
                SharedMapPin pin = data.Pins.Find(p =>
                    p.OwnerId == row.Original.OwnerId &&
                    Utils.DistanceXZ(p.Pos, row.Original.Pos) < 0.01f);

                // Missing pins still go into sharedChanges, so the local map is updated for them
                // too.
                if (pin == null)
                {
                    // Someone else removed it while the editor was open.
                    missing++;
                    continue;
                }

                if (row.Deleted)
                {
                    data.Pins.Remove(pin);
                }
                else
                {
                    pin.Name = row.Name;
                    pin.Type = row.Type;
                    pin.Checked = row.Checked;
                }

                applied++;
            }

            // Saved even when nothing was applied, so the write effect and map refresh always run
            // on a permitted save. A table that can't be written keeps the edits for another try.
            if (!data.Save(Table))
            {
                Status = "Can't save to this table.";
                return;
            }

            // Play the table's write effect.
            Table.m_writeEffects.Create(Table.transform.position, Table.transform.rotation);

            // Update the local map too: your own pins directly, the rest through the table data.
            Minimap minimap = Minimap.instance;

            if (minimap != null)
            {
                foreach (MarkerRow row in sharedChanges)
                {
                    if (!row.IsMine)
                    {
                        continue;
                    }

                    // The local pin is found by position, with 0 passed as the owner.
                    Minimap.PinData pinData = LocalMap.FindPin(minimap, row.Original.Pos, 0L);

                    if (pinData == null)
                    {
                        continue;
                    }

                    if (row.Deleted)
                    {
                        minimap.RemovePin(pinData);
                    }
                    else
                    {
                        LocalMap.UpdatePin(minimap, pinData, row.Name, row.Type, row.Checked);
                    }
                }

                // The other players' pins on the local map are refreshed from the saved data
                // through the AddSharedMapData prefix.
                minimap.AddSharedMapData(data.Write());
            }

            // Rows are rebuilt from what was sent, which clears every Changed flag and forms the
            // duplicate groups again.
            LoadFrom(data);
            Status = $"Saved {applied} change(s) to the table." +
                     (missing > 0 ? $" {missing} marker(s) had already been removed from the table by someone else." : "");
            CartographyAdminPlugin.Log.LogInfo(Status);
        }

        /// <summary>
        /// Names that contain a localization key ($...) are shown localized; all others as they
        /// are.
        /// </summary>
        internal static string DisplayName(string name)
        {
            // The name is localized only when it holds a '$' and localization exists; null becomes
            // an empty string.
            return !string.IsNullOrEmpty(name) && name.IndexOf('$') >= 0 && Localization.instance != null
                ? Localization.instance.Localize(name)
                : name ?? "";
        }

        /// <summary>
        /// Names found are cached per owner id for the whole game session and are never cleared;
        /// fallback labels are not cached, so they are looked up again each time.
        /// </summary>
        private static readonly Dictionary<long, string> NameCache = new Dictionary<long, string>();

        internal static string OwnerLabel(SharedMapPin pin)
        {
            if (pin.OwnerId == LocalMap.LocalPlayerId)
            {
                return "You";
            }

            if (NameCache.TryGetValue(pin.OwnerId, out string name))
            {
                return name;
            }

            // Players in the world first.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == pin.OwnerId)
                {
                    return NameCache[pin.OwnerId] = player.GetPlayerName();
                }
            }

            // Then the server's player list, matched on the author recorded with the pin.
            if (!string.IsNullOrEmpty(pin.Author) && ZNet.instance != null)
            {
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    if (string.IsNullOrEmpty(info.m_name))
                    {
                        continue;
                    }

                    string userId = UserIdString(info);

                    if (userId == pin.Author)
                    {
                        return NameCache[pin.OwnerId] = info.m_name;
                    }
                }
            }

            // Otherwise the last six digits of the owner id.
            return $"ID {Math.Abs(pin.OwnerId) % 1000000L:000000}";
        }

        /// <summary>
        /// Read through reflection because the fields are not public; when one is missing the
        /// server list lookup is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo UserInfoField = HarmonyLib.AccessTools.Field(typeof(ZNet.PlayerInfo), "m_userInfo");
        private static readonly System.Reflection.FieldInfo UserIdField = HarmonyLib.AccessTools.Field(typeof(ZNet.CrossNetworkUserInfo), "m_id");

        static string UserIdString(ZNet.PlayerInfo info)
        {
            if (UserInfoField == null || UserIdField == null)
            {
                return null;
            }

            object userInfo = UserInfoField.GetValue(info);

            // The id is compared as a string against the author stored with the pin.
            return userInfo == null ? null : UserIdField.GetValue(userInfo)?.ToString();
        }
    }
}
