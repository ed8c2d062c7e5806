using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using BoneLib;

namespace ValvaRel.Bots;

/// What to look at, unified: the other side's bots, other players, the bot brains SLZ already
/// has, ZombieMod's zombies when it is loaded, and loose props for practice. ZombieMod is found
/// by reflection, because that mod is optional.
public static class Targets
{
    /// <summary>
    /// A value type: each copy holds its own offset, and Consider changes only its local copy.
    /// </summary>
    public struct Target
    {
        public Transform transform;
        public Transform aim;                       // where to look: the chest
        public Vector3 offset;                      // added to the aim point; for a prop, first given in its own frame
        public bool hostile;                        // only hostiles are worth shooting; props are not
        public AIBrain brain;
        public Transform zombieHead;
        public Rigidbody prop;                     // a loose prop, for practice
        public Vector3 propWasAt;
        public bool player;
        public Bot bot;            // the other side's bot

        /// <summary>
        /// With no aim transform the root stands in. With neither, the point is the world origin.
        /// </summary>
        public Vector3 Point => aim != null ? aim.position + offset : (transform != null ? transform.position : Vector3.zero);
    }

    /// Is it still there and still standing.
    public static bool Alive(Target t)
    {
        // Players are checked for presence alone. A downed player still counts as alive while his
        // rig is active.
        if (t.player) return t.transform != null && t.transform.gameObject.activeInHierarchy && t.aim != null;
        if (t.transform == null || t.aim == null || !t.transform.gameObject.activeInHierarchy) return false;
        if (t.bot != null) return t.bot.Alive && !t.bot.dead && t.bot.Whole && !t.bot.surrendered;
        if (t.zombieHead != null) return Zombies().Contains(t.zombieHead);
        if (t.brain != null) return !t.brain.isDead && t.brain.gameObject.activeInHierarchy;
        // Any push of half a metre or more ends a prop as a target. Its resting point is fixed
        // when it is chosen.
        if (t.prop != null) return (t.prop.worldCenterOfMass - t.propWasAt).magnitude < 0.5f;   // a prop is alive while it has not moved
        return true;
    }

    // When each prop was shot, so that it is left alone for a while.
    static readonly Dictionary<IntPtr, float> shotProps = new();
    const float PropRest = 25f;

    /// <summary>
    /// Keyed by the native pointer, so the entry belongs to the object at that address, not to the
    /// prop as such.
    /// </summary>
    public static void Shot(Target t) { if (t.prop != null) shotProps[t.prop.Pointer] = Time.time; }

    /// Leave the memory of shot-apart props behind when you leave a level: Unity reuses a freed
    /// object's address, so an old entry would one day name the wrong prop as spent.
    public static void ForgetLevel() { brains = Array.Empty<AIBrain>(); brainsAt = -10f; shotProps.Clear(); }

    public static bool Practice = true;

    /// Every other player in the session, as hostile targets.
    public static List<Target> OtherPlayers()
    {
        var r = new List<Target>();
        foreach (var rig in NetBots.OtherPlayers())
        {
            try
            {
                var head = rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;
                if (head == null || !rig.gameObject.activeInHierarchy) continue;
                // Three times in ten the head itself, otherwise 0.3 m below it, so shots spread
                // over head and chest.
                var o = UnityEngine.Random.value < 0.3f ? Vector3.zero : -Vector3.up * 0.3f;
                r.Add(new Target { transform = rig.transform, aim = head, offset = o, hostile = true, player = true });
            }
            catch (Exception) { }
        }
        return r;
    }

    public static Transform NearestPlayerHead(Vector3 from)
    {
        Transform best = Player.Head;
        // Starts from the local player's head. Other players win only if they are strictly nearer.
        float bestD = best != null ? (best.position - from).sqrMagnitude : float.MaxValue;
        foreach (var rig in NetBots.OtherPlayers())
        {
            try
            {
                var head = rig != null && rig.physicsRig != null ? rig.physicsRig.m_head : null;
                if (head == null || !rig.gameObject.activeInHierarchy) continue;
                var d = (head.position - from).sqrMagnitude;
                if (d < bestD) { bestD = d; best = head; }
            }
            catch (Exception) { }
        }
        return best;
    }

    /// The muzzle of the gun in this player's hand, for reading his line of fire. For the local
    /// player, or a body that is no other player's rig, the local player's muzzle.
    public static Transform MuzzleOf(Transform playerBody)
    {
        try
        {
            var rig = playerBody != null ? playerBody.GetComponent<RigManager>() : null;
            // Unknown bodies and the local rig both fall back to the local player's own muzzle.
            if (rig == null || rig == Player.RigManager || rig.physicsRig == null) return Tactics.PlayersMuzzle();
            var gun = Player.GetComponentInHand<Gun>(rig.physicsRig.rightHand);
            if (gun == null) gun = Player.GetComponentInHand<Gun>(rig.physicsRig.leftHand);
            return gun != null ? gun.firePointTransform : null;
        }
        catch (Exception) { return null; }
    }

