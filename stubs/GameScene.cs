// Stand-in for the game's scene and prefabs (the objects the game's world loads) and for its
// GUIFramework.GuiInputField; not the real game.
// Build makes the game's standing objects with the UI parts they own; the Place methods make the
// pieces a world holds. Sprites, fonts and materials are blank placeholders.
using System.Linq;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GUIFramework
{
    public class GuiInputField : TMP_InputField
    {
    }
}

public static class GameScene
{
    public const long LocalPlayerId = 1001L;
    public const string LocalPlayerName = "Runa";

    private static readonly TMP_FontAsset Font = new TMP_FontAsset { name = "GameFont" };

    /// <summary>
    /// Clears whatever a previous scene left and builds the game's standing objects and the local
    /// player.
    /// </summary>
    public static Player Build()
    {
        foreach (GameObject old in GameObject.All.Where(g => g.transform.parent == null).ToArray())
        {
            // Destroy acts at once in this stub, so the old objects are gone before the new ones
            // are made; in Unity they would stay until the frame ends.
            Object.Destroy(old);
        }

        Localization.instance = new Localization();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("ZNet").AddComponent<ZNet>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("Menu").AddComponent<Menu>();
        new GameObject("Chat").AddComponent<Chat>();
        BuildHud();
        BuildMinimap();
        BuildInventory();
        Player player = AddPlayer(LocalPlayerId, LocalPlayerName, Vector3.zero);
        Player.m_localPlayer = player;
        return player;
    }

    public static Player AddPlayer(long id, string name, Vector3 position)
    {
        Player player = new GameObject("Player").AddComponent<Player>();
        player.m_playerID = id;
        player.m_name = name;
        player.transform.position = position;
        return player;
    }

    /// <summary>
    /// A cartography table built by the given player, with its read and write switches.
    /// </summary>
    public static MapTable PlaceMapTable(Vector3 position, long creator)
    {
        var table = new GameObject("piece_cartographytable", typeof(ZNetView), typeof(Piece));
        table.transform.position = position;
        table.GetComponent<Piece>().m_creator = creator;

        foreach (string name in new[] { "ReadMap", "WriteMap" })
        {
            var part = new GameObject(name, typeof(Switch));
            part.transform.SetParent(table.transform);
            part.transform.position = position;
        }

        return table.AddComponent<MapTable>();
    }

    /// <summary>
    /// A ward built by the given player, permitting the given players.
    /// </summary>
    public static PrivateArea PlaceWard(Vector3 position, long creator, params long[] permitted)
    {
        var ward = new GameObject("guard_stone", typeof(Piece));
        ward.transform.position = position;
        ward.GetComponent<Piece>().m_creator = creator;
        PrivateArea area = ward.AddComponent<PrivateArea>();
        area.m_permitted.AddRange(permitted);
        return area;
    }

    private static RectTransform Part(string name, Transform parent, float width, float height)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        var rect = (RectTransform)part.transform;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    private static TMP_Text Text(string name, Transform parent, float fontSize)
    {
        var text = Part(name, parent, 200f, 30f).gameObject.AddComponent<TextMeshProUGUI>();
        text.font = Font;
        text.fontSize = fontSize;
        return text;
    }

    private static RectTransform RootCanvas(string name)
    {
        var root = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
        root.GetComponent<CanvasScaler>().referenceResolution = new Vector2(1920f, 1080f);
        return (RectTransform)root.transform;
    }

    private static void BuildHud()
    {
        RectTransform root = RootCanvas("Hud");
        Hud hud = root.gameObject.AddComponent<Hud>();
        hud.m_hoverName = Text("HoverName", root, 20f);
        hud.m_crosshair = Part("Crosshair", root, 16f, 16f).gameObject.AddComponent<Image>();
        hud.m_crosshairBow = Part("CrosshairBow", root, 16f, 16f).gameObject.AddComponent<Image>();
        hud.m_crosshairBow.gameObject.SetActive(false);
        hud.m_hidden = Part("Hidden", root, 32f, 32f).gameObject;
        hud.m_targeted = Part("Targeted", root, 32f, 32f).gameObject;
        hud.m_targetedAlert = Part("TargetedAlert", root, 32f, 32f).gameObject;
        hud.m_stealthBar = Part("StealthBar", root, 100f, 8f).gameObject.AddComponent<Image>();

        foreach (GameObject indicator in new[] { hud.m_hidden, hud.m_targeted, hud.m_targetedAlert, hud.m_stealthBar.gameObject })
        {
            indicator.SetActive(false);
        }
    }

