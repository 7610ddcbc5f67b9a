// Test helper: builds the game's scene through the stand-in, places a map table holding the given
// markers and loads the plug-in through the loader, as the example host does; then runs frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using CartographyAdmin;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Player and Table are static and replaced by every Start, and the other test classes read them
/// along with the plug-in's static session; the assembly attribute above runs tests one at a time,
/// so no two scenes overwrite each other.
/// </summary>
internal static class Scene
{
    public static Player Player;
    public static MapTable Table;

    public static MapTable Start(string cfg = "", params Minimap.PinData[] pins)
    {
        // Session sort, filter and window state are static and outlive a test, so they are put
        // back to distance order, ascending, no filter, before the new scene is built; row-order
        // asserts rely on this.
        MarkerManagerWindow.Close();
        MarkerSession.SortBy = SortColumn.Distance;
        MarkerSession.SortDescending = false;
        MarkerSession.DuplicatesOnly = false;
        MarkerSession.Filter = "";
        Player = GameScene.Build();
        // Three units from the table at the origin; distances in asserts come from here, e.g. a
        // marker at x 5, z 8 is sqrt(25 + 25) ≈ 7.07, shown as 7 m.
        Player.transform.position = new Vector3(0f, 0f, 3f);
        // A fresh folder per call, so one test's config file never reaches the next; a null cfg
        // writes no file in it.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "cartography-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Paths.ConfigPath);
        if (cfg != null)
        {
            File.WriteAllText(Path.Combine(Paths.ConfigPath, CartographyAdminPlugin.PluginGuid + ".cfg"), cfg);
        }

        Table = GameScene.PlaceMapTable(Vector3.zero, GameScene.LocalPlayerId);
        SetTable(pins);
        // Loaded after the config file and the table's markers are in place, so the plug-in starts
        // up seeing both; the frame after lets it run its first update.
        Chainloader.LoadPlugins(typeof(CartographyAdminPlugin).Assembly);
        Frame();
        return Table;
    }

    public static Minimap.PinData Pin(long owner, string name, float x, float z, Minimap.PinType type = Minimap.PinType.Icon0,
        bool crossed = false, string author = "")
    {
        return new Minimap.PinData { m_ownerID = owner, m_name = name, m_pos = new Vector3(x, 0f, z), m_type = type, m_checked = crossed, m_author = author };
    }

    public static void SetTable(params Minimap.PinData[] pins)
    {
        // Stores the pins as the table's shared map: serialized with an empty explored array,
        // compressed, and set under the data key; TablePins undoes both steps in reverse.
        Table.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_data, Utils.Compress(Minimap.WriteSharedMap(new bool[0], pins.ToList())));
    }

    public static List<Minimap.PinData> TablePins()
    {
        return Minimap.ReadSharedMap(Utils.Decompress(Table.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_data)), out _);
    }

    public static void Frame(params KeyCode[] keys)
    {
        Input.SetKeys(keys);
        PlayerLoop.Step();
    }

    // Opens the manager the way a player does: looking at the table and pressing the chord.
    public static void OpenManager()
    {
        Player.m_hovering = Table.m_readSwitch.gameObject;
        Frame(KeyCode.LeftShift, KeyCode.E);
    }

    // The Valheim-styled panel's active buttons, texts and rows, as a player sees them.
    public static void Click(string label)
    {
        // First throws when no button carries that label; the label is the assert message when
        // Press reports false.
        Assert.True(Object.FindObjectsOfType<Button>().First(b => Label(b) == label).Press(), label);
    }

    public static string Label(Button button)
    {
        // Non-empty TMP texts are joined with " | ", so a row reads as name then distance; buttons
        // without text, such as icon choices, fall back to their object name, e.g. Icon3.
        string[] texts = button.GetComponentsInChildren<TMP_Text>().Select(t => t.text).Where(t => t.Length > 0).ToArray();
        return texts.Length > 0 ? string.Join(" | ", texts) : button.name;
    }

    public static List<string> Rows()
    {
        return Object.FindObjectsOfType<Button>().Where(b => b.name == "Marker").Select(Label).ToList();
    }

    public static List<string> Texts()
    {
        return Object.FindObjectsOfType<TMP_Text>().Select(t => t.text).ToList();
    }

    public static TMP_InputField Field(int index)
    {
        // Counts only fields named Input, in the order FindObjectsOfType returns them; the tests
        // use 0 for the search box and 1 for the selected marker's name.
        return Object.FindObjectsOfType<TMP_InputField>().Where(f => f.name == "Input").ElementAt(index);
    }

    public static string Log(Action action)
    {
        // Console output is captured for the action, and the previous writer is restored in
        // finally, even when the action throws.
        TextWriter before = System.Console.Out;
        var log = new StringWriter();
        System.Console.SetOut(log);

        try
        {
            action();
        }
        finally
        {
            System.Console.SetOut(before);
        }

        return log.ToString();
    }
}