    /// The player as a target, for bots that are here to fight him. His head, or a little below
    /// it most of the time.
    public static bool PlayerTarget(out Target t)
    {
        t = default;
        var rig = Player.RigManager;
        var head = Player.Head;
        if (rig == null || head == null || !rig.gameObject.activeInHierarchy) return false;
        var o = UnityEngine.Random.value < 0.3f ? Vector3.zero : -Vector3.up * 0.3f;
        t = new Target { transform = rig.transform, aim = head, offset = o, hostile = true, player = true };
        return true;
    }

    /// The bots of the other side from this one's, living and still fighting.
    public static List<Target> OtherSide(RigManager self)
    {
        var r = new List<Target>();
        var mine = BotManager.IsEnemy(self);
        foreach (var b in BotManager.All)
        {
            // Skips self, same-side bots, and any bot downed, surrendered, broken or headless.
            if (b.rig == self || b.enemy == mine || b.dead || b.surrendered || !b.Alive || !b.Whole || b.Head == null) continue;
            var o = UnityEngine.Random.value < 0.3f ? Vector3.zero : -Vector3.up * 0.3f;
            r.Add(new Target { transform = b.rig.transform, aim = b.Head, offset = o, hostile = true, bot = b });
        }
        return r;
    }

    public static List<Target> Hostiles()
    {
        var r = new List<Target>();
        foreach (var h in Zombies())
            if (h != null) r.Add(new Target { transform = h.root, aim = h, offset = -Vector3.up * 0.3f, hostile = true, zombieHead = h });
        RefreshBrains();
        foreach (var b in brains)
        {
            if (b == null || b.isDead || !b.gameObject.activeInHierarchy) continue;
            var tr = Chest(b, out var off);
            r.Add(new Target { transform = b.transform, aim = tr, offset = off, hostile = true, brain = b });
        }
        return r;
    }

    // Which body last held back from a hostile beside the player, and when.
    public static nint OnPlayerFor;
    public static float OnPlayerAt = -10f;

    // Finding every brain is a scan of the whole level, so it is done at most every two seconds.
    static void RefreshBrains()
    {
        // With brainsAt starting at -10, the first call after loading or ForgetLevel scans at
        // once.
        if (Time.time - brainsAt <= 2f) return;
        brainsAt = Time.time;
        try { brains = UnityEngine.Object.FindObjectsOfType<AIBrain>(); }
        catch (Exception) { brains = Array.Empty<AIBrain>(); }
    }

