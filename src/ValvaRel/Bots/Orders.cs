using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// Telling a bot where to go, with your own two hands, as the game tracks them.
    ///
    /// Calling: the two empty hands come together in front of the face and then move hard
    /// apart, both of them fast. The bot being looked at is ready, or failing that the nearest
    /// one. The next thing pointed at for a moment becomes its target.
    ///
    /// Pointing: an empty hand with the grip closed and the trigger let go points the way its
    /// controller faces. A hostile or another bot within a narrow cone of that is picked.
    /// </summary>
    public static partial class Orders
    {
        private static float togetherAt = -10f, breakAt = -10f, readyUntil = -10f;
        private static float giveSince = -1f, pointSince = -1f, saidAt = -10f;
        private static Bot ready, giveTo;
        private static Transform pointed;
        // IL2CPP hands back a fresh wrapper for the same GameObject every time, so what is
        // given is remembered by its pointer.
        private static nint giveThing;

        public static void Step()
        {
            // Orders are off unless the orders setting is at least 0.5.
            if (Tuning.F("orders", 0) < 0.5f) return;
            try
            {
                Transform head = Player.Head;
                Hand left = Player.LeftHand, right = Player.RightHand;
                if (head == null || left == null || right == null) return;
                Give(head, left, right);
                Break(head, left, right);
                Point(head, left, right);
            }
            catch (Exception e)
            {
                if (Time.time - saidAt > 5) { saidAt = Time.time; Lab.Event("orders: " + e.Message); }
            }
        }

        private static void Break(Transform head, Hand left, Hand right)
        {
            // Both hands must be empty, so swinging held things apart is not taken as a call.
            if (left.m_CurrentAttachedGO != null || right.m_CurrentAttachedGO != null) return;
            Vector3 hl = left.transform.position, hr = right.transform.position;
            float apart = (hl - hr).magnitude;
            Vector3 together = (hl + hr) * 0.5f - head.position;
            // The hands must meet in front of the face, less than 0.8 m from the head, going by
            // the level forward direction so looking down still counts.
            bool infront = Vector3.Dot(together, Flat(head.forward).normalized) > 0.1f && together.magnitude < 0.8f;
            if (apart < Tuning.F("orders.together", 0.22f) && infront) togetherAt = Time.time;
            // The split must come within 0.6 s of the hands touching, and at most one call every
            // 1.5 s.
            if (Time.time - togetherAt > Tuning.F("orders.break.within", 0.6f) || Time.time - breakAt < 1.5f) return;
            float lv = left.rb != null ? left.rb.velocity.magnitude : 0f, rv = right.rb != null ? right.rb.velocity.magnitude : 0f;
            float speed = Tuning.F("orders.break.speed", 1.8f);
            if (apart > Tuning.F("orders.apart", 0.6f) && lv > speed && rv > speed)
            {
                breakAt = Time.time; togetherAt = -10f;
                Bot who = Looked(head);
                Lab.Event("orders: break gesture (hands " + apart.ToString("0.00") + " m apart at " + lv.ToString("0.0") + "/" + rv.ToString("0.0") + " m/s)" + (who != null ? ": " + who.Name + " is ready, point at what it is to go for" : ": no bot of yours to call"));
                if (who == null) return;
                // The point timer is reset so a point made before the call is not taken as the
                // order.
                ready = who; readyUntil = Time.time + Tuning.F("orders.ready", 6f); pointSince = -1f; pointed = null;
                who.Ready();
                Spawnables.Notify(who.Name + " is ready: point at the target");
            }
        }

        private static Bot Looked(Transform head)
        {
            Bot best = null;
            float bestAngle = Tuning.F("orders.look.cone", 35f);
            float nearest = 20f;
            Bot close = null;
            foreach (Bot b in BotManager.All)
            {
                Transform h = b.Head;
                if (b.enemy || b.dead || b.Puppet || h == null) continue;
                Vector3 bearing = h.position - head.position;
                float off = Vector3.Angle(head.forward, bearing);
                // Within 45 m, the bot closest to the line of sight in a 35 degree cone wins;
                // failing that, the nearest within 20 m.
                if (bearing.magnitude < 45f && off < bestAngle) { bestAngle = off; best = b; }
                if (bearing.magnitude < nearest) { nearest = bearing.magnitude; close = b; }
            }
            return best ?? close;
        }

        private static void Point(Transform head, Hand left, Hand right)
        {
            if (ready == null) return;
            if (Time.time > readyUntil || ready.dead)
            {
                Lab.Event("orders: " + ready.Name + " stood down (nothing pointed at)");
                ready = null;
                return;
            }
            OpenControllerRig rig = Player.ControllerRig;
            if (rig == null) return;
            Transform found = null;
            Vector3 point = Vector3.zero;
            foreach ((Hand hand, BaseController c) in new[] { (left, rig.leftController), (right, rig.rightController) })
            {
                if (hand == null || c == null || hand.m_CurrentAttachedGO != null) continue;
                if (c._solvedGrip < Tuning.F("orders.point.grip", 0.6f)) continue;
                if (c._primaryAxis > Tuning.F("orders.point.trigger", 0.3f)) continue; // trigger pulled: not a point
                Vector3 from = hand.transform.position, dir = c.transform.forward;
                if (Pick(from, dir, out Transform t, out Vector3 p)) { found = t; point = p; }
            }
            if (found == null) { pointSince = -1f; pointed = null; return; }
            // The same thing must be pointed at for 0.35 s; a new thing restarts the wait.
            if (found != pointed) { pointed = found; pointSince = Time.time; return; }
            if (Time.time - pointSince < Tuning.F("orders.point.hold", 0.35f)) return;
            Bot who = ready;
            ready = null;
            who.Ordered(found);
            Lab.Event("orders: " + who.Name + " sent after " + found.name + " (" + (point - head.position).magnitude.ToString("0") + " m)");
            Spawnables.Notify(who.Name + ": going for it");
        }

        // What the pointing can land on: the hostiles Targets knows of, and every other bot.
        private static bool Pick(Vector3 from, Vector3 dir, out Transform found, out Vector3 point)
        {
            found = null; point = Vector3.zero;
            // A narrow cone, so that a hand pointing somewhere else does not pick something
            // nobody was pointing at.
            float best = Tuning.F("orders.point.cone", 10f);
            System.Collections.Generic.List<(Transform t, Vector3 p)> things = new System.Collections.Generic.List<(Transform, Vector3)>();
            foreach (Targets.Target tg in Targets.Hostiles())
                if (tg.transform != null) things.Add((tg.transform, tg.Point));
            foreach (Bot b in BotManager.All)
                if (b != ready && !b.dead && b.Head != null) things.Add((b.rig.transform, b.Head.position - Vector3.up * 0.3f));
            foreach ((Transform t, Vector3 p) in things)
            {
                Vector3 to = p - from;
                // Nothing further than 90 m can be picked.
                if (to.magnitude > 90f) continue;
                float a = Vector3.Angle(dir, to);
                if (a < best) { best = a; found = t; point = p; }
            }
            return found != null;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
