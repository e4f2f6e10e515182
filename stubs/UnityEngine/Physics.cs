// Stand-in for UnityEngine's physics queries and UnityEngine.AI's navmesh: only the members the plug-in calls,
// answered from the layout that Stubs.World loaded. Not Unity's code.
using Stubs;

namespace UnityEngine
{
    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Collider collider { get; internal set; }
    }

    // Rays hit the layout's boxes, and not one that holds the ray's start. Layer masks are not told apart.
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return World.Current != null && World.Current.Raycast(origin, direction, maxDistance, out hitInfo);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask) =>
            Raycast(start, end - start, out hitInfo, Vector3.Distance(start, end), layerMask);
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; internal set; }
    }

    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    // The walkable cells of the layout; a world with no layout has no navmesh.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static NavMeshTriangulation CalculateTriangulation() =>
            World.Current?.Triangulation() ?? new NavMeshTriangulation { vertices = new Vector3[0], indices = new int[0] };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var found = World.Current?.Nearest(sourcePosition, maxDistance);
            hit = new NavMeshHit { position = found ?? Vector3.zero };
            return found.HasValue;
        }

        // True when the straight line leaves the navmesh.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = default;
            return World.Current == null || World.Current.Blocked(sourcePosition, targetPosition);
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            var corners = World.Current?.Path(sourcePosition, targetPosition);
            path.corners = corners ?? new Vector3[0];
            path.status = corners == null ? NavMeshPathStatus.PathInvalid : NavMeshPathStatus.PathComplete;
            return corners != null;
        }
    }
}
