using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// Giving: a hand holding something, held out toward a bot of yours close in front for a
    /// moment. The bot takes it out of your hand: a gun to shoot with, anything else to swing.
    /// </summary>
    public static partial class Orders
    {
        private static void Give(Transform head, Hand left, Hand right)
        {
            Transform thing = null;
            Bot to = null;
            bool stillHeld = false;
            foreach (Hand hand in new[] { left, right })
            {
                Transform t = Thing(hand);
                if (t == null) continue;
                if (t.Pointer == giveThing) stillHeld = true;
                Bot b = HeldOutTo(head, hand);
                if (b != null) { thing = t; to = b; }
            }
            // Once given, the same thing is not given again until your hand has let go of it.
            if (giveTo == null && giveThing != 0)
            {
                if (stillHeld) return;
                giveThing = 0;
            }
            if (thing == null) { giveTo = null; giveThing = 0; giveSince = -1f; return; }
            // The same thing must be held out to the same bot for the whole wait; a change
            // restarts it.
            if (to != giveTo || thing.Pointer != giveThing) { giveTo = to; giveThing = thing.Pointer; giveSince = Time.time; return; }
            if (Time.time - giveSince < Tuning.F("orders.give.hold", 0.8f)) return;
            // giveThing is kept with no bot: given, until let go.
            giveTo = null; giveSince = -1f;
            Lab.Event("orders: give gesture, the " + thing.name + " held out to " + to.Name);
            to.TakeFromYou(thing);
        }

        // What a hand holds that could be given: a thing, not a body or the world.
        private static Transform Thing(Hand hand)
        {
            if (hand == null || hand.m_CurrentAttachedGO == null) return null;
            Grip g = hand.m_CurrentAttachedGO.GetComponent<Grip>();
            return g != null && g.GetComponentInParent<RigManager>() == null ? GripBook.ThingOf(g) : null;
        }

        // The bot of yours a hand is held out to: the arm stretched at least "orders.give.arm"
        // from a point 0.22 m below the head, and the bot's head within "orders.give.near" of the
        // hand, the one most in line with the arm.
        private static Bot HeldOutTo(Transform head, Hand hand)
        {
            Vector3 shoulder = head.position - Vector3.up * 0.22f;
            Vector3 reach = hand.transform.position - shoulder;
            if (reach.magnitude < Tuning.F("orders.give.arm", 0.45f)) return null;
            Bot best = null;
            float bestOff = Tuning.F("orders.give.cone", 40f);
            foreach (Bot b in BotManager.All)
            {
                Transform h = b.Head;
                if (b.enemy || b.dead || b.Puppet || h == null) continue;
                if ((h.position - hand.transform.position).magnitude > Tuning.F("orders.give.near", 1.2f)) continue;
                float off = Vector3.Angle(Flat(reach), Flat(h.position - shoulder));
                if (off < bestOff) { bestOff = off; best = b; }
            }
            return best;
        }
    }
}