    private static void BuildMinimap()
    {
        RectTransform root = RootCanvas("Minimap");
        Minimap map = root.gameObject.AddComponent<Minimap>();

        foreach (Minimap.PinType type in System.Enum.GetValues(typeof(Minimap.PinType)))
        {
            map.m_icons.Add(new Minimap.SpriteData { m_name = type, m_icon = Sprite.Blank("mapicon_" + type.ToString().ToLowerInvariant()) });
        }

        RectTransform input = Part("PinNameInput", root, 300f, 36f);
        input.gameObject.AddComponent<Image>();
        map.m_nameInput = input.gameObject.AddComponent<GuiInputField>();
        map.m_nameInput.placeholder = Text("Placeholder", input, 18f);
        map.m_nameInput.characterLimit = 20;

        map.m_pinPrefab = Part("Pin", null, 32f, 32f).gameObject;
        map.m_pinPrefab.AddComponent<Image>();
        Part("Checked", map.m_pinPrefab.transform, 32f, 32f).gameObject.AddComponent<Image>();
        map.m_pinPrefab.SetActive(false);
    }

    private static void BuildInventory()
    {
        RectTransform root = RootCanvas("InventoryGui");
        InventoryGui inventory = root.gameObject.AddComponent<InventoryGui>();
        inventory.m_recipeListSpace = 32f;

        inventory.m_container = Part("Container", root, 570f, 420f);
        RectTransform background = Part("Bkg", inventory.m_container, 0f, 0f);
        background.anchorMin = Vector2.zero;
        background.anchorMax = Vector2.one;
        Image panel = background.gameObject.AddComponent<Image>();
        panel.sprite = Sprite.Blank("woodpanel_container");
        panel.material = new Material { name = "litpanel" };
        panel.color = new Color(0.9f, 0.85f, 0.8f, 0.8f);
        inventory.m_containerName = Text("ContainerName", inventory.m_container, 30f);
        inventory.m_containerName.color = new Color(1f, 0.8f, 0.55f);
        inventory.m_recipeDecription = Text("RecipeDescription", root, 18f);

        RectTransform button = Part("TakeAll", inventory.m_container, 180f, 46f);
        button.gameObject.AddComponent<Image>().sprite = Sprite.Blank("button");
        inventory.m_takeAllButton = button.gameObject.AddComponent<Button>();
        Text("Text", button, 20f).text = "Take all";
        button.gameObject.AddComponent<UIGamePad>().m_hint = Part("GamepadHint", button, 24f, 24f).gameObject;

        RectTransform scrollbar = Part("RecipeScroll", root, 20f, 400f);
        scrollbar.gameObject.AddComponent<Image>().sprite = Sprite.Blank("scrollbar");
        inventory.m_recipeListScroll = scrollbar.gameObject.AddComponent<Scrollbar>();

        RectTransform row = Part("RecipeElement", null, 300f, 32f);
        row.gameObject.AddComponent<Image>();
        row.gameObject.AddComponent<Button>();
        RectTransform icon = Part("icon", row, 28f, 28f);
        icon.anchorMin = icon.anchorMax = new Vector2(0f, 0.5f);
        icon.anchoredPosition = new Vector2(20f, 0f);
        icon.gameObject.AddComponent<Image>();
        TMP_Text name = Text("name", row, 18f);
        name.rectTransform.anchorMin = name.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        name.rectTransform.anchoredPosition = new Vector2(150f, 0f);
        Part("selected", row, 300f, 32f).gameObject.AddComponent<Image>().gameObject.SetActive(false);
        Part("Durability", row, 40f, 6f);
        Part("QualityLevel", row, 20f, 20f);
        inventory.m_recipeElementPrefab = row.gameObject;
        row.gameObject.SetActive(false);
    }
}
