/*
 * Drives the Valheim-styled panel through its real buttons and TMP fields. It covers listing with
 * owner and distance, search, sort headers, selection details, the duplicates view, wheel
 * scrolling and kept scroll position, and editing with undo and save. It also covers the fallback
 * to the simple window when the game's UI parts are missing. Rows are read as Scene.Label strings,
 * so the expected text is built with Row.
 */
using System.Linq;
using CartographyAdmin;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Minimap.PinType;

public class ValheimPanelTests
{
    private const long Me = GameScene.LocalPlayerId;

    /// <summary>
    /// Name, then the owner in smaller tinted text, then the distance text after Label's " | "
    /// joiner.
    /// </summary>
    private static string Row(string name, string owner, int metres) => $"{name} <size=75%><color=#B0A58C>{owner}</color></size> | {metres} m";

    [Fact]
    public void TheListShowsEachMarkerWithItsOwnerAndDistanceAndSearchesSortsAndSelects()
    {
        Scene.Start("", Scene.Pin(Me, "Home", 5f, 8f), Scene.Pin(2100000001L, "Mine", 120f, 60f, Icon2, author: "u-astrid"),
            Scene.Pin(3100000002L, "$enemy_stag", -200f, 150f, Boss, author: "u-bjorn"), Scene.Pin(-5100111222L, "", 0f, -40f, Icon3, author: "u-x"));
        // Astrid is known as a player in the scene by owner id; Bjorn is known only through a
        // player-list entry whose id matches the stag's author.
        GameScene.AddPlayer(2100000001L, "Astrid", new Vector3(50f, 0f, 50f));
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo("Bjorn", "u-bjorn"));
        Scene.OpenManager();

        // Nearest first from the player at (0, 0, 3): Home 7; the blank marker at z -40 is 43;
        // Mine is sqrt(120² + 57²) ≈ 132.8, shown as 133; the stag ≈ 248. The stag's token shows
        // as Great Stag, the empty name as (no name), and owner -5100111222 as ID 111222.
        Assert.Equal(new[] { Row("Home", "You", 7), Row("(no name)", "ID 111222", 43), Row("Mine", "Astrid", 133), Row("Great Stag", "Bjorn", 248) }, Scene.Rows());
        Assert.Contains("4 markers on this table", Scene.Texts());
        Assert.Contains("Select a marker on the left.", Scene.Texts());

        // Search matches the owner name and the shown name, not only the stored one.
        Scene.Field(0).text = "bjorn";
        Assert.Equal(new[] { Row("Great Stag", "Bjorn", 248) }, Scene.Rows());
        Assert.Contains("4 markers on this table, 1 shown", Scene.Texts());
        Scene.Field(0).text = "great";
        Assert.Single(Scene.Rows());
        Scene.Field(0).text = "";

        // The first click sorts by name A-Z, with (no name) first; the header then reads Name
        // (A-Z), and the next click flips it to Z-A. Switching to distance resets the Name header.
        Scene.Click("Name");
        Assert.Equal(new[] { "(no name)", "Great Stag", "Home", "Mine" }, Scene.Rows().Select(r => r.Split(" <")[0]));
        Scene.Click("Name (A-Z)");
        Assert.Equal("Mine", Scene.Rows()[0].Split(" <")[0]);
        Assert.Contains("Name (Z-A)", Scene.Texts());
        Scene.Click("Distance");
        Scene.Click("Distance (nearest)");
        Assert.Equal(new[] { "Name", "Distance (farthest)" }, Scene.Texts().Where(t => t.StartsWith("Name") || t.StartsWith("Distance (")));

