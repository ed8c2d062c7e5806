/*
 * Replays a recorded take through the bot's VR controls, scores how closely the live body follows
 * it, and provides small idle fidget gestures. ExactUpdate runs the take's clock. It waits until
 * the listener's starting items have been spawned and claimed by ExactFindSpawns, puts pouched
 * ones in hand, then spawns later items on time, measures drift and checks grabs until the take
 * ends. At that point it loops or returns to Stand. ExactDrive turns the frame pair chosen through
 * the cursor shared in ExactAt into root rotation, headset and controller poses, move input and
 * drift correction. Meanwhile ExactGrip logs live grabs for ExactCheckGrabs to match against
 * recorded ones, and Fidget blends idle poses into the shared pose and curl.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        void ExactFindSpawns()
        {
            // Walks backwards so RemoveAt never skips an entry.
            for (int i = exactPending.Count - 1; i >= 0; i--)
            {
                var p = exactPending[i];
                Poolee found = null;
                // Searches 1.5 m around the requested pose on all layers, ignoring triggers, and
                // claims the first pooled object with the wanted barcode that this request has not
                // already excluded.
                foreach (var c in Physics.OverlapSphere(p.at.position, 1.5f, -1, QueryTriggerInteraction.Ignore))
                {
                    var pl = c ? c.GetComponentInParent<Poolee>() : null;
                    if (pl == null || p.seen.Contains(pl.Pointer)) continue;
                    if (pl.SpawnableCrate == null || pl.SpawnableCrate.Barcode.ID != p.it.barcode) continue;
                    found = pl; break;
                }
                if (found != null)
                {
                    exactPending.RemoveAt(i);
                    // Snaps the claimed object to the exact recorded pose, since it may have
                    // appeared anywhere inside the sphere.
                    found.transform.SetPositionAndRotation(p.at.position, p.at.rotation);
                    exactItems[p.it.id] = found;
                    Lab.Event("exact: its " + found.gameObject.name + " came (" + (Time.time - p.askedAt).ToString("0.00") + " s)");
                    // Excludes the claimed object from every remaining request, so two requests
                    // for the same barcode close together can't both claim it.
                    foreach (var q in exactPending) q.seen.Add(found.Pointer); // and not for anything else
                }
                else if (Time.time - p.askedAt > 3f)
                {
                    exactPending.RemoveAt(i);
                    Lab.Event("exact: its " + p.it.barcode + " NEVER came");
                }
            }
        }

        /// <summary>
        /// Returns -1 when nothing pooled is held, the item's id when the held object is one of its
        /// things, and -2 for any other pooled object, by a linear scan of exactItems pointers.
        /// </summary>
        int ExactIdOf(GameObject held)
        {
            var p = held ? held.GetComponentInParent<Poolee>() : null;
            if (p == null) return -1;
            foreach (var kv in exactItems)
                if (kv.Value != null && kv.Value.Pointer == p.Pointer) return kv.Key;
            return -2; // something that is not one of its things: a prop of yours, or of your testing
        }

        void ExactPutInHand(ExactClone.Item i)
        {
            // The id is recorded before anything else, so each item gets at most one attempt,
            // whether or not the grab below succeeds.
            if (!exactPouched.Add(i.id)) return;
            if (!exactItems.TryGetValue(i.id, out var p) || p == null) return;
            var hand = i.pouchHand == 0 ? LeftHand : RightHand;
            Grip g = null;
            // There is no break, so when several grips share the name, the last one found is used.
            foreach (var x in p.GetComponentsInChildren<Grip>())
                if (x != null && x.name == i.pouchGrip) { g = x; }
            // Grabs only into an empty hand. An item that is missing or has no matching grip is
            // logged as not taken.
            bool ok = hand != null && g != null && hand.m_CurrentAttachedGO == null && Grab(hand, g);
            Lab.Event("exact: " + p.gameObject.name + " put in its " + (i.pouchHand == 0 ? "left" : "right")
                + " hand" + (i.spawnT < 0f ? " (yours as you began)" : " (from your pouch)") + (ok ? "" : ": NOT taken"));
        }

        /// <summary>
        /// Seconds since playback began, held at 0 until the starting items are ready.
        /// </summary>
        float ExactTime => exactReady ? Time.time - exactStart : 0f;

        /// <summary>
        /// Advances a cursor that moves forward; if t goes back, or the cursor is past the end, as
        /// when another take begins, the search begins again from 0. The cursor stops at Count - 2,
        /// so b = a + 1 always exists when there are two or more frames. Example: frames at 1.0 and 1.5 s
        /// with t = 1.2 give k = 0.4. A zero span gives k = 0.
        /// </summary>
        bool ExactAt(float t, out int a, out int b, out float k)
        {
            var fr = exactTake.frames;
            // Example: frames at 0, 0.5, 1.0, 1.5 s and t = 1.2 advance the cursor to 2, giving a
            // = 2, b = 3 and k = 0.2 / 0.5 = 0.4. Past the last frame, k clamps to 1.
            if (exactCursor >= fr.Count || fr[exactCursor].t > t) exactCursor = 0;
            while (exactCursor < fr.Count - 2 && fr[exactCursor + 1].t <= t) exactCursor++;
            a = exactCursor; b = Mathf.Min(a + 1, fr.Count - 1);
            float span = fr[b].t - fr[a].t;
            k = span > 0 ? Mathf.Clamp01((t - fr[a].t) / span) : 0f;
            return true;
        }

        void ExactUpdate()
        {
            // Nothing runs while exactReadyBy is float.MaxValue.
            if (exactTake == null || exactReadyBy == float.MaxValue) return;
            ExactFindSpawns();

            if (!exactReady)
            {
                // your things first. its own that never came is its problem, not the listener's.
                if (Time.time - exactBegunAt < 0.6f) return;
                foreach (var i in exactTake.items)
                {
                    var hand = i.pouchHand == 0 ? LeftHand : RightHand;
                    // Only the listener's own pouched starting items are placed here, relative to
                    // the live hand as they sat relative to the recorded hand.
                    if (i.spawnT >= 0f || !i.pouch || hand == null) continue;
                    ExactSpawn(i, Pose.Of(hand.transform) * (i.handAt.Inverse() * i.at));
                }
                bool all = true;
                foreach (var i in exactTake.items) if (i.spawnT < 0f && !exactItems.ContainsKey(i.id)) all = false;
                // Waits until every starting item has arrived, or until exactReadyBy passes,
                // whichever comes first.
                if (!all && Time.time < exactReadyBy) return;
                foreach (var i in exactTake.items) if (i.spawnT < 0f && i.pouch) ExactPutInHand(i);
                exactReady = true;
                exactStart = Time.time;
                // The first periodic report falls at 5 s of take time, and ExactMeasure adds 5 s
                // after each.
                exNextReport = 5f;
                Lab.Event("exact: playing" + (all ? "" : " (not all your things came in time)"));
            }

            float t = ExactTime;
            var take = exactTake; // read it into a local
            foreach (var i in take.items)
            {
                // Each later item is requested once, up to exact.spawn.lead seconds before its
                // recorded spawn time, so it has time to arrive.
                if (i.spawnT < 0f || exactAsked.Contains(i.id) || t < i.spawnT - Tuning.F("exact.spawn.lead", 0.05f)) continue;
                // where the pouch is at the moment of the draw: the outfit does not stand still, and neither does its hand.
                var at = i.at; // default: where it was in the take
                // This uses the shared cursor. A spawn time before the current frame sends it back
                // to 0, and the next ExactAt call scans forward again. Only frame pa is used,
                // without interpolation.
                if (i.pouch && ExactAt(i.spawnT, out int pa, out int pb, out float pk))
                {
                    var pth = i.pouchHand == 0 ? take.frames[pa].leftHand : take.frames[pa].rightHand;
                    var ph = i.pouchHand == 0 ? LeftHand : RightHand;
                    if (ph != null) at = Pose.Of(ph.transform) * (pth.Inverse() * i.at);
                }
                ExactSpawn(i, at);
            }
            foreach (var i in take.items)
            {
                // Hands over a pouched item once its draw time is reached and it has actually
                // arrived. Until then it is retried every update.
                if (!i.pouch || exactPouched.Contains(i.id) || t < i.pouchT) continue;
                if (!exactItems.TryGetValue(i.id, out var pp) || pp == null) continue;
                ExactPutInHand(i);
            }
            ExactMeasure(t);
            ExactCheckGrabs(t, false);
            // The final pass with end true settles every recorded grab still waiting and counts
            // all unmatched live ones as extra.
            if (t > take.Length)
            {
                ExactCheckGrabs(t, true);
                ExactReport(true);
                if (exactLoop) ExactBegin();
                else { exactTake = null; SetMode(Mode.Stand); }
            }
        }

        void ExactDrive()
        {
            // The root's rotation comes from the take. Its position is never set from the take,
            // only corrected toward the recorded pelvis below.
            if (exactTake == null || controls == null || controls.vrRoot == null) return;
            var tk = exactTake;
            int a, b; float k;
            ExactAt(ExactTime, out a, out b, out k);
            var fa = tk.frames[a]; var fb = tk.frames[b];
            var cv = controls.vrRoot;
            rig.remapHeptaRig.inWeight = 1f;
            var at = Pose.Lerp(fa.root, fb.root, k);
            cv.rotation = at.rotation;
            if (exactReady)
            {
                var pr = rig.physicsRig;
                // The offset is zero when there is no physics pelvis, so pr is known to exist
                // inside the put-back branch. Height is ignored.
                Vector3 off = pr != null && pr.m_pelvis != null ? Vector3.Lerp(fa.pelvis, fb.pelvis, k) - pr.m_pelvis.position : Vector3.zero;
                off.y = 0f;
                if (off.magnitude > Tuning.F("exact.putback", 1.5f))
                {
                    // Teleports happen at most once every 2 s, so a rig that can't keep up is not
                    // moved every frame.
                    if (Time.time - exactPutBackAt > 2f)
                    {
                        exactPutBackAt = Time.time;
                        Vector3 where = pr.centerOfPressure != null ? pr.centerOfPressure.position : cv.position;
                        rig.Teleport(where + off, true);
                        Lab.Event("exact: put back, " + off.magnitude.ToString("0.0") + " m off your way");
                    }
                }
                else if (off.magnitude > Tuning.F("exact.ease.from", 0.02f))
                {
                    // a smaller drift: ease back rather than put it back
                    float most = Tuning.F("exact.ease.most", 0.6f) * Time.deltaTime;
                    // Example: a 0.5 m drift at dt = 1/90 s asks for 0.5 × 3/90 ≈ 1.7 cm. That is
                    // capped at 0.6/90 ≈ 0.67 cm, so easing never exceeds exact.ease.most metres
                    // per second.
                    cv.position += Vector3.ClampMagnitude(off * Mathf.Clamp01(Time.deltaTime * Tuning.F("exact.ease", 3f)), most);
                }
            }
            var root = Pose.Of(cv);
            // Recorded head and hand poses are relative to the root, so they follow wherever the
            // root now stands.
            var head = root * Pose.Lerp(fa.head, fb.head, k);
            var left = root * Pose.Lerp(fa.left, fb.left, k);
            var right = root * Pose.Lerp(fa.right, fb.right, k);
            controls.headset.SetPositionAndRotation(head.position, head.rotation);
            controls.leftController.transform.SetPositionAndRotation(left.position, left.rotation);
            controls.rightController.transform.SetPositionAndRotation(right.position, right.rotation);
            if (exactReady)
            {
                ExactClone.Put(controls.leftController, tk, exactPulsedTo, a, b, k, true);
                ExactClone.Put(controls.rightController, tk, exactPulsedTo, a, b, k, false);
                // The previous frame index is passed to Put before being advanced to a.
                exactPulsedTo = a;
                // Unless exact.turnstick is 0.5 or more, the right stick's sideways axis is zeroed
                // and only its y is kept.
                if (Tuning.F("exact.turnstick", 0f) < 0.5f)
                {
                    var stick = controls.rightController._thumbstickAxis;
                    controls.rightController._thumbstickAxis = new Vector2(0f, stick.y);
                }
                exactMove = Vector2.Lerp(fa.move, fb.move, k);
                // Moving is taken from frame a alone, since a flag can't be interpolated.
                exactMoving = fa.moving;
            }
            else
            {
                // not playing yet: the first frame, with the grip let go
                ExactClone.Put(controls.leftController, tk, 0, 0, 0, 0f, true);
                ExactClone.Put(controls.rightController, tk, 0, 0, 0, 0f, false);
                controls.leftController._solvedGrip = controls.rightController._solvedGrip = 0f;
                exactMove = Vector2.zero; exactMoving = false;
            }
        }

        /// <summary>
        /// Returns false and leaves the inputs untouched outside Exact mode. Otherwise it
        /// overwrites them with the replayed move.
        /// </summary>
        public bool ExactMove(ref Vector2 axis, ref bool pressed)
        {
            if (mode != Mode.Exact) return false;
            axis = exactMove; pressed = exactMoving; return true;
        }

        public void ExactGrip(Grip grip, Hand hand, bool on)
        {
            if (mode != Mode.Exact || !exactReady || grip == null) return;
            // Hand 0 is left and 1 is right. Grips by any other hand are ignored.
            int h = hand == LeftHand ? 0 : hand == RightHand ? 1 : -1;
            if (h < 0) return;
            var po = grip.GetComponentInParent<Poolee>();
            // A grip on a pooled object is stored as -2 with its pointer, to be resolved to an
            // item id later. A grip on anything else counts as -1, shown as "nothing".
            exactDid.Add(new ExactClone.Grab { t = ExactTime, hand = h, item = po != null ? -2 : -1, thing = po != null ? po.Pointer : IntPtr.Zero, grip = grip.name, on = on });
        }

        void ExactCheckGrabs(float t, bool end)
        {
            var take = exactTake.grabs;
            float window = Tuning.F("exact.grab.window", 0.3f);
            // a grab on something not known then: match it to its things by pointer.
            foreach (var d in exactDid) if (d.item == -2 && d.thing != IntPtr.Zero)
                foreach (var kv in exactItems)
                    if (kv.Value != null && kv.Value.Pointer == d.thing) d.item = kv.Key;
            // Recorded grabs are settled in list order once their window has passed, so one still
            // inside its window holds back all those after it.
            while (exactChecked < take.Count && (end || take[exactChecked].t + window < t))
            {
                var g = take[exactChecked++];
                ExactClone.Grab hit = null;
                foreach (var d in exactDid)
                    if (d.hand == g.hand && d.on == g.on && d.item == g.item && Mathf.Abs(d.t - g.t) <= window)
                        if (hit == null || Mathf.Abs(d.t - g.t) < Mathf.Abs(hit.t - g.t)) hit = d;
                string what = (g.hand == 0 ? "left " : "right ") + (g.on ? "took " : "let go of ") + ExactName(g.item) + "/" + g.grip + " at " + g.t.ToString("0.00") + " s";
                if (hit == null)
                {
                    exMissed++;
                    ExactClone.Grab other = null;
                    // This is only for the log: the last live action on the same hand and kind
                    // within 1 s, whatever it held.
                    foreach (var d in exactDid) if (d.hand == g.hand && d.on == g.on && Mathf.Abs(d.t - g.t) <= 1f) other = d;
                    Lab.Event("exact: MISSED: you " + what + (other != null
                        ? "; it " + (other.on ? "took " : "let go of ") + ExactName(other.item) + "/" + other.grip + " at " + other.t.ToString("0.00") + " s" : "; it did nothing then"));
                }
                else
                {
                    // Removing the match stops one live action from satisfying two recorded grabs.
                    exactDid.Remove(hit);
                    if (Mathf.Abs(hit.t - g.t) > 0.1f) exLate++; else exOnTime++;
                    // A different grip on the right item still counts as matched and is only
                    // logged.
                    if (hit.grip != g.grip) Lab.Event("exact: you " + what + "; it took the " + hit.grip + " instead");
                }
            }
            for (int i = exactDid.Count - 1; i >= 0; i--)
            {
                var d = exactDid[i];
                // A live action can match a recorded grab up to one window later, and that grab is
                // settled one window after its own time. Keeping it for two windows leaves it
                // available until every recorded grab that could claim it has been checked,
                // assuming the list is in time order.
                if (!end && d.t + window * 2f > t) continue;
                exExtra++;
                Lab.Event("exact: EXTRA: it " + (d.hand == 0 ? "left " : "right ") + (d.on ? "took " : "let go of ") + ExactName(d.item) + "/" + d.grip + " at " + d.t.ToString("0.00") + " s, you did not");
                exactDid.RemoveAt(i);
            }
        }

        string ExactName(int id)
        {
            if (id == -1) return "nothing";
            if (id == -2) return "something not yours";
            return exactItems.TryGetValue(id, out var p) && p != null ? p.gameObject.name : "thing " + id;
        }

        void ExactMeasure(float t)
        {
            // Skips the sample entirely when the pelvis or either hand is missing, so none of the
            // averages count it.
            var pr = rig.physicsRig;
            if (pr == null || pr.m_pelvis == null || LeftHand == null || RightHand == null) return;
            int a, b; float k;
            ExactAt(t, out a, out b, out k);
            var fa = exactTake.frames[a]; var fb = exactTake.frames[b];
            var pelvis = pr.m_pelvis.position;
            var shouldPelvis = Vector3.Lerp(fa.pelvis, fb.pelvis, k);
            // Body drift here is the full 3D distance, unlike the flattened offset ExactDrive
            // corrects.
            float body = (pelvis - shouldPelvis).magnitude;
            var off = Vector3.Lerp(fa.leftHand.position, fb.leftHand.position, k) - shouldPelvis;
            var offR = Vector3.Lerp(fa.rightHand.position, fb.rightHand.position, k) - shouldPelvis;
            // Hands are compared relative to their own pelvis, so body drift does not count twice.
            // Example: a recorded left hand 0.30 m ahead of its pelvis and a live one 0.25 m ahead
            // gives 5 cm, and the worse hand is kept.
            float hands = Mathf.Max((LeftHand.transform.position - pelvis - off).magnitude,
                (RightHand.transform.position - pelvis - offR).magnitude);
            bool heldSame = ExactIdOf(LeftHand.m_CurrentAttachedGO) == fa.leftHeld && ExactIdOf(RightHand.m_CurrentAttachedGO) == fa.rightHeld;
            // The ex totals cover the span since the last report and are reset there. The exAll
            // totals cover the whole take.
            exBody += body; exBodyMost = Mathf.Max(exBodyMost, body);
            exHands += hands; exHandsMost = Mathf.Max(exHandsMost, hands);
            exHeldSame += heldSame ? 1f : 0f; exN++;
            exAllBody += body; exAllBodyMost = Mathf.Max(exAllBodyMost, body);
            exAllHands += hands; exAllHandsMost = Mathf.Max(exAllHandsMost, hands);
            exAllHeld += heldSame ? 1f : 0f; exAllN++;
            if (t >= exNextReport) { exNextReport += 5f; ExactReport(false); }
        }

        void ExactReport(bool end)
        {
            float n = end ? exAllN : exN;
            // With no samples, nothing is logged and nothing is reset.
            if (n < 1f) return;
            string s = end
                ? "exact: DONE: body off avg " + Cm(exAllBody / n) + " (most " + Cm(exAllBodyMost) + "), hands off avg " + Cm(exAllHands / n) + " (most " + Cm(exAllHandsMost)
                  + "), held what you held " + (100f * exAllHeld / n).ToString("0") + "% of the time; grabs and lets go: "
                  + exOnTime + " on time, " + exLate + " late, " + exMissed + " missed, " + exExtra + " extra"
                : "exact: to " + ExactTime.ToString("0") + " s: body off avg " + Cm(exBody / n) + " (most " + Cm(exBodyMost) + "), hands off avg "
                  + Cm(exHands / n) + " (most " + Cm(exHandsMost) + "), held as you " + (100f * exHeldSame / n).ToString("0") + "%";
            Lab.Event(s);
            // Reports a match only with no missed or extra grabs and no hand ever more than 10 cm
            // off.
            if (end) Spawnables.Notify(exMissed + exExtra == 0 && exAllHandsMost < 0.1f
                ? "Exact clone: matched you"
                : "Exact clone: " + exMissed + " missed, " + exExtra + " extra grabs (see lab log)");
            // Only the per-span totals are reset. The whole-take totals and grab counts are left
            // here.
            exN = exBody = exBodyMost = exHands = exHandsMost = exHeldSame = 0f;
        }

        /// <summary>
        /// Example: 0.034 m becomes "3 cm".
        /// </summary>
        static string Cm(float m) => (m * 100f).ToString("0") + " cm";

        void LeaveExact()
        {
            // Zeroes grip, trigger axis and button on both controllers so no replayed input stays
            // pressed after leaving. Failures while touching the controllers are ignored.
            exactTake = null; exactReady = false; exactMove = Vector2.zero; exactMoving = false;
            try
            {
                if (controls != null)
                {
                    controls.leftController._solvedGrip = controls.rightController._solvedGrip = 0f;
                    controls.leftController._primaryAxis = controls.rightController._primaryAxis = 0f;
                    controls.leftController._primaryInteractionButton = controls.rightController._primaryInteractionButton = false;
                }
            }
            catch (Exception) { }
        }

        // ================================================= fidget
        // A flourish, not activity. It happens for one reason only: nothing else does.

        string FidgetLabel()
        {
            switch (fid)
            {
                case Fid.Hand: return "looking at its hand";
                case Fid.Scratch: return "scratching its head";
                case Fid.Neck: return "rubbing its neck";
                case Fid.Stretch: return "stretching";
                case Fid.Hips: return "hands on hips";
                case Fid.Shake: return "shaking its hands out";
                case Fid.Down: return "looking at the ground";
                case Fid.Behind: return "looking behind it";
                default: return "";
            }
        }

        float FidgetTaste(Fid what)
        {
            // The result depends only on the seed and the kind, so each bot keeps the same taste
            // for each fidget. The fractional part lies in [0,1) even for a negative product,
            // giving a range of 0.35 to 1.65.
            float v = personality.seed % 9973 * 0.6180339f * ((int)what + 1);
            return 0.35f + (v - Mathf.Floor(v)) * 1.3f;
        }

        void Fidget(Transform you, bool moving, float dt)
        {
            // Only fidgets when standing still with free hands, with nothing seen, targeted,
            // waving or falling, and after short quiet spells since the last flinch, sound or
            // landing.
            bool eligible = !moving && HandsFree && Time.time >= waveUntil && waveDue < 0f && !falling
                && nearestSeen.transform == null && brainTarget.transform == null
                && Time.time - flinchAt > 0.6f && Time.time - heardTime > 1.5f && Time.time - landAt > 1.2f
                && (mode == Mode.Stand || mode == Mode.Follow || mode == Mode.Wander || mode == Mode.Brain);
            if (fid == Fid.None)
            {
                // fidget.every defaults to 0, which turns fidgets off. An idle bot that is not
                // eligible also has its timer cleared.
                if (!eligible || Tuning.F("fidget.every", 0f) <= 0f) { fidNext = -1f; return; }
                // Example: every = 20 s and a random factor of 1.0 give 16 s at calm 0.5 or lower
                // and 26 s at calm 1.8 or higher, so calmer bots fidget less often.
                if (fidNext < 0f) fidNext = Time.time + Tuning.F("fidget.every", 0f) * Random(0.5f, 1.6f)
                    * Mathf.Lerp(0.8f, 1.3f, Mathf.InverseLerp(0.5f, 1.8f, personality.calm));
                if (Time.time < fidNext) return;
                BeginFidget();
            }
            float age = Time.time - fidStart;
            bool go = eligible && age < fidLong;
            // Fades in over 0.45 s, fades out over 0.4 s when the fidget has run its length, and
            // over 0.2 s when something interrupts it.
            fidLevel = Mathf.MoveTowards(fidLevel, go ? 1f : 0f, dt / (go ? 0.45f : eligible ? 0.4f : 0.2f));
            if (!go && fidLevel <= 0f) { fid = Fid.None; fidNext = -1f; return; }
            float e = Mathf.SmoothStep(0f, 1f, fidLevel);
            float h = pose.height, s = fidSide, scale = h / 1.7f;
            // place by eye: from the headset down, never from the floor, scaled to its height.
            Vector3 P(float x, float fromHead, float z) => new Vector3(x * scale, h + fromHead * scale, z * scale);

            var cv = controls.vrRoot;
            switch (fid)
            {
                case Fid.Hand:
                {
                    var at = P(s * 0.13f, -0.36f, 0.3f);
                    // The roll swings with time so the hand turns over while it is looked at. s
                    // picks the side and mirrors the angles.
                    var turn = Quaternion.Euler(-35f, -s * 15f, s * (-70f + Mathf.Sin(age * 1.9f) * 75f));
                    OneHand(s, at, turn, e);
                    if (cv != null && fidLevel > 0.5f) Look(cv.TransformPoint(at), null, "its hand", 0.3f);
                    curl = Mathf.Lerp(curl, 0.12f, e);
                    break;
                }
                case Fid.Scratch:
                {
                    // Fast ±1.2 cm jitter near the top of the head gives the scratching motion.
                    var at = P(s * 0.12f + Mathf.Sin(age * 31f) * 0.012f, 0.05f + Mathf.Cos(age * 27f) * 0.012f, -0.05f);
                    OneHand(s, at, Quaternion.Euler(-105f, -s * 40f, 0f), e);
                    pose.head = Quaternion.Euler(9f * e, 0f, -s * 6f * e) * pose.head;
                    curl = Mathf.Lerp(curl, 0.55f, e);
                    break;
                }
                case Fid.Neck:
                {
                    var at = P(s * 0.09f + Mathf.Sin(age * 8f) * 0.02f, -0.1f, -0.1f);
                    OneHand(s, at, Quaternion.Euler(-125f, -s * 35f, 0f), e);
                    pose.head = Quaternion.Euler(-8f * e, s * 10f * Mathf.Sin(age * 1.6f) * e, s * 8f * e) * pose.head;
                    curl = Mathf.Lerp(curl, 0.45f, e);
                    break;
                }
                case Fid.Stretch:
                {
                    // both hands up, then reach.
                    float reach = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fidLong * 0.45f, fidLong * 0.9f, age));
                    var at = P(0.24f + 0.3f * reach, 0.4f - 0.3f * reach, 0.02f - 0.1f * reach);
                    pose.rightPos = Vector3.Lerp(pose.rightPos, at, e);
                    // The left hand mirrors the right by negating x.
                    pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-at.x, at.y, at.z), e);
                    pose.rightRot = Quaternion.Slerp(pose.rightRot, Quaternion.Euler(-85f + 50f * reach, 30f * reach, 0f), e);
                    pose.leftRot = Quaternion.Slerp(pose.leftRot, Quaternion.Euler(-85f + 50f * reach, -30f * reach, 0f), e);
                    pose.head = Quaternion.Euler(-14f * e * (1f - reach), 0f, 0f) * pose.head;
                    curl = Mathf.Lerp(curl, 0.05f, e);
                    break;
                }
                case Fid.Hips:
                    // Unlike the other poses, the hip height is a share of the pose height, not an
                    // offset from the head.
                    pose.rightPos = Vector3.Lerp(pose.rightPos, new Vector3(0.23f * scale, h * 0.61f, -0.01f), e);
                    pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-0.23f * scale, h * 0.61f, -0.01f), e);
                    pose.rightRot = Quaternion.Slerp(pose.rightRot, Quaternion.Euler(50f, -75f, 0f), e);
                    pose.leftRot = Quaternion.Slerp(pose.leftRot, Quaternion.Euler(50f, 75f, 0f), e);
                    curl = Mathf.Lerp(curl, 0.5f, e);
                    break;
                case Fid.Shake:
                {
                    // This is added on top of whatever the pose already holds, with the left hand
                    // mirrored.
                    var o = new Vector3(Mathf.Sin(age * 44f) * 0.03f, 0.1f + Mathf.Cos(age * 39f) * 0.03f, 0.08f) * (e * scale);
                    pose.rightPos += o;
                    pose.leftPos += new Vector3(-o.x, o.y, o.z);
                    curl = Mathf.Lerp(curl, 0.05f, e);
                    break;
                }
                case Fid.Down:
                {
                    // Looks at floor level about 1.1 m ahead in the root's space, only while the
                    // fidget is still running.
                    if (cv != null && fidLevel > 0.3f && go) Look(cv.TransformPoint(new Vector3(s * 0.2f * scale, 0f, 1.1f * scale)), null, "the ground", 0.3f);
                    break;
                }
                case Fid.Behind:
                    // The point is 3 m behind and 5 m to the chosen side at head height, and is
                    // not scaled.
                    if (cv != null && go) Look(cv.TransformPoint(new Vector3(s * 5f, h, -3f)), null, "behind it", 0.3f);
                    break;
            }
        }

        /// <summary>
        /// A positive side moves the right hand. Zero or negative moves the left, blended by e.
        /// </summary>
        void OneHand(float side, Vector3 at, Quaternion turn, float e)
        {
            if (side > 0)
            {
                pose.rightPos = Vector3.Lerp(pose.rightPos, at, e);
                pose.rightRot = Quaternion.Slerp(pose.rightRot, turn, e);
            }
            else
            {
                pose.leftPos = Vector3.Lerp(pose.leftPos, at, e);
                pose.leftRot = Quaternion.Slerp(pose.leftRot, turn, e);
            }
        }
    }
}
