/*
 * These tests start the plug-in through the launcher in a fresh folder, with the same command-line
 * flags a user would pass. They then check the log text that comes back and the files the run
 * leaves behind: the settings file, scan pictures and shots. Each test makes its own folder, so no
 * settings, scan output or save carries over from one test to the next.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// The runs as a user starts them, from the launcher.
public class LauncherTests
{
    [Fact]
    public void StartLogsReadyAndWritesSettingsClampedOnTheNextStart()
    {
        var folder = Play.Folder();
        var settings = Path.Combine(folder, "BepInEx", "config", "altalix.noblockingally.cfg");
        Assert.Contains("No Blocking Ally 1.0.0 ready", Play.Launch(folder));
        var written = File.ReadAllText(settings);
        foreach (var line in new[] { "Push Gap = 0.1", "Step Aside Distance = 2", "Step Aside Time = 1.5", "Log Pushes = False" })
            Assert.Contains(line, written);
        // The distance is raised to 9 between two starts, and the next start must write it back as
        // 5, so a value above the allowed range is cut down on load and saved that way.
        File.WriteAllText(settings, written.Replace("Step Aside Distance = 2", "Step Aside Distance = 9"));
        Play.Launch(folder);
        Assert.Contains("Step Aside Distance = 5", File.ReadAllText(settings));
    }

    [Fact]
    public void NbaTestPushesTheAllyAndWalksThrough()
    {
        var log = Play.Launch(Play.Folder(), "--nba-test");
        // The push count must start with a digit from 1 to 9, so a walk that got through with 0
        // pushes fails.
        Assert.Matches(@"nba-test: walked 5 m in [\d.]+ s, [1-9]\d* push\(es\)", log);
        Assert.Contains("nba-test: done", log);
    }

    [Fact]
    public void ScanFindsTheDoorwayAndSkipsAMissingScene()
    {
        var folder = Play.Folder();
        // NoSuchScene is a scene that does not exist, so the run must give up on it after 180 s
        // and still end with done, because a missing scene does not stop the scan.
        var log = Play.Launch(folder, "--nba-scan", "--nba-scan-scenes", "Chersonese_Dungeon1,NoSuchScene");
        // The doorway width is printed with two decimals, so anything from 1.00 to 1.99 m passes.
        Assert.Matches(@"Chersonese_Dungeon1: .* 1\.\d\d m at .* between Wall \| Wall, no way round within 8 m", log);
        Assert.Contains("nba-scan: NoSuchScene: not loaded after 180 s", log);
        Assert.EndsWith("nba-scan: done", log.Trim());
        Assert.Single(Directory.GetFiles(Path.Combine(folder, "BepInEx", "NoBlockingAllyScan"), "Chersonese_Dungeon1_1.*.jpg"));
    }

    [Fact]
    public void MeasureLogsReachAndTimings()
    {
        var folder = Play.Folder();
        var passages = Path.Combine(folder, "passages.txt");
        // Each passage line has eight fields separated by semicolons, and the blank line between
        // them must be skipped. Both passages must be reported reachable, but only the first, the
        // 1.5 m one ending in 1, gets a measure line.
        File.WriteAllText(passages, "Chersonese_Dungeon1;9.75;0;3.75;1;0;1.5;1\n\nChersonese_Dungeon1;14.75;0;7.5;0;1;4;0\n");
        var log = Play.Launch(folder, "--nba-measure", passages);
        Assert.Equal(2, Regex.Matches(log, "nba-measure: reach Chersonese_Dungeon1 .*: REACHABLE").Count);
        Assert.Single(Regex.Matches(log, "nba-measure: measure "));
        Assert.Matches(@"measure Chersonese_Dungeon1 1\.50 m .*there/back: free [\d.]+/[\d.]+ s, vanilla [\d.]+/stuck s, mod [\d.]+/[\d.]+ s \([1-9] push\)", log);
        Assert.Contains("nba-measure: done", log);
    }

    [Fact]
    public void MeasureShotsWritesAPictureFromEachSide()
    {
        var folder = Play.Folder();
        var passages = Path.Combine(folder, "passages.txt");
        File.WriteAllText(passages, "Chersonese_Dungeon1;9.75;0;3.75;1;0;1.5;1\n");
        // Asking for shots replaces the timing run, so there is no measure line, only one picture
        // from side a and one from side b.
        Assert.DoesNotContain("nba-measure: measure", Play.Launch(folder, "--nba-measure", passages, "--nba-measure-shots"));
        var spots = Path.Combine(folder, "BepInEx", "NoBlockingAllyScan", "spots");
        Assert.Equal(new[] { "Chersonese_Dungeon1_1.50_a.jpg", "Chersonese_Dungeon1_1.50_b.jpg" },
            System.Array.ConvertAll(Directory.GetFiles(spots), Path.GetFileName));
    }

    [Fact]
    public void MakesASaveAndReplaysItFromWhereItWasMade()
    {
        var folder = Play.Folder();
        const string point = "Chersonese_Dungeon1;9.75;0;3.75;1;0";
        var made = Play.Launch(folder, "--nba-makesave", point);
        Assert.Matches(@"nba-save: check: there [\d.]+ s, back [\d.]+ s", made);
        Assert.EndsWith("nba-save: done", made.Trim());
        var replayed = Play.Launch(folder, "--nba-replay", point, "--nba-replay-rounds", "1");
        // The save puts the player at x 6.75, which is 3 m short of the 9.75 given in the point.
        Assert.Contains("nba-save: loaded Player in Chersonese_Dungeon1 at (6.75, 0.00, 3.75), 0.00 m from side 1", replayed);
        Assert.Contains("nba-save: mod round 1 (from the save): there", replayed);
        Assert.Matches(@"nba-save: vanilla round 1: there [\d.]+ s, back STUCK", replayed);
        Assert.EndsWith("nba-save: done", replayed.Trim());
    }

    [Fact]
    public void AnUnknownSkillIsNotLearned()
    {
        // Skill 123 is unknown, so Conjure is never learned and the save is reported as failed.
        var log = Play.Launch(Play.Folder(), "--nba-makesave", "Chersonese_Dungeon1;9.75;0;3.75;1;0", "--nba-skill", "123");
        Assert.Contains("nba-save: FAILED Conjure not learned", log);
    }
}
