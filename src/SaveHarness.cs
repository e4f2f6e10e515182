/*
 * Runs one scripted test when the command line asks for it: with --nba-makesave it travels to a
 * gap, summons an ally beside it, checks a round trip and saves the game, and with --nba-replay it
 * reloads that save and times round trips across the gap. Start hooks the game's movement-input
 * step with MeasureHarness.DriveMovement, counts AllyPusher.Pushed events, and starts the Make or
 * Replay coroutine from the point given after the flag. Both modes share WaitIn, PrepareConjure,
 * Cast and Round, and Round relies on the push counter that the event handler fills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NoBlockingAlly
{
    // Runs from the command line: either makes a save next to a gap with a summoned ally, or reloads
    // that save and measures round trips across the gap.
    public class SaveHarness : MonoBehaviour
    {
        /// <summary>
        /// Raised by the Pushed handler added in Start; Round zeroes it before the return leg, so
        /// each logged count covers only the walk back.
        /// </summary>
        int m_pushes;

        // The skill to cast: 8200021 unless --nba-skill gives another.
        static int Conjure
        {
            // A missing flag makes Arg return null, which becomes "" and fails TryParse, so both
            // absent and non-numeric values fall back to the default.
            get => int.TryParse(Arg("--nba-skill") ?? "", out var v) ? v : 8200021;
        }

        // Called once at startup; does nothing unless one of the modes was asked for.
        public static void StartIfRequested(GameObject host)
        {
            var args = Environment.GetCommandLineArgs();
            if (!(args.Contains("--nba-makesave") || args.Contains("--nba-replay"))) return;
            // Either flag is enough; when both are given, Start picks the make mode.
            host.AddComponent<SaveHarness>();
        }

        static void Log(string s) => Plugin.Log.LogMessage("nba-save: " + s);
        static string Arg(string name)
        {
            var a = Environment.GetCommandLineArgs();
            // Returns the token after the first occurrence of the flag, or null when the flag is
            // absent or is the last argument; for example "--nba-skill 42" gives "42".
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        static MeasureHarness.Point ParsePoint(string text)
        {
            // Expects six semicolon-separated fields: scene;x;y;z;dx;dz, read with the invariant
            // culture so "1.5" parses whatever the locale. Fewer fields throw, and so does null
            // text. For example "S;1;2;3;3;4" gives centre (1,2,3) and direction (0.6,0,0.8),
            // flattened and normalized.
            var f = text.Split(';');
            float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
            return new MeasureHarness.Point { Scene = f[0], Centre = new Vector3(F(1), F(2), F(3)),
                Direction = new Vector3(F(4), 0, F(5)).normalized };
        }

        void Start()
        {
            // Adds MeasureHarness.DriveMovement as a postfix, so it runs after every call of
            // LocalCharacterControl.DetectMovementInputs.
            new Harmony("altalix.noblockingally.save").Patch(
                AccessTools.Method(typeof(LocalCharacterControl), "DetectMovementInputs"),
                postfix: new HarmonyMethod(typeof(MeasureHarness), nameof(MeasureHarness.DriveMovement)));
            AllyPusher.Pushed += (player, ally, aside) => { m_pushes++; };
            // The make flag wins; otherwise the replay flag is known to be present, but a missing
            // value after it reaches ParsePoint as null and throws.
            StartCoroutine(Arg("--nba-makesave") != null ? Make(ParsePoint(Arg("--nba-makesave")))
                                                         : Replay(ParsePoint(Arg("--nba-replay"))));
        }

        // Waits for the game to settle, travels to the scene if asked, then waits for that scene.
        static IEnumerator WaitIn(string scene, bool travel)
        {
            while (!MeasureHarness.Settled()) yield return MeasureHarness.WaitRealtime(1f);
            yield return MeasureHarness.WaitRealtime(3f);
            MenuManager.Instance.MasterCanvas.alpha = 1;
            if (travel && SceneManager.GetActiveScene().name != scene)
            {
                // Only travels when asked and not already in the scene, then waits a fixed 5 s
                // before polling begins.
                NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false);
                yield return MeasureHarness.WaitRealtime(5f);
            }
            // Give the scene up to three minutes to settle.
            float deadline = Time.realtimeSinceStartup + 180f;
            // Ends on settling or on the deadline without saying which, so callers check
            // Settled(scene) again themselves.
            while (!MeasureHarness.Settled(scene) && Time.realtimeSinceStartup < deadline)
                yield return MeasureHarness.WaitRealtime(1f);
            yield return MeasureHarness.WaitRealtime(3f);
        }

        // Learns the skill if needed, gives mana points until it can be cast, and puts it in quick slot 1.
        internal static IEnumerator PrepareConjure(Character player, Action<Skill> done)
        {
            // A null lookup means the skill is not known yet.
            if (player.Inventory.SkillKnowledge.GetItemFromItemID(Conjure) == null)
            {
                player.Inventory.ReceiveSkillReward(Conjure);
                yield return TestHarness.WaitGame(1f);
            }
            var skill = player.Inventory.SkillKnowledge.GetItemFromItemID(Conjure) as Skill;
            // A null passed to done tells the caller that the skill could not be obtained; Make
            // stops on it.
            if (skill == null) { done(null); yield break; }
            // Adds one mana point per frame until max mana is at least the cost plus 1, or until
            // mana points reach 10, whichever comes first. For example, with a cost of 20 it stops
            // at max mana 21, even if fewer than 10 points are spent.
            while (player.Stats.MaxMana < skill.ManaCost + 1 && player.Stats.ManaPoint < 10)
            {
                player.Stats.GiveManaPoint(1);
                yield return null;
            }
            player.Stats.RestoreAllVitals();
            // Index 0 is the slot logged as quick slot 1 and fired by Cast.
            player.QuickSlotMngr.SetQuickSlot(0, skill, true);
            Log($"{skill.Name} ({skill.ItemID}): mana cost {skill.ManaCost}, health cost {skill.HealthCost}, cooldown {skill.Cooldown} s; player mana points " +
                $"{player.Stats.ManaPoint}, max mana {player.Stats.MaxMana:F0}; quick slot 1 = {player.QuickSlotMngr.GetQuickSlot(0)?.RegisteredItem?.Name}");
            done(skill);
        }

        // Casts from quick slot 1 with the game's own button handler, and says what came of it.
        internal static IEnumerator Cast(Character player, Action<Character> done)
        {
            // A snapshot of the current allies, so that the summoned one can be found as the ally
            // missing from it.
            var before = new HashSet<Character>(TestHarness.Allies(player));
            var skill = player.QuickSlotMngr.GetQuickSlot(0)?.RegisteredItem as Skill;
            if (skill == null) { Log("no skill in quick slot 1"); done(null); yield break; }
            // Wait up to 30 s for the skill's cooldown.
            for (float t = 0; t < 30 && skill.InCooldown(); t += 0.5f) yield return TestHarness.WaitGame(0.5f);
            Log($"cast {skill.Name}: requirements {(skill.HasBaseRequirements(false) ? "met" : "NOT met")}, mana {player.Stats.CurrentMana:F0}/{player.Stats.MaxMana:F0}");
            player.QuickSlotMngr.QuickSlotInput(0);
            Character ally = null;
            // Polls every 0.25 s for up to 6 s, which is 24 checks, and stops at the first new
            // ally.
            for (float t = 0; t < 6 && ally == null; t += 0.25f)
            {
                yield return TestHarness.WaitGame(0.25f);
                ally = TestHarness.Allies(player).FirstOrDefault(c => !before.Contains(c));
            }
            Log(ally != null ? $"cast: {ally.Name} summoned at {Vector3.Distance(ally.transform.position, player.transform.position):F1} m"
                             : $"cast: no ally after 6 s, mana {player.Stats.CurrentMana:F0}, in cooldown {skill.InCooldown()}");
            // When nothing came, list the skill's components with their conditions read out.
            if (ally == null) foreach (var t in skill.GetComponentsInChildren<Transform>(true))
                Log("  " + t.name + ": " + string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform))
                    .Select(c => c is ProximityCondition pc ? $"Proximity {pc.ProximityDist} m of " +
                                    string.Join(" + ", pc.ProximityItemReq.Select(r => $"{r.Quantity}x {r.Item?.Name} ({r.Item?.ItemID}, {r.Item?.GetType().Name})"))
                                : c is EffectCondition ec ? $"{c.GetType().Name}(invert {ec.Invert}: " +
                                    string.Join(" ", c.GetType().GetFields().Select(f => $"{f.Name}={f.GetValue(c)}")) + ")"
                                : c.GetType().Name)));
            done(ally);
        }

        IEnumerator Round(Character player, Vector3 a, Vector3 b, string label)
        {
            // -1 means the Walk callback never reported a time; for the return leg that is logged
            // as stuck.
            float there = -1, back = -1;
            yield return MeasureHarness.Walk(player, b, t => there = t);
            yield return TestHarness.WaitGame(1f);
            // Cleared between the legs, so pushes made on the way there are not counted.
            m_pushes = 0;
            yield return MeasureHarness.Walk(player, a, t => back = t);
            Log($"{label}: there {there:F1} s, back {(back < 0 ? "STUCK (12 s)" : back.ToString("F1") + " s")}, {m_pushes} push(es)");
        }

        // Travels to the point, summons the ally beside the gap, checks one round trip, then saves the game.
        IEnumerator Make(MeasureHarness.Point p)
        {
            yield return WaitIn(p.Scene, true);
            var player = MeasureHarness.Player();
            if (!MeasureHarness.Settled(p.Scene)) { Plugin.Log.LogError($"nba-save: FAILED {p.Scene} not loaded"); yield break; }
            // Side gives a nullable point on each side of the gap, and both must exist.
            var a = MeasureHarness.Side(p, -1);
            var b = MeasureHarness.Side(p, +1);
            if (a == null || b == null) { Plugin.Log.LogError("nba-save: FAILED no navmesh on both sides of the gap"); yield break; }
            Skill skill = null;
            yield return PrepareConjure(player, s => skill = s);
            if (skill == null) { Plugin.Log.LogError("nba-save: FAILED Conjure not learned"); yield break; }
            // The flattened direction from side 1 to side 2, so LookRotation faces across the gap
            // without tilting.
            var dir = new Vector3(b.Value.x - a.Value.x, 0, b.Value.z - a.Value.z).normalized;
            // The player at side 1, facing across, then the cast.
            player.Teleport(a.Value, Quaternion.LookRotation(dir));
            yield return TestHarness.WaitGame(1.5f);
            Character ally = null;
            yield return Cast(player, c => ally = c);
            if (ally == null) { Plugin.Log.LogError("nba-save: FAILED Conjure summoned nothing"); yield break; }
            yield return TestHarness.WaitGame(2f);
            // One round trip as a check.
            yield return Round(player, a.Value, b.Value, "check");
            // Back to side 1, with the skill done cooling and the vitals restored before saving.
            player.Teleport(a.Value, Quaternion.LookRotation(dir));
            yield return TestHarness.WaitGame(1f);
            // Waits up to 60 s so the skill has finished cooling before the save is written.
            for (float t = 0; t < 60 && skill.InCooldown(); t += 0.5f) yield return TestHarness.WaitGame(0.5f);
            player.Stats.RestoreAllVitals();
            yield return TestHarness.WaitGame(0.5f);
            // The game's own save.
            SaveManager.Instance.Save(false, true);
            // The wait is in real time, so it still passes if game time is paused during the save.
            yield return MeasureHarness.WaitRealtime(2f);
            Log($"saved {player.Name} ({player.UID}) in {SaveManager.GetSavePath()} at {player.transform.position}, facing {dir}, " +
                $"side 2 at {b.Value}");
            Plugin.Log.LogMessage("nba-save: done");
        }

        // Reopens the save and runs the round trips, first with the mod and then vanilla.
        IEnumerator Replay(MeasureHarness.Point p)
        {
            yield return WaitIn(p.Scene, false);
            var player = MeasureHarness.Player();
            // The save may have loaded in another scene; then say where and give up.
            if (!MeasureHarness.Settled(p.Scene))
            {
                Plugin.Log.LogError($"nba-save: FAILED loaded in {SceneManager.GetActiveScene().name}, not {p.Scene}");
                yield break;
            }
            // A missing or invalid value gives 3 rounds per mode, so 6 round trips in all.
            int rounds = int.TryParse(Arg("--nba-replay-rounds"), out var r) ? r : 3;
            var a = MeasureHarness.Side(p, -1);
            var b = MeasureHarness.Side(p, +1);
            if (a == null || b == null) { Plugin.Log.LogError("nba-save: FAILED no navmesh on both sides of the gap"); yield break; }
            Log($"loaded {player.Name} in {p.Scene} at {player.transform.position}, {Vector3.Distance(player.transform.position, a.Value):F2} m from side 1; " +
                $"allies {TestHarness.Allies(player).Count}");
            // Keep the player alive while measuring.
            player.Invincible = true;
            var dir = new Vector3(b.Value.x - a.Value.x, 0, b.Value.z - a.Value.z).normalized;
            Character ally = null;
            // Mod rounds run first and vanilla rounds after; the ally variable carries over
            // between rounds and modes.
            foreach (bool vanilla in new[] { false, true })
            {
                for (int round = 0; round < rounds; round++)
                {
                    AllyPusher.Vanilla = vanilla;
                    // Only the first mod round starts from the loaded position as it is; every
                    // other round puts the player back at side 1 and the ally 1.2 m behind along
                    // the crossing direction.
                    bool fromSave = !vanilla && round == 0;
                    if (!fromSave)
                    {
                        player.Teleport(a.Value, Quaternion.LookRotation(dir));
                        if (ally != null && ally.Alive) ally.Teleport(a.Value - dir * 1.2f, Quaternion.LookRotation(dir));
                        yield return TestHarness.WaitGame(1.5f);
                    }
                    // The ally starts null, because the loaded ally is not looked up, so the first
                    // round always casts; after that a recast happens only if the ally died.
                    if (ally == null || !ally.Alive)
                    {
                        yield return Cast(player, c => ally = c);
                        if (ally == null) { Plugin.Log.LogError("nba-save: FAILED Conjure summoned nothing"); yield break; }
                        yield return TestHarness.WaitGame(2f);
                    }
                    yield return Round(player, a.Value, b.Value, $"{(vanilla ? "vanilla" : "mod")} round {round + 1}{(fromSave ? " (from the save)" : "")}");
                }
            }
            // Leaves the mod's behaviour switched on again after the vanilla rounds.
            AllyPusher.Vanilla = false;
            Plugin.Log.LogMessage("nba-save: done");
        }
    }
}
