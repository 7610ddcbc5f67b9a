/*
 * Holds one table marker's original pin and the edited copies of its name, icon, crossed-out state
 * and deletion. Changed compares the edits with Original, and Reset copies Original back.
 */
using UnityEngine;

namespace CartographyAdmin
{
    // One marker from the table as shown in the manager, with its edited values.
    internal class MarkerRow
    {
        public SharedMapPin Original;
        public string Name;
        public Minimap.PinType Type;
        public bool Checked;
        public bool Deleted;
        public bool IsMine;
        public int DuplicateGroup = -1;
        public bool Changed
        {
            get
            {
                // A null original name counts as empty, so an untouched nameless marker does not
                // show as changed.
                return Deleted || !(Name == (Original.Name ?? "") && Type == Original.Type && Checked == Original.Checked);
            }
        }

        public void Reset()
        {
            Name = Original.Name ?? "";
            Type = Original.Type;
            Checked = Original.Checked;
            Deleted = false;
        }
    }
}
