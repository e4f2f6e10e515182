using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace NoBlockingAlly
{
    //A quick run, that does nothing unless the game is started with --nba-test. Once the game has settled an ally is
    //summoned and stood 1.5 m straight ahead of the player, and the player is walked 5 m ahead through it; the walk's
    //time and the pushes are logged.
    public class TestHarness : MonoBehaviour
    {
        int m_pushes;

        /// <summary>
        /// The same field reference that ScanHarness holds, for the camera's pitch.
        /// </summary>
        internal static readonly AccessTools.FieldRef<CharacterCamera, Transform> s_cameraPitch = ScanHarness.s_cameraPitch;

        public static void StartIfRequested(GameObject host)
        {
            if (Environment.GetCommandLineArgs().Contains("--nba-test")) host.AddComponent<TestHarness>();
        }

        static void Log(string s) => Plugin.Log.LogMessage("nba-test: " + s);

        /// <summary>
        /// Counts game time, as WaitRealtime counts real time, so it stands still while the game does.
        /// </summary>
        internal static IEnumerator WaitGame(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end) yield return null;
        }

        //The player's allies, as AllyPusher judges them.
        internal static List<Character> Allies(Character player)
        {
            var near = new List<Character>();
            CharacterManager.Instance.FindCharactersInRange(player.transform.position, float.MaxValue, ref near);
            return near.Where(c => AllyPusher.IsAlly(c, player)).ToList();
        }

        //Summons an ally through the skill, and hands it on, or null when none came.
        internal static IEnumerator SummonAlly(Character player, Action<Character> done)
        {
            Skill skill = null;
            yield return SaveHarness.PrepareConjure(player, s => skill = s);
            Character ally = null;
            if (skill != null) yield return SaveHarness.Cast(player, c => ally = c);
            done(ally);
        }

        void Start()
        {
            // The walk is driven through the stick, as in the other harnesses.
            new Harmony("altalix.noblockingally.test").Patch(
                AccessTools.Method(typeof(LocalCharacterControl), "DetectMovementInputs"),
                postfix: new HarmonyMethod(typeof(MeasureHarness), nameof(MeasureHarness.DriveMovement)));
            AllyPusher.Pushed += (player, ally, aside) => m_pushes++;
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            while (!MeasureHarness.Settled(null)) yield return MeasureHarness.WaitRealtime(1f);
            yield return MeasureHarness.WaitRealtime(3f);
            var player = MeasureHarness.Player();
            Character ally = null;
            yield return SummonAlly(player, c => ally = c);
            if (ally == null) { Plugin.Log.LogError("nba-test: FAILED no ally summoned"); yield break; }
            var ahead = player.transform.forward;
            ally.Teleport(player.transform.position + ahead * 1.5f, player.transform.rotation);
            yield return WaitGame(1f);
            m_pushes = 0;
            float time = -1f;
            yield return MeasureHarness.Walk(player, player.transform.position + ahead * 5f, t => time = t);
            Log((time < 0f ? "stuck walking 5 m" : $"walked 5 m in {time:F1} s") + $", {m_pushes} push(es)");
            Log("done");
        }
    }
}
