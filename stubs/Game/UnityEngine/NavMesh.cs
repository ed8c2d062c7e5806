// Stands in for the engine's navigation mesh (UnityEngine.AI): the walkable mesh is the upward-facing surfaces of colliders without a Rigidbody.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath : Il2CppSystem.Object
    {
        internal Vector3[] points = new Vector3[0];

        public Il2CppStructArray<Vector3> corners => new Il2CppStructArray<Vector3>(points);

        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        private const float Walkable = 0.7f;      // a surface up to about 45° steep can be walked
        private const float Step = 0.5f;          // the path is checked every half metre
        private const float Climb = 0.4f;         // the most the ground may rise or fall from one check to the next
        private const float Height = 1.7f;        // the room a walker needs above the ground
        private const float Girth = 0.25f;

        /// <summary>The walkable surface point straight above or below sourcePosition nearest to it, within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down, 2f * maxDistance, ~0, QueryTriggerInteraction.Ignore))
            {
                float d = Mathf.Abs(h.point.y - sourcePosition.y);
                if (d > maxDistance || d >= best || h.normal.y < Walkable || !Fixed(h.collider) || Blocked(h.point)) continue;
                best = d;
                hit.position = h.point;
            }
            return best <= maxDistance;
        }

        /// <summary>A straight path when the ground between the two points can be walked; otherwise a partial one to where it stops.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.points = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;
            if (!SamplePosition(sourcePosition, out NavMeshHit from, Climb, areaMask) || !SamplePosition(targetPosition, out NavMeshHit to, Climb, areaMask))
                return false;
            Vector3 at = from.position, flat = to.position - from.position;
            flat.y = 0f;
            int steps = Mathf.CeilToInt(flat.magnitude / Step);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 guess = i == steps ? to.position : from.position + flat * ((float)i / steps);
                guess.y = at.y;
                if (!SamplePosition(guess, out NavMeshHit ground, Climb, areaMask))
                {
                    path.points = new[] { from.position, at };
                    path.status = NavMeshPathStatus.PathPartial;
                    return true;
                }
                at = ground.position;
            }
            path.points = new[] { from.position, to.position };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        /// <summary>Only what does not move (no Rigidbody) is part of the mesh, and blocks it.</summary>
        private static bool Fixed(Collider c) => c != null && !c.isTrigger && c.attachedRigidbody == null;

        /// <summary>True when something fixed fills the room a walker needs above the point.</summary>
        private static bool Blocked(Vector3 ground)
        {
            Vector3 low = ground + Vector3.up * (Girth + 0.3f), high = ground + Vector3.up * (Height - Girth);
            foreach (Collider c in Collider.Seen(~0, QueryTriggerInteraction.Ignore))
                if (Fixed(c) && c.NearSegment(low, high, Girth)) return true;
            return false;
        }
    }
}
