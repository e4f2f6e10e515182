/*
 * Searches the navigation mesh around a point for narrow crossings a walker can get through and
 * reports the narrowest nearby one. Find samples points from the navmesh triangulation within a
 * radius and tries 24 headings at each. Check tests each point and heading against the clear width
 * to either side, the ground and side names at the mid-point, the width along a short stretch, a
 * free walk line, and a complete navmesh path not much longer than the straight walk. The tuning
 * and the results of the last search sit in static fields, so two searches running at once would
 * mix their counts and lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace NoBlockingAlly
{
    internal static class Passage
    {
        /// <summary>
        /// Accepted range of clear width in metres, summed over both sides of a crossing.
        /// </summary>
        public static float MinWidth = 1.4f;
        public static float MaxWidth = 3f;
        /// <summary>
        /// Stretch behind and ahead of the centre over which the width is checked again; at the
        /// default zero the loop in Check samples only the centre.
        /// </summary>
        public static float NarrowBefore;
        public static float NarrowAfter;
        /// <summary>
        /// The walk line starts Before behind the centre and ends After beyond it, so 7 m by
        /// default.
        /// </summary>
        public static float Before = 2.5f;
        public static float After = 4.5f;
        /// <summary>
        /// Every crossing accepted by the last Find, cleared when Find starts.
        /// </summary>
        public static readonly List<Found> All = new List<Found>();

        /// <summary>
        /// Optional test on the "left | right" name string from Sides; when set, a crossing passes
        /// only if it returns true.
        /// </summary>
        public static Func<string, bool> SideFilter;

        public struct Found
        {
            public Vector3 Centre;
            public Vector3 Direction;
            public float Width;
            public float Distance;
            public string Sides;

            public override string ToString()
            {
                return string.Format("centre {0}, direction {1}, width {2:F2} m, {3:F0} m away, between {4}",
                    Centre, Direction, Width, Distance, Sides);
            }
        }

        /// <summary>
        /// Rejection counts per stage of Check: width, middle or sides, narrow part, open line,
        /// path; Find logs them.
        /// </summary>
        private static readonly int[] s_rejected = new int[5];
        /// <summary>
        /// Candidates that passed the width checks but failed the open line, kept so Find can log
        /// why.
        /// </summary>
        private static readonly List<(float width, Vector3 centre, Vector3 dir)> s_closed
            = new List<(float width, Vector3 centre, Vector3 dir)>();

        // The ground under a spot, a little above it, or null where there is none.
        public static Vector3? Ground(Vector3 spot)
        {
            // Casts from 1.5 m above the spot down 4 m, so ground from 1.5 m above to 2.5 m below
            // is found.
            if (!Physics.Raycast(spot + Vector3.up * 1.5f, Vector3.down,
                out RaycastHit hit, 4f, Global.GeneralEnvironmentMask))
                return null;
            return hit.point + Vector3.up * 0.05f;
        }

        // The width around `at` along a crossing, and where that mid-point is.
        public static float Width(Vector3 at, Vector3 dir, out Vector3 middle)
        {
            // Casts sideways at 1 m up, and a miss counts as 4 m, so widths top out at 8 m. With 1
            // m to the left and 2 m to the right, the width is 3 m and the middle moves 0.5 m to
            // the right.
            var across = Vector3.Cross(Vector3.up, dir).normalized;
            var from = at + Vector3.up;
            float left = Physics.Raycast(from, -across, out RaycastHit toLeft, 4f,
                Global.GeneralEnvironmentMask) ? toLeft.distance : 4f;
            float right = Physics.Raycast(from, across, out RaycastHit toRight, 4f,
                Global.GeneralEnvironmentMask) ? toRight.distance : 4f;
            middle = at + across * (right - left) * 0.5f;
            return left + right;
        }

        // The two objects that a crossing passes between, by their name.
        public static string Sides(Vector3 at, Vector3 dir)
        {
            // Same casts as Width, giving collider names, or "-" where nothing is hit within 4 m.
            var across = Vector3.Cross(Vector3.up, dir).normalized;
            var from = at + Vector3.up;
            string left = Physics.Raycast(from, -across, out RaycastHit toLeft, 4f,
                Global.GeneralEnvironmentMask) ? toLeft.collider.name : "-";
            string right = Physics.Raycast(from, across, out RaycastHit toRight, 4f,
                Global.GeneralEnvironmentMask) ? toRight.collider.name : "-";
            return left + " | " + right;
        }

        public static bool OpenLine(Vector3 from, Vector3 dir, float length)
        {
            return WhyNotOpen(from, dir, length) == null;
        }

        // The whole walk, setting down again on each step: no missing ground,
        // no step too high, and nothing in the way at knee or head height.
        public static string WhyNotOpen(Vector3 from, Vector3 dir, float length)
        {
            // Walks in 0.5 m steps and compares each grounded point with the previous one, so a
            // long slope passes as long as no single step rises or drops more than 0.5 m. It
            // returns the first reason found, or null when the whole length is open.
            var here = Ground(from);
            if (here == null)
                return "no ground at 0 m";
            for (float travelled = 0.5f; travelled <= length; travelled += 0.5f)
            {
                var there = Ground(from + dir * travelled);
                if (there == null)
                    return string.Format("no ground at {0} m", travelled);
                if (Mathf.Abs(there.Value.y - here.Value.y) > 0.5f)
                    return string.Format("step {0:F2} m at {1} m",
                        there.Value.y - here.Value.y, travelled);
                if (Physics.Linecast(here.Value + Vector3.up * 0.5f,
                    there.Value + Vector3.up * 0.5f, out RaycastHit low, Global.GeneralEnvironmentMask))
                    return string.Format("{0} at knee height at {1} m", low.collider.name, travelled);
                if (Physics.Linecast(here.Value + Vector3.up * 1.6f,
                    there.Value + Vector3.up * 1.6f, out RaycastHit high, Global.GeneralEnvironmentMask))
                    return string.Format("{0} at head height at {1} m", high.collider.name, travelled);
                here = there;
            }
            return null;
        }

        /// <summary>
        /// Stops at the first failing stage and counts it in s_rejected; found is filled only on
        /// success.
        /// </summary>
        private static bool Check(Vector3 point, Vector3 dir, out Found found)
        {
            found = default(Found);

            var width = Width(point, dir, out Vector3 middle);
            // This width is measured at the sample point, while the later checks start from the
            // recentred middle.
            if (width < MinWidth || width > MaxWidth)
            {
                s_rejected[0]++;
                return false;
            }
            var ground = Ground(middle);
            var sides = ground == null ? null : Sides(ground.Value, dir);
            if (ground == null || (SideFilter != null && !SideFilter(sides)))
            {
                s_rejected[1]++;
                return false;
            }

            var narrowest = float.MaxValue;
            // The bounds are looser here, 0.1 m below and 0.2 m above, and missing ground counts
            // as width 0, which always fails. The narrowest sample becomes the reported width.
            for (float travelled = -NarrowBefore; travelled <= NarrowAfter + 0.01f; travelled += 0.25f)
            {
                var along = Ground(ground.Value + dir * travelled);
                var w = along == null ? 0f : Width(along.Value, dir, out _);
                if (w < MinWidth - 0.1f || w > MaxWidth + 0.2f)
                {
                    s_rejected[2]++;
                    return false;
                }
                narrowest = Mathf.Min(narrowest, w);
            }

            // The walk across has to be free of anything in the way.
            if (!OpenLine(ground.Value - dir * Before, dir, Before + After))
            {
                s_rejected[3]++;
                s_closed.Add((narrowest, ground.Value, dir));
                return false;
            }

            // What a walker would actually do has to get across, without a long detour.
            var path = new NavMeshPath();
            // The path uses the same start and end as the walk line, so a crossing can be open in
            // a straight line yet fail here.
            if (!NavMesh.CalculatePath(ground.Value - dir * Before, ground.Value + dir * After, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete)
            {
                s_rejected[4]++;
                return false;
            }
            var walked = 0f;
            for (int i = 1; i < path.corners.Length; i++)
                walked += Vector3.Distance(path.corners[i - 1], path.corners[i]);
            // With the defaults the straight walk is 7 m, so a path longer than 7.7 m is rejected
            // under the same count as a failed path.
            if (walked > (Before + After) * 1.1f)
            {
                s_rejected[4]++;
                return false;
            }

            // Distance is left at zero; Find fills it in.
            found = new Found
            {
                Centre = ground.Value,
                Direction = dir,
                Width = narrowest,
                Sides = sides,
            };
            return true;
        }

        private struct Search
        {
            public Vector3 around;
            public float radius;
            public HashSet<Vector3Int> seen;
            public List<Vector3> points;
        }

        /// <summary>
        /// Points outside the radius are dropped. The key rounds x and z to half metres and y to
        /// whole metres, so (1.2, 0.3, 3.9) becomes (2, 0, 8), and only the first point in each
        /// cell is kept.
        /// </summary>
        private static void Place(Vector3 p, ref Search search)
        {
            if (Vector3.Distance(p, search.around) > search.radius) return;
            var key = new Vector3Int(Mathf.RoundToInt(p.x * 2f), Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z * 2f));
            if (search.seen.Add(key)) search.points.Add(p);
        }

        /// <summary>
        /// Coroutine; done is called once, at the end, with the best crossing or null.
        /// </summary>
        public static IEnumerator Find(Vector3 around, float radius, Action<Found?> done)
        {
            Array.Clear(s_rejected, 0, s_rejected.Length);
            s_closed.Clear();

            var mesh = NavMesh.CalculateTriangulation();
            var walkable = new List<Vector3>();
            var search = new Search { around = around, radius = radius, points = walkable, seen = new HashSet<Vector3Int>() };
            // Each vertex adds a 3 by 3 grid of samples 0.5 m apart, and each triangle adds its
            // centroid.
            foreach (var v in mesh.vertices)
            {
                for (float x = -0.5f; x <= 0.5f; x += 0.5f)
                    for (float z = -0.5f; z <= 0.5f; z += 0.5f)
                        Place(v + new Vector3(x, 0f, z), ref search);
            }
            for (int i = 0; i + 2 < mesh.indices.Length; i += 3)
                Place((mesh.vertices[mesh.indices[i]] + mesh.vertices[mesh.indices[i + 1]] + mesh.vertices[mesh.indices[i + 2]]) / 3f, ref search);

            Found? best = null;
            var tries = 0;
            All.Clear();
            foreach (var p in walkable)
            {
                // 24 headings 15 degrees apart, so each crossing is also tried in the opposite
                // direction.
                for (int d = 0; d < 360; d += 15)
                {
                    var dir = Quaternion.Euler(0, d, 0) * Vector3.forward;
                    tries++;
                    if (!Check(p, dir, out Found found)) continue;
                    found.Distance = Vector3.Distance(found.Centre, around);
                    All.Add(found);
                    // A crossing more than 0.1 m narrower wins outright; within 0.1 m the closer
                    // one wins. With a best of 2.0 m at 10 m away, 1.85 m wins, and 1.95 m or 2.05
                    // m at 8 m away also win.
                    if (best == null || found.Width < best.Value.Width - 0.1f
                        || (found.Width < best.Value.Width + 0.1f && found.Distance < best.Value.Distance))
                        best = found;
                }
                // Each point adds 24 tries, so this yields once every 100 points.
                if (tries % 2400 == 0) yield return null;
            }

            Plugin.Log.LogMessage(string.Format("passage: {0} navmesh points, {1} tries within {2} m of {3}: ",
                    walkable.Count, tries, radius, around)
                + string.Format("{0}; rejected by width {1}, middle or sides {2}, ",
                    best == null ? "none" : best.Value.ToString(), s_rejected[0], s_rejected[1])
                + string.Format("narrow part {0}, open line {1}, path {2}",
                    s_rejected[2], s_rejected[3], s_rejected[4]));
            var blocked = new List<Vector3>();
            // Logs at most 8 closed candidates, narrowest first, skipping any within 3 m of one
            // already logged, and reruns WhyNotOpen to name the cause.
            foreach (var r in s_closed.OrderBy(r => r.width))
            {
                if (blocked.Count >= 8) break;
                if (blocked.Any(p => Vector3.Distance(p, r.centre) < 3f)) continue;
                blocked.Add(r.centre);
                Plugin.Log.LogMessage($"passage: closed {r.width:F2} m at {r.centre} toward {r.dir}: {WhyNotOpen(r.centre - r.dir * Before, r.dir, Before + After)}");
            }
            done(best);
        }
    }
}
