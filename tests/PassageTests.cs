using System.Linq;
using NoBlockingAlly;
using UnityEngine;
using Xunit;

// Passage.Find with the scan's settings, over a layout that the game loads.
public class PassageTests
{
    const string Room = "#............#\n";

    static string Layout(string gap, string behind) =>
        "##############\n" + Room + Room + Room + "#.....P......#\n" + Room + Room + gap + behind + Room + Room + Room + Room + Room + Room + "##############\n";

    [Theory]
    [InlineData("######...#####\n", Room, 0f, true)] // a doorway 1.5 m wide
    [InlineData("#####.....####\n", Room, 0f, false)] // 2.5 m, wider than MaxWidth
    [InlineData("######...#####\n", "##############\n", 0f, false)] // a wall across the way through
    [InlineData("######...#####\n", "######....####\n", 0.25f, true)] // 1.5 m, then 2 m: the narrowest sample is the width
    public void FindKeepsOnlyAnOpenCrossingWithinTheWidths(string gap, string behind, float narrow, bool found)
    {
        var player = Play.Start(Play.Folder(null, ("Rooms", Layout(gap, behind))));
        NetworkLevelLoader.Instance.LoadLevel("Rooms", 0, 1.5f, false);
        Play.Until(() => MeasureHarness.Settled("Rooms"), 10f);
        Passage.MinWidth = 1f; Passage.MaxWidth = 2.05f;
        Passage.NarrowBefore = Passage.NarrowAfter = narrow; Passage.Before = Passage.After = 1.2f;
        Play.Run(Passage.Find(player.transform.position, 3000f, _ => { }));
        Assert.Equal(found, Passage.All.Count > 0);
        Assert.All(Passage.All, f => Assert.InRange(f.Width, 1.45f, 1.6f));
        Assert.All(Passage.All, f => Assert.InRange(f.Centre.z, 3.4f, 4.1f));
    }
}
