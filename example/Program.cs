// The host's part: builds the game's scene from the stand-in, places a map table holding the markers
// of a table file, puts your own markers on your map, loads the plug-in through the stand-in loader,
// then runs one frame per command read from standard input and prints what a player would see.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Holds the player, the table and the current ward in static fields that Main and Run share, so
/// every command acts on the objects Main set up.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Id of a second player, never the local one: it owns every ward the ward command places and
    /// is the creator that builder other sets.
    /// </summary>
    private const long OtherPlayerId = 424242L;
    private static Player _player;
    private static MapTable _table;
    /// <summary>
    /// The ward from the last ward command, or null; each ward command destroys it before placing
    /// the next.
    /// </summary>
    private static PrivateArea _ward;

    private static void Main(string[] args)
    {
        // Without an argument the table file is table.txt in the program's own folder, not in the
        // working directory.
        string tableFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "table.txt");
        _player = GameScene.Build();
        // The player stands at (0, 0, 3) and the table at the origin, so the player starts 3 units
        // from the table in the XZ plane.
        _player.transform.position = new Vector3(0f, 0f, 3f);
        _table = GameScene.PlaceMapTable(Vector3.zero, GameScene.LocalPlayerId);

        // Blank lines and lines whose first character is # are skipped; the # test runs on the
        // untrimmed line, so an indented # line is parsed as a pin.
        List<Minimap.PinData> pins = File.ReadAllLines(tableFile).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(ParsePin).ToList();
        // Every pin of the file, whatever its owner, is stored on the table with an empty explored
        // array, compressed as MapTable.OnRead expects before it decompresses.
        _table.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_data, Utils.Compress(Minimap.WriteSharedMap(new bool[0], pins)));

        // Only pins owned by the local id also go on the local map at start, and without owner or
        // author, unlike the pin command; other owners' pins are only on the table.
        foreach (Minimap.PinData pin in pins.Where(p => p.m_ownerID == GameScene.LocalPlayerId))
        {
            Minimap.instance.AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked);
        }

        // The plug-in is loaded only after the scene, the table and the local pins exist, and one
        // frame runs before the first command is read.
        Chainloader.LoadPlugins(typeof(CartographyAdmin.CartographyAdminPlugin).Assembly);
        PlayerLoop.Step();

        string line;
        // Runs until standard input ends; a blank line runs no frame.
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
            {
                System.Console.WriteLine("> " + line.Trim());
                Run(line.Trim());
            }
        }
    }

    // A line of the table file: owner id; name; x; z; pin type; crossed out; author.
    private static Minimap.PinData ParsePin(string line)
    {
        // Fields are trimmed; x and z are read with the invariant culture, so 10.5 means ten and a
        // half everywhere, and y is always 0. Fewer than six fields make the indexing throw; a
        // seventh gives the author. Example: 7; Camp; 10.5; -20; T; false, with T a PinType name,
        // gives owner 7 at (10.5, 0, -20), not crossed out.
        string[] f = line.Split(';').Select(s => s.Trim()).ToArray();
        return new Minimap.PinData
        {
            m_ownerID = long.Parse(f[0]), m_name = f[1], m_type = Enum.Parse<Minimap.PinType>(f[4]),
            m_pos = new Vector3(float.Parse(f[2], CultureInfo.InvariantCulture), 0f, float.Parse(f[3], CultureInfo.InvariantCulture)),
            m_checked = bool.Parse(f[5]), m_author = f.Length > 6 ? f[6] : ""
        };
    }

    /// <summary>
    /// Each line is one step: the command changes the scene or the input, one frame runs, and only
    /// then do show, map and table print, so they report the state after that frame. An unknown
    /// command only runs a frame.
    /// </summary>
    private static void Run(string line)
    {
        // The first word picks the command; rest is everything after it, trimmed, and parts holds
        // its space-separated words.
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (words[0])
        {
            case "keys":
                // keys with nothing after it releases every key; otherwise the names are split on
                // + and parsed ignoring case, so keys leftcontrol+e hands both keys to
                // Input.SetKeys.
                Input.SetKeys(parts.Length == 0 ? new KeyCode[0] : rest.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray());
                break;
            case "look":
                // look read or look write points the player's hover at that switch; any other word
                // clears it.
                _player.m_hovering = rest == "read" ? _table.m_readSwitch.gameObject : rest == "write" ? _table.m_writeSwitch.gameObject : null;
                break;
            case "move":
                _player.transform.position = new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), 0f, float.Parse(parts[1], CultureInfo.InvariantCulture));
                break;
            case "die":
                _player.m_dead = true;
                break;
            case "admin":
                // Only admin on grants admin; any other word removes it.
                ZNet.instance.m_isAdmin = rest == "on";
                break;
            case "builder":
                // builder me or builder other sets the table's creator; any other word sets it to
                // 0.
                _table.GetComponent<Piece>().m_creator = rest == "me" ? GameScene.LocalPlayerId : rest == "other" ? OtherPlayerId : 0L;
                break;
            case "ward":
                if (_ward != null)
                {
                    Object.Destroy(_ward.gameObject);
                }

                // none leaves no ward; permit places one that lists the local player, any other
                // word one that lists nobody. The ward sits at (5, 0, 5), about 7.1 from the table
                // and 5.4 from the player's start.
                _ward = rest == "none" ? null : GameScene.PlaceWard(new Vector3(5f, 0f, 5f), OtherPlayerId, rest == "permit" ? new[] { GameScene.LocalPlayerId } : new long[0]);
                break;
            case "destroy-table":
                Object.Destroy(_table.gameObject);
                break;
            case "destroy-inventory":
                Object.Destroy(InventoryGui.instance.gameObject);
                break;
            case "player":
                // The first word is the id and the rest the name, which may hold spaces; the
                // player stands at (30, 0, 30), about 42.4 from the table.
                GameScene.AddPlayer(long.Parse(parts[0]), string.Join(" ", parts.Skip(1)), new Vector3(30f, 0f, 30f));
                break;
            case "online":
                // The first word is the user id and the rest the name; PlayerInfo takes them in
                // the other order.
                ZNet.instance.m_players.Add(new ZNet.PlayerInfo(string.Join(" ", parts.Skip(1)), parts[0]));
                break;
            case "pin":
                Minimap.PinData pin = ParsePin(rest);
                Minimap.instance.AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked, pin.m_ownerID, pin.m_author);
                break;
            case "click":
                // A leading integer is the 1-based index among buttons with that label and the
                // label is the words after it; otherwise the index is 1 and all of rest is the
                // label. click 2 Delete presses the second Delete button; click 02 Delete uses
                // index 2 but, since 2 prints as 2, the label 02 Delete.
                int n = parts.Length > 0 && int.TryParse(parts[0], out int index) ? index : 1;
                string label = n.ToString() == parts.FirstOrDefault() ? string.Join(" ", parts.Skip(1)) : rest;
                Button button = Buttons().Where(b => Label(b.gameObject) == label).Skip(n - 1).FirstOrDefault();
                // A missing button, or one whose Press returns false, falls back to GUI.QueueClick
                // with the same label and index.
                if (button == null || !button.Press())
                {
                    GUI.QueueClick("Button", label, n);
                }

                break;
            case "toggle":
                GUI.QueueClick("Toggle", "", int.Parse(rest));
                break;
            case "row":
                // Presses the nth object named Marker, counted from 1 in FindObjectsOfType order;
                // an index past the end does nothing.
                Buttons().Where(b => b.name == "Marker").ElementAtOrDefault(int.Parse(rest) - 1)?.Press();
                break;
            case "type":
                int field = int.Parse(parts[0]);
                // The text is cut from rest rather than joined from parts, so runs of spaces
                // survive: type 1 My  camp types My  camp.
                string text = parts.Length > 1 ? rest.Substring(parts[0].Length).Trim() : "";
                TMP_InputField input = Object.FindObjectsOfType<TMP_InputField>().Where(f => f.name == "Input").ElementAtOrDefault(field - 1);
                // A field that exists and is interactable is selected and filled at once;
                // otherwise the text goes to GUI.QueueText under the same field number.
                if (input != null && input.interactable)
                {
                    EventSystem.current.SetSelectedGameObject(input.gameObject);
                    input.text = text;
                }
                else
                {
                    GUI.QueueText(field, text);
                }

                break;
            case "wheel":
                Input.mouseScrollDelta = new Vector2(0f, float.Parse(rest, CultureInfo.InvariantCulture));
                Input.mousePosition = new Vector3(650f, 540f, 0f);
                break;
        }

        PlayerLoop.Step();

        switch (words[0])
        {
            case "show":
                Show();
                break;
            case "map":
                foreach (Minimap.PinData pin in Minimap.instance.Pins)
                {
                    System.Console.WriteLine($"  map: {Describe(pin)}");
                }

                break;
            case "table":
                // A destroyed table compares equal to null in Unity, so no bytes are read and null
                // goes to ReadSharedMap.
                byte[] data = _table != null ? _table.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_data) : null;
                foreach (Minimap.PinData pin in Minimap.ReadSharedMap(data != null ? Utils.Decompress(data) : null, out _))
                {
                    System.Console.WriteLine($"  table: {Describe(pin)}");
                }

                break;
        }
    }

    private static string Describe(Minimap.PinData pin)
    {
        // Coordinates are rounded to whole units and y is left out: a pin at (10.6, 0, -20.2)
        // prints as 11, -20.
        return $"owner {pin.m_ownerID}; \"{pin.m_name}\"; {pin.m_pos.x:0}, {pin.m_pos.z:0}; {pin.m_type}" + (pin.m_checked ? "; crossed out" : "");
    }

    private static IEnumerable<Button> Buttons()
    {
        return Object.FindObjectsOfType<Button>();
    }

    // A button's label: its texts, else the name of its object.
    private static string Label(GameObject button)
    {
        // Empty texts are dropped and the rest joined, so texts Save and Close give Save | Close.
        string[] texts = button.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t.Length > 0).ToArray();
        return texts.Length > 0 ? string.Join(" | ", texts) : button.name;
    }

    private static string Shown(GameObject part) => Shown(part.activeSelf);

    private static string Shown(bool shown) => shown ? "shown" : "hidden";

    /// <summary>
    /// Prints the HUD state, then the marker panel when a canvas of that name exists; otherwise the
    /// immediate-mode controls in GUI.Drawn, one console line per row.
    /// </summary>
    private static void Show()
    {
        System.Console.WriteLine($"  HUD message: {MessageHud.instance.m_centerMessage}");
        System.Console.WriteLine($"  hover: {Hud.instance.m_hoverName.text.Replace("\n", " / ")}");
        System.Console.WriteLine($"  crosshair {Shown(Hud.instance.m_crosshair.gameObject)}, stealth {Shown(Hud.instance.m_hidden)}, " +
                                 $"inventory {Shown(InventoryGui.IsVisible())}, game menu {Shown(Menu.IsVisible())}");
        Canvas panel = Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.name == "CartographyAdmin_MarkerManager");

        if (panel != null)
        {
            ShowPart(panel.transform);
            return;
        }

        var row = new List<string>();
        foreach (GUI.Control control in GUI.Drawn)
        {
            string shown = control.Kind switch
            {
                "Button" => $"[{control.Text}]",
                "Toggle" => control.On ? "[x]" : "[ ]",
                "TextField" => $"<{control.Text}>",
                "Texture" => $"({control.Text})",
                "Window" => $"== {control.Text} ==",
                _ => control.Text
            };

            // An EndRow control prints and clears the current row; controls whose shown text is
            // empty are left out, and disabled ones other than labels get (off).
            if (control.Kind == "EndRow")
            {
                System.Console.WriteLine("  " + string.Join("  ", row));
                row.Clear();
            }
            else if (shown.Length > 0)
            {
                row.Add(shown + (control.Enabled || control.Kind == "Label" ? "" : "(off)"));
            }
        }

        // Controls after the last EndRow still print as a final row.
        if (row.Count > 0)
        {
            System.Console.WriteLine("  " + string.Join("  ", row));
        }
    }

    // Every visible text, field and button of the panel, in the panel's order.
    private static void ShowPart(Transform part)
    {
        // An inactive part hides its whole subtree.
        if (!part.gameObject.activeInHierarchy)
        {
            return;
        }

        // The list shows the rows its viewport lets through.
        ScrollRect scroll = part.GetComponent<ScrollRect>();
        if (scroll != null)
        {
            // Rows sit at negative anchored y below the content's top, so a row spans -y to -y
            // plus its height and is shown when that span overlaps the window from y to y plus the
            // viewport's height. Scrolled 100 with a 300-high viewport, a 40-high row at -50 spans
            // 50 to 90 and is left out; one at -380 spans 380 to 420 and is shown.
            float y = scroll.content.anchoredPosition.y, height = scroll.viewport.rect.height;
            System.Console.WriteLine($"  (list scrolled {y:0} of {Math.Max(0f, scroll.content.rect.height - height):0})");

            // Only Button rows inside the content print; the walk does not go on into the list's
            // other children.
            foreach (RectTransform row in scroll.content.GetComponentsInChildren<Button>().Select(b => b.transform))
            {
                if (-row.anchoredPosition.y + row.rect.height > y && -row.anchoredPosition.y < y + height)
                {
                    ShowPart(row);
                }
            }

            return;
        }

        Button button = part.GetComponent<Button>();
        TMP_InputField input = part.GetComponent<TMP_InputField>();
        TMP_Text text = part.GetComponent<TMP_Text>();

        if (button != null)
        {
            // A leading * marks a row whose selected child is active; each mapicon image gets
            // (dim) when its alpha is below 1 and (crossed out) when its CrossOut child is active.
            // The walk stops at a button, so its texts appear only through its label.
            Transform selected = part.Find("selected");
            string icons = string.Join(" ", part.GetComponentsInChildren<Image>().Where(i => i.sprite != null && i.sprite.name.StartsWith("mapicon"))
                .Select(i => i.sprite.name + (i.color.a < 1f ? "(dim)" : "") + (i.transform.Find("CrossOut")?.gameObject.activeSelf == true ? "(crossed out)" : "")));
            System.Console.WriteLine($"  {(selected != null && selected.gameObject.activeSelf ? "*" : "")}[{Label(part.gameObject)}]" +
                                     (icons.Length > 0 ? " " + icons : "") + (button.interactable ? "" : " (greyed out)"));
            return;
        }

        if (input != null)
        {
            System.Console.WriteLine($"  <{input.text}>" + (input.interactable ? "" : " (greyed out)"));
            return;
        }

        if (text != null && text.text.Length > 0)
        {
            System.Console.WriteLine("  " + text.text);
        }

        // A part can print both its text and a mapicon image before its children are walked.
        Image image = part.GetComponent<Image>();
        if (image != null && image.sprite != null && image.sprite.name.StartsWith("mapicon"))
        {
            System.Console.WriteLine($"  icon: {image.sprite.name}" + (part.Find("CrossOut")?.gameObject.activeSelf == true ? " (crossed out)" : ""));
        }

        foreach (Transform child in Enumerable.Range(0, part.childCount).Select(part.GetChild).ToArray())
        {
            ShowPart(child);
        }
    }
}
