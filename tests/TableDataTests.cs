/*
 * Covers what the manager writes to and reads from a table's shared map. Save re-reads the table,
 * applies the session's edits, writes it back, mirrors the edits to the local player's own map
 * pins, and reports counts in MarkerSession.Status and the log. Reading a table updates other
 * players' pins already on the map. SharedMapData parses version 2 without an author field and
 * writes version 3.
 */
using System;
using System.Linq;
using CartographyAdmin;
using UnityEngine;
using Xunit;
using static Minimap.PinType;

public class TableDataTests
{
    private const long Me = GameScene.LocalPlayerId;
    private const long Astrid = 2000345678L;

    private static Minimap.PinData[] Markers()
    {
        // Three markers belong to the local player and two to Astrid, one of them a Boss stag.
        return new[]
        {
            Scene.Pin(Me, "Home", 5f, 8f), Scene.Pin(Me, "Copper", 40f, -12f, Icon2), Scene.Pin(Me, "Camp", -25f, 30f, Icon1),
            Scene.Pin(Astrid, "Mine", 120f, 60f, Icon2), Scene.Pin(Astrid, "$enemy_stag", -200f, 150f, Boss)
        };
    }

    /// <summary>
    /// Looks up by current name, so names must be unique and a renamed row is found by its new
    /// name.
    /// </summary>
    private static MarkerRow Row(string name) => MarkerSession.Rows.Single(r => r.Name == name);

    private static string[] Shown(System.Collections.Generic.IEnumerable<Minimap.PinData> pins)
    {
        return pins.Select(p => $"{p.m_name}/{p.m_type}/{p.m_checked}").ToArray();
    }

    [Fact]
    public void SaveToTableWritesTheEditsMirrorsYourOwnPinsAndReloads()
    {
        Scene.Start("", Markers());
        // Puts the local player's markers on the map as well, so Save has own pins to mirror.
        foreach (Minimap.PinData pin in Markers().Where(p => p.m_ownerID == Me))
        {
            Minimap.instance.AddPin(pin.m_pos, pin.m_type, pin.m_name, true, pin.m_checked);
        }

        Scene.OpenManager();
        Row("Home").Name = "Home base";
        Row("Copper").Type = Icon4;
        Row("Mine").Checked = true;
        Row("Camp").Deleted = true;
        // Rename, icon change, cross-out and delete make four changes.
        string log = Scene.Log(MarkerSession.Save);

        Assert.Equal("Saved 4 change(s) to the table.", MarkerSession.Status);
        Assert.Contains("[Info   :CartographyAdmin] Saved 4 change(s) to the table.", log);
        Assert.Equal(0, MarkerSession.ChangeCount);
        // Camp is gone from the table, and the other rows keep their order.
        Assert.Equal(new[] { "Home base/Icon0/False", "Copper/Icon4/False", "Mine/Icon2/True", "$enemy_stag/Boss/False" }, Shown(Scene.TablePins()));
        // The map's own pins carry owner 0, and Camp was removed there too.
        Assert.Equal(new[] { "Home base/Icon0/False", "Copper/Icon4/False" }, Shown(Minimap.instance.Pins.Where(p => p.m_ownerID == 0L)));
    }

    [Fact]
    public void SaveAppliesTheEditsToAFreshReadAndCountsMarkersRemovedMeanwhile()
    {
        Scene.Start("", Markers());
        Scene.OpenManager();
        Row("Home").Name = "Home base";
        Row("Mine").Name = "Old mine";
        // Meanwhile someone else renamed Copper and removed Mine.
        Scene.SetTable(Scene.Pin(Me, "Home", 5f, 8f), Scene.Pin(Me, "Tin", 40f, -12f, Icon2), Scene.Pin(Astrid, "$enemy_stag", -200f, 150f, Boss));
        // Save re-reads the table: Home's rename lands, Mine's rename finds no marker and is
        // counted as removed, and Tin stays because Copper had no edit.
        MarkerSession.Save();

        Assert.Equal("Saved 1 change(s) to the table. 1 marker(s) had already been removed from the table by someone else.", MarkerSession.Status);
        Assert.Equal(new[] { "Home base/Icon0/False", "Tin/Icon2/False", "$enemy_stag/Boss/False" }, Shown(Scene.TablePins()));
    }