    /// The nearest target with a clear line of sight, or none.
    public static bool Find(Vector3 eye, float range, RigManager self, out Target found)
    {
        found = default;
        var best = float.MaxValue;

        // A body on the enemies' side goes for the player, when that is allowed, and for the
        // other side's bots, nothing else.
        if (BotManager.IsEnemy(self))
        {
            // Checked before the other side's bots, but the lowest score wins, so the nearer one
            // is still chosen.
            if (Tuning.F("enemy.you", 1f) > 0.5f && PlayerTarget(out var pt))
                Consider(eye, range, self, pt, ref best, ref found);
            foreach (var t in OtherSide(self)) Consider(eye, range, self, t, ref best, ref found);
            // Enemy-side bodies never take zombies, brains or props.
            return found.transform != null;
        }

        foreach (var t in OtherSide(self)) Consider(eye, range, self, t, ref best, ref found);
        foreach (var h in Zombies())
        {
            if (h == null) continue;
            var o = UnityEngine.Random.value < 0.4f ? Vector3.zero : -Vector3.up * 0.3f;
            Consider(eye, range, self, new Target { transform = h.root, aim = h, offset = o, hostile = true, zombieHead = h }, ref best, ref found);
        }
        RefreshBrains();
        foreach (var b in brains)
        {
            if (b == null || b.isDead || !b.gameObject.activeInHierarchy) continue;
            var tr = Chest(b, out var off);
            Consider(eye, range, self, new Target { transform = b.transform, aim = tr, offset = off, hostile = true, brain = b }, ref best, ref found);
        }
        // Any real target ends the search. Props are tried only when there is none and practice is
        // on.
        if (found.transform != null || !Practice) return found.transform != null;

        // Props are practice for when there is nobody else: none while anything hostile is
        // within 35 m.
        foreach (var t in Hostiles())
        {
            // A hostile merely near, even one out of sight, stops all practice shooting.
            if ((t.Point - eye).magnitude < 35f) return false;
        }

        // Anything loose and of a middling mass that is not part of a rig or a gun.
        foreach (var c in Physics.OverlapSphere(eye, Mathf.Min(range, 22f), ~0, QueryTriggerInteraction.Ignore))
        {
            var rb = c != null ? c.attachedRigidbody : null;
            // Too light to be worth a shot, or too heavy to react to one.
            if (rb == null || rb.isKinematic || rb.mass < 0.3f || rb.mass > 40f) continue;
            if (rb.GetComponentInParent<RigManager>() != null || rb.GetComponentInParent<Gun>() != null) continue;

            // Not cartridges, magazines, ragdoll parts, or pieces of a zombie.
            var nm = ((UnityEngine.Object)rb).name.ToLowerInvariant();
            if (nm.Contains("cartridge") || nm.Contains("case") || nm.Contains("shell")
                || nm.Contains("bullet") || nm.StartsWith("mag") || nm.Contains("valvebiped")
                || ((UnityEngine.Object)rb.transform.root).name.ToLowerInvariant().Contains("zombie")) continue;

            var pt = rb.worldCenterOfMass;
            // Not something right in front of the body.
            if ((pt - eye).magnitude < 4f) continue;

            // A prop shot less than 25 s ago is skipped.
            if (shotProps.TryGetValue(rb.Pointer, out var spentAt) && Time.time - spentAt < PropRest) continue;

            // A little noise on a chosen prop's score, so that bots do not all pick the same one.
            var before = best;
            Consider(eye, range, self, new Target { transform = rb.transform, aim = rb.transform,
                offset = rb.transform.InverseTransformPoint(pt), prop = rb, propWasAt = pt }, ref best, ref found);
            // Noise is added only when this prop became the best. It lets a later prop up to 8 m
            // further win, which spreads bots across props.
            if (best < before) best += UnityEngine.Random.Range(0f, 8f);
        }
        return found.transform != null;
    }

    static void Consider(Vector3 eye, float range, RigManager self, Target t, ref float best, ref Target found)
    {
        if (t.aim == null) return;
        // The offset was stored in the prop's own frame. It is turned into a world offset here so
        // the aim point follows the prop as it moves or turns.
        if (t.prop != null) t.offset = t.aim.TransformPoint(t.offset) - t.aim.position;   // measured from where it is now, so a crate that has moved is chased where it is
        var p = t.Point;
        var d = (p - eye).magnitude;
        // Things under 1 m are ignored too, so a body never targets what is pressed against it.
        if (d > range || d < 1f) return;
        if (!t.player)
        {
            // Something close to the player is left alone, unless it is hostile and a shot at
            // it is clear of him. A body that holds back from a hostile near him notes it.
            if (NearPlayer(p, t.hostile ? 1.2f : 2.5f))
            {
                if (!t.hostile || !ClearOfPlayer(eye, p))
                {
                    // Only hostiles within 20 m are noted. The pointer and time are overwritten by
                    // whichever body came last.
                    if (t.hostile && d < 20f && self != null)
                    {
                        OnPlayerFor = self.Pointer;
                        OnPlayerAt = Time.time;
                    }
                    return;
                }
            }
        }
        if (!InSight(eye, p, t.transform, self)) return;
        // Anything not hostile counts only when nothing hostile is in sight.
        var score = d + (t.hostile ? 0f : 100f);
        if (score < best) { best = score; found = t; }
    }

    /// Whether a shot from here at this point is clear of the local player: near enough, not
    /// right beside him, and not through him.
    public static bool ClearOfPlayer(Vector3 from, Vector3 point)
    {
        var to = point - from;
        // A shot near the player is only taken from close by, 9 m by default.
        if (to.magnitude > Tuning.F("fire.byplayer.far", 9f)) return false;
        if (NearPlayer(point, Tuning.F("fire.byplayer.apart", 0.35f))) return false;
        return !PlayerInLine(from, to.normalized, Tuning.F("fire.byplayer.clear", 0.5f));
    }

    /// Whether a point is within this distance of the player's body, from his head down to his feet.
    public static bool NearPlayer(Vector3 point, float within)
    {
        var head = Player.Head;
        if (head == null) return false;
        var top = head.position;
        // The body is modelled as a segment from the head to 1.6 m straight below it, whatever his
        // posture.
        var feet = top - Vector3.up * 1.6f;
        return Distance(point, feet, top) < within;
    }

