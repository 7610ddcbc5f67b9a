/*
 * Tests duplicate grouping, filtering, sorting, change tracking and owner labels. MarkerSession's
 * rows and switches are static, so each test that uses them starts the scene and clears Rows
 * before adding its own. Add makes each row's current name and icon equal to its original pin's,
 * and Names reads the order VisibleRows gives.
 */
using System.Linq;
using CartographyAdmin;
using UnityEngine;
using Xunit;
using static Minimap.PinType;

public class MarkerSessionTests
{
    private static MarkerRow Add(string name, float x, float z, Minimap.PinType type = Icon0)
    {
        var row = new MarkerRow { Original = new SharedMapPin { Name = name, Pos = new Vector3(x, 0f, z), Type = type }, Name = name, Type = type };
        MarkerSession.Rows.Add(row);
        return row;
    }

    private static string[] Names() => MarkerSession.VisibleRows().Select(r => r.Name).ToArray();

    [Fact]
    public void FindDuplicatesJoinsChainsOfSameIconMarkersWithTheDistanceInclusive()
    {
        Scene.Start("");
        MarkerSession.Rows.Clear();
        MarkerRow a = Add("A", 0f, 0f), b = Add("B", 50f, 0f), c = Add("C", 100f, 0f);
        // A–B and B–C are exactly 50 apart, which chains A to C though they are 100 apart; D sits
        // on A but has another icon, and E is 50.5 from C, just past the distance.
        MarkerRow otherIcon = Add("D", 0f, 0f, Icon1), far = Add("E", 150.5f, 0f);
        MarkerSession.FindDuplicates();

        Assert.True(a.DuplicateGroup >= 0);
        Assert.Equal(new[] { a.DuplicateGroup, a.DuplicateGroup }, new[] { b.DuplicateGroup, c.DuplicateGroup });
        Assert.Equal(new[] { -1, -1 }, new[] { otherIcon.DuplicateGroup, far.DuplicateGroup });

        // An icon changed in the manager counts when the groups are found again.
        otherIcon.Type = Icon0;
        MarkerSession.FindDuplicates();
        Assert.Equal(a.DuplicateGroup, otherIcon.DuplicateGroup);
    }

    [Fact]
    public void VisibleRowsFiltersBeforeGroupingAndPlacesEachGroupAtItsFirstMember()
    {
        Scene.Start("");
        MarkerSession.Rows.Clear();
        Add("Ant", 0f, 10f);
        Add("Ant hill", 0f, 55f);
        Add("Bee", 0f, 20f, Icon1);
        Add("Bee hive", 0f, 30f, Icon1);
        Add("Lone", 0f, 25f, Icon2);
        MarkerSession.FindDuplicates();
        MarkerSession.DuplicatesOnly = true;

        Assert.Equal(new[] { "Ant", "Ant hill", "Bee", "Bee hive" }, Names());
        MarkerSession.Filter = "hi";
        // The expected orders fit rows sorted by distance: Ant 10, Bee 20, Lone 25, Bee hive 30,
        // Ant hill 55. Ant lacks "hi" and is dropped before grouping, so its group is placed at
        // Ant hill (55), behind Bee hive (30); unfiltered, it sat at Ant's 10.
        Assert.Equal(new[] { "Bee hive", "Ant hill" }, Names());
    }

    [Fact]
    public void SortingBreaksTiesOnTheOtherColumnAndDescendingReversesTheWhole()
    {
        Scene.Start("");
        MarkerSession.Rows.Clear();
        Add("cave", 0f, 300f);
        Add("Ant", 0f, 100f);
        Add("Cave", 0f, 20f);
        Add("Bee", 0f, 20f);

        MarkerSession.SortOn(SortColumn.Name);
        // Names compare without case, and the tie of Cave and cave goes to the nearer one (20
        // before 300).
        Assert.Equal(new[] { "Ant", "Bee", "Cave", "cave" }, Names());
        MarkerSession.SortOn(SortColumn.Name);
        // A second SortOn on the same column turns descending and reverses the tie-break as well.
        Assert.Equal(new[] { "cave", "Cave", "Bee", "Ant" }, Names());
        MarkerSession.SortOn(SortColumn.Distance);
        // A new column starts ascending, and Bee and Cave, both at 20, are ordered by name.
        Assert.Equal(new[] { "Bee", "Cave", "Ant", "cave" }, Names());
    }

    [Fact]
    public void ARowWithANullOriginalNameIsUnchangedUntilEdited()
    {
        var row = new MarkerRow { Original = new SharedMapPin { Name = null, Type = Icon2 }, Name = "", Type = Icon2 };
        // A null original name and an empty Name count as equal, and Reset gives back the empty
        // string.
        Assert.False(row.Changed);
        row.Name = "Tin";
        Assert.True(row.Changed);
        row.Reset();
        Assert.Equal("", row.Name);
        row.Deleted = true;
        Assert.True(row.Changed);
    }

    [Fact]
    public void OwnerLabelFallsBackFromYouToPlayersToTheServerListToTheId()
    {
        Scene.Start("");
        GameScene.AddPlayer(6100000001L, "Astrid", Vector3.zero);
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo("", "u-bjorn"));
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo("Bjorn", "u-bjorn"));

        Assert.Equal("You", MarkerSession.OwnerLabel(new SharedMapPin { OwnerId = GameScene.LocalPlayerId }));
        Assert.Equal("Astrid", MarkerSession.OwnerLabel(new SharedMapPin { OwnerId = 6100000001L }));
        // Bjorn comes from the server list by Author; the entry with an empty name for the same
        // author does not supply the label.
        Assert.Equal("Bjorn", MarkerSession.OwnerLabel(new SharedMapPin { OwnerId = 6100000002L, Author = "u-bjorn" }));
        // With no match, the label is ID and the id's last six digits, zero-padded and without the
        // sign, so -6100123456 gives 123456.
        Assert.Equal("ID 000003", MarkerSession.OwnerLabel(new SharedMapPin { OwnerId = 6100000003L, Author = "" }));
        Assert.Equal("ID 123456", MarkerSession.OwnerLabel(new SharedMapPin { OwnerId = -6100123456L, Author = "u-nobody" }));
    }
}