    [Fact]
    public void SaveWritesNothingAndKeepsTheEditsWhenRefusedOrTheTableCantBeWritten()
    {
        Scene.Start("", Markers());
        Scene.OpenManager();
        Row("Home").Name = "Home base";
        // Rights revoked after opening make Save refuse; the table keeps Home and the one edit
        // stays pending.
        Scene.Table.GetComponent<Piece>().m_creator = 77L;
        MarkerSession.Save();

        Assert.Equal("Only the table's builder, players on a ward here,\nor server admins can manage these markers.", MarkerSession.Status);
        Assert.Equal("Home", Scene.TablePins()[0].m_name);
        Assert.Equal(1, MarkerSession.ChangeCount);

        // The table's network view is gone, so nothing can be sent to it.
        Scene.Table.GetComponent<Piece>().m_creator = Me;
        UnityEngine.Object.Destroy(Scene.Table.GetComponent<ZNetView>());
        MarkerSession.Save();

        Assert.Equal("Can't save to this table.", MarkerSession.Status);
        Assert.Equal(1, MarkerSession.ChangeCount);
    }

    [Fact]
    public void ReadingTheTableUpdatesOtherPlayersMarkersAlreadyOnYourMap()
    {
        Scene.Start("", Markers());
        // Astrid's Mine sits at the same spot with an old icon, crossed out, and a local pin sits
        // where the table has Home.
        Minimap.PinData mine = Minimap.instance.AddPin(new Vector3(120f, 0f, 60f), Icon0, "Mine (old)", true, true, Astrid);
        Minimap.PinData home = Minimap.instance.AddPin(new Vector3(5f, 0f, 8f), Icon3, "My home", true, false);
        Scene.Player.m_hovering = Scene.Table.m_readSwitch.gameObject;
        string log = Scene.Log(() => Scene.Frame(KeyCode.E));

        Assert.Contains("[Info   :CartographyAdmin] Updated 1 shared marker(s) from the table.", log);
        // Mine takes the table's icon and uncrossed state, My home keeps Icon3, and only the stag
        // is added after the first two pins.
        Assert.Equal(new[] { "Mine/Icon2/False", "My home/Icon3/False", "$enemy_stag/Boss/False" }, Shown(new[] { mine, home }.Concat(Minimap.instance.Pins.Skip(2))));
    }

    [Fact]
    public void WithTheSettingOffOrUnreadableDataSharedMarkersStayAsTheyAre()
    {
        // With the setting off, reading adds the stag but leaves Mine (old) untouched.
        Scene.Start("[General]\nUpdateSharedMarkersFromTable = false\n", Markers());
        Minimap.PinData mine = Minimap.instance.AddPin(new Vector3(120f, 0f, 60f), Icon0, "Mine (old)", true, false, Astrid);
        Scene.Player.m_hovering = Scene.Table.m_readSwitch.gameObject;
        Scene.Frame(KeyCode.E);
        Assert.Equal(new[] { "Mine (old)/Icon0/False", "$enemy_stag/Boss/False" }, Shown(Minimap.instance.Pins));

        CartographyAdminPlugin.UpdateSharedMarkersFromTable.Value = true;
        // A package the reader can't parse: the game's call still throws, while the plug-in logs a
        // warning and keeps Mine (old).
        var bad = new ZPackage();
        bad.Write(3);
        bad.Write(-1);
        string log = Scene.Log(() => Assert.ThrowsAny<Exception>(() => Minimap.instance.AddSharedMapData(bad.GetArray())));
        Assert.Contains("[Warning:CartographyAdmin] Couldn't read table data, leaving shared markers as they are:", log);
        Assert.Equal("Mine (old)", mine.m_name);
    }

    [Fact]
    public void SharedMapDataReadsVersionTwoWithoutAuthorAndWritesVersionThree()
    {
        // Version 2 layout written by hand: version, one explored flag, then one pin as owner,
        // name, position, type and crossed state, with no author field.
        var pkg = new ZPackage();
        pkg.Write(2);
        pkg.Write(1);
        pkg.Write(true);
        pkg.Write(1);
        pkg.Write(5L);
        pkg.Write("Cave");
        pkg.Write(new Vector3(1f, 2f, 3f));
        pkg.Write((int)Icon3);
        pkg.Write(true);

        SharedMapData data = SharedMapData.Read(pkg.GetArray());
        SharedMapPin pin = data.Pins.Single();
        Assert.Equal(new[] { true }, data.Explored);
        Assert.Equal((5L, "Cave", 3f, Icon3, true, ""), (pin.OwnerId, pin.Name, pin.Pos.z, pin.Type, pin.Checked, pin.Author));

        // A null name is written back as an empty string; the author survives and the header reads
        // version 3.
        pin.Name = null;
        pin.Author = "user-5";
        byte[] written = data.Write();
        Assert.Equal(3, new ZPackage(written).ReadInt());
        SharedMapPin back = SharedMapData.Read(written).Pins.Single();
        Assert.Equal(("", "user-5", Icon3), (back.Name, back.Author, back.Type));
    }
}
