/*
 * Drives the simple window end to end: the config picks that style with the duplicates view on,
 * inputs are queued through GUI and consumed over frames, and asserts read the recorded GUI.Drawn
 * controls together with MarkerSession's rows and status.
 */
using System.Linq;
using CartographyAdmin;
using UnityEngine;
using Xunit;
using static Minimap.PinType;

public class SimpleWindowTests
{
    private const string Simple = "[General]\nWindowStyle = Simple\n[Duplicates]\nDuplicatesView = true\n";

    /// <summary>
    /// Texts of every recorded control of one kind, in draw order.
    /// </summary>
    private static string[] Drawn(string kind) => GUI.Drawn.Where(c => c.Kind == kind).Select(c => c.Text).ToArray();

    /// <summary>
    /// Single fails if the label is drawn more than once or not at all.
    /// </summary>
    private static bool Enabled(string label) => GUI.Drawn.Single(c => c.Kind == "Button" && c.Text == label).Enabled;

    // The queued input is used in one frame; the next one shows its result.
    private static void Click(string label, int index = 1)
    {
        // The index picks one among same-kind controls with that text, so repeated labels such as
        // the empty icon buttons can be reached.
        GUI.QueueClick("Button", label, index);
        Scene.Frame();
        Scene.Frame();
    }

    private static void Type(int field, string text)
    {
        GUI.QueueText(field, text);
        Scene.Frame();
        Scene.Frame();
    }

    [Fact]
    public void TheSimpleWindowBrowsesEditsSavesAndCloses()
    {
        Scene.Start(Simple, Scene.Pin(GameScene.LocalPlayerId, "Home", 5f, 8f), Scene.Pin(GameScene.LocalPlayerId, "Camp", -25f, 30f, Icon1),
            Scene.Pin(7100000001L, "$enemy_stag", 200f, 200f, Boss));
        Scene.OpenManager();
        Scene.Frame();

        // The first text field is the search box; the rest are one name field per row, in distance
        // order.
        Assert.Equal(new[] { "Home", "Camp", "$enemy_stag" }, Drawn("TextField").Skip(1));
        Assert.Contains("3 markers on this table", Drawn("Label"));
        Assert.Contains("Boss", Drawn("Label"));
        Assert.Equal(10, Drawn("Button").Count(t => t == ""));
        // Home's detail: owner is the local player, position as x, z, and 7 m from the player.
        Assert.Equal(new[] { "You", "5, 8", "7 m" }, Drawn("Label").SkipWhile(t => t != "You").Take(3));
        Assert.False(Enabled("Save to table") || Enabled("Undo all changes"));

        // Queued alongside the text, so both are applied during Type's frames: the second row is
        // crossed out while the first is renamed.
        GUI.QueueClick("Toggle", "", 2);
        // Fifty characters are cut to forty.
        Type(2, new string('a', 50));
        Assert.Equal(new string('a', 40), MarkerSession.Rows[0].Name);
        Assert.True(MarkerSession.Rows[1].Checked);
        // The rename and the cross-out count as two changes, and each changed row gets its own
        // Reset button.
        Assert.Contains("3 markers on this table, 2 unsaved change(s)", Drawn("Label"));
        Assert.Equal(2, Drawn("Button").Count(t => t == "Reset"));
        Click("", 8);
        Assert.Equal(Icon2, MarkerSession.Rows[1].Type);
        Click("Delete");
        Assert.Contains("Undo", Drawn("Button"));
        Assert.True(Enabled("Undo all changes"));
        Click("Undo all changes");
        Assert.Contains("Changes discarded.", Drawn("Label"));

        // The search matches regardless of case, leaving only Camp.
        Type(1, "camp");
        Assert.Equal(new[] { "camp", "Camp" }, Drawn("TextField"));
        // Clicking the sort header cycles its label from Name to Name (A-Z) to Name (Z-A).
        Click("Name");
        Assert.Contains("Name (A-Z)", Drawn("Button"));
        Click("Name (A-Z)");
        Assert.Contains("Name (Z-A)", Drawn("Button"));
        Click("Show only possible duplicates");
        Assert.Contains("(Showing possible duplicates only)", Drawn("Label"));

        Click("Show all markers");
        // The search still holds camp, so the one Delete shown removes Camp, and the save writes
        // just that change.
        Click("Delete");
        Click("Save to table");
        Assert.Contains("Saved 1 change(s) to the table.", Drawn("Label"));
        Assert.DoesNotContain(Scene.TablePins(), p => p.m_name == "Camp");
        Click("Close (Esc / Tab)");
        Assert.False(MarkerManagerWindow.IsOpen);
    }

    [Fact]
    public void WhileAFieldHasTheKeyboardTheChordDoesNotClose()
    {
        Scene.Start(Simple, Scene.Pin(GameScene.LocalPlayerId, "Home", 5f, 8f));
        Scene.OpenManager();
        // Typing in a field holds the keyboard, so the chord is left to the field; clicking a
        // header releases it, and the chord closes the window again.
        Type(1, "ho");
        Assert.True(MarkerManagerWindow.IsTyping);
        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Assert.True(MarkerManagerWindow.IsOpen);

        Click("Name");
        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Assert.False(MarkerManagerWindow.IsOpen);
    }
}
