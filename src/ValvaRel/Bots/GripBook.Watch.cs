using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    // Watching one of your hands on a grip: from half a second after it takes hold, a sample
    // every tenth of a second of where the hand sits in the body it holds and how far each
    // finger is closed; the samples go into the book when there are enough, or when it lets go.
    public static partial class GripBook
    {
        private static void Look(Watch w, Hand hand, string side)
        {
            var g = Held(hand);
            // Another grip, or none: the one watched so far is finished first.
            if (w.grip != IntPtr.Zero && (g == null || g.Pointer != w.grip))
            {
                Let(w);
            }
            if (g == null)
            {
                return;
            }
            if (w.grip == IntPtr.Zero)
            {
                w.grip = g.Pointer;
                w.g = g;
                w.thing = ThingOf(g);
                w.side = side;
                w.since = w.heldFrom = Time.time;
                w.sampleAt = 0f;
            }
            // The first half second is left out: the hand is still closing on the grip.
            if (w.done || w.thing == null || Time.time - w.since < 0.5f || Time.time < w.sampleAt)
            {
                return;
            }
            var rig = Player.ControllerRig;
            var c = rig == null ? null : side == "L" ? rig.leftController : rig.rightController;
            if (c == null)
            {
                return;
            }
            w.sampleAt = Time.time + 0.1f;
            // In the frame of the rigidbody the grip moves with, the way HandOn reads it back.
            w.samples.Add(Bot.Pose.Of(BodyOf(g)).Inverse() * Bot.Pose.Of(hand.transform));
            // Index, middle, ring, pinky, thumb: the order a body's fingers are set in.
            w.fingers[0] += c._processedIndex;
            w.fingers[1] += c._processedMiddle;
            w.fingers[2] += c._processedRing;
            w.fingers[3] += c._processedPinky;
            w.fingers[4] += c._processedThumb;
            if (w.samples.Count >= Samples)
            {
                Commit(w, w.side);
                w.done = true;
            }
        }

        // The hand has let go, or watching stops: what was sampled goes into the book, and the
        // time it was held is added to its entry.
        private static void Let(Watch w)
        {
            if (w.grip == IntPtr.Zero)
            {
                return;
            }
            try
            {
                if (!w.done && w.samples.Count > 0)
                {
                    Commit(w, w.side);
                    w.done = true;
                }
                var e = w.done && w.g != null && w.thing != null ? Find(KeyOf(w.thing), PathOf(w.g, w.thing), w.side) : null;
                if (e != null)
                {
                    e.held += Time.time - w.heldFrom;
                    dirty = true;
                }
            }
            catch (Exception) { }   // the thing may have gone with its level
            w.grip = IntPtr.Zero;
            w.g = null;
            w.thing = null;
            w.side = null;
            w.done = false;
            w.samples.Clear();
            Array.Clear(w.fingers, 0, w.fingers.Length);
        }
    }
}
