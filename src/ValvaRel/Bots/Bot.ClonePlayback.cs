/*
 * Drives the bot's body while it climbs and while it replays a recorded clone take. Climb targets
 * come either from a recorded climb move placed on the edge or from a scripted reach, pull and
 * mantle. HoldWorld fastens hands to the rig's world grip, and ClimbPose turns the world-space
 * targets into the body-local pose frame. Clone playback starts in PlayClone, which may first
 * change avatar, then BeginClone resets the per-take state and teleports. CloneUpdate is called
 * with a frame time and replays due events in order, matches pending spawns to spawned objects,
 * retries grabs, and then loops or ends, all through the shared clone fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Marrow.Zones;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        // ---- Task climbing ---------------------------------------------------

        // The recorded climb move at time t, placed on the edge being climbed.
        private void FromPlayer(float t)
        {
            // Frames are searched from the start on every call, so the cost grows with how far
            // into the move t lies.
            List<ClimbMoves.Frame> frames = climbMove.frames;
            int i = 0;
            while (i < frames.Count - 2 && frames[i + 1].t < t) i++;
            ClimbMoves.Frame from = frames[i];
            // With a single frame, both ends are that frame, so the pose holds still.
            ClimbMoves.Frame to = frames[Mathf.Min(i + 1, frames.Count - 1)];
            // Equal timestamps give k = 0 instead of a division by zero; in the 0.7 s example k =
            // (0.7 - 0.5) / 0.5 = 0.4, and past the last frame k clamps to 1, holding the final
            // pose.
            float k = to.t > from.t ? Mathf.Clamp01((t - from.t) / (to.t - from.t)) : 0f;
            // Recorded poses are relative to an edge frame; multiplying by this pose places them
            // at the current edge, turned to its facing.
            Pose edge = new Pose(climbEdge, climbFacing);
            climbHead = edge * Pose.Lerp(ClimbMoves.Read(from.head), ClimbMoves.Read(to.head), k);
            climbLeft = edge * Pose.Lerp(ClimbMoves.Read(from.left), ClimbMoves.Read(to.left), k);
            climbRight = edge * Pose.Lerp(ClimbMoves.Read(from.right), ClimbMoves.Read(to.right), k);
            // Grip wishes are on/off, so they switch at the halfway point between the two frames.
            climbWantLeft = k < 0.5f ? from.lh : to.lh;
            climbWantRight = k < 0.5f ? from.rh : to.rh;
        }

        // A climb with no recorded move: reach the edge, pull up, then mantle over it.
        private void OwnClimb(float t)
        {
            // side is the horizontal direction across the edge, perpendicular to the climb
            // direction; hands grab 0.22 m to either side of the edge point and 3 cm above it.
            Vector3 side = Vector3.Cross(Vector3.up, climbIn);
            Vector3 leftGrab = climbEdge - side * 0.22f + Vector3.up * 0.03f;
            Vector3 rightGrab = climbEdge + side * 0.22f + Vector3.up * 0.03f;
            Quaternion palms = climbFacing * Quaternion.Euler(70f, 0f, 0f);
            // The three phases run back to back: reach from 0 to 0.6 s, pull from 0.6 to 1.8 s,
            // mantle from 1.8 to 2.4 s, each eased with SmoothStep.
            float reach = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.6f));
            float pull = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.6f) / 1.2f));
            float mantle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1.8f) / 0.6f));
            // Moving the hand targets down and then inward drives the climb; at t = 1.2 s pull is
            // 0.5 and mantle is 0, so both hands sit 0.45 m below their grab points.
            Vector3 push = Vector3.down * (0.9f * pull + 0.4f * mantle) + climbIn * (0.25f * mantle);
            climbLeft = new Pose(leftGrab + push, palms);
            climbRight = new Pose(rightGrab + push, palms);
            // The head starts 0.3 m back from the edge and rises from 0.25 m below it to 0.45 m
            // above it as pull completes; the mantle then adds 0.5 m forward and 0.4 m up.
            Vector3 head = climbEdge - climbIn * 0.3f + Vector3.up * Mathf.Lerp(-0.25f, 0.45f, pull)
                + climbIn * (0.5f * mantle) + Vector3.up * (0.4f * mantle);
            climbHead = new Pose(head, climbFacing * Quaternion.Euler(Mathf.Lerp(-25f, 15f, pull), 0f, 0f));
            // Hands close shortly before the reach ends and open just before the mantle finishes.
            bool hold = t > 0.5f && t < 2.35f;
            climbWantLeft = hold;
            climbWantRight = hold;
            // During the reach, hands start 0.4 m below the current head and 0.2 m to either side;
            // with no head they start at the grab points, so nothing moves.
            if (reach < 1f)
            {
                climbLeft.position = Vector3.Lerp(Head != null ? Head.position - Vector3.up * 0.4f - side * 0.2f : leftGrab, climbLeft.position, reach);
                climbRight.position = Vector3.Lerp(Head != null ? Head.position - Vector3.up * 0.4f + side * 0.2f : rightGrab, climbRight.position, reach);
            }
        }

        /// <summary>
        /// which is 0 for the left hand and 1 for the right. A hand grabs only when it is wanted
        /// and not yet holding, and releases only when it is unwanted and holding, so repeated
        /// calls with the same wish do nothing.
        /// </summary>
        private void HoldWorld(int which, bool want, Vector3 target)
        {
            Hand hand = which == 0 ? LeftHand : RightHand;
            Grip world = rig.worldGrip;
            if (hand == null || world == null) return;
            string side = which == 0 ? "left" : "right";
            if (want && !climbHolding[which])
            {
                float distance = (hand.transform.position - target).magnitude;
                // A hand counts as near when it is within climb.grab of the target, or when it
                // touches scenery while no lower than climb.top below the edge height.
                bool near = distance < Tuning.F("climb.grab", 0.3f)
                    || Touching(hand) && hand.transform.position.y > climbEdge.y - Tuning.F("climb.top", 0.3f);
                // Only an empty hand tries, and success returns early, so the failure message
                // below is skipped.
                if (hand.m_CurrentAttachedGO == null && near && TakeWorld(hand))
                {
                    climbHolding[which] = true;
                    Lab.Event("climb: " + side + " hand took hold (" + distance.ToString("0.00") + " m from the player's spot)");
                    return;
                }
                // Failure messages are limited to one every 0.5 s per hand through climbSaidAt.
                if (UnityEngine.Time.time - climbSaidAt[which] > 0.5f)
                {
                    climbSaidAt[which] = UnityEngine.Time.time;
                    Lab.Event("climb: " + side + " hand " + distance.ToString("0.00") + " m from the edge"
                        + (near ? ", near but the grab did not take" : "")
                        + (hand.m_CurrentAttachedGO != null ? ", holding something" : ""));
                }
            }
            else if (!want && climbHolding[which])
            {
                LetGoOf(world, hand);
                climbHolding[which] = false;
            }
        }

        // Scenery (not a loose body, not a rig) within touch of the hand.
        private bool Touching(Hand hand)
        {
            // The sphere checks every layer and ignores triggers; only colliders with no rigidbody
            // that are outside any RigManager count, so held objects and bodies do not.
            foreach (Collider collider in Physics.OverlapSphere(hand.transform.position, Tuning.F("climb.touch", 0.1f), -1, QueryTriggerInteraction.Ignore))
            {
                if (collider != null && collider.attachedRigidbody == null && collider.GetComponentInParent<RigManager>() == null)
                    return true;
            }
            return false;
        }

        private bool TakeWorld(Hand hand)
        {
            WorldGrip world = rig.worldGrip;
            if (world == null) return false;
            try
            {
                // The steps follow a hover followed by a grab: unlock the hand, hover it over the
                // world grip, score the grip at the hand's current pose, mark the world grip as
                // the hovered receiver, then confirm.
                hand.GrabLock = false;
                hand.HoverLock();
                SimpleTransform handPose = SimpleTransform.Create(hand.transform);
                world.OnHandHoverBegin(hand, true);
                world.OnHandHoverUpdate(hand);
                world.ValidateGripScore(hand, handPose);
                hand._mHoveringReceiver = world;
                world.OnGrabConfirm(hand, false);
                // Success is judged by whether the hand has something attached afterwards, not by
                // the calls themselves.
                return hand.m_CurrentAttachedGO != null;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as a failed grab.
                Lab.Event("climb: the world grab failed: " + ex.Message);
                return false;
            }
        }

        private void ClimbPose()
        {
            // Pose targets only override the frame in climb phase 1.
            if (!climbing || climbPhase != 1) return;
            Transform root = controls.vrRoot;
            if (root == null) return;
            Quaternion toBody = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f));
            // The root scale is floored at 0.01 so the division in Local cannot blow up on a zero
            // scale.
            float scale = Mathf.Max(0.01f, root.lossyScale.y);
            // Local maps a world point into the body frame: offset from the VR root, turned back
            // by the body yaw, divided by the root scale.
            Vector3 Local(Vector3 world) => toBody * (world - root.position) / scale;

            Frame next = pose;
            next.height = Local(climbHead.position).y;
            next.head = toBody * climbHead.rotation;
            next.leftPos = Local(climbLeft.position);
            next.leftRot = toBody * climbLeft.rotation;
            next.rightPos = Local(climbRight.position);
            next.rightRot = toBody * climbRight.rotation;
            // A grip that is not wanted still keeps a partial 0.3 curl.
            next.leftGrip = climbWantLeft ? 1f : 0.3f;
            next.rightGrip = climbWantRight ? 1f : 0.3f;
            if (climbGliding)
            {
                // A standing eye height under 0.3 falls back to standingHeight. With eyes at 1.6
                // and the 0.78 default, the head height while gliding is held between 1.248 and
                // 1.6.
                float eyes = StandingEyes() > 0.3f ? StandingEyes() : standingHeight;
                next.height = Mathf.Clamp(next.height, eyes * Tuning.F("climb.head.least", 0.78f), eyes);
            }
            // Over the first 0.35 of climbReach the pose eases from climbFrom to the climb
            // targets, avoiding a jump when climbing starts.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(climbReach / 0.35f));
            pose = blend < 1f ? Blend(climbFrom, next, blend) : next;
            curl = -1f;
        }

        // --- Cloning ----------------------------------------------------------

        public bool PlayingClone
        {
            get { return mode == Mode.Clone && cloneTake != null; }
        }

        public void PlayClone(Clone.Take take, bool loop)
        {
            // Playback interpolates between pairs of frames, so fewer than two frames cannot be
            // played.
            if (take == null || take.frames.Count < 2)
            {
                Spawnables.Notify("No clone recorded yet");
                return;
            }
            StopPlaying();
            // This runs before cloneLesson is cleared, so hands held for an earlier lesson are
            // also freed.
            ReleaseCloneHands();
            SetMode(Mode.Clone);
            cloneTake = take;
            cloneLesson = null;
            cloneLoop = loop;
            string wearing = BotRig.AvatarOf(rig);
            // The avatar counts as the right size when its local scale is within 0.01 of the
            // recorded scale; the squared distance is compared with 0.0001.
            bool sized = rig.avatar != null && (rig.avatar.transform.localScale - take.avatarScale).sqrMagnitude < 0.0001f;
            if (!string.IsNullOrEmpty(take.avatar) && (take.avatar != wearing || !sized))
            {
                // Playback waits while the avatar changes. The callback starts it only if this
                // same take is still current and still waiting, and CloneUpdate starts it anyway
                // once the 6 s deadline passes.
                cloneDressing = true;
                cloneDressedBy = UnityEngine.Time.time + 6f;
                Clone.Take playing = take;
                BotRig.UseAvatar(rig, take.avatar, take.avatarScale, () =>
                {
                    if (ReferenceEquals(cloneTake, playing) && cloneDressing)
                    {
                        cloneDressing = false;
                        BeginClone();
                    }
                });
                Lab.Event("clone: putting on the recording's avatar");
                return;
            }
            BeginClone();
        }

        private void BeginClone()
        {
            // The clock, event index and frame cursor restart, so a loop replays from the
            // beginning.
            cloneStart = UnityEngine.Time.time;
            cloneEvent = 0;
            cloneFrame = 0;
            foreach (Poolee spawned in cloneSpawns.Values)
            {
                try
                {
                    // Objects spawned by the previous run are despawned unless the player holds
                    // them; an error on one object is swallowed so the others are still cleared.
                    if (spawned != null && spawned.gameObject.activeInHierarchy && !HeldByPlayer(spawned.transform))
                        spawned.Despawn();
                }
                catch (Exception)
                {
                }
            }
            cloneSpawns.Clear();
            clonePending.Clear();
            cloneGrabs.Clear();
            cloneStandIns.Clear();
            cloneDriven = -1;
            ReleaseCloneHands();
            try
            {
                // The bot faces and stands where the recording began; if the teleport throws,
                // playback goes on from where the bot is.
                bodyYaw = cloneTake.startYaw;
                rig.Teleport(cloneTake.startFeet, true);
            }
            catch (Exception ex)
            {
                Lab.Event("clone: could not start where you did: " + ex.Message);
            }
            Lab.Event("clone: playing " + cloneTake.Length.ToString("0.0") + " s");
        }

        private void ReleaseCloneHands()
        {
            // The player is let go first. Each hand then drops what the recording made it hold,
            // and in a lesson also frees anything else it holds.
            LetGoOfPlayer("the clone stopped");
            Hand[] hands = { LeftHand, RightHand };
            for (int i = 0; i < 2; i++)
            {
                if (cloneHeld[i] != null && hands[i] != null)
                    LetGoOf(cloneHeld[i], hands[i]);
                if (cloneLesson != null)
                    FreeHand(hands[i]);
                cloneHeld[i] = null;
            }
        }

        // The two recorded frames around time t and how far between them t lies.
        private bool CloneAt(float t, out Clone.Frame from, out Clone.Frame to, out float k)
        {
            List<Clone.Frame> frames = cloneTake.frames;
            from = default(Clone.Frame);
            to = default(Clone.Frame);
            k = 0f;
            if (frames.Count < 2) return false;
            // cloneFrame is a cursor kept across calls, so forward playback only steps a frame or
            // two per call; it resets to 0 when t moves backward, such as after a restart.
            if (cloneFrame >= frames.Count || frames[cloneFrame].t > t)
                cloneFrame = 0;
            // The cursor stops at Count - 2 so to is always valid; times past the last frame give
            // k = 1 on the final pair.
            while (cloneFrame < frames.Count - 2 && frames[cloneFrame + 1].t <= t)
                cloneFrame++;
            from = frames[cloneFrame];
            to = frames[cloneFrame + 1];
            k = to.t > from.t ? Mathf.Clamp01((t - from.t) / (to.t - from.t)) : 0f;
            return true;
        }

        private void CloneUpdate(float dt)
        {
            if (cloneTake == null)
            {
                SetMode(Mode.Stand);
                return;
            }
            // Walk input is cleared each update so only the recording moves the bot.
            walk = Vector2.zero;
            if (cloneDressing)
            {
                // Until the dressing deadline passes, nothing else of the take runs.
                if (UnityEngine.Time.time < cloneDressedBy) return;
                cloneDressing = false;
                BeginClone();
            }
            LessonLoop();
            // A lesson that is driving hands the whole update to DriveStep when that step reports
            // it handled it.
            if (cloneLesson != null && driveMeant && DriveStep(dt)) return;
            // Lesson and drive steps can end the take or change the mode, so this is checked again
            // before anything else runs.
            if (cloneTake == null || mode != Mode.Clone) return;

            float elapsed = UnityEngine.Time.time - cloneStart;
            if (cloneLesson != null)
            {
                if (seatWaiting != null)
                    LessonSeat(seatWaiting);
                SeatCheck();
                LessonKeepHold();
                LessonWatch();
                if (cloneTake == null || mode != Mode.Clone) return;
            }

            List<Clone.Event> events = cloneTake.events;
            // Every event whose time has passed fires in recorded order, so a slow update catches
            // up on all of them at once.
            while (cloneEvent < events.Count && events[cloneEvent].t <= elapsed)
            {
                Do(events[cloneEvent]);
                cloneEvent++;
            }
            FindCloneSpawns();
            CloneGrabWatch();

            // Going backwards lets RemoveAt drop entries without skipping any; each queued grab is
            // retried every update until it takes or its deadline passes.
            for (int i = cloneGrabs.Count - 1; i >= 0; i--)
            {
                bool took = TryCloneGrab(cloneGrabs[i].Item1);
                bool late = UnityEngine.Time.time > cloneGrabs[i].Item2;
                if (!took && late && cloneLesson != null)
                    Lab.Event("lesson: could not take the " + Clone.ThingName(cloneGrabs[i].Item1) + ": " + grabWhy);
                if (took || late)
                    cloneGrabs.RemoveAt(i);
            }

            // Following the player's recorded grabs happens only outside lessons.
            if (cloneLesson == null && CloneAt(elapsed, out Clone.Frame from, out Clone.Frame to, out float k))
                GrabPlayerUpdate(from, to, k);

            if (elapsed > cloneTake.Length)
            {
                // A purposeful climb lesson keeps running past the end of the recording until the
                // bot has landed on top.
                if (cloneLesson != null && lessonPurposeful && cloneLesson.purpose == "climb" && !LandedOnTop())
                    return;
                if (cloneLesson != null)
                {
                    EndLesson("done with the " + cloneLesson.name);
                    return;
                }
                if (cloneLoop)
                {
                    // A loop puts the recorded avatar back on if it changed during the run before
                    // restarting.
                    if (!string.IsNullOrEmpty(cloneTake.avatar) && BotRig.AvatarOf(rig) != cloneTake.avatar)
                        BotRig.UseAvatar(rig, cloneTake.avatar, cloneTake.avatarScale, null);
                    BeginClone();
                    return;
                }
                Lab.Event("clone: done");
                ReleaseCloneHands();
                cloneTake = null;
                SetMode(Mode.Stand);
            }
        }

        // Replays one recorded event.
        private void Do(Clone.Event e)
        {
            switch (e.kind)
            {
                case Clone.Kind.Spawn:
                {
                    // Spawns whose names contain spawn_gun or nimbus, start with mag_ or vfx, or
                    // that are bodies are not replayed.
                    string thing = (e.name ?? "").ToLowerInvariant();
                    if (!thing.Contains("spawn_gun") && !thing.Contains("nimbus") && !thing.StartsWith("mag_")
                        && !thing.StartsWith("vfx") && !Clone.IsBody(e.barcode, e.name))
                        CloneSpawn(e.spawn, e.barcode, LessonPlace(e.at), LessonTurn(e.turn));
                    break;
                }
                case Clone.Kind.Grab:
                    // A grab whose name starts with @wall marks the hand as holding the wall
                    // instead of grabbing an object.
                    if (e.name != null && e.name.StartsWith("@wall", StringComparison.Ordinal))
                    {
                        wallHeld[e.hand] = true;
                        wallPinned[e.hand] = false;
                    }
                    else if (!TryCloneGrab(e))
                    {
                        // A grab that fails now is queued and retried for up to 1.5 s.
                        cloneGrabs.Add((e, UnityEngine.Time.time + 1.5f));
                    }
                    break;
                case Clone.Kind.Release:
                {
                    wallHeld[e.hand] = false;
                    Hand hand = e.hand == 0 ? LeftHand : RightHand;
                    if (cloneHeld[e.hand] != null && hand != null)
                        LetGoOf(cloneHeld[e.hand], hand);
                    // After release the hand is also freed of anything still attached, even if the
                    // recording had not noted it.
                    if (hand != null && hand.m_CurrentAttachedGO != null)
                        FreeHand(hand);
                    cloneHeld[e.hand] = null;
                    break;
                }
                case Clone.Kind.Fire:
                    // In a lesson, firing is skipped when LessonUnsafe reports the hand as unsafe.
                    if (cloneLesson != null && LessonUnsafe(e.hand == 0 ? LeftHand : RightHand))
                        break;
                    CloneFireCheck(e.hand);
                    break;
                case Clone.Kind.Seat:
                    LessonSeat(e);
                    break;
                case Clone.Kind.Avatar:
                    // Avatar changes are replayed only outside lessons; e.at is passed as the
                    // avatar scale.
                    if (cloneLesson == null && BotRig.AvatarOf(rig) != e.barcode)
                    {
                        BotRig.UseAvatar(rig, e.barcode, e.at, null);
                        Lab.Event("clone: putting on " + e.barcode);
                    }
                    break;
            }
        }

        private static bool NeedsThings(Lessons.Lesson lesson)
        {
            try
            {
                // The result is true as soon as any event names a barcode that is not a body; any
                // exception gives false.
                foreach (Clone.Event e in lesson.take.events)
                {
                    if (e.barcode != null && e.barcode.Length > 0 && !Clone.IsBody(e.barcode, Clone.ThingName(e)))
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void CloneSpawn(int id, string barcode, Vector3 at, Quaternion turn)
        {
            // In a lesson, when bots are not allowed their own spawns, only ammunition from the
            // pouch is spawned; the message is limited to once every 5 s.
            if (cloneLesson != null && !BotManager.OwnSpawns && !FromPouch(barcode))
            {
                if (UnityEngine.Time.time - noSpawnSaidAt > 5f)
                {
                    noSpawnSaidAt = UnityEngine.Time.time;
                    Lab.Event("clone: no " + barcode + " of its own (bots are not to spawn things)");
                }
                return;
            }
            try
            {
                AssetWarehouse warehouse = AssetWarehouse.Instance;
                if (warehouse == null || !warehouse.HasCrate(new Barcode(barcode)))
                {
                    Lab.Event("clone: cannot spawn " + barcode);
                    return;
                }
                // What is already there, so the new spawn can be told apart from it.
                HashSet<nint> already = new HashSet<nint>();
                // The Pointer of every pooled object within 1.5 m is recorded now, so the new
                // spawn can later be told apart from what was already there.
                foreach (Collider collider in Physics.OverlapSphere(at, 1.5f, -1, QueryTriggerInteraction.Ignore))
                {
                    Poolee poolee = collider != null ? collider.GetComponentInParent<Poolee>() : null;
                    if (poolee != null)
                        already.Add(poolee.Pointer);
                }
                // Drive lessons also exclude every pooled object in the scene that has a seat, so
                // an existing vehicle is never taken for the new one.
                if (cloneLesson != null && cloneLesson.purpose == "drive")
                {
                    foreach (Seat seat in UnityEngine.Object.FindObjectsOfType<Seat>())
                    {
                        Poolee poolee = seat != null ? seat.GetComponentInParent<Poolee>() : null;
                        if (poolee != null)
                            already.Add(poolee.Pointer);
                    }
                }
                Clone.Suppress();
                HelperMethods.SpawnCrate(barcode, at, turn, Vector3.one, false, null, null);
                // The pending entry holds the event id, barcode, spawn point, spawn time and the
                // exclusion set used by FindCloneSpawns.
                clonePending.Add((id, barcode, at, UnityEngine.Time.time, already));
            }
            catch (Exception ex)
            {
                Lab.Event("clone: spawn failed: " + ex.Message);
            }
        }

        private void FindCloneSpawns()
        {
            // Iterating backwards keeps indexes valid while entries are removed.
            for (int i = clonePending.Count - 1; i >= 0; i--)
            {
                var pending = clonePending[i];
                // A search waits 0.05 s after the spawn call before looking for the object.
                if (UnityEngine.Time.time - pending.Item4 < 0.05f) continue;
                foreach (Collider collider in Physics.OverlapSphere(pending.Item3, 1.5f, -1, QueryTriggerInteraction.Ignore))
                {
                    Poolee poolee = collider != null ? collider.GetComponentInParent<Poolee>() : null;
                    if (poolee == null || pending.Item5.Contains(poolee.Pointer)) continue;
                    // A match must be near the spawn point, absent from the exclusion set, of the
                    // same barcode, not already matched to another id and, in drive lessons,
                    // unoccupied.
                    if (poolee.SpawnableCrate == null || poolee.SpawnableCrate.Barcode.ID != pending.Item2) continue;
                    if (cloneSpawns.ContainsValue(poolee)) continue;
                    if (cloneLesson != null && cloneLesson.purpose == "drive" && Occupied(poolee)) continue;
                    cloneSpawns[pending.Item1] = poolee;
                    if (lessonBigAsked.Contains(pending.Item1))
                        lessonBig.Add(poolee.transform.GetInstanceID());
                    clonePending.RemoveAt(i);
                    break;
                }
                // The entry is dropped if it is still at index i unmatched after 4 s; the id check
                // confirms it was not removed just above.
                if (i < clonePending.Count && clonePending[i].Item1 == pending.Item1 && UnityEngine.Time.time - pending.Item4 > 4f)
                    clonePending.RemoveAt(i);
            }
        }

        private static bool Occupied(Poolee p)
        {
            try
            {
                // Inactive child seats are included; a seat with a rig in it counts as occupied,
                // and any exception counts as free.
                foreach (Seat seat in p.GetComponentsInChildren<Seat>(true))
                {
                    if (seat != null && seat.rigManager != null)
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        // Someone sits in it, or it is right by the player.
        private static bool NotItsToTake(Poolee p)
        {
            try
            {
                foreach (Seat seat in p.GetComponentsInChildren<Seat>(true))
                {
                    if (seat != null && seat.rigManager != null)
                        return true;
                }
                // Beyond occupancy, an object counts as the player's when Flat of its offset from
                // the player's head is under drive.yours (5 m) if bots own spawns, or
                // drive.yours.map (1.6 m) otherwise.
                Transform head = BoneLib.Player.Head;
                return head != null && Flat(p.transform.position - head.position).magnitude
                    < (BotManager.OwnSpawns ? Tuning.F("drive.yours", 5f) : Tuning.F("drive.yours.map", 1.6f));
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Ammunition, which a bot may take out of its pouch.
        private static bool FromPouch(string barcode)
        {
            try
            {
                AssetWarehouse warehouse = AssetWarehouse.Instance;
                if (warehouse != null && warehouse.TryGetCrate<SpawnableCrate>(new Barcode(barcode), out SpawnableCrate crate) && crate != null)
                {
                    // Ammunition is recognised only by its crate title containing mag, 12g, shell,
                    // ammo or clip, ignoring case.
                    string title = (crate.Title ?? "").ToLowerInvariant();
                    return title.Contains("mag") || title.Contains("12g") || title.Contains("shell") || title.Contains("ammo") || title.Contains("clip");
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        private void CloneGrabWatch()
        {
            for (int i = grabWatch.Count - 1; i >= 0; i--)
            {
                // Entries are tuples copied by value, so the updated copy must be written back to
                // the list.
                var watch = grabWatch[i];
                if (watch.Item1 != null && watch.Item1.rb != null)
                    watch.Item4 = Mathf.Max(watch.Item4, watch.Item1.rb.velocity.magnitude);
                if (watch.Item2 != null)
                    watch.Item5 = Mathf.Max(watch.Item5, watch.Item2.angularVelocity.magnitude * Mathf.Rad2Deg);
                grabWatch[i] = watch;
                if (UnityEngine.Time.time - watch.Item3 > 0.5f)
                {
                    Lab.Event("clone grab: after " + watch.Item6 + ": hand moved at most " + watch.Item4.ToString("0.0")
                        + " m/s, the thing spun at most " + watch.Item5.ToString("0") + " deg/s");
                    grabWatch.RemoveAt(i);
                }
            }
        }
    }
}
