/*
 * These tests walk the player into an ally summoned as in the game and watch AllyPusher through
 * its Pushed hook. Summoned starts a fresh folder with the given settings text, stands the ally
 * 1.5 m ahead and waits a second so it can settle. Only after that is the hook attached. The tests
 * then check where the ally is sent, when a push is refused, how soon it may happen again, and the
 * direction math of AsideDirection.
 */
using System.Collections.Generic;
using NoBlockingAlly;
using UnityEngine;
using Xunit;

// AllyPusher in the game, as the launcher loads it: the player walks into an ally summoned with Conjure.
public class PushTests
{
    /// <summary>
    /// Each push records where the ally stood when it was pushed and the spot it was sent to.
    /// </summary>
    readonly List<(Vector3 allyAt, Vector3 aside)> m_pushes = new List<(Vector3, Vector3)>();

    // An ally stood 1.5 m straight ahead of the player, as --nba-test stands it.
    (Character player, Character ally) Summoned(string settings = null)
    {
        var player = Play.Start(Play.Folder(settings));
        Character ally = null;
        Play.Run(TestHarness.SummonAlly(player, c => ally = c));
        ally.Teleport(player.transform.position + player.transform.forward * 1.5f, player.transform.rotation);
        Play.Frames(1f);
        // The hook is set only after the one-second settle, so pushes that happen before the test
        // walk are never recorded.
        AllyPusher.Pushed = (pusher, pushed, aside) => m_pushes.Add((pushed.transform.position, aside));
        return (player, ally);
    }

    static void WalkAhead(Character player, float metres) =>
        Play.Run(MeasureHarness.Walk(player, player.transform.position + player.transform.forward * metres, _ => { }));

    [Fact]
    public void AWalkIntoAnAllySendsItTheSetDistanceAsideUntilTheStepAsideTimeEnds()
    {
        var (player, ally) = Summoned("[General]\nStep Aside Distance = 3\n");
        WalkAhead(player, 5f);
        var (allyAt, aside) = Assert.Single(m_pushes);
        // The aside spot must lie 3 m from the ally's starting point, because the settings text
        // sets Step Aside Distance = 3.
        Assert.Equal(3f, Vector3.Distance(allyAt, aside), 2);
        Assert.True(AllyPusher.IsPushed(ally));
        Assert.True(Vector3.Distance(ally.transform.position, aside) < 0.3f, $"ally at {ally.transform.position}, spot {aside}");
        // Walked on, the player is more than 2 m off: the ally follows again once the push has ended.
        Play.Until(() => !AllyPusher.IsPushed(ally), 2f);
        var left = ally.transform.position;
        Play.Frames(1f);
        // Within one second the ally must close the gap to the player by more than 1 m.
        Assert.True(Vector3.Distance(ally.transform.position, player.transform.position) < Vector3.Distance(left, player.transform.position) - 1f);
    }

    [Theory]
    [InlineData("vanilla")]
    [InlineData("faction")]
    [InlineData("height")]
    public void NoPushOfAnAllyTheRulesLeaveAlone(string rule)
    {
        var (player, ally) = Summoned();
        if (rule == "faction") ally.Faction = Character.Factions.Bandits;
        if (rule == "height") ally.Teleport(ally.transform.position + Vector3.up * 1.6f, ally.transform.rotation);
        // Vanilla is static, so it is reset in finally; otherwise it would switch pushing off in
        // the tests that follow.
        AllyPusher.Vanilla = rule == "vanilla";
        try { WalkAhead(player, 5f); }
        finally { AllyPusher.Vanilla = false; }
        Assert.Empty(m_pushes);
    }

    [Fact]
    public void ASecondApproachWithinTheRepushDelayGivesNoSecondPush()
    {
        var (player, ally) = Summoned();
        var walk = new GameObject("walk").AddComponent<Play.Host>();
        walk.StartCoroutine(MeasureHarness.Walk(player, player.transform.position + player.transform.forward * 20f, _ => { }));
        Play.Until(() => m_pushes.Count > 0, 5f);
        float pushedAt = Time.time;
        void StandAhead() => ally.Teleport(player.transform.position + player.transform.forward * 0.85f, player.transform.rotation);
        StandAhead();
        // Standing the ally again 0.85 m ahead, nothing may happen until 0.4 s after the first
        // push. A new stand at 0.6 s must bring a second push within 0.3 s, so the repush delay
        // ends somewhere between 0.4 and 0.9 s.
        Play.Until(() => m_pushes.Count > 1, pushedAt + 0.4f - Time.time);
        Assert.Single(m_pushes);
        Play.Frames(pushedAt + 0.6f - Time.time);
        StandAhead();
        Play.Until(() => m_pushes.Count > 1, 0.3f);
        Assert.Equal(2, m_pushes.Count);
    }

    [Fact]
    public void AsideDirectionLeavesTheLineOnTheAllysSideALittleAhead()
    {
        var walk = Vector3.forward;
        var right = AllyPusher.AsideDirection(new Vector3(0.3f, 0f, 1f), walk);
        // For an offset of (0.3, 0, 1) the result is about (0.89, 0, 0.45). That is a unit vector
        // pointing mostly right and a little forward, and an offset of -0.3 mirrors it to the
        // left.
        Assert.Equal(0.89f, right.x, 2);
        Assert.Equal(0.45f, right.z, 2);
        Assert.Equal(-0.89f, AllyPusher.AsideDirection(new Vector3(-0.3f, 0f, 1f), walk).x, 2);
        // On the line the ally goes to the walker's right-hand side.
        Assert.Equal(right, AllyPusher.AsideDirection(new Vector3(-0.1f, 0f, 1f), walk * 2f));
    }
}
