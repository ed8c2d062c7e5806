// Stands in for the Portals mod's components (Portals.MonoBehaviours): linked portal pairs, and a rig they can carry through.
using System.Collections.Generic;
using UnityEngine;

namespace Portals.MonoBehaviours
{
    /// <summary>One mouth of a portal pair: a rectangle of <see cref="Size"/> in its x/y plane, opening towards its forward.</summary>
    public class Portal : MonoBehaviour
    {
        public Portal OtherPortal { get; set; }

        public Vector2 Size { get; set; }
    }

    /// <summary>Put on a rig so portals can carry it: its bodies, and whether it is inside a portal now.</summary>
    public class TeleportableRigManager : MonoBehaviour
    {
        public List<Rigidbody> Bodies { get; } = new List<Rigidbody>();

        public bool HasPortals { get; set; }

        /// <summary>Carries the rig through: its place and turn relative to <paramref name="from"/> become the same relative to
        /// <paramref name="to"/> seen from behind (going in at one mouth comes out of the other), and its bodies' velocities turn with it.</summary>
        public void Teleport(Portal from, Portal to)
        {
            if (from == null || to == null) return;
            Quaternion turn = to.transform.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Inverse(from.transform.rotation);
            Transform rig = transform;
            rig.SetPositionAndRotation(to.transform.position + turn * (rig.position - from.transform.position), turn * rig.rotation);
            foreach (Rigidbody body in Bodies)
                if (body != null) body.velocity = turn * body.velocity;
        }
    }
}
