using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots;

/// <summary>Wall grabbing: closing a hand near a surface pins that hand to it, and opening it lets go.</summary>
public static class WallGrab
{
    /// <summary>One pinned hand and the joint holding it.</summary>
    class Held { public Hand hand; public ConfigurableJoint joint; public bool players; }
    /// <summary>Pinned hands by pointer.</summary>
    static readonly Dictionary<IntPtr, Held> held = new();
    /// <summary>When each hand's grip first passed the grab threshold, for the wait.</summary>
    static readonly float[] closedAt = { -1f, -1f };
    /// <summary>When the wall grab message was last logged.</summary>
    static float saidAt = -10f;

    /// <summary>Whether this hand is holding on to somewhere.</summary>
    public static bool Holding(Hand hand) => hand != null && held.ContainsKey(hand.Pointer);

    /// <summary>Every frame: each hand's grip is read, closing it at a surface pins it, and a hand holding an object lets go of the surface.</summary>
    public static void Update()
    {
        // Switched off: what is held is let go, and nothing more happens.
        if (Tuning.F("wallgrab", 1f) < 0.5f) { if (held.Count > 0) DropAll(); return; }
        try
        {
            var hands = new[] { Player.LeftHand, Player.RightHand };
            var rig = Player.ControllerRig;
            var controllers = new[] { rig != null ? rig.leftController : null, rig != null ? rig.rightController : null };
            for (int i = 0; i < 2; i++)
            {
                var hand = hands[i];
                if (hand == null || controllers[i] == null) continue;
                // A grip below the threshold clears the wait and lets go of any surface.
                if (controllers[i]._solvedGrip < OpenController.grabThreshold)
                { closedAt[i] = -1f; Release(hand); continue; }
                // The time the grip first closed is kept until it opens again, so the wait counts
                // from that moment.
                if (closedAt[i] < 0f) closedAt[i] = Time.time;
                // Holding an object and a surface at once is not allowed: the surface is let go.
                if (hand.m_CurrentAttachedGO != null) { Release(hand); continue; }
                if (Holding(hand)) continue;
                // The grab happens only from wallgrab.wait to 0.6 seconds after the grip closed,
                // e.g. 0.08 to 0.6 s by default; a grip held closed longer while moving into a
                // wall does not catch on it.
                if (Time.time - closedAt[i] > Tuning.F("wallgrab.wait", 0.08f) && Time.time - closedAt[i] < 0.6f)
                    Take(hand, true);
            }
            List<IntPtr> gone = null;
            foreach (var kv in held)
                if (kv.Value.hand == null || kv.Value.joint == null) (gone ??= new()).Add(kv.Key);
            if (gone != null) foreach (var k in gone) held.Remove(k);
        }
        catch (Exception) { }
    }

    /// <summary>Grabbing or letting go on request; returns whether the hand now holds a surface.</summary>
    public static bool Hold(Hand hand, bool on)
    {
        if (hand == null) return false;
        if (!on) { Release(hand); return false; }
        return Holding(hand) || Take(hand, false);
    }

    /// <summary>Looks for a part of the world within reach of where the hand is; found, the hand is pinned there. A rig is never the surface.</summary>
    static bool Take(Hand hand, bool players)
    {
        var body = hand.rb;
        if (body == null) return false;
        Vector3 source = hand.palmPositionTransform != null ? hand.palmPositionTransform.position : hand.transform.position;
        float range = Tuning.F("wallgrab.reach", 0.1f);
        bool found = false;
        float best = float.MaxValue;
        foreach (var c in Physics.OverlapSphere(source, range, -1, QueryTriggerInteraction.Ignore))
        {
            // Colliders on any rig, the player's own body among them, are not taken as surfaces.
            if (c == null || c.GetComponentInParent<RigManager>() != null) continue;
            var body2 = c.attachedRigidbody;
            if (body2 != null && !body2.isKinematic) continue; // only the world; a rigidbody is something to pick up
            Vector3 at = source;
            try
            {
                // The surface point is asked for where the collider allows it; a mesh collider is used where it is already convex.
                var mesh = c.TryCast<MeshCollider>();
                // Otherwise the palm point itself stands in as the surface point, giving a gap of
                // zero.
                if (mesh == null || mesh.convex) at = c.ClosestPoint(source);
            }
            catch (Exception) { }
            float gap = (at - source).magnitude;
            if (gap < best) { best = gap; found = true; }
        }
        // Only whether some surface lies in reach matters; the joint is set at the palm, not at
        // the nearest surface point.
        if (!found) return false;
        // A joint between the hand's own body and the world: its position is locked, its rotation free.
        var joint = body.gameObject.AddComponent<ConfigurableJoint>();
        joint.autoConfigureConnectedAnchor = false;
        // Anchor on the hand and connected anchor in world space are the same point, so the hand
        // is held where it already is, with no jump.
        joint.anchor = body.transform.InverseTransformPoint(source);
        joint.connectedAnchor = source;
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
        // An infinite break force and torque mean the joint never breaks; only Release or DropAll
        // removes it.
        joint.breakForce = float.PositiveInfinity;
        joint.breakTorque = float.PositiveInfinity;
        held[hand.Pointer] = new Held { hand = hand, joint = joint, players = players };
        // Only grabs made by the player's own grip are reported to Lessons; requests through Hold
        // are not.
        if (players) Lessons.OnWall(hand == Player.LeftHand ? 0 : 1, true);
        // The log line is written at most once every five seconds.
        if (players && Time.time - saidAt > 5f) { saidAt = Time.time; Lab.Event("wall grab: you have hold of a surface"); }
        return true;
    }

    static void Release(Hand hand)
    {
        if (hand == null || !held.TryGetValue(hand.Pointer, out var h)) return;
        // The entry is removed before the joint is destroyed, so Holding is false from here on
        // even though Destroy takes effect at the end of the frame.
        held.Remove(hand.Pointer);
        if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
        if (h.players) Lessons.OnWall(hand == Player.LeftHand ? 0 : 1, false);
    }

    /// <summary>Every pinned hand lets go.</summary>
    public static void DropAll()
    {
        // Lessons is told of the player's own releases, as in Release.
        foreach (var h in held.Values)
        {
            if (h.joint != null) UnityEngine.Object.Destroy(h.joint);
            if (h.players) Lessons.OnWall(h.hand == Player.LeftHand ? 0 : 1, false);
        }
        held.Clear();
    }
}
