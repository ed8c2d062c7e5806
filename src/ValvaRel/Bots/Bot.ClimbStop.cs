using Il2CppInterop.Runtime;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using UnityEngine;

namespace ValvaRel.Bots;

public partial class Bot
{
    /// <summary>Head and hands to where they are at this point of the climb.</summary>
    private void ClimbAt(float t)
    {
        // The player's way whenever a recording was picked, else its own.
        if (climbMove != null) { FromPlayer(t); return; }
        OwnClimb(t);
    }

    private void StopClimb(string how)
    {
        climbHang = false;
        LegsUp(false);
        climbLifting = false; climbGliding = false; climbBodies.Clear();
        // These how strings are matched by value; a new reason string needs adding here to be
        // recorded as a failure.
        if (how == "up") { climbUpAt = Time.time; SelfTaught.Top(climbEdge); }
        else if (how == "took too long" || how == "did not get up" || how == "its body went wild"
                 || how == "its pose went bad")
            SelfTaught.ClimbFailed(climbEdge);
        HoldWorld(0, false, Vector3.zero); HoldWorld(1, false, Vector3.zero);
        climbing = false;
        walk = Vector2.zero;
        // A short pause before looking for another wall: 3 s after getting up, 1.5 s otherwise.
        climbLookAt = Time.time + (how == "up" ? 3f : 1.5f);
        nav.Clear();
        Lab.Event("climb: " + how);
    }
}
