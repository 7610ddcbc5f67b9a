// Stand-in for the game's own classes (the host program the plug-in patches); not the real game. Each
// class does its own part plainly: packages, compression, stored table data, the map table and its
// switches, the local map's pins, the player's input and the game's screens and HUD. Methods the
// plug-in patches are never inlined, so a patch always runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
    }

    public void Write(int value) => _writer.Write(value);

    public void Write(bool value) => _writer.Write(value);

    public void Write(long value) => _writer.Write(value);

    public void Write(string value) => _writer.Write(value);

    public void Write(Vector3 value)
    {
        _writer.Write(value.x);
        _writer.Write(value.y);
        _writer.Write(value.z);
    }

    public int ReadInt() => _reader.ReadInt32();

    public bool ReadBool() => _reader.ReadBoolean();

    public long ReadLong() => _reader.ReadInt64();

    public string ReadString() => _reader.ReadString();

    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public byte[] GetArray() => _stream.ToArray();
}

public static class Utils
{
    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Fastest))
        {
            gzip.Write(data, 0, data.Length);
        }

        return output.ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
        {
            var output = new MemoryStream();
            gzip.CopyTo(output);
            return output.ToArray();
        }
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class ZDOVars
{
    /// <summary>
    /// The key is the name itself here; in the game the ZDOVars fields are int hashes of the names.
    /// </summary>
    public static readonly string s_data = "data";
}

public class ZDO
{
    private readonly Dictionary<string, byte[]> _byteArrays = new Dictionary<string, byte[]>();

    public byte[] GetByteArray(string key)
    {
        return _byteArrays.TryGetValue(key, out byte[] value) ? value : null;
    }

    public void Set(string key, byte[] value)
    {
        _byteArrays[key] = value;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO _zdo = new ZDO();
    private readonly Dictionary<string, Action<ZPackage>> _rpcs = new Dictionary<string, Action<ZPackage>>();

    public ZDO GetZDO() => _zdo;

    /// <summary>
    /// Always true here, as the ZDO is never removed; in the game a view turns invalid once its ZDO
    /// is gone.
    /// </summary>
    public bool IsValid() => _zdo != null;

    public void Register(string name, Action<ZPackage> handler)
    {
        _rpcs[name] = handler;
    }

    // There is one peer here, so a call runs its handler at once.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (_rpcs.TryGetValue(method, out Action<ZPackage> handler))
        {
            handler((ZPackage)parameters[0]);
        }
    }
}

public class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot)
    {
        var made = new GameObject[m_effectPrefabs.Length];

        for (int i = 0; i < made.Length; i++)
        {
            made[i] = Object.Instantiate(m_effectPrefabs[i], null);
            made[i].transform.position = basePos;
            made[i].transform.rotation = baseRot;
        }

        return made;
    }
}

public class Piece : MonoBehaviour
{
    public long m_creator;

    public long GetCreator() => m_creator;
}

public class Switch : MonoBehaviour
{
    public Func<Player, bool> m_onUse;
    public Func<string> m_onHover;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Player user)
    {
        return m_onUse != null && m_onUse(user);
    }

    public string GetHoverText() => m_onHover != null ? m_onHover() : "";
}

/// <summary>
/// A cartography table: its read switch puts the table's markers on the local map, its write switch
/// records the local map on the table; the data lives compressed in the table's ZDO.
/// </summary>
public class MapTable : MonoBehaviour
{
    public Switch m_readSwitch;
    public Switch m_writeSwitch;
    public EffectList m_writeEffects = new EffectList();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("MapData", pkg => m_nview.GetZDO().Set(ZDOVars.s_data, pkg.GetArray()));
        m_readSwitch = transform.Find("ReadMap").GetComponent<Switch>();
        m_writeSwitch = transform.Find("WriteMap").GetComponent<Switch>();
        m_readSwitch.m_onUse = OnRead;
        m_readSwitch.m_onHover = GetReadHoverText;
        m_writeSwitch.m_onUse = OnWrite;
        m_writeSwitch.m_onHover = GetWriteHoverText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetReadHoverText() => "Cartography table\n[<color=yellow><b>E</b></color>] Read map";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetWriteHoverText() => "Cartography table\n[<color=yellow><b>E</b></color>] Record your map";

    private bool OnRead(Player user)
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        if (data == null)
        {
            return false;
        }

        Minimap.instance.AddSharedMapData(Utils.Decompress(data));
        user.Message(MessageHud.MessageType.Center, "Map read from the table.");
        return true;
    }

    private bool OnWrite(Player user)
    {
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_data);
        byte[] merged = Minimap.instance.GetSharedMapData(data != null ? Utils.Decompress(data) : null);
        m_nview.InvokeRPC("MapData", new ZPackage(Utils.Compress(merged)));
        m_writeEffects.Create(transform.position, transform.rotation);
        user.Message(MessageHud.MessageType.Center, "Your map is recorded on the table.");
        return true;
    }
}

