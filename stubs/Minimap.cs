// Stand-in for the game's map (Minimap); not the real game. It keeps the local map's pins, draws a
// marker object for each, reads and writes the shared map data a cartography table holds, and owns
// the name box and pin marker that a panel can copy.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Boss
    }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public bool m_checked;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public string m_author = "";
        public PinNameData m_NamePinData;
        public GameObject m_uiElement;
    }

    public class PinNameData
    {
        public PinNameData(PinData pin)
        {
        }
    }

    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    private const int SharedMapVersion = 3;

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public GuiInputField m_nameInput;
    public GameObject m_pinPrefab;
    public bool m_largeMapOpen;
    private List<PinData> m_pins = new List<PinData>();
    private bool m_pinUpdateRequired;

    /// <summary>
    /// Stand-in only: the pins, for the host to show.
    /// </summary>
    public IReadOnlyList<PinData> Pins => m_pins;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => instance != null && instance.m_nameInput != null && instance.m_nameInput.isFocused;

    // Pins that have lost their marker get a new one, showing their name and crossed-out state.
    private void Update()
    {
        if (!m_pinUpdateRequired)
        {
            return;
        }

        m_pinUpdateRequired = false;

        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement == null)
            {
                pin.m_uiElement = Instantiate(m_pinPrefab, transform);
                pin.m_uiElement.name = pin.m_name;
                pin.m_uiElement.SetActive(true);
                pin.m_uiElement.transform.Find("Checked").gameObject.SetActive(pin.m_checked);
            }
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData
        {
            m_name = name, m_type = type, m_checked = isChecked, m_pos = pos, m_save = save, m_ownerID = ownerID,
            m_author = author, m_icon = m_icons.Find(s => s.m_name == type)?.m_icon
        };
        pin.m_NamePinData = string.IsNullOrEmpty(name) ? null : new PinNameData(pin);
        m_pins.Add(pin);
        m_pinUpdateRequired = true;
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        DestroyPinMarker(pin);
        m_pins.Remove(pin);
    }

    private void DestroyPinMarker(PinData pin)
    {
        if (pin.m_uiElement != null)
        {
            Destroy(pin.m_uiElement);
        }

        pin.m_uiElement = null;
    }

    // A pin of the same owner within a metre is the same pin.
    private static bool HavePin(List<PinData> pins, PinData pin)
    {
        return pins.Exists(p => p.m_ownerID == pin.m_ownerID && Utils.DistanceXZ(p.m_pos, pin.m_pos) < 1f);
    }

    private static long LocalPlayerId => Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;

    /// <summary>
    /// A table's data put on the local map: each pin of another player that the map lacks is added.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSharedMapData(byte[] dataArray)
    {
        foreach (PinData pin in ReadSharedMap(dataArray, out _))
        {
            if (pin.m_ownerID != LocalPlayerId && !HavePin(m_pins, pin))
            {
                AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, pin.m_author);
            }
        }
    }

    /// <summary>
    /// The table's data with the local map's saved pins that it lacks added; your own pins carry your id.
    /// </summary>
    public byte[] GetSharedMapData(byte[] oldData)
    {
        List<PinData> pins = ReadSharedMap(oldData, out bool[] explored);

        foreach (PinData pin in m_pins)
        {
            var shared = new PinData
            {
                m_name = pin.m_name, m_type = pin.m_type, m_checked = pin.m_checked, m_pos = pin.m_pos,
                m_ownerID = pin.m_ownerID != 0L ? pin.m_ownerID : LocalPlayerId, m_author = pin.m_author
            };

            if (pin.m_save && pin.m_type != PinType.Death && !HavePin(pins, shared))
            {
                pins.Add(shared);
            }
        }

        return WriteSharedMap(explored, pins);
    }

    /// <summary>
    /// The table format: version, explored bits, then (from version 2) each pin's owner, name,
    /// position, type and crossed-out state, and (from version 3) its author.
    /// </summary>
    public static List<PinData> ReadSharedMap(byte[] data, out bool[] explored)
    {
        var pins = new List<PinData>();
        explored = new bool[0];

        if (data == null)
        {
            return pins;
        }

        var pkg = new ZPackage(data);
        int version = pkg.ReadInt();
        explored = new bool[pkg.ReadInt()];

        for (int i = 0; i < explored.Length; i++)
        {
            explored[i] = pkg.ReadBool();
        }

        int count = version >= 2 ? pkg.ReadInt() : 0;

        for (int i = 0; i < count; i++)
        {
            pins.Add(new PinData
            {
                m_ownerID = pkg.ReadLong(), m_name = pkg.ReadString(), m_pos = pkg.ReadVector3(),
                m_type = (PinType)pkg.ReadInt(), m_checked = pkg.ReadBool(), m_author = version >= 3 ? pkg.ReadString() : ""
            });
        }

        return pins;
    }

    public static byte[] WriteSharedMap(bool[] explored, List<PinData> pins)
    {
        var pkg = new ZPackage();
        pkg.Write(SharedMapVersion);
        pkg.Write(explored.Length);

        foreach (bool bit in explored)
        {
            pkg.Write(bit);
        }

        pkg.Write(pins.Count);

        foreach (PinData pin in pins)
        {
            pkg.Write(pin.m_ownerID);
            pkg.Write(pin.m_name ?? "");
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_author ?? "");
        }

        return pkg.GetArray();
    }
}