        // A row is clicked by its full label; the detail shows name, owner, position as x, z, and
        // distance.
        Scene.Click(Row("Mine", "Astrid", 133));
        Assert.Equal("Mine", Scene.Field(1).text);
        Assert.Contains("Owner: <color=orange>Astrid</color>", Scene.Texts());
        Assert.Contains("Position: <color=orange>120, 60</color>", Scene.Texts());
        Assert.Contains("Distance: <color=orange>133 m</color>", Scene.Texts());
        Assert.DoesNotContain("Select a marker on the left.", Scene.Texts());
    }

    [Fact]
    public void TheDuplicatesViewGroupsAndTheWheelAndKeptScrollMoveTheList()
    {
        // Twenty markers 100 m apart; two pairs of same-icon markers close together.
        var pins = Enumerable.Range(0, 20).Select(i => Scene.Pin(Me, "M" + i, 0f, 100f * i, i % 2 == 0 ? Icon0 : Icon1)).ToList();
        // These sit 30 m from M5 and 10 m from M0, each with its partner's icon, since odd indices
        // use Icon1.
        pins.Add(Scene.Pin(Me, "Near M5", 0f, 530f, Icon1));
        pins.Add(Scene.Pin(Me, "Near M0", 10f, 0f, Icon0));
        Scene.Start("[Duplicates]\nDuplicatesView = true\n", pins.ToArray());
        Scene.OpenManager();

        Scene.Click("Show only possible duplicates");
        // Each pair is listed together, and the other eighteen markers are hidden.
        Assert.Equal(new[] { "M0", "Near M0", "M5", "Near M5" }, Scene.Rows().Select(r => r.Split(" <")[0]));
        Assert.Contains("(Showing possible duplicates only)", Scene.Texts());
        Scene.Click("Show all markers");
        Assert.Contains("(Showing all markers)", Scene.Texts());

        // 22 rows of 32 in a viewport 478 high: the list can move 226; a wheel step moves 3 rows.
        RectTransform content = Object.FindObjectsOfType<ScrollRect>().Single().content;
        // The pointer at x 650 is over the list; at x 1500 it isn't, and the wheel does nothing.
        Input.mousePosition = new Vector3(650f, 540f, 0f);
        Input.mouseScrollDelta = new Vector2(0f, -1f);
        Scene.Frame();
        Assert.Equal(96f, content.anchoredPosition.y);
        Input.mouseScrollDelta = new Vector2(0f, -5f);
        Scene.Frame();
        Assert.Equal(226f, content.anchoredPosition.y);
        Input.mousePosition = new Vector3(1500f, 540f, 0f);
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Scene.Frame();
        Assert.Equal(226f, content.anchoredPosition.y);

        // Crossing out and saving keep the list at 226, and so do closing and reopening; with
        // KeepScrollPosition off, the reopened list starts at the top.
        Scene.Click(Scene.Rows()[3]);
        Scene.Click("Cross out");
        Scene.Click("Save to table");
        Assert.Equal(226f, content.anchoredPosition.y);
        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Scene.OpenManager();
        Assert.Equal(226f, content.anchoredPosition.y);

        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        CartographyAdminPlugin.KeepScrollPosition.Value = false;
        Scene.OpenManager();
        Assert.Equal(0f, content.anchoredPosition.y);
    }

    [Fact]
    public void InTheDetailYouEditUndoAndSave()
    {
        Scene.Start("", Scene.Pin(Me, "Home", 5f, 8f), Scene.Pin(Me, "Camp", -25f, 30f, Icon1), Scene.Pin(77L, "$enemy_stag", 200f, 200f, Boss));
        Scene.OpenManager();
        // Disabled until there is something to save.
        Button save = Object.FindObjectsOfType<Button>().Single(b => Scene.Label(b) == "Save to table");
        Assert.False(save.interactable);

        Scene.Click(Scene.Rows()[0]);
        // Names are cut to forty characters.
        Scene.Field(1).text = new string('a', 50);
        Assert.Equal(new string('a', 40), MarkerSession.Rows[0].Name);
        Scene.Click("Icon3");
        Scene.Click("Cross out");
        Assert.Equal((Icon3, true), (MarkerSession.Rows[0].Type, MarkerSession.Rows[0].Checked));
        // Edited rows are tinted and the change count is shown; Reset puts the selected row's
        // name, icon and cross back.
        Assert.StartsWith("<color=#FFD966>aaaa", Scene.Rows()[0]);
        Assert.Contains("3 markers on this table, <color=#FFD966>1 unsaved change(s)</color>", Scene.Texts());
        Assert.True(save.interactable);
        Scene.Click("Reset");
        Assert.Equal(("Home", Icon0, false), (MarkerSession.Rows[0].Name, MarkerSession.Rows[0].Type, MarkerSession.Rows[0].Checked));

        Scene.Click(Scene.Rows()[2]);
        // Boss markers offer no icon choices.
        Assert.Contains("This is a Boss marker placed by the game; its icon can't be changed.", Scene.Texts());
        Assert.DoesNotContain(Object.FindObjectsOfType<Button>(), b => b.name == "Icon0");

        Scene.Click(Scene.Rows()[1]);
        Scene.Click("Delete");
        // A deleted row stays listed, red and struck through, until saved; Undo delete clears
        // that, and Undo all changes drops every pending edit and disables Save again.
        Assert.StartsWith("<color=#FF7A6B><s>Camp</s></color>", Scene.Rows()[1]);
        Scene.Click("Undo delete");
        Assert.StartsWith("Camp", Scene.Rows()[1]);
        Scene.Click("Delete");
        Scene.Click("Undo all changes");
        Assert.Contains("Changes discarded.", Scene.Texts());
        Assert.False(save.interactable);

        Scene.Click(Scene.Rows()[1]);
        Scene.Click("Delete");
        Scene.Click("Save to table");
        Assert.Contains("Saved 1 change(s) to the table.", Scene.Texts());
        // After saving, the deleted marker leaves both the list and the table.
        Assert.Equal(2, Scene.Rows().Count);
        Assert.DoesNotContain(Scene.TablePins(), p => p.m_name == "Camp");

        Scene.Click("Close");
        Assert.False(MarkerManagerWindow.IsOpen);
    }

    [Fact]
    public void WithoutTheGamesUiPartsTheSimpleWindowOpensInstead()
    {
        Scene.Start("", Scene.Pin(Me, "Home", 5f, 8f));
        // Without the inventory's UI objects the panel can't be built, so opening logs an error
        // and draws the simple window instead.
        Object.Destroy(InventoryGui.instance.gameObject);
        string log = Scene.Log(Scene.OpenManager);
        Scene.Frame();

        Assert.Contains("[Error  :CartographyAdmin] Couldn't build the Valheim-styled marker manager, using the simple window instead:", log);
        Assert.True(MarkerManagerWindow.IsOpen);
        Assert.Contains(GUI.Drawn, c => c.Kind == "Window" && c.Text == "Cartography table markers");
    }
}
