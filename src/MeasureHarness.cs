/*
 * Drives the measurement through one coroutine. Start patches
 * LocalCharacterControl.DetectMovementInputs with DriveMovement as a postfix and then starts Run.
 * Run reads the passages, loads each scene, and finds both ends of each passage with Side and
 * PathLength. For measured passages, Take places the ally and calls Walk twice. Walk sets
 * s_driving and has Steer refresh s_move every frame, and the patched input method copies that in
 * place of the stick. Take sets AllyPusher.Vanilla for each mode, m_pushes counts
 * AllyPusher.Pushed events, and Run switches Vanilla back off when it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using BepInEx;
using HarmonyLib;

namespace NoBlockingAlly
{
    //A measurement run, that does nothing unless the game is started with --nba-measure and a file. Each line of the
    //file is one passage, as scene;x;y;z;dx;dz;width;measure -- the scene, the centre of the passage, the way across it,
    //its width in metres, and 1 where walking times are to be taken. Each scene is loaded, a spot is looked for on either
    //side of each passage, and whether both sides and the way through can be walked to from the arrival is logged.
    //
    //With --nba-measure-shots a picture is taken from each side instead. Otherwise an ally is summoned and the player is
    //walked through and back twice in each of three modes: the ally held far off, the mod switched off, and the mod on.
    public class MeasureHarness : MonoBehaviour
    {
        /// <summary>
        /// Walk reports -1 for a leg that reaches this limit, and Run prints that way back as
        /// "stuck".
        /// </summary>
        const float LegTimeout = 12f; //A walk that has not arrived in this long has stopped, which is itself the point being measured.

        /// <summary>
        /// Shared between Walk, Steer and the static DriveMovement postfix, so only one walk can be
        /// driven at a time.
        /// </summary>
        static bool s_driving;
        static Vector2 s_move;
        /// <summary>
        /// Incremented by the Pushed handler added in Run; Take zeroes it before the way back, so
        /// only pushes on the return leg are reported.
        /// </summary>
        int m_pushes;

        internal struct Point { public string Scene; public Vector3 Centre, Direction; public float Width; public bool Measure; }

        /// <summary>
        /// Reads the private m_horiControl, the transform whose right and forward axes Steer
        /// measures the wanted direction against.
        /// </summary>
        static readonly AccessTools.FieldRef<LocalCharacterControl, Transform> s_horiControl =
            AccessTools.FieldRefAccess<LocalCharacterControl, Transform>("m_horiControl");

        public static void StartIfRequested(GameObject host)
        {
            // Unless this argument is present the component is never added, so neither the input
            // patch nor the run happens.
            if (UnityEngineExtensions.Contains(Environment.GetCommandLineArgs(), "--nba-measure"))
                host.AddComponent<MeasureHarness>();
        }

        static void Log(string s) { Plugin.Log.LogMessage("nba-measure: " + s); }

        /// <summary>
        /// Returns the argument after the given name, or null when the name is missing or is the
        /// last argument.
        /// </summary>
        static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            if (i < 0 || i + 1 >= args.Length) return null;
            return args[i + 1];
        }

        /// <summary>
        /// Counts real seconds, so the wait still ends while game time is paused or slowed, as it
        /// can be during loading.
        /// </summary>
        internal static IEnumerator WaitRealtime(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) yield return null;
        }

        static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

        //Stands in for the stick while a walk is being driven.
        internal static void DriveMovement(ref Vector2 ___m_moveInput, ref Vector3 ___m_modifMoveInput)
        {
            // Without a walk in progress the inputs read from the player are left as they were.
            if (!s_driving) return;
            ___m_moveInput = s_move;
            ___m_modifMoveInput = s_move;
        }

        internal static void Steer(Character character, Vector3 direction)
        {
            // Projects the wanted flat direction onto the control's right and forward axes to get
            // stick x and y. For example, a direction equal to forward gives (0, 1), and one
            // halfway between right and forward gives about (0.71, 0.71).
            var horizontal = s_horiControl(character.CharacterControl as LocalCharacterControl);
            var dir = Flat(direction).normalized;
            s_move = new Vector2(Vector3.Dot(dir, Flat(horizontal.right).normalized), Vector3.Dot(dir, Flat(horizontal.forward).normalized));
        }

        internal static Character Player()
        {
            // A NullReferenceException while the character manager is not ready is read as no
            // player yet, so the waiting loops just poll again.
            try
            {
                return CharacterManager.Instance?.GetFirstLocalCharacter();
            }
            catch (NullReferenceException)
            {
                return null;
            }
        }

        internal static bool Settled(string scene = null)
        {
            var level = NetworkLevelLoader.Instance;
            // With no scene given, any scene counts, as long as the player exists and loading is
            // done.
            if (Player() != null && level != null && level.IsOverallLoadingDone && !level.IsGameplayLoading)
                return scene == null || SceneManager.GetActiveScene().name == scene;
            return false;
        }

        internal static float PathLength(Vector3 from, Vector3 to, out NavMeshPath path)
        {
            // Both ends are snapped to the navmesh within 2 m over all areas. The result is -1
            // when either end cannot be snapped or the path is incomplete; otherwise it is the sum
            // of the corner-to-corner segments, so corners (0,0,0), (3,0,0) and (3,0,4) give 3 + 4
            // = 7.
            path = new NavMeshPath();
            if (!NavMesh.SamplePosition(from, out var start, 2f, -1) || !NavMesh.SamplePosition(to, out var end, 2f, -1))
                return -1f;
            if (!NavMesh.CalculatePath(start.position, end.position, -1, path) || path.status != NavMeshPathStatus.PathComplete)
                return -1f;
            float length = 0f;
            for (int i = 1; i < path.corners.Length; i++)
                length += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            return length;
        }

        //A spot on the given side of the passage, on its floor and reached from its centre without a detour.
        internal static Vector3? Side(Point p, float sign)
        {
            // Tries from farthest to nearest and keeps the first spot that snaps within 0.8 m,
            // lies within 1.5 m of the centre's height, and has a path shorter than 1.5 times its
            // distance. At 3 m, a 5 m path around a wall is rejected, and 2.5 m is then tried with
            // a 3.75 m limit.
            foreach (float distance in new[] { 3f, 2.5f, 2f, 1.5f })
            {
                if (NavMesh.SamplePosition(p.Centre + p.Direction * distance * sign, out var hit, 0.8f, -1) && Mathf.Abs(hit.position.y - p.Centre.y) < 1.5f)
                {
                    float length = PathLength(p.Centre, hit.position, out _);
                    if (length >= 0f && length < distance * 1.5f) return hit.position;
                }
            }
            return null;
        }

        void Start()
        {
            // The postfix replaces the movement inputs after the game has read them, which is what
            // lets Walk drive the player.
            new Harmony("altalix.noblockingally.measure").Patch(AccessTools.Method(typeof(LocalCharacterControl), "DetectMovementInputs"), null,
                new HarmonyMethod(typeof(MeasureHarness), nameof(DriveMovement)));
            StartCoroutine(Run());
        }

        IEnumerator Run()
        {
            // Counts every push, whichever mode is running, into m_pushes.
            AllyPusher.Pushed += (pusher, pushed, aside) => m_pushes++;
            var points = new List<Point>();
            string[] fields = null;
            // Reads from the current line's fields and parses with the invariant culture, so
            // decimals are written with a point.
            float Number(int i) => float.Parse(fields[i], CultureInfo.InvariantCulture);
            foreach (var line in File.ReadAllLines(Arg("--nba-measure")))
            {
                fields = line.Split(';');
                // Lines with fewer than eight fields are skipped. The direction's height is zeroed
                // and normalized, so only its heading counts.
                if (fields.Length >= 8)
                    points.Add(new Point
                    {
                        Scene = fields[0],
                        Centre = new Vector3(Number(1), Number(2), Number(3)),
                        Direction = new Vector3(Number(4), 0f, Number(5)).normalized,
                        Width = Number(6),
                        Measure = fields[7].Trim() == "1"
                    });
            }
            while (!Settled(null)) yield return WaitRealtime(1f);
            yield return WaitRealtime(3f);
            MenuManager.Instance.MasterCanvas.alpha = 1f;

            // Grouping loads each scene once; the groups keep the order in which scenes first
            // appear in the file.
            foreach (var group in points.GroupBy(p => p.Scene))
            {
                string scene = group.Key;
                NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false);
                float deadline = Time.realtimeSinceStartup + 180f;
                // Waiting before polling gives the load time to start, so Settled is not satisfied
                // by the state from before the request.
                yield return WaitRealtime(5f);
                while (!Settled(scene) && Time.realtimeSinceStartup < deadline) yield return WaitRealtime(1f);
                if (!Settled(scene))
                {
                    Log(scene + ": not loaded after 180 s, skipped");
                    continue;
                }
                yield return WaitRealtime(3f);
                var player = Player();
                player.Invincible = true;
                // The spot the player arrives at is the reference for reachability and, in free
                // mode, the spot where the ally is held.
                Vector3 arrival = player.transform.position;
                // The ally is kept across passages of one scene and summoned again only once it is
                // missing or dead.
                Character ally = null;
                foreach (var p in group)
                {
                    var a = Side(p, -1f);
                    var b = Side(p, 1f);
                    float toA = a.HasValue ? PathLength(arrival, a.Value, out _) : -1f;
                    float toB = b.HasValue ? PathLength(arrival, b.Value, out _) : -1f;
                    float through = a.HasValue && b.HasValue ? PathLength(a.Value, b.Value, out _) : -1f;
                    bool reachable = toA >= 0f && toB >= 0f && through >= 0f;
                    Log(string.Format("reach {0} {1:F2} m at {2}: {3} (from the arrival: ", scene, p.Width, p.Centre, reachable ? "REACHABLE" : "unreachable")
                        + "side 1 " + (toA < 0f ? "no path" : toA.ToString("F0") + " m")
                        + ", side 2 " + (toB < 0f ? "no path" : toB.ToString("F0") + " m")
                        + "; through " + (through < 0f ? "no path" : through.ToString("F1") + " m") + ")");
                    // Pictures take precedence: with the shots flag, no walks are measured.
                    if (reachable && UnityEngineExtensions.Contains(Environment.GetCommandLineArgs(), "--nba-measure-shots"))
                    {
                        yield return Shoot(player, a.Value, b.Value, string.Format("{0}_{1:F2}_a", scene, p.Width));
                        yield return Shoot(player, b.Value, a.Value, string.Format("{0}_{1:F2}_b", scene, p.Width));
                    }
                    else if (p.Measure && reachable)
                    {
                        if (ally == null || !ally.Alive)
                        {
                            // The player is moved to side a before summoning, so the summon
                            // happens at the passage.
                            player.Teleport(a.Value, player.transform.rotation);
                            yield return TestHarness.WaitGame(1f);
                            yield return TestHarness.SummonAlly(player, c => ally = c);
                            if (ally == null)
                            {
                                Log(scene + ": no ally summoned");
                                // Skips only this passage; the next one tries to summon again,
                                // because ally is still null.
                                continue;
                            }
                        }
                        var results = new List<string>();
                        // Two rounds of three modes give six entries per passage, such as "mod
                        // 4.1/4.3 s (1 push)" or "vanilla 4.2/stuck s".
                        for (int round = 0; round < 2; round++)
                        {
                            foreach (var mode in new[] { "free", "vanilla", "mod" })
                            {
                                float there = 0f, back = 0f;
                                int pushes = 0;
                                yield return Take(player, ally, a.Value, b.Value, arrival, mode, (t1, t2, n) => { there = t1; back = t2; pushes = n; });
                                results.Add(string.Format("{0} {1:F1}/{2} s{3}", mode, there, back < 0f ? "stuck" : back.ToString("F1"),
                                    pushes > 0 ? string.Format(" ({0} push)", pushes) : ""));
                            }
                        }
                        Log(string.Format("measure {0} {1:F2} m at {2}: there/back: ", scene, p.Width, p.Centre) + string.Join(", ", results));
                    }
                }
            }
            // Leaves the pusher switched on once the run is over, whichever mode ran last.
            AllyPusher.Vanilla = false;
            Log("done");
        }

        static IEnumerator Shoot(Character player, Vector3 from, Vector3 to, string name)
        {
            var dir = Flat(to - from).normalized;
            // The player stands 1 m behind the spot, facing the other side. For 2.5 s the camera's
            // yaw and a 15 degree pitch are set again every frame before capturing.
            player.Teleport(from - dir * 1f, Quaternion.LookRotation(dir));
            var camera = player.CharacterCamera;
            for (float t = 0f; t < 2.5f; t += Time.deltaTime)
            {
                camera.transform.rotation = Quaternion.LookRotation(dir);
                TestHarness.s_cameraPitch(camera).localRotation = Quaternion.Euler(15f, 0f, 0f);
                yield return null;
            }
            // Capturing at the end of the frame takes the rendered image. The texture is destroyed
            // after it is written as a JPEG at quality 85.
            yield return new WaitForEndOfFrame();
            string folder = Path.Combine(Paths.BepInExRootPath, "NoBlockingAllyScan", "spots");
            Directory.CreateDirectory(folder);
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            File.WriteAllBytes(Path.Combine(folder, name + ".jpg"), shot.EncodeToJPG(85));
            UnityEngine.Object.Destroy(shot);
            Log("picture " + name);
        }

        //One walk through the passage and back, with the ally either held far off or standing in the way.
        IEnumerator Take(Character player, Character ally, Vector3 a, Vector3 b, Vector3 far, string mode, Action<float, float, int> done)
        {
            // Only "vanilla" switches pushing off; in "free" pushing stays on, but the ally is
            // held away at far.
            AllyPusher.Vanilla = mode == "vanilla";
            var across = Flat(b - a).normalized;
            player.Teleport(a, Quaternion.LookRotation(across));
            var wanders = ally.GetComponentsInChildren<AISWander>(true);
            // The follow targets are saved so they can be put back after the free mode's temporary
            // hold object is destroyed.
            var followed = wanders.Select(w => w.FollowTransform).ToArray();
            Transform hold = null;
            if (mode == "free")
            {
                hold = new GameObject("NBA_Hold").transform;
                hold.position = far;
                foreach (var wander in wanders) wander.FollowTransform = hold;
                ally.Teleport(far, ally.transform.rotation);
            }
            else
            {
                // Puts the ally 1.2 m beyond a, on the side away from b, so the walk back towards
                // a heads straight at it.
                ally.Teleport(a - across * 1.2f, Quaternion.LookRotation(across));
            }
            yield return TestHarness.WaitGame(1.5f);
            float there = -1f, back = -1f;
            yield return Walk(player, b, t => there = t);
            yield return TestHarness.WaitGame(1f);
            m_pushes = 0;
            yield return Walk(player, a, t => back = t);
            int pushes = m_pushes;
            if (hold != null)
            {
                for (int i = 0; i < wanders.Length; i++) wanders[i].FollowTransform = followed[i];
                Destroy(hold.gameObject);
            }
            yield return TestHarness.WaitGame(0.5f);
            done(there, back, pushes);
        }

        internal static IEnumerator Walk(Character player, Vector3 target, Action<float> done)
        {
            // The path starts from the player's snapped position but ends at the unsnapped target;
            // when it has no corners, the player is steered straight at the target.
            NavMesh.SamplePosition(player.transform.position, out var start, 2f, -1);
            var path = new NavMeshPath();
            NavMesh.CalculatePath(start.position, target, -1, path);
            var corners = path.corners.Length != 0 ? path.corners : new[] { target };
            int next = 0;
            float t = 0f;
            s_driving = true;
            while (t < LegTimeout)
            {
                var toCorner = Flat(corners[next] - player.transform.position);
                // The last corner must be reached within 0.6 m and earlier ones within 0.4 m.
                // Advancing a corner uses no frame, so several close corners can be passed in one
                // frame.
                if (toCorner.magnitude < (next == corners.Length - 1 ? 0.6f : 0.4f))
                {
                    if (next == corners.Length - 1) break;
                    next++;
                }
                else
                {
                    Steer(player, toCorner);
                    yield return null;
                    // Only frames spent steering add to the walk's game-time duration.
                    t += Time.deltaTime;
                }
            }
            // Clearing both hands the stick back to the player and leaves no stale input for the
            // next walk.
            s_driving = false;
            s_move = Vector2.zero;
            done(t < LegTimeout ? t : -1f);
        }
    }
}
