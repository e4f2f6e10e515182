/*
 * Runs an automated scan, only when the game is started with --nba-scan, that travels to each
 * listed scene in turn and looks for narrow spots that an ally could block. Run waits for the
 * first load to finish. For each scene it loads the level, polls Settled until that scene is
 * active, lets Passage.Find collect candidate spots, and tests the narrowest of them through
 * Detour. Detour snaps the NavMesh around a spot to a grid, and Around searches that grid twice:
 * once freely, and once with the spot's centre closed off. Results go to the BepInEx log, and one
 * screenshot is saved per scene that has a chokepoint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using static HarmonyLib.AccessTools;

namespace NoBlockingAlly
{
    /// Findability scan across every travel destination in the game —
    /// enabled by `--nba-scan` on the command line.
    public class ScanHarness : MonoBehaviour
    {
        static readonly string[] Dungeons = new[] { "Chersonese_Dungeon1", "Chersonese_Dungeon2", "Chersonese_Dungeon3", "Chersonese_Dungeon4_BlueChamber", "Chersonese_Dungeon4_CommonPath", "Chersonese_Dungeon4_HolyMission", "Chersonese_Dungeon4_Levant", "Chersonese_Dungeon5", "Chersonese_Dungeon6", "Chersonese_Dungeon8", "Chersonese_Dungeon9", "ChersoneseDungeonsSmall", "ChersoneseDungeonsBosses", "Abrassar_Dungeon1", "Abrassar_Dungeon2", "Abrassar_Dungeon3", "Abrassar_Dungeon4", "Abrassar_Dungeon5", "Abrassar_Dungeon6", "AbrassarDungeonsBosses", "AbrassarDungeonsSmall", "AntiqueField_Dungeon1", "AntiqueField_Dungeon2", "AntiqueField_Dungeon3", "AntiqueField_Dungeon4", "AntiqueField_Dungeon5", "AntiqueField_Dungeon6", "AntiqueField_Dungeon7", "AntiqueField_Dungeon8", "AntiqueField_Dungeon9", "AntiqueFieldDungeonsBosses", "AntiqueFieldDungeonsSmall", "Emercar_Dungeon1", "Emercar_Dungeon2", "Emercar_Dungeon3", "Emercar_Dungeon4", "Emercar_Dungeon5", "Emercar_Dungeon6", "EmercarDungeonsBosses", "EmercarDungeonsSmall", "Hallowed_Dungeon1", "Hallowed_Dungeon2", "Hallowed_Dungeon3", "Hallowed_Dungeon4_Interior", "Hallowed_Dungeon5", "Hallowed_Dungeon6", "Hallowed_Dungeon7", "HallowedDungeonsBosses", "HallowedDungeonsSmall", "Caldera_Dungeon1", "Caldera_Dungeon2", "Caldera_Dungeon3", "Caldera_Dungeon4", "Caldera_Dungeon5", "Caldera_Dungeon6", "Caldera_Dungeon7", "Caldera_Dungeon8", "Caldera_Dungeon9", "Caldera_Dungeon10", "CalderaDungeonsBosses", "CalderaDungeonsSmall" };

        public static void StartIfRequested(GameObject host)
        {
            // The flag must match an argument exactly; without it no component is added and
            // nothing below runs.
            if (Environment.GetCommandLineArgs().Contains("--nba-scan")) host.AddComponent<ScanHarness>();
        }

        static void Log(string s) => Plugin.Log.LogMessage("nba-scan: " + s);

        /// <summary>
        /// Returns the argument after the flag, or null when the flag is absent or is the last
        /// argument.
        /// </summary>
        static string Arg(string name)
        {
            var args = Environment.GetCommandLineArgs();
            var i = Array.IndexOf(args, name);
            return i < 0 || i + 1 >= args.Length ? null : args[i + 1];
        }

        void Start() => StartCoroutine(Run());

        /// <summary>
        /// Uses real time, so waits still run out when the game's time scale is slowed or stopped.
        /// </summary>
        static IEnumerator WaitRealtime(float seconds)
        {
            var end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end) yield return null;
        }

        static Character Player()
        {
            // A NullReferenceException thrown while the character manager is not yet ready counts
            // as "no player".
            try { return CharacterManager.Instance?.GetFirstLocalCharacter(); }
            catch (NullReferenceException) { return null; }
        }

        /// <summary>
        /// Ready means a local player exists, both loading flags are clear, and, when a scene is
        /// given, that scene is the active one; null skips the scene check.
        /// </summary>
        static bool Settled(string scene)
        {
            var loader = NetworkLevelLoader.Instance;
            return Player() != null && loader != null && loader.IsOverallLoadingDone
                && !loader.IsGameplayLoading
                && (scene == null || SceneManager.GetActiveScene().name == scene);
        }

        IEnumerator Run()
        {
            while (!Settled(null)) yield return WaitRealtime(1f);
            yield return WaitRealtime(3f);
            // Forces the master canvas fully opaque before any scene is scanned.
            MenuManager.Instance.MasterCanvas.alpha = 1f;

            var dir = Path.Combine(Paths.BepInExRootPath, "NoBlockingAllyScan");
            Directory.CreateDirectory(dir);

            // `Dungeons` by default; `--nba-scan-scenes` overrides it.
            var targets = Arg("--nba-scan-scenes")?.Split(',') ?? Dungeons;
            // Set once here, so every scene is searched with the same Passage settings.
            Passage.MinWidth = 1f; Passage.MaxWidth = 2.05f;
            Passage.NarrowBefore = Passage.NarrowAfter = 0f; Passage.Before = Passage.After = 1.2f;

            foreach (var scene in targets)
            {
                Log("travel to " + scene);
                // Each pass through the loop has a 180 s budget, counted from this load request.
                NetworkLevelLoader.Instance.LoadLevel(scene, 0, 1.5f, false);
                var deadline = Time.realtimeSinceStartup + 180f;
                // `IsOverallLoadingDone` can read true before the scene
                // change commits, so a scene name is waited for as well —
                // and a destination that never loads is named and skipped,
                // not waited on forever.
                yield return WaitRealtime(5f);
                while (!Settled(scene) && Time.realtimeSinceStartup < deadline) yield return WaitRealtime(1f);
                if (!Settled(scene))
                {
                    Log($"{scene}: not loaded after 180 s (DLC missing?), skipped");
                    continue;
                }
                yield return WaitRealtime(3f);

                // Player() is known to be non-null here, because Settled(scene) just passed.
                var player = Player();
                // Keeps the player from dying while standing in each scene during the scan.
                player.Invincible = true;

                // The callback is discarded; the spots are read from Passage.All once the search
                // finishes.
                yield return Passage.Find(player.transform.position, 3000f, _ => { });
                var spots = new List<(Passage.Found f, float detour)>();
                var seen = new List<Vector3>();
                int checkedSpots = 0;
                // Widths ascend, so the narrowest spots are tried first. The scan stops at 5
                // chokepoints or 60 tested spots, whichever comes first, which bounds the time
                // spent per scene.
                foreach (var f in Passage.All.OrderBy(f => f.Width))
                {
                    if (spots.Count >= 5 || checkedSpots >= 60) break;
                    // A spot whose centre lies within 3 m of one already tested is skipped and is
                    // not counted toward the 60.
                    if (seen.Any(c => Vector3.Distance(c, f.Centre) < 3f)) continue;
                    seen.Add(f.Centre); checkedSpots++;
                    var detour = 0f;
                    yield return Detour(f, d => detour = d);
                    Log($"  {f.Width:F2} m at {f.Centre}: " + (detour == 0f ? "not a passage" : detour < 0f ? "no way round" : $"detour {detour:F1} m"));
                    // Keeps spots with no way round (-1) or a detour longer than 8 m. A 0 ("not a
                    // passage") and detours of 8 m or less are dropped.
                    if (detour < 0 || detour > 8f) spots.Add((f, detour));
                }
                Log($"{scene}: {Passage.All.Count} spot(s) under {Passage.MaxWidth} m, {checkedSpots} checked, {spots.Count} chokepoint(s)"
                    + (spots.Count == 0 ? "" : ": " + string.Join(" ; ", spots.Select(s =>
                        $"{s.f.Width:F2} m at {s.f.Centre} toward {s.f.Direction} between {s.f.Sides}, "
                        + (s.detour < 0 ? "no way round within 8 m" : $"detour {s.detour:F0} m")))));

                // a screenshot at the tightest one found, looking down it
                if (spots.Count > 0)
                {
                    // spots[0] is the narrowest chokepoint, because of the width ordering above.
                    var (f, _) = spots[0];
                    // Stands the player 1.6 m behind the centre, facing along Direction. Ground's
                    // result is used when it has one, and the raw point otherwise.
                    player.Teleport(Passage.Ground(f.Centre - f.Direction * 1.6f) ?? f.Centre - f.Direction * 1.6f, Quaternion.LookRotation(f.Direction));
                    var camera = player.CharacterCamera;
                    var yaw = Quaternion.LookRotation(f.Direction);
                    // The yaw and a 15° pitch are set again every frame for 1.5 s of unscaled
                    // time, until the capture.
                    for (float t = 0; t < 1.5f; t += Time.unscaledDeltaTime)
                    {
                        camera.transform.rotation = yaw;
                        s_cameraPitch(camera).localRotation = Quaternion.Euler(15f, 0, 0);
                        yield return null;
                    }
                    // The capture is taken only after the frame has finished rendering.
                    yield return new WaitForEndOfFrame();
                    var tex = ScreenCapture.CaptureScreenshotAsTexture();
                    // The file name is the scene plus the width to two decimals, so a later spot
                    // with the same name and width overwrites the file.
                    File.WriteAllBytes(Path.Combine(dir, $"{scene}_{f.Width:F2}.jpg"), tex.EncodeToJPG(88));
                    Destroy(tex);
                }
            }
            Log("done");
        }

        /// <summary>
        /// Gives read and write access to CharacterCamera's private m_cameraVertHolder transform,
        /// whose local rotation sets the pitch above.
        /// </summary>
        internal static readonly FieldRef<CharacterCamera, Transform> s_cameraPitch = FieldRefAccess<CharacterCamera, Transform>("m_cameraVertHolder");

        /// <summary>
        /// Grid spacing in metres; each step in Around adds this much length.
        /// </summary>
        const float Cell = 0.4f;
        /// <summary>
        /// Half the side of the square searched around a spot, so a way round must stay within 8 m
        /// of the centre on each axis.
        /// </summary>
        const float Region = 8f;
        /// <summary>
        /// With the passage closed, cells closer than this to the centre horizontally cannot be
        /// entered.
        /// </summary>
        const float Blocked = 1.04f;

        struct Detouring
        {
            public Vector3 origin;
            public int n;
            public Passage.Found f;
            /// <summary>
            /// A null cell means no NavMesh was found near that grid point, or the nearest hit was
            /// 1.5 m or more above or below the centre.
            /// </summary>
            public Vector3?[,] cells;
        }

        // a point INSIDE the passage or on the wrong side of it belongs to a
        // different route and must not stand in for `f.Centre`, or a "free"
        // answer means "did not go through the passage at all".
        static (int, int) At(Vector3 p, ref Detouring c) => (
            Mathf.Clamp(Mathf.RoundToInt((p.x - c.origin.x) / Cell), 0, c.n - 1),
            Mathf.Clamp(Mathf.RoundToInt((p.z - c.origin.z) / Cell), 0, c.n - 1));

        /// <summary>
        /// Looks within 4 cells (1.6 m) of p's cell. It accepts only sampled cells that are at
        /// least 1.14 m from the centre and strictly on p's side of it, then returns the nearest of
        /// these in 3D, or null.
        /// </summary>
        static (int, int)? Nearest(Vector3 p, ref Detouring c)
        {
            var (ix, iz) = At(p, ref c);
            var across = Vector3.Dot(p - c.f.Centre, c.f.Direction);
            (int, int)? best = null; var bestDistance = float.MaxValue;
            for (int x = Math.Max(0, ix - 4); x <= Math.Min(c.n - 1, ix + 4); x++)
            for (int z = Math.Max(0, iz - 4); z <= Math.Min(c.n - 1, iz + 4); z++)
            {
                if (c.cells[x, z] is not Vector3 q) continue;
                if (Vector2.Distance(new Vector2(q.x, q.z), new Vector2(c.f.Centre.x, c.f.Centre.z)) < 1.14f) continue;
                if (Vector3.Dot(q - c.f.Centre, c.f.Direction) * across <= 0) continue;
                var d = Vector3.Distance(q, p);
                if (d < bestDistance) { bestDistance = d; best = (x, z); }
            }
            return best;
        }

        // one BFS across the snapped plan.
        static float Around(bool blocked, ref Detouring c)
        {
            // The start and goal are the cells nearest to points 1.6 m behind and 1.6 m ahead of
            // the centre. Their 1.14 m minimum exceeds Blocked, so neither endpoint is ever closed
            // off.
            if (Nearest(c.f.Centre - c.f.Direction * 1.6f, ref c) is not (int bx, int bz)
                || Nearest(c.f.Centre + c.f.Direction * 1.6f, ref c) is not (int gx, int gz)) return -1;
            var distance = new float[c.n, c.n];
            // -1 marks a cell as not yet reached.
            for (int x = 0; x < c.n; x++) for (int z = 0; z < c.n; z++) distance[x, z] = -1;
            var queue = new Queue<(int, int)>();
            distance[bx, bz] = 0; queue.Enqueue((bx, bz));
            while (queue.Count > 0)
            {
                var (x, z) = queue.Dequeue();
                // Breadth-first order with a uniform step, so the first time the goal is reached
                // gives the shortest grid path. For example, 8 steps straight through the gap give
                // 3.2 m.
                if (x == gx && z == gz) return distance[x, z];
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    int nx = x + dx, nz = z + dz;
                    if (nx < 0 || nz < 0 || nx >= c.n || nz >= c.n || distance[nx, nz] >= 0 || c.cells[nx, nz] is not Vector3 t) continue;
                    if (blocked && Vector2.Distance(new Vector2(t.x, t.z), new Vector2(c.f.Centre.x, c.f.Centre.z)) < Blocked) continue;
                    // A step is refused when a NavMesh raycast between the two sampled positions
                    // hits an edge.
                    if (NavMesh.Raycast(c.cells[x, z].Value, t, out _, NavMesh.AllAreas)) continue;
                    distance[nx, nz] = distance[x, z] + Cell;
                    queue.Enqueue((nx, nz));
                }
            }
            // The goal was never reached, so there is no route inside the grid.
            return -1;
        }

        static IEnumerator Detour(Passage.Found f, Action<float> done)
        {
            // The grid covers Region on each side of the centre at Cell spacing, with one extra
            // row and column for the far edge.
            var c = new Detouring { f = f, n = (int)(Region * 2 / Cell) + 1 };
            c.cells = new Vector3?[c.n, c.n];
            c.origin = c.f.Centre - new Vector3(Region, 0, Region);
            for (int ix = 0; ix < c.n; ix++)
            {
                for (int iz = 0; iz < c.n; iz++)
                    if (NavMesh.SamplePosition(c.origin + new Vector3(ix * Cell, 0, iz * Cell), out var hit, Cell * 0.7f, NavMesh.AllAreas)
                        && Mathf.Abs(hit.position.y - c.f.Centre.y) < 1.5f)
                        c.cells[ix, iz] = hit.position;
                // Yields every tenth column, so sampling is spread over several frames.
                if (ix % 10 == 0) yield return null;
            }
            // When even the open grid has no route, the spot is reported as 0, which Run logs as
            // "not a passage". Otherwise the result of the closed search is returned: its length,
            // or -1.
            if (Around(false, ref c) < 0) { done(0f); yield break; }
            yield return null;
            done(Around(true, ref c));
        }
    }
}
