/*
 * Checks when the marker manager may open and what it changes in the game while it is open.
 * Opening needs the chord while hovering the table's read switch, a player allowed by
 * TableAccess.CanManage, and none of the game's own screens or inputs up; a refusal shows a centre
 * message. Other tests cover the hover prompt, input held back while open, closing on distance,
 * death or a destroyed table, the builder, ward and admin rules, and which modifier keys count.
 */
using System;
using CartographyAdmin;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class TableAccessTests
{
    /// <summary>
    /// Shown as the centre message on a refused chord and returned as the reason from CanManage.
    /// </summary>
    private const string Refused = "Only the table's builder, players on a ward here,\nor server admins can manage these markers.";

    [Fact]
    public void TheChordOpensTheManagerWhenAllowedAndClosesItUnlessTyping()
    {
        Scene.Start("", Scene.Pin(GameScene.LocalPlayerId, "Home", 5f, 8f));
        Scene.OpenManager();
        Assert.True(MarkerManagerWindow.IsOpen);
        Assert.Same(Scene.Table, MarkerSession.Table);

        // With the search field selected, the chord is left to the field and the window stays
        // open; after deselecting, the right Shift key closes it just as the left one would.
        EventSystem.current.SetSelectedGameObject(Scene.Field(0).gameObject);
        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Assert.True(MarkerManagerWindow.IsOpen);
        EventSystem.current.SetSelectedGameObject(null);
        Scene.Frame(KeyCode.RightShift, KeyCode.E);
        Assert.False(MarkerManagerWindow.IsOpen);

        // Another builder, no ward and no admin rights: the chord opens nothing.
        Scene.Table.GetComponent<Piece>().m_creator = 77L;
        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Assert.False(MarkerManagerWindow.IsOpen);
        Assert.Equal(Refused, MessageHud.instance.m_centerMessage);

        // Nothing opens while one of the game's own screens or text inputs is up.
        Scene.Table.GetComponent<Piece>().m_creator = GameScene.LocalPlayerId;
        Console console = new GameObject("Console").AddComponent<Console>();
        TextInput textInput = new GameObject("TextInput").AddComponent<TextInput>();
        // Each screen is raised alone, checked, then lowered, so one blocking case can't hide
        // another; the last chord shows none are left up.
        foreach (Action<bool> screen in new Action<bool>[]
                 {
                     v => InventoryGui.instance.m_visible = v, v => Minimap.instance.m_largeMapOpen = v, v => Menu.instance.m_visible = v,
                     v => console.m_visible = v, v => textInput.m_visible = v, v => Chat.instance.m_focused = v
                 })
        {
            screen(true);
            Scene.Frame(KeyCode.LeftShift, KeyCode.E);
            Assert.False(MarkerManagerWindow.IsOpen);
            screen(false);
        }

        Scene.Frame(KeyCode.LeftShift, KeyCode.E);
        Assert.True(MarkerManagerWindow.IsOpen);
    }

    [Fact]
    public void TheHoverPromptShowsOnlyToPlayersWhoMayManageTheTable()
    {
        Scene.Start("");
        Scene.Player.m_hovering = Scene.Table.m_readSwitch.gameObject;
        Scene.Frame();
        // The prompt uses the configured chord label and is added to both the read and the write
        // switch's hover text, but only while CanManage allows.
        const string prompt = "\n[<color=yellow><b>Shift+E</b></color>] Manage markers";
        Assert.EndsWith("Read map" + prompt, Hud.instance.m_hoverName.text);
        Assert.EndsWith("Record your map" + prompt, Scene.Table.GetWriteHoverText());

        Scene.Table.GetComponent<Piece>().m_creator = 77L;
        Assert.EndsWith("Read map", Scene.Table.GetReadHoverText());
        Assert.EndsWith("Record your map", Scene.Table.GetWriteHoverText());
    }

    [Fact]
    public void WhileTheChordIsHeldTheTableIsNeitherReadNorWritten()
    {
        Scene.Start("", Scene.Pin(2000345678L, "Mine", 120f, 60f));
        Minimap.instance.AddPin(new Vector3(5f, 0f, 8f), Minimap.PinType.Icon0, "Home", true, false);
        int used = 0;
        Switch other = new GameObject("Gate").AddComponent<Switch>();
        // Counts uses and reports success, to show that a switch other than the table still works
        // while the chord is held.
        other.m_onUse = user => ++used > 0;

        // Keys are set without stepping a frame: with the chord held, both table switches refuse,
        // so the table's Mine never reaches the map and the map's Home never reaches the table.
        Input.SetKeys(KeyCode.LeftShift, KeyCode.E);
        Assert.False(Scene.Table.m_readSwitch.Interact(Scene.Player));
        Assert.False(Scene.Table.m_writeSwitch.Interact(Scene.Player));
        Assert.True(other.Interact(Scene.Player));
        Assert.Single(Minimap.instance.Pins);
        Assert.Single(Scene.TablePins());

        // With E alone, reading copies Mine onto the map and writing adds Home to the table, two
        // pins each.
        Input.SetKeys(KeyCode.E);
        Assert.True(Scene.Table.m_readSwitch.Interact(Scene.Player));
        Assert.True(Scene.Table.m_writeSwitch.Interact(Scene.Player));
        Assert.Equal(2, Minimap.instance.Pins.Count);
        Assert.Equal(2, Scene.TablePins().Count);
        Scene.Frame();
    }

    [Fact]
    public void TheGamesInputIsHeldBackOnlyWhileTheManagerIsOpen()
    {
        Scene.Start("");
        Scene.OpenManager();
        // While the window is open, the game is told that text input is active and it gets no
        // scroll wheel.
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Assert.True(TextInput.IsVisible());
        Assert.True(Minimap.InTextInput());
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());
        // After a frame, the hover text is empty and the crosshairs, hidden indicator and stealth
        // bar are hidden.
        Scene.Frame(KeyCode.LeftControl);
        Assert.Equal("", Hud.instance.m_hoverName.text);
        Assert.False(Hud.instance.m_crosshair.gameObject.activeSelf || Hud.instance.m_crosshairBow.gameObject.activeSelf);
        Assert.False(Hud.instance.m_hidden.activeSelf || Hud.instance.m_stealthBar.gameObject.activeSelf);

        // Tab closes the manager without opening the inventory, and the second frame shows the
        // inventory still shut; Escape likewise closes it without the menu.
        Scene.Frame(KeyCode.Tab);
        Scene.Frame();
        Assert.False(MarkerManagerWindow.IsOpen || InventoryGui.IsVisible());
        Scene.OpenManager();
        Scene.Frame(KeyCode.Escape);
        Assert.False(MarkerManagerWindow.IsOpen || Menu.IsVisible());

        // Closed, the game's own behaviour is back.
        Input.mouseScrollDelta = new Vector2(0f, 1f);
        Assert.Equal(1f, ZInput.GetMouseScrollWheel());
        Assert.False(TextInput.IsVisible() || Minimap.InTextInput());
        Scene.Frame(KeyCode.LeftControl);
        Assert.EndsWith("Manage markers", Hud.instance.m_hoverName.text);
        Assert.True(Hud.instance.m_crosshair.gameObject.activeSelf && Hud.instance.m_hidden.activeSelf);
        Scene.Frame(KeyCode.Tab);
        Assert.True(InventoryGui.IsVisible());
    }

    [Fact]
    public void TheManagerClosesWhenYouWalkAwayDieOrTheTableIsGone()
    {
        Scene.Start("");
        Scene.OpenManager();
        // With the table at the origin, 10 m keeps the window open and 10.1 m closes it.
        Scene.Player.transform.position = new Vector3(10f, 0f, 0f);
        Scene.Frame();
        Assert.True(MarkerManagerWindow.IsOpen);
        Scene.Player.transform.position = new Vector3(10.1f, 0f, 0f);
        Scene.Frame();
        Assert.False(MarkerManagerWindow.IsOpen);

        Scene.OpenManager();
        Scene.Player.m_dead = true;
        Scene.Frame();
        Assert.False(MarkerManagerWindow.IsOpen);

        Scene.Player.m_dead = false;
        Scene.OpenManager();
        UnityEngine.Object.Destroy(Scene.Table.gameObject);
        Scene.Frame();
        Assert.False(MarkerManagerWindow.IsOpen);
    }

    [Fact]
    public void CanManageFollowsAdminBuilderWardsAndAdminsOnly()
    {
        Scene.Start("");
        MapTable table = Scene.Table;
        Piece piece = table.GetComponent<Piece>();
        Assert.True(TableAccess.CanManage(table, out _));
        Assert.False(TableAccess.CanManage(null, out _));

        // A creator id of 0 is unknown and matches no one, not even a local id of 0.
        piece.m_creator = 0L;
        Scene.Player.m_playerID = 0L;
        Assert.False(TableAccess.CanManage(table, out string reason));
        Assert.Equal(Refused, reason);
        Scene.Player.m_playerID = GameScene.LocalPlayerId;

        piece.m_creator = 77L;
        ZNet.instance.m_isAdmin = true;
        Assert.True(TableAccess.CanManage(table, out _));
        ZNet.instance.m_isAdmin = false;

        // A ward at (5, 0, 5), owned by 77 and listing the local player, grants access; disabled,
        // moved 100 m away, or with its list cleared, it no longer does.
        PrivateArea ward = GameScene.PlaceWard(new Vector3(5f, 0f, 5f), 77L, GameScene.LocalPlayerId);
        Assert.True(TableAccess.CanManage(table, out _));
        ward.m_enabled = false;
        Assert.False(TableAccess.CanManage(table, out _));
        ward.m_enabled = true;
        ward.transform.position = new Vector3(100f, 0f, 0f);
        Assert.False(TableAccess.CanManage(table, out _));
        ward.transform.position = Vector3.zero;
        ward.m_permitted.Clear();
        Assert.False(TableAccess.CanManage(table, out _));

        // With AdminsOnly, being the builder is not enough and there is a separate reason text;
        // admin rights alone allow it.
        CartographyAdminPlugin.Permission.Value = EditPermission.AdminsOnly;
        piece.m_creator = GameScene.LocalPlayerId;
        Assert.False(TableAccess.CanManage(table, out reason));
        Assert.Equal("Only server admins can manage this table's markers.", reason);
        ZNet.instance.m_isAdmin = true;
        Assert.True(TableAccess.CanManage(table, out _));
    }

    [Fact]
    public void ModifierHeldTakesEitherKeyOfTheChosenModifierOnly()
    {
        Scene.Start("");
        // Both sides of the chosen modifier count and another modifier doesn't; the label is the
        // enum name plus "+E", e.g. Ctrl+E.
        foreach ((MenuModifier modifier, KeyCode left, KeyCode right, KeyCode other) in new[]
                 {
                     (MenuModifier.Shift, KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl),
                     (MenuModifier.Ctrl, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt),
                     (MenuModifier.Alt, KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftShift)
                 })
        {
            CartographyAdminPlugin.OpenMenuModifier.Value = modifier;
            Input.SetKeys(left);
            Assert.True(TableAccess.ModifierHeld());
            Input.SetKeys(right);
            Assert.True(TableAccess.ModifierHeld());
            Input.SetKeys(other);
            Assert.False(TableAccess.ModifierHeld());
            Assert.Equal(modifier + "+E", TableAccess.HotkeyLabel);
        }

        Scene.Frame();
    }
}
