// Stand-in for the game's level geometry and its baked navmesh, built from a layout in scenes/<Scene>.txt:
// one character a 0.5 m cell, line N the cells from z = 0.5 N, character M from x = 0.5 M. '#' a wall 3 m high,
// '.' floor at height 0, 'P' floor where the player arrives, anything else no ground. The navmesh is the floor
// cells a cell clear of walls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Stubs
{
    public class World
    {
        public const float Cell = 0.5f;
        const float WallHeight = 3f;

        public static World Current { get; internal set; }

        readonly string[] m_rows;
        readonly BoxCollider[,] m_boxes;
        readonly bool[,] m_walkable;
        readonly int m_width, m_depth;
        public Vector3 Arrival { get; }

        char At(int x, int z) => z >= 0 && z < m_rows.Length && x >= 0 && x < m_rows[z].Length ? m_rows[z][x] : ' ';
        bool IsFloor(int x, int z) => At(x, z) == '.' || At(x, z) == 'P';
        static int CellOf(float f) => (int)MathF.Floor(f / Cell);
        static Vector3 Centre(int x, int z) => new Vector3((x + 0.5f) * Cell, 0f, (z + 0.5f) * Cell);

        public static string LayoutPath(string scene) => System.IO.Path.Combine(BepInEx.Paths.GameRootPath, "scenes", scene + ".txt");

        // Builds the scene's boxes as objects of the scene, so that a level load takes them away.
        public World(string layout)
        {
            m_rows = layout.Replace("\r", "").Split('\n');
            m_depth = m_rows.Length;
            m_width = m_rows.Max(r => r.Length);
            m_boxes = new BoxCollider[m_width, m_depth];
            m_walkable = new bool[m_width, m_depth];
            for (int x = 0; x < m_width; x++)
                for (int z = 0; z < m_depth; z++)
                {
                    if (At(x, z) == 'P') Arrival = Centre(x, z);
                    bool wall = At(x, z) == '#';
                    if (!wall && !IsFloor(x, z)) continue;
                    var box = new GameObject(wall ? "Wall" : "Floor").AddComponent<BoxCollider>();
                    box.center = Centre(x, z) + new Vector3(0f, wall ? WallHeight / 2 : -Cell / 2, 0f);
                    box.size = new Vector3(Cell, wall ? WallHeight : Cell, Cell);
                    m_boxes[x, z] = box;
                    m_walkable[x, z] = !wall && !Enumerable.Range(-1, 3).Any(dx => Enumerable.Range(-1, 3).Any(dz => At(x + dx, z + dz) == '#'));
                }
        }

        // Ray against one box; false when it misses or the box holds the start.
        static bool Hit(BoxCollider box, Vector3 o, Vector3 d, out float t)
        {
            t = 0f;
            float near = float.MinValue, far = float.MaxValue;
            var min = box.center - box.size / 2f;
            var max = box.center + box.size / 2f;
            float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, mins = { min.x, min.y, min.z }, maxs = { max.x, max.y, max.z };
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(ds[i]) < 1e-9f)
                {
                    if (os[i] < mins[i] || os[i] > maxs[i]) return false;
                    continue;
                }
                float a = (mins[i] - os[i]) / ds[i], b = (maxs[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            if (near > far || near < 0f) return false;
            t = near;
            return true;
        }

        // Walks the cells under the ray in order, so the first box hit is the nearest.
        public bool Raycast(Vector3 o, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            var d = direction.normalized;
            int x = CellOf(o.x), z = CellOf(o.z), sx = Math.Sign(d.x), sz = Math.Sign(d.z);
            float tx = sx == 0 ? float.MaxValue : ((x + (sx > 0 ? 1 : 0)) * Cell - o.x) / d.x;
            float tz = sz == 0 ? float.MaxValue : ((z + (sz > 0 ? 1 : 0)) * Cell - o.z) / d.z;
            float t = 0f;
            while (t <= maxDistance)
            {
                if (x >= 0 && z >= 0 && x < m_width && z < m_depth && m_boxes[x, z] is BoxCollider box
                    && Hit(box, o, d, out var at) && at <= maxDistance)
                {
                    hit = new RaycastHit { point = o + d * at, distance = at, collider = box };
                    return true;
                }
                if (sx == 0 && sz == 0) break;
                if (tx < tz) { t = tx; tx += Cell / MathF.Abs(d.x); x += sx; }
                else { t = tz; tz += Cell / MathF.Abs(d.z); z += sz; }
                if (x < -1 || z < -1 || x > m_width || z > m_depth) break;
            }
            return false;
        }

        bool Walkable(int x, int z) => x >= 0 && z >= 0 && x < m_width && z < m_depth && m_walkable[x, z];

        // On the navmesh, a point on the edge between two cells belonging to both.
        bool OnMesh(Vector3 p)
        {
            var (x, z) = CellAt(p);
            return Walkable(x, z);
        }

        // The nearest navmesh point within reach of p, or null.
        public Vector3? Nearest(Vector3 p, float reach)
        {
            Vector3? best = null;
            float bestDistance = reach;
            int r = (int)MathF.Ceiling(reach / Cell) + 1, cx = CellOf(p.x), cz = CellOf(p.z);
            for (int x = cx - r; x <= cx + r; x++)
                for (int z = cz - r; z <= cz + r; z++)
                {
                    if (!Walkable(x, z)) continue;
                    var q = new Vector3(Math.Clamp(p.x, x * Cell, (x + 1) * Cell), 0f, Math.Clamp(p.z, z * Cell, (z + 1) * Cell));
                    var distance = Vector3.Distance(p, q);
                    if (distance <= bestDistance) { bestDistance = distance; best = q; }
                }
            return best;
        }

        // Whether the straight line from a to b leaves the navmesh.
        public bool Blocked(Vector3 a, Vector3 b)
        {
            var flat = new Vector3(b.x - a.x, 0f, b.z - a.z);
            int steps = (int)MathF.Ceiling(flat.magnitude / 0.1f);
            for (int i = 0; i <= steps; i++)
                if (!OnMesh(a + flat * (steps == 0 ? 0f : (float)i / steps))) return true;
            return false;
        }

        // A* over the walkable cells, then the corners that a straight walk needs; null when there is no way.
        public Vector3[] Path(Vector3 from, Vector3 to)
        {
            if (!(Nearest(from, 0.75f) is Vector3 a) || !(Nearest(to, 0.75f) is Vector3 b)) return null;
            var start = CellAt(a);
            var goal = CellAt(b);
            var cost = new Dictionary<(int, int), float> { [start] = 0f };
            var previous = new Dictionary<(int, int), (int, int)>();
            var open = new PriorityQueue<(int, int), float>();
            open.Enqueue(start, 0f);
            float Guess((int x, int z) c) => MathF.Sqrt((c.x - goal.Item1) * (c.x - goal.Item1) + (c.z - goal.Item2) * (c.z - goal.Item2));
            while (open.TryDequeue(out var current, out _) && current != goal)
            {
                var (x, z) = current;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0 || !Walkable(x + dx, z + dz)) continue;
                        if (dx != 0 && dz != 0 && (!Walkable(x + dx, z) || !Walkable(x, z + dz))) continue;
                        var next = (x + dx, z + dz);
                        var c = cost[(x, z)] + (dx != 0 && dz != 0 ? 1.414f : 1f);
                        if (cost.TryGetValue(next, out var known) && known <= c) continue;
                        cost[next] = c;
                        previous[next] = (x, z);
                        open.Enqueue(next, c + Guess(next));
                    }
            }
            if (!cost.ContainsKey(goal)) return null;
            var cells = new List<Vector3>();
            for (var c = goal; c != start; c = previous[c]) cells.Add(Centre(c.Item1, c.Item2));
            cells.Reverse();
            var corners = new List<Vector3> { a };
            for (int i = -1; Blocked(corners[^1], b);)
            {
                int j = i + 1;
                while (j + 1 < cells.Count && !Blocked(corners[^1], cells[j + 1])) j++;
                if (j >= cells.Count) break;
                corners.Add(cells[j]);
                i = j;
            }
            corners.Add(b);
            return corners.ToArray();
        }

        // The walkable cell of a navmesh point, which may lie on a cell's edge.
        (int, int) CellAt(Vector3 q)
        {
            foreach (var (ex, ez) in new[] { (0.01f, 0.01f), (-0.01f, -0.01f), (0.01f, -0.01f), (-0.01f, 0.01f) })
                if (Walkable(CellOf(q.x + ex), CellOf(q.z + ez))) return (CellOf(q.x + ex), CellOf(q.z + ez));
            return (CellOf(q.x), CellOf(q.z));
        }

        // Two triangles a walkable cell, their corners shared.
        public NavMeshTriangulation Triangulation()
        {
            var index = new Dictionary<(int, int), int>();
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            int Vertex(int x, int z)
            {
                if (!index.TryGetValue((x, z), out var i)) { index[(x, z)] = i = vertices.Count; vertices.Add(new Vector3(x * Cell, 0f, z * Cell)); }
                return i;
            }
            for (int x = 0; x < m_width; x++)
                for (int z = 0; z < m_depth; z++)
                    if (m_walkable[x, z])
                        indices.AddRange(new[] { Vertex(x, z), Vertex(x, z + 1), Vertex(x + 1, z + 1), Vertex(x, z), Vertex(x + 1, z + 1), Vertex(x + 1, z) });
            return new NavMeshTriangulation { vertices = vertices.ToArray(), indices = indices.ToArray() };
        }

        // Where a body of this radius can stand: floor under its centre and no wall within its radius.
        public bool Stands(Vector3 p, float radius)
        {
            if (!IsFloor(CellOf(p.x), CellOf(p.z))) return false;
            for (int x = CellOf(p.x - radius); x <= CellOf(p.x + radius); x++)
                for (int z = CellOf(p.z - radius); z <= CellOf(p.z + radius); z++)
                {
                    if (At(x, z) != '#') continue;
                    float nx = Math.Clamp(p.x, x * Cell, (x + 1) * Cell) - p.x, nz = Math.Clamp(p.z, z * Cell, (z + 1) * Cell) - p.z;
                    if (nx * nx + nz * nz < radius * radius) return false;
                }
            return true;
        }
    }
}