/// <summary>
/// A ward: covers a radius and grants access to its builder and the players it permits.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    private void Awake() => m_allAreas.Add(this);

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool IsEnabled() => m_enabled;

    private bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    private bool HaveLocalAccess()
    {
        Player local = Player.m_localPlayer;
        Piece piece = GetComponent<Piece>();
        return local != null && ((piece != null && piece.GetCreator() == local.GetPlayerID()) || m_permitted.Contains(local.GetPlayerID()));
    }
}

public class ZNet : MonoBehaviour
{
    public class CrossNetworkUserInfo
    {
        private readonly string m_id;

        public CrossNetworkUserInfo(string id)
        {
            m_id = id;
        }
    }

    public class PlayerInfo
    {
        public string m_name;
        private readonly CrossNetworkUserInfo m_userInfo;

        public PlayerInfo(string name, string userId)
        {
            m_name = name;
            m_userInfo = new CrossNetworkUserInfo(userId);
        }
    }

    public static ZNet instance { get; private set; }

    public bool m_isAdmin;
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake() => instance = this;

    /// <summary>
    /// Only the admin flag counts here; in the game the hosting server counts as well.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => m_isAdmin;

    public List<PlayerInfo> GetPlayerList() => m_players;
}

public class Localization
{
    private static readonly Regex Key = new Regex(@"\$\w+");
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>
    {
        { "$enemy_stag", "Great Stag" },
        { "$enemy_elder", "The Elder Tree" }
    };

    public static Localization instance { get; internal set; }

    // Keys it knows are replaced; the rest stay as they are.
    public string Localize(string text)
    {
        return Key.Replace(text, m => _words.TryGetValue(m.Value, out string word) ? word : m.Value);
    }
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Inventory", KeyCode.Tab },
        { "JoyButtonY", KeyCode.JoystickButton3 },
        { "JoyMenu", KeyCode.JoystickButton7 },
        { "JoyButtonB", KeyCode.JoystickButton1 }
    };

    private static readonly Dictionary<string, int> ResetFrame = new Dictionary<string, int>();

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    // A button whose status was reset this frame no longer reads as pressed.
    public static bool GetButtonDown(string name)
    {
        return Input.GetKeyDown(Buttons[name]) && !(ResetFrame.TryGetValue(name, out int frame) && frame == Time.frameCount);
    }

    public static void ResetButtonStatus(string name)
    {
        ResetFrame[name] = Time.frameCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.mouseScrollDelta.y;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public long m_playerID;
    public string m_name = "";
    public GameObject m_hovering;
    public bool m_dead;

    private void Awake() => s_players.Add(this);

    private void OnDestroy() => s_players.Remove(this);

    public static List<Player> GetAllPlayers() => s_players;

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_name;

    public GameObject GetHoverObject() => m_hovering;

    public bool IsDead() => m_dead;

    public void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }

    // The local player uses what it looks at, unless a screen or a text input holds the input.
    private void Update()
    {
        if (this != m_localPlayer || m_dead || TextInput.IsVisible() || Minimap.InTextInput() || Console.IsVisible()
            || InventoryGui.IsVisible() || Menu.IsVisible() || !ZInput.GetButtonDown("Use") || m_hovering == null)
        {
            return;
        }

        m_hovering.GetComponent<Switch>()?.Interact(this);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        /// <summary>
        /// Only Center exists here; the game also has a top-left type.
        /// </summary>
        Center
    }

    public static MessageHud instance;
    public string m_centerMessage = "";

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        // The type is ignored and only the last text is kept; the game handles top-left and center
        // messages differently.
        m_centerMessage = text;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
    public Image m_crosshair;
    public Image m_crosshairBow;
    public GameObject m_hidden;
    public GameObject m_targeted;
    public GameObject m_targetedAlert;
    public Image m_stealthBar;

    private void Awake() => instance = this;

    private void Update()
    {
        UpdateCrosshair(Player.m_localPlayer);
        UpdateStealth(Player.m_localPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCrosshair(Player player)
    {
        Switch hovered = player != null && player.GetHoverObject() != null ? player.GetHoverObject().GetComponent<Switch>() : null;
        m_hoverName.text = hovered != null ? hovered.GetHoverText() : "";
        m_crosshair.gameObject.SetActive(player != null && !player.IsDead());
    }

    // There are no enemies here to notice the player; crouching (Ctrl) shows the hidden state.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateStealth(Player player)
    {
        bool crouching = player != null && !player.IsDead() && ZInput.GetKey(KeyCode.LeftControl, false);
        m_hidden.SetActive(crouching);
        m_stealthBar.gameObject.SetActive(crouching);
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            m_visible = !m_visible;
        }
    }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

/// <summary>
/// The inventory and chest screen, with the parts a panel can copy; Tab (or the pad's Y) opens and
/// closes it.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public TMP_Text m_recipeDecription;
    public Button m_takeAllButton;
    public Scrollbar m_recipeListScroll;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY"))
        {
            m_visible = !m_visible;
        }
    }
}