    /// Whether a shot from this muzzle in this direction passes near any part of the player's body.
    public static bool PlayerInLine(Vector3 muzzle, Vector3 dir, float within)
    {
        var head = Player.Head;
        if (head == null) return false;
        // Five sample points, 0.4 m apart, from the head down to 1.6 m below it.
        for (var down = 0f; down <= 1.6f; down += 0.4f)
        {
            var to = head.position - Vector3.up * down - muzzle;
            var along = Vector3.Dot(to, dir);
            // Points up to 0.3 m behind the muzzle still count. The allowed gap grows 2 cm for
            // each metre of range.
            if (along > -0.3f && (to - dir * along).magnitude < within + along * 0.02f) return true;
        }
        return false;
    }

    /// The distance from a point to the segment between a and b.
    static float Distance(Vector3 p, Vector3 a, Vector3 b)
    {
        var ab = b - a;
        // The distance is clamped so the nearest point stays between the two ends. A zero-length
        // segment divides by zero here, so the two ends must differ.
        var along = Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
        return (a + ab * along - p).magnitude;
    }

    public static bool InSight(Vector3 eye, Vector3 point, Transform what, RigManager self)
    {
        Transform seat = null;
        try
        {
            var s = self != null ? self.activeSeat : null;
            var poolee = s != null ? s.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>() : null;
            seat = poolee != null ? poolee.transform : null;
        }
        catch (Exception) { }
        var to = point - eye;
        // Every hit is checked, not just the first, so the body's own parts, its seat and what it
        // holds can be skipped.
        foreach (var h in Physics.RaycastAll(eye, to.normalized, to.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            if (h.collider == null) continue;
            var t = h.collider.transform;
            // Hits on the target itself, or on a rigidbody under it, are not obstacles.
            if (what != null && (t.IsChildOf(what) || (h.collider.attachedRigidbody != null && h.collider.attachedRigidbody.transform.IsChildOf(what)))) continue;

            // The body's own parts.
            if (self != null && t.IsChildOf(self.transform)) continue;

            // The seat it is riding in.
            if (seat != null && t.IsChildOf(seat)) continue;
            // Something it is actually holding (as opposed to lying nearby, which still blocks).
            if (h.collider.attachedRigidbody != null && self != null && Held(h.collider.attachedRigidbody, self)) continue;
            // A hit within 0.25 m of the aim point is the target's surface, even when it is a
            // separate object.
            if ((h.point - point).magnitude < 0.25f) continue; // the near end of what it is

            // Kept only for reporting. It is rebuilt each time a line is blocked and never
            // cleared.
            LastBlocker = h.collider.name + " of " + h.collider.transform.root.name
                + ", " + (h.point - point).magnitude.ToString("0.0") + " m short of it";
            return false;
        }
        return true;
    }

    /// True if this rig is holding the given rigidbody in a hand.
    static bool Held(Rigidbody rb, RigManager self)
    {
        foreach (var h in new[] { self.physicsRig.leftHand, self.physicsRig.rightHand })
        {
            var go = h != null ? h.m_CurrentAttachedGO : null;
            if (go != null && go.transform.root == rb.transform.root) return true;
        }
        return false;
    }

    public static string LastBlocker = string.Empty;
    static AIBrain[] brains = Array.Empty<AIBrain>();
    static float brainsAt = -10f;

    /// Where to aim at a brain's body: its chest bone, or a little over a metre above its root.
    static Transform Chest(AIBrain brain, out Vector3 offset)
    {
        offset = Vector3.zero;
        var a = brain.GetComponentInChildren<Animator>();
        if (a != null && a.isHuman)
        {
            var chest = a.GetBoneTransform(HumanBodyBones.Chest);
            if (chest != null) return chest;
        }
        // For non-human or boneless rigs the aim point is 1.1 m above the root.
        offset = Vector3.up * 1.1f;
        return brain.transform;
    }

    // --- ZombieMod, by reflection: it may or may not be installed.
    static MethodInfo livingHeads;
    static bool lookedForZombies;

    static List<Transform> Zombies()
    {
        if (!lookedForZombies)
        {
            // Looked up only once. A mod loaded after this first call is never found.
            lookedForZombies = true;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = asm.GetType("ValvaRel.Zombies.ZombieManager", false);
                var m = type != null ? type.GetMethod("LivingHeads", BindingFlags.Public | BindingFlags.Static) : null;
                if (m != null) { livingHeads = m; MelonLogger.Msg("Bot Player: found the Zombies mod"); break; }
            }
        }
        if (livingHeads == null) return new List<Transform>();
        // The method's result must be exactly a List of Transform. Any other return type, or any
        // exception, gives an empty list.
        try { return (livingHeads.Invoke(null, null) as List<Transform>) ?? new List<Transform>(); }
        catch (Exception) { return new List<Transform>(); }
    }
}
