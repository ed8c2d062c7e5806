using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using BoneLib;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>
        /// Returns true when the step is over, whether it was taken, already held or given up as
        /// having nothing to take; false means try again on a later frame, with grabWhy saying why.
        /// </summary>
        bool TryCloneGrab(Clone.Event e)
        {
            Hand hand = e.hand == 0 ? LeftHand : RightHand;
            if (hand == null)
            {
                return true;
            }
            // A touch recorded against the maze rather than a thing in it: nothing here to take.
            if (e.name != null && e.name.StartsWith("@wall", StringComparison.Ordinal))
            {
                return true;
            }
            Transform thing = null;
            int spawn = e.spawn;
            if (spawn == -1 && cloneStandIns.TryGetValue(e, out int standing))
            {
                spawn = standing;
            }
            // In a lesson, where its own hand is now; otherwise where the player's hand was when the take was recorded.
            Vector3 at = cloneLesson != null ? hand.transform.position : e.at;
            if (spawn != -1)
            {
                if (!cloneSpawns.TryGetValue(spawn, out Poolee own) || own == null)
                {
                    grabWhy = "its own one (" + spawn + ") has not appeared";
                    return false;            // and nothing else, for it is not there yet
                }
                thing = own.transform;
            }
            else if (cloneLesson == null || (thing = LessonOwn(e, hand)) == null)
            {
                // Outside a lesson, only things within 2 m of the recorded hand count, and the
                // nearest of them is taken.
                float reach = cloneLesson != null ? 1.2f : 2f;
                bool lesson = cloneLesson != null;
                foreach (var c in Physics.OverlapSphere(at, lesson ? 0.001f : reach, lesson ? 0 : -1, QueryTriggerInteraction.Ignore))
                {
                    var pool = c != null ? c.GetComponentInParent<Poolee>() : null;
                    Transform t = pool != null ? pool.transform : null;
                    if (t == null)
                    {
                        continue;
                    }
                    // The barcode names the thing: a test that grabs the chair grabs the chair, not the first free thing around.
                    bool named = e.barcode.Length > 0 ? pool.SpawnableCrate != null && pool.SpawnableCrate.Barcode.ID == e.barcode : t.name == Clone.ThingName(e);
                    if (named && !HeldByPlayer(t) && t.GetComponentInChildren<RigManager>() == null)
                    {
                        // In a lesson a thing anyone holds, or that another step has already
                        // claimed, is passed over, so two steps never share one.
                        if (cloneLesson == null || (!HeldByAnyone(t, rig) && !HeldByAnyone(t, null) && !lessonThings.ContainsValue(pool)))
                        {
                            // The nearest one that fits.
                            Vector3 offset = t.position - at;
                            float d = offset.magnitude;
                            if (d < reach)
                            {
                                reach = d;
                                thing = t;
                            }
                        }
                    }
                }
                if (thing == null && e.barcode.Length > 0 && !Clone.IsBody(e.barcode, Clone.ThingName(e)))
                {
                    // None in the world: a stand-in is spawned for it.
                    string key = cloneLesson != null ? LessonThingKey(e, hand) : null;
                    if (key != null && lessonStandIns.TryGetValue(key, out int made))
                    {
                        cloneStandIns[e] = made;
                        return false;                 // made already: hands on it when it is there
                    }
                    int id = -1000 - cloneStandIns.Count;
                    Quaternion at2 = cloneLesson != null ? hand.transform.rotation : Quaternion.identity;
                    if (cloneLesson != null)
                    {
                        PlaceBigThing(e, ref at, ref at2);
                    }
                    CloneSpawn(id, e.barcode, at, at2);
                    cloneStandIns[e] = id;
                    if (key != null)
                    {
                        lessonStandIns[key] = id;
                    }
                    if (cloneLesson != null)
                    {
                        Lab.Event("lesson: needs a " + Clone.ThingName(e) + " for its " + (e.hand == 0 ? "left" : "right") + " hand, spawning one");
                    }
                    return false;                     // made now: hands on it when it is there
                }
                if (thing == null)
                {
                    return true;
                }
            }
            // The seat it sits in, when that is of the barcode being grabbed: a car's grips are grabbed on the car it is in.
            try
            {
                // Any failure in reading the seat is swallowed, and the grab goes on with the
                // thing found above.
                Seat ledSeat = rig.activeSeat;
                var seatOf = ledSeat != null ? ledSeat.GetComponentInParent<Poolee>() : null;
                if (seatOf != null && e.barcode.Length > 0 && seatOf.SpawnableCrate != null && seatOf.SpawnableCrate.Barcode.ID == e.barcode && thing != seatOf.transform)
                {
                    Lab.Event("lesson: the " + Clone.ThingName(e) + " it sits in, not " + thing.name);
                    thing = seatOf.transform;
                }
            }
            catch (Exception) { }
            Grip[] grips = Clone.GripsOf(thing);
            Grip best = null;
            string wanted = Clone.GripName(e);
            if (wanted != null)
            {
                foreach (Grip g in grips)
                {
                    // A later grip of the wanted name replaces an earlier one only when no hand is
                    // on it, so a free grip wins over a held one of the same name.
                    if (g != null && g.name == wanted && (best == null || !g.HasAttachedHands()))
                    {
                        best = g;
                    }
                }
            }
            // Only for grabs in the first 0.3 s of the step.
            if (best == null && cloneLesson != null && e.t < 0.3f)
            {
                // A test's first grab holds the gun by its trigger rather than at the first free grip.
                var gunOf = thing.GetComponentInChildren<Gun>();
                if (gunOf != null && gunOf.triggerGrip != null)
                {
                    best = gunOf.triggerGrip;
                }
            }
            if (best == null)
            {
                // The recorded grip index is used only when it is within this thing's grips; an
                // index past the end falls through to the nearest grip.
                best = e.grip >= 0 && e.grip < grips.Length ? grips[e.grip] : null;
            }
            if (best == null)
            {
                // No recorded grip: take the one nearest the hand, whichever way the thing happens to lie.
                float near = float.MaxValue;
                foreach (Grip g in grips)
                {
                    float d = (g.transform.position - hand.transform.position).magnitude;
                    if (d < near)
                    {
                        near = d;
                        best = g;
                    }
                }
            }
            if (best == null)
            {
                return true;
            }
            // A hand already on this grip keeps it.
            if (hand.m_CurrentAttachedGO != null && (best.attachedHands == null || !best.attachedHands.Contains(hand)))
            {
                FreeHand(hand);
            }
            // Whatever it is holds ammunition: refilled before it is taken up, so a gun fires rather than clicking empty.
            var magazine = thing.GetComponentInChildren<Magazine>();
            if (magazine != null && magazine.magazineState != null)
            {
                // A failed refill is ignored; the grab goes ahead either way.
                try { magazine.magazineState.Refill(); } catch (Exception) { }
            }
            // The hand is already on this grip, so the step counts as done without grabbing again.
            if (best.attachedHands != null && best.attachedHands.Contains(hand))
            {
                if (cloneHeld[e.hand] != best)
                {
                    Lab.Event("clone grab: " + (e.hand == 0 ? "left" : "right") + " on " + Clone.ThingName(e) + "/" + best.name + ": the game's own grab, from your squeeze");
                }
                cloneHeld[e.hand] = best;   // already hers from the squeeze the game answered at once
                return true;
            }
            float gap;   // how far the hand is from where it should go
            if (cloneLesson != null && lessonBig.Contains(thing.GetInstanceID()))
            {
                if ((best.transform.position - hand.transform.position).magnitude > Tuning.F("lesson.reach", 0.4f))
                {
                    grabWhy = "its hand is " + (best.transform.position - hand.transform.position).magnitude.ToString("0.0") + " m from the " + best.name;
                    return false;
                }
            }
            bool poseSeen;
            Pose where = GripBook.HandOn(best, e.hand == 0, out Pose seen, out poseSeen) ? seen : HandOnGrip(best, hand);
            gap = (where.position - hand.transform.position).magnitude;   // how far the hand is from where it should go
            // The wait starts on the first try for this event and is kept across frames; it is
            // removed once the hand is close, so a later retry starts its own wait.
            if (!grabWaitFrom.TryGetValue(e, out float started))
            {
                grabWaitFrom[e] = started = Time.time;
            }
            // The game's own grab is on: it is given a moment to do the grabbing first.
            if (cloneLesson == null && Tuning.F("clone.grab.game", 1f) >= 0.5f && Time.time - started < Tuning.F("clone.grab.game.wait", 0.3f))
            {
                grabWhy = "the game's own grab given a moment";
                return false;
            }
            // Close means within 0.06 m, or, after 0.5 s of waiting, within 0.15 m;
            // each limit can be tuned.
            bool close = gap <= Tuning.F("clone.grab.near", 0.06f) || (Time.time - started >= Tuning.F("clone.grab.wait", 0.5f) && gap <= Tuning.F("clone.grab.most", 0.15f));
            // Seated, a grip of the car it sits in is taken from further off once it has waited a while.
            if (!close && cloneLesson != null && rig.activeSeat != null && Time.time - started >= Tuning.F("lesson.seated.wait", 0.3f) && gap <= Tuning.F("lesson.seated.reach", 0.6f))
            {
                var seatOf = rig.activeSeat.GetComponentInParent<Poolee>();
                if (seatOf != null && best.transform.IsChildOf(seatOf.transform))
                {
                    close = true;
                    Lab.Event("lesson: takes the " + best.name + " of the car it sits in from " + gap.ToString("0.00") + " m");
                }
            }
            if (!close)
            {
                grabWhy = "its hand is " + gap.ToString("0.00") + " m from where it goes on the " + best.name;
                return false;
            }
            grabWaitFrom.Remove(e);
            try
            {
                var c = e.hand == 0 ? controls.leftController : controls.rightController;
                Lab.Event("clone grab: " + (e.hand == 0 ? "left" : "right") + " on " + thing.name + "/" + best.name + ": hand " + (gap * 100f).ToString("0") + " cm off, " + Quaternion.Angle(hand.transform.rotation, where.rotation).ToString("0") + " deg turned, waited " + (Time.time - started).ToString("0.00") + " s, fingers " + (c != null ? c._processedIndex.ToString("0.0") + "/" + c._processedMiddle.ToString("0.0") + "/" + c._processedThumb.ToString("0.0") + " grip " + c._solvedGrip.ToString("0.00") : "?") + (GripBook.HandOn(best, e.hand == 0, out _, out bool good) ? (good ? ", your pose mirrored" : ", your pose") : ", the game's pose"));
                grabWatch.Add((hand, thing.GetComponentInParent<Rigidbody>(), Time.time, 0f, 0f, thing.name + "/" + best.name));
            }
            catch (Exception) { }
            // Set before the grab, so if it fails the reason is already there for the next report.
            grabWhy = "the " + thing.name + "'s " + best.name + " would not be taken" + (best.HasAttachedHands() ? " (a hand is on it)" : "") + (hand.m_CurrentAttachedGO != null ? " (its hand is full)" : "");
            if (Grab(hand, best))
            {
                // Kept per hand index: 0 left, 1 right.
                cloneHeld[e.hand] = best;   // hers from now, so the release is hers too whatever else holds it
                if (cloneLesson != null)
                {
                    var own = thing.GetComponentInParent<Poolee>();
                    if (own != null)
                    {
                        // Stored under the same key LessonOwn and LessonThingKey use, so the
                        // let-go for this step finds this same thing.
                        lessonThings[LessonThingKey(e, hand)] = own; // this play's thing, so let go names the same one
                    }
                }
                if (cloneLesson != null)
                {
                    Lab.Event("lesson: took the " + thing.name + " by its " + best.name + " (" + (e.hand == 0 ? "left" : "right") + " hand)");
                }
                return true;
            }
            return false;
        }

        /// <summary>Whether any hand but those of the given rig holds the thing.</summary>
        static bool HeldByAnyone(Transform thing, RigManager but = null)
        {
            foreach (var g in thing.GetComponentsInChildren<Grip>())
            {
                if (g == null || g.attachedHands == null)
                {
                    continue;
                }
                var it = g.attachedHands.GetEnumerator();
                while (it.MoveNext())
                {
                    Hand h = it.Current;
                    // With no rig given, any hand counts.
                    if (h != null && (but == null || h.GetComponentInParent<RigManager>() != but))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The key a test's thing is kept under: its recorded number if it has one, the hand it is already in when the
        /// other hand holds it by the wanted grip, and otherwise the first of its barcode.
        /// </summary>
        string LessonThingKey(Clone.Event e, Hand hand)
        {
            // Keys take three forms: the barcode with its recorded number, the barcode with
            // "#hand" and the hand index for the one already in the other hand, and the barcode
            // with "#0" for the first of its kind.
            int n = Clone.ThingNumber(e);
            if (n >= 0)
            {
                return e.barcode + "#" + n;
            }
            Hand other = hand == LeftHand ? RightHand : LeftHand;
            GameObject held = other != null ? other.m_CurrentAttachedGO : null;
            var heldThing = held != null ? held.GetComponentInParent<Poolee>() : null;
            if (heldThing != null && heldThing.SpawnableCrate != null && heldThing.SpawnableCrate.Barcode.ID == e.barcode)
            {
                var grips = Clone.GripsOf(heldThing.transform);
                Grip g = e.grip >= 0 && e.grip < grips.Length ? grips[e.grip] : null;
                string gripName = Clone.GripName(e);
                Grip at = held.GetComponent<Grip>() ?? held.GetComponentInParent<Grip>();
                // The held grip matches by the recorded index or by the recorded grip name, either
                // one being enough.
                if (at != null && (((g != null) && g == at) || (gripName != null && at.name == gripName)))
                {
                    return e.barcode + "#hand" + e.hand;             // the one already in the other hand
                }
            }
            return e.barcode + "#0";
        }

        /// <summary>The thing a test's step is for, if the clone has already taken one for it.</summary>
        Transform LessonOwn(Clone.Event e, Hand hand)
        {
            if (string.IsNullOrEmpty(e.barcode))
            {
                return null;
            }
            string key = LessonThingKey(e, hand);
            // A stored thing that has been despawned or hidden no longer counts, and a new one is
            // looked for.
            if (lessonThings.TryGetValue(key, out var got) && got != null && got.gameObject.activeInHierarchy)
            {
                return got.transform;                        // its own thing, the one it found before
            }
            // Only a "#0" key without a recorded number falls back to whatever its own hands
            // already hold of that barcode.
            if (key.EndsWith("#0", StringComparison.Ordinal) && Clone.ThingNumber(e) < 0)
            {
                // First of its kind: what its own hands hold right now.
                foreach (Hand h in new[] { LeftHand, RightHand })
                {
                    GameObject held = h != null ? h.m_CurrentAttachedGO : null;
                    var pool = held != null ? held.GetComponentInParent<Poolee>() : null;
                    if (pool != null && pool.SpawnableCrate != null && pool.SpawnableCrate.Barcode.ID == e.barcode)
                    {
                        return pool.transform;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// IsChildOf is true for the thing itself too, so a player hand on the root counts as well
        /// as one on any of its parts.
        /// </summary>
        static bool HeldByPlayer(Transform thing)
        {
            foreach (Hand h in new[] { Player.LeftHand, Player.RightHand })
            {
                GameObject held = h != null ? h.m_CurrentAttachedGO : null;
                if (held != null && held.transform.IsChildOf(thing))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The gun in the hand, when the take squeezed the trigger on it: charged first if nothing is chambered, then fired.
        /// </summary>
        void CloneFireCheck(int which)
        {
            Hand h = which == 0 ? LeftHand : RightHand;
            GameObject held = h != null ? h.m_CurrentAttachedGO : null;
            var gun = held != null ? held.GetComponentInParent<Gun>() : null;
            if (gun == null)
            {
                return;
            }
            // Not twice one pull: on a pistol the trigger press reads as pulled for the whole squeeze.
            if (Time.time - cloneFiredAt < 0.12f)
            {
                return;
            }
            try
            {
                // A gun whose cartridge is not unspent is charged before Fire, since only an
                // unspent round fires.
                if (gun.cartridgeState != Gun.CartridgeStates.UNSPENT)
                {
                    TryChargeGun(gun);       // nothing chambered: cock it before the trigger, or the shot never goes
                }
                gun.Fire();
            }
            catch (Exception) { }
        }

        /// <summary>Cock the slide, or put it forward if it is locked back.</summary>
        static void TryChargeGun(Gun g)
        {
            try
            {
                // A locked-back slide is released rather than charged.
                if (g.slideState == Gun.SlideStates.LOCKED)
                {
                    g.SlideRelease();
                }
                else
                {
                    g.Charge();
                }
            }
            catch (Exception) { }
        }

        /// <summary>Whether something that is not a rig lies just under the feet.</summary>
        bool FeetOnGround()
        {
            // The ray starts 0.3 m above the centre of pressure and runs 0.55 m down, so it
            // reaches 0.25 m below it; hits on any rig, its own included, do not count.
            foreach (var hit in Physics.RaycastAll(rig.physicsRig.centerOfPressure.position + Vector3.up * 0.3f, Vector3.down, 0.55f, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider != null && hit.collider.GetComponentInParent<RigManager>() == null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A gun went off: if it is one the clone holds, the time is noted so the same pull does not fire it again.</summary>
        public void OnCloneGunFired(Gun fired)
        {
            foreach (Hand h in new[] { LeftHand, RightHand })
            {
                GameObject held = h != null ? h.m_CurrentAttachedGO : null;
                if (held != null && fired != null && held.GetComponentInParent<Gun>() == fired)
                {
                    // Only a gun in one of the clone's own hands sets the time; guns fired by
                    // anyone else are ignored.
                    cloneFiredAt = Time.time;
                }
            }
        }

        void CloneDrive()
        {
            cloneDrives++;
            // A lesson's test is her own steering rather than copied down from the pilot's stick.
            if (cloneLesson != null && driving)
            {
                DrivePose();
                return;
            }
            // Nothing is written unless there is a take, no dressing is under way, and CloneAt
            // finds two samples and a blend k between them.
            if (cloneTake == null || cloneDressing || !CloneAt(Time.time - cloneStart, out var a, out var b, out float k))
            {
                return;
            }
            // Onto the vr rig, with the remap fully driven by it.
            Transform vr = controls.vrRoot;
            // The remap takes all of its pose from the vr rig written below.
            rig.remapHeptaRig.inWeight = 1f;
            Quaternion play = Quaternion.Slerp(a.playspace, b.playspace, k);
            Pose head = Pose.Lerp(a.head, b.head, k), left = Pose.Lerp(a.left, b.left, k), right = Pose.Lerp(a.right, b.right, k);
            Clone.HandInput left2, right2;
            if (cloneLesson != null)
            {
                // The lesson's turns, and its size: height and arm length are scaled about the head on the ground plane.
                cloneYaw += PortalTurn(vr);          // what the portal changed since last drive is not hers
                if (LessonPortalTurns())
                {
                    play = b.playspace;
                }
                // Only the yaw is added, about the vertical axis.
                play = Quaternion.Euler(0f, cloneYaw, 0f) * play;
                // Sizes within 0.02 of 1 are left unscaled.
                if (Mathf.Abs(cloneSize - 1f) > 0.02f)
                {
                    // Scaled about the point under the head, so the feet stay put: at a size of
                    // 1.1, a hand 0.5 m from that point ends up 0.55 m from it, and a 1.6 m head
                    // rises to 1.76 m.
                    Vector3 anchor = new Vector3(head.position.x, 0f, head.position.z);
                    head.position = new Vector3(head.position.x, head.position.y * cloneSize, head.position.z);
                    left.position = anchor + (left.position - anchor) * cloneSize;
                    right.position = anchor + (right.position - anchor) * cloneSize;
                }
            }
            // A brief blend from where she stood to where the recording picks up, so the first frames are not a jump.
            if (cloneLesson != null)
            {
                float age = Time.time - lessonSeamAt, span = 0.3f;
                if (age < span)
                {
                    // A smoothstep weight that starts and ends flat: at f = 0.5 it is 0.5, at f =
                    // 0.25 it is 0.15625, and from 0.3 s on the recording alone is used.
                    float f = age / span, w = f * f * (3f - 2f * f);
                    head = Pose.Lerp(seamHead, head, w);
                    left = Pose.Lerp(seamLeft, left, w);
                    right = Pose.Lerp(seamRight, right, w);
                }
                lastHeadPose = head;
                lastLeftPose = left;
                lastRightPose = right;
            }
            vr.rotation = play;
            NotePortalTurn(vr);
            lessonRootYaw = vr.eulerAngles.y;
            lessonRootSet = true;
            controls.headset.SetLocalPositionAndRotation(head.position, head.rotation);
            KeepHeadDown(vr, controls.headset);
            controls.leftController.transform.SetLocalPositionAndRotation(left.position, left.rotation);
            controls.rightController.transform.SetLocalPositionAndRotation(right.position, right.rotation);
            WallHands();
            left2 = LessonInput(true, a, out bool p1);
            right2 = LessonInput(false, a, out bool p2);
            cloneDriven = cloneFrame;     // the Moved lines' clock for what it is doing
            // The trigger is kept off a hand the lesson finds unsafe.
            bool unsafeLeft = cloneLesson == null || !LessonUnsafe(LeftHand);
            bool unsafeRight = cloneLesson == null || !LessonUnsafe(RightHand);
            // A purposeful climb presses nothing unless pressing is tuned on.
            if (cloneLesson != null && lessonPurposeful && cloneLesson.purpose == "climb" && Tuning.F("tool.climb.press", 0f) < 0.5f)
            {
                // Every press is cleared here, trigger and buttons both, so the climb moves with
                // the hands alone.
                unsafeLeft = unsafeRight = false;
                left2.secondary = right2.secondary = false;
                left2.a = left2.b = right2.a = right2.b = false;
                left2.click = right2.click = left2.pad = right2.pad = false;
                p1 = p2 = false;
            }
            // With the game's own grab on, the grip is written as recorded; otherwise it is held just under the game's
            // grab threshold, so the grabbing stays with the clone's own code.
            bool gameGrabs = cloneLesson == null && Tuning.F("clone.grab.game", 1f) >= 0.5f;
            PutButtons(controls.leftController, left2, p1, cloneHeld[0] != null);
            PutButtons(controls.rightController, right2, p2, cloneHeld[1] != null);
            PutInput(controls.leftController, left2, b.leftIn, k, unsafeLeft, gameGrabs);
            PutInput(controls.rightController, right2, b.rightIn, k, unsafeRight, gameGrabs);
            controls._primaryAButton = a.aPrimary;
            controls._secondaryAButton = a.aSecondary;
            rig.remapHeptaRig._crouchTarget = Mathf.Lerp(a.crouch, b.crouch, k);
            rig.remapHeptaRig._feetOffset = Mathf.Lerp(a.feet, b.feet, k);
            // The sticks are neutral unless it is seated in a lesson, where the recorded sticks steer.
            if (controls.leftController != null)
            {
                // Zeroed every frame so a stick value from an earlier frame never carries over
                // when the clone is not seated.
                controls.leftController._thumbstickAxis = Vector2.zero;
            }
            if (controls.rightController != null)
            {
                controls.rightController._thumbstickAxis = Vector2.zero;
            }
            controls._axisPrimary = Vector2.zero;
            if (cloneLesson != null && rig.activeSeat != null)
            {
                Vector2 lAxis = Vector2.Lerp(a.leftIn.stick, b.leftIn.stick, k);
                Vector2 rAxis = Vector2.Lerp(a.rightIn.stick, b.rightIn.stick, k);
                if (controls.leftController != null)
                {
                    controls.leftController._thumbstickAxis = lAxis;
                }
                if (controls.rightController != null)
                {
                    controls.rightController._thumbstickAxis = rAxis;
                }
                controls._axisPrimary = lAxis;
                // Flagged only when the stick is off centre.
                controls._axisPrimaryDirty = lAxis != Vector2.zero;
            }
            return;
        }

        private static void PutInput(Il2CppSLZ.Marrow.BaseController c, Clone.HandInput a, Clone.HandInput b, float k, bool trigger, bool gameGrabs = false)
        {
            if (c == null)
            {
                return;
            }
            // Passed in by value, so clearing the trigger here changes only this frame's writes,
            // not the recorded input.
            if (!trigger)
            {
                a.trigger = b.trigger = 0f;
                a.primary = false;
            }
            c._processedIndex = Mathf.Lerp(a.index, b.index, k);
            c._processedMiddle = Mathf.Lerp(a.middle, b.middle, k);
            c._processedRing = Mathf.Lerp(a.ring, b.ring, k);
            c._processedPinky = Mathf.Lerp(a.pinky, b.pinky, k);
            c._processedThumb = Mathf.Lerp(a.thumb, b.thumb, k);
            float grip = Mathf.Lerp(a.grip, b.grip, k);
            // At 0.01 below the grab threshold the hand can close fully without the game grabbing
            // on its own.
            c._solvedGrip = gameGrabs ? grip : Mathf.Min(grip, OpenController.grabThreshold - 0.01f);
            bool was = c._primaryInteractionButton;
            c._primaryAxis = Mathf.Lerp(a.trigger, b.trigger, k);
            c._primaryInteractionButton = a.primary;
            // Down and Up are edges worked out from the last frame's button, so they hold for one
            // frame only.
            c._primaryInteractionButtonDown = a.primary && !was;
            c._primaryInteractionButtonUp = !a.primary && was;
            c._secondaryInteractionButton = a.secondary;
            return;
        }
    }
}
