using System;
using System.Linq;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// The purpose once, for the lab, so a run says what it was asked to consider
        /// rather than making the reader guess. When there is a tall wall about that it
        /// can climb, it sets off to go up it.
        public void LabPurpose()
        {
            Lab.Event("purpose: " + Lessons.Purposes());
            Vector3 from = rig.physicsRig != null && rig.physicsRig.centerOfPressure != null
                ? rig.physicsRig.centerOfPressure.position
                : Feet;
            if (TallWallAbout(from, out Vector3 place, out Vector3 over, out float high, out Vector3 look))
            {
                Lab.Event("purpose: a wall " + high.ToString("0.0") + " m high, " +
                          Flat(place - from).magnitude.ToString("0.0") + " m off");
                // Going up the wall is planned as a Wander trip, so the mode is set first. The
                // plan fields below are all reset, so nothing from an earlier trip carries over.
                if (mode != Mode.Wander) SetMode(Mode.Wander);
                StopPlaying();
                planPlace = place;
                planLook = look;
                planSight = Sight.Tall;
                planWhy = "going up that wall with what you showed it";
                planWall = (place, over, high);
                planPush = MotionLibrary.WalkPush;
                planRun = false;
                viaLeft = false;
                onDetour = false;
                detours = 0;
                thinking2 = false;
                act = Act.Go;
                // The trip is given 90 seconds.
                actUntil = Time.time + 90f;
                nav.Clear();
                nav.SetGoal(place);
                return;
            }
            Lab.Event("purpose: no high wall about that it has anything to climb with");
        }

        /// True once it is by the marked place when the course is about.
        public bool RaceReady => raceReady;

        /// Where its body is, so the start goes on the stage's floor not in the ceiling.
        public Vector3? BodyAt =>
            Pelvis() is { } p && p != null ? p.position : (Vector3?)null;

        /// Stands it by the kart and keeps it there until the word goes, so the race
        /// begins with bodies not falling ones.
        public void RaceLineUp(Vector3 spot)
        {
            raceSpot = spot;
            raceLineUp = true;
            raceReady = false;
            nav.Clear();
        }

        /// The word has gone: stop standing on the start line and drive on.
        public void RaceLineUpOff() => raceLineUp = false;

        /// The line-up step: walk to the mark and then keep still, so the race begins
        /// with everyone stood by their kart on the same start line. Returns false when
        /// line-up is not being done.
        private bool RaceStep(Transform head, float dt)
        {
            if (!raceLineUp || dead || down || head == null) return false;
            float far = Flat(raceSpot - head.position).magnitude;
            if (far > Tuning.F("race.ready.near", 1.2f) && !raceReady)
            {
                if (!nav.HasGoal) nav.SetGoal(raceSpot);
                // It runs only while more than 4 m from its mark.
                running = far > 4f;
                // The goal is cleared when it is reached or after three stuck counts, so the next
                // step sets it again.
                if (Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 0.6f, dt) ||
                    nav.StuckCount >= 3)
                    nav.Clear();
                return true;
            }
            if (!raceReady) Lab.Event("race: by its kart");
            raceReady = true;
            nav.Clear();
            walk = Vector2.zero;
            running = false;
            // It faces a point mirrored through the mark, that is, onward in the direction it
            // walked in.
            Face(raceSpot + (raceSpot - head.position), dt, 90f);
            return true;
        }

        /// Drives for a kart course: the facing is taken from where its body is toward
        /// the point it is driving at.
        public bool RaceDrive(Vector3 to)
        {
            var at = BodyAt;
            if (at != null) driveFacing = Flat(to - at.Value).normalized;
            return DriveTo(to, "racing", null);
        }

        /// True when nothing is holding its hands: it is free to react.
        private bool HandsFree => !handOverride && !Playing && !climbing && !fists;

        /// A bang close by startles it, and the closer it was and the more startled it is
        /// already, the worse.
        private void Startle(Vector3 from, float far)
        {
            float range = Tuning.F("flinch.range", 14f);
            if (far > range || !HandsFree) return;

            //How startled it already is eases down, so a string of shots is a bad time
            //rather than one enormous jump.
            nerves = Mathf.Max(0f, nerves - (Time.time - nervesAt) /
                                            Tuning.F("flinch.calm", 6f));
            nervesAt = Time.time;
            // Size starts near 1.15 next to the bang and reaches 0 at the edge of the range. It is
            // divided by 1 plus the nerves already built up, then scaled from 1.2 for a calm of
            // 0.5 or less down to 0.7 for a calm of 1.8 or more. For example, at 7 m of 14 m with
            // no nerves and middling calm, the size is about 0.65 times about 0.95.
            float size = Mathf.Clamp01(1.15f - far / range) / (1f + nerves) *
                         Mathf.Lerp(1.2f, 0.7f, Mathf.InverseLerp(0.5f, 1.8f, personality.calm));
            // The nerves rise even when the flinch is then skipped, so a string of quiet bangs
            // still wears it down.
            nerves += 0.8f;
            // A new flinch within 0.25 s of one already scheduled is skipped, so bursts of fire do
            // not restart the pose every frame.
            if (size < 0.12f || Time.time - flinchAt < 0.25f) return;

            //Which way it jumps is away from the bang, in its own frame.
            Transform head = Head;
            // The bang's direction is turned by minus the body's yaw into the body's own frame, so
            // its x is how far to the left or right the bang lies.
            Vector3 away = Quaternion.Euler(0f, -bodyYaw, 0f) * Flat(from - head.position).normalized;
            flinchSide = Mathf.Clamp(away.x, -1f, 1f);
            flinchSize = size;
            // FlinchAt is put slightly in the future, so the pose in React starts after a reaction
            // delay rather than on the same frame as the bang.
            flinchAt = Time.time + Random(0.06f, 0.13f) * personality.reaction;
            if (size > 0.45f && UnityEngine.Random.value < Tuning.F("flinch.squat", 0.55f))
                Squat(Random(0.9f, 2f), 0.55f);
            Lab.Event("flinch " + size.ToString("0.00") + " at a bang " + far.ToString("0") + " m off");
        }

        /// Waves back: the wave is set to come after a beat, with the hand its
        /// mirroring picks.
        private void StartWave(int times, float after)
        {
            waveTimes = times;
            waveDue = Time.time + after;
            waveLeft = personality.mirror > 0.5f;
        }

        /// The calm hands, at once, for the lab.
        public void LabFidget() => fidNext = Time.time;

        /// A flinch as if something had banged behind them, for the lab.
        public void LabStartle()
        {
            if (Head != null)
                Startle(Head.position + Quaternion.Euler(0f, bodyYaw + 180f, 0f) *
                        Vector3.forward * 3f, 3f);
        }

        /// Waves back at once, for the lab.
        public void LabWaveBack() => StartWave(3, 0.3f);

        /// Notices someone who may be there: watches for falling, waves when one waves,
        /// and waves hello when they come near after being away.
        private void Notice(Transform you, Transform head)
        {
            if (head == null) return;
            Fall(head);
            if (you == null || enemy) return;

            Vector3 toThem = you.position - head.position;
            float far = toThem.magnitude;

            //A wave, answered with a wave, unless doing something matters more.
            bool calm = HandsFree && nearestSeen.transform == null &&
                        brainTarget.transform == null && Time.time >= waveUntil && waveDue < 0f;
            // WavedAt works like a stamp: each wave is handled once, whether it is answered or
            // not.
            if (Gestures.WavedAt > waveSeen)
            {
                waveSeen = Gestures.WavedAt;
                bool facing = far < Tuning.F("wave.far", 25f) &&
                              Vector3.Angle(Flat(Gestures.WaveFacing), Flat(-toThem)) < Tuning.F("wave.cone", 35f);
                if (calm && facing && Targets.InSight(head.position, you.position,
                                   BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.transform : null, rig))
                {
                    StartWave(UnityEngine.Random.Range(2, 4), Random(0.35f, 0.8f) * personality.reaction);
                    Lab.Event("waves back");
                }
            }

            //A greeting at a body that comes up after being away: a wave hello.
            bool near = far < 8f;
            // The hello is given only on the frame the player comes within 8 m, after at least
            // wave.hello.after seconds apart, and not in its first 20 s of life.
            if (near && !nearYou && Time.time - lastNearYou > Tuning.F("wave.hello.after", 45f) &&
                Time.time - born > 20f && calm && UnityEngine.Random.value < Tuning.F("wave.hello.chance", 0.5f))
            {
                StartWave(2, Random(0.5f, 1.2f));
                Lab.Event("waves hello");
            }
            // The near timer is refreshed on every frame the player is close, so the time away is
            // counted from when the player last left.
            if (near) lastNearYou = Time.time;
            nearYou = near;

            //When the wave is due, it is due: nothing else gets a word in about it,
            //because a body answers when it answers, not when something else is done.
            if (waveDue >= 0f && Time.time >= waveDue)
            {
                // The wave is consumed even when the hands are busy at that moment, so a missed
                // wave is dropped rather than delayed.
                waveDue = -1f;
                if (HandsFree)
                {
                    waveStart = Time.time;
                    // The wave lasts 0.35 s plus 0.7 s for each stroke, so three strokes take 2.45
                    // s.
                    waveUntil = Time.time + 0.35f + waveTimes * 0.7f;
                    WaveOfTheirs();
                    Look(you.position, you, "you", waveUntil - Time.time + 0.6f);
                    //Standing and being waved at, it does only that, and stays stopped
                    //until the wave is over.
                    if (mode == Mode.Wander || (mode == Mode.Brain && act != Act.Go && nearestSeen.transform == null))
                    {
                        nav.Clear();
                        Idle(waveUntil - Time.time + Random(0.5f, 1.5f));
                    }
                }
            }
        }

        /// Notices falling. The fall comes out of the height itself rather than out of
        /// hoping the body reports one, because a body that raises its own feet does
        /// not. A landing from high enough floors it.
        private void Fall(Transform head)
        {
            Vector3 now = head.position;
            float dt = Time.deltaTime;
            // A jump of more than 3 m between frames is taken as a teleport or respawn rather than
            // motion, so the tracking starts over instead of reporting a huge speed. A zero frame
            // time would divide by zero below.
            if (!fallHas || dt <= 0f || (now - fallLast).magnitude > 3f || climbing)
            {
                fallHas = true; fallLast = now; fallSpeed = 0f; falling = false;
                //Climbing is not falling, and catching oneself on the way over a wall
                //would otherwise be recorded as a landing.
                if (climbing) noLandUntil = Time.time + 1f;
                return;
            }
            // The vertical speed is smoothed toward the frame's own rate with a weight of dt times
            // 12, so at 60 frames a second each frame moves it about a fifth of the way. A single
            // jolt then does not read as a fall, and a steady drop shows within a few frames.
            fallSpeed = Mathf.Lerp(fallSpeed, (now.y - fallLast.y) / dt, Mathf.Clamp01(dt * 12f));
            fallLast = now;

            if (!falling && fallSpeed < -Tuning.F("land.falling", 2.6f))
            {
                falling = true; fallTop = now.y; fallSince = Time.time;
                return;
            }
            // Falling only ends once the speed has come back above -0.8 m/s. That is below the 2.6
            // m/s start threshold, so the state does not flicker between falling and not falling
            // near a single value.
            if (falling && fallSpeed > -0.8f)
            {
                falling = false;
                // The drop is measured from the highest point seen once falling began, plus 0.3 m
                // for the height already lost before the speed crossed the threshold.
                float from = fallTop - now.y + 0.3f;
                // The drop is scaled to a 1.7 m body, so a body 0.85 m tall that drops 1 m counts
                // it as a 2 m drop. The 0.4 floor keeps a very small body from turning a tiny drop
                // into a large one.
                float drop = from / Mathf.Max(0.4f, pose.height / 1.7f);
                if (drop > Tuning.F("land.from", 0.7f) && Time.time > noLandUntil &&
                    Time.time - jumpedAt > 0.2f)
                {
                    landAt = Time.time;
                    landSize = Mathf.Clamp01(drop / Tuning.F("land.full", 3f));
                    Lab.Event("landed from " + drop.ToString("0.0") + " m");
                    //Falling far enough to hurt floors it, rather than letting it land
                    //on its feet.
                    if (drop > Tuning.F("trip.fall", 4.5f))
                        Trip(Mathf.InverseLerp(4.5f, 9f, drop), head.forward,
                             "a landing from " + drop.ToString("0.0") + " m");
                }
            }
        }

        /// Lands and recovers. The knees bend on landing in proportion to the drop and
        /// straighten as the body takes it, so a fall reads as a landing rather than a
        /// foot striking concrete. Going for something with the hands starts while it is
        /// still falling, which is what people do.
        private void React(float dt)
        {
            float H = pose.height;
            float k = H / 1.7f;

            if (falling && HandsFree)
            {
                float give = Mathf.Clamp01((Time.time - fallSince) / 0.25f) *
                             Tuning.F("land.arms", 1f);
                pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-0.42f * k, H - 0.45f * k, 0.18f * k), give * 0.8f);
                pose.rightPos = Vector3.Lerp(pose.rightPos, new Vector3( 0.42f * k, H - 0.45f * k, 0.18f * k), give * 0.8f);
            }

            //The landing: a quick dip proportional to how far there was to fall. A small
            //drop is nothing, as it should be.
            float since = Time.time - landAt;
            // A harder landing lasts longer, from 0.5 s for the smallest landing to 1.1 s for the
            // hardest.
            float dur = Mathf.Lerp(0.5f, 1.1f, landSize);
            if (since >= 0f && since < dur)
            {
                float t = since / dur;
                // The envelope rises over the first 18% of the landing and eases back over the
                // remaining 82%, giving a quick dip and a slow recovery.
                float env = t < 0.18f ? Mathf.SmoothStep(0f, 1f, t / 0.18f) : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.18f) / 0.82f);
                float dip = Tuning.F("land.dip", 0.32f) * landSize * env * k;
                pose.height = H - dip;
                pose.head = Quaternion.Euler(14f * landSize * env, 0f, 0f) * pose.head;
                if (HandsFree)
                {
                    pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-0.40f * k, H - dip - 0.5f * k, 0.22f * k), env * 0.85f);
                    pose.rightPos = Vector3.Lerp(pose.rightPos, new Vector3( 0.40f * k, H - dip - 0.5f * k, 0.22f * k), env * 0.85f);
                }
                else { pose.leftPos.y -= dip; pose.rightPos.y -= dip; }
                if (landSize > 0.4f) walk *= 1f - env * landSize;   //a hard landing also takes the feet
            }

            //The flinch: a quick pull away, the body shortening a little and the hands
            //coming up.
            since = Time.time - flinchAt;
            if (since >= 0f && since < 0.55f && HandsFree)
            {
                float t = since / 0.55f;
                // The flinch peaks at 14% of its 0.55 s and then eases out. Its strength scales
                // with the size worked out in Startle.
                float env = (t < 0.14f ? t / 0.14f : 1f - Mathf.SmoothStep(0f, 1f, (t - 0.14f) / 0.86f)) *
                            flinchSize * Tuning.F("flinch.size", 1f);
                pose.height -= 0.09f * env * k;
                pose.head = Quaternion.Euler(16f * env, -flinchSide * 22f * env,
                                             flinchSide * 6f * env) * pose.head;
                Vector3 up = new Vector3(0f, 0.07f * env, 0.10f * env) * k;
                // The hands move toward the middle of the body, so the flinch reads as guarding
                // rather than reaching out.
                pose.leftPos += up + new Vector3( 0.05f * env * k, 0f, 0f);
                pose.rightPos += up + new Vector3(-0.05f * env * k, 0f, 0f);
                curl = Mathf.Lerp(curl, 0.8f, env);
            }
        }

        public bool Reloading => reload != Reload.None;
        private Hand LeftHand => rig.physicsRig != null ? rig.physicsRig.leftHand : null;

        private void StartReload(bool rackOnly = false)
        {
            Lab.Event((rackOnly ? "racking: " : "reload starts: ") +
                      (gun != null ? SafeState() : "?") + ", dry pulls " + dryPulls);
            if (!rackOnly) FeedPouch(gun);
            LetGoOfSupport();
            // A rack-only reload skips the eject and fetch and goes straight to the slide.
            reload = rackOnly ? Reload.Rack : Reload.Eject;
            learnedReload = null;
            if (!rackOnly) StartLearnedReload();   //when a gun carries one that describes this reload
            reloadAt = Time.time;
            newMag = null;
            magAsked = false;
            ejected = false;
            slide = null;
            slideHeld = false;
            dryPulls = 0;
        }

        private void NextReload(Reload stage)
        {
            Lab.Event("reload " + reload + " -> " + stage + " after " +
                      (Time.time - reloadAt).ToString("0.00") + " s");
            reload = stage;
            reloadAt = Time.time;
        }

        /// One drill: out with the empty; fetch a new one from the world; seat it with
        /// the gun's own plug-and-rail geometry; rack the slide and let go of it.
        private void ReloadStep(Transform head)
        {
            //A learned reload is stepped on its own clock.
            if (learnedReload != null) { LearnedReloadStep(head); return; }

            float since = Time.time - reloadAt;
            AmmoSocket socket = gun.ammoSocket;

            //The gun held low and in front while the reload goes on.
            Aim(head.position + Quaternion.Euler(0f, bodyYaw - 15f, 0f) * new Vector3(0f, -0.9f, 2.5f), head, Hold.Reload);
            leftOverride = true;
            //The anchor fallbacks below are relative to the standing height, not to the
            //floor.
            Vector3 hip = new Vector3(-0.17f, standingHeight - 0.88f, 0.04f);

            if (socket == null || gun.defaultMagazine == null)
            {
                leftAt = Vector3.Lerp(hip, new Vector3(0.05f, standingHeight - 0.55f, 0.32f), Mathf.PingPong(since * 2f, 1f));
                leftTurn = Quaternion.Euler(60f, 20f, 0f);
                if (since > 1f) FinishReload(true);
                return;
            }

            //A reload that has not gone in by hand after three and a half seconds is
            //stuck rather than still in hand, so the gun is loaded outright.
            if (since > 3.5f && reload != Reload.Rack)
            {
                MelonLogger.Msg("Bot Player: the reload of " + gun.name + " did not go in by hand (" +
                                reload + "); loading it");
                // The fetched magazine is let go before loading, so the hand does not stay
                // attached to it.
                DropNewMag();
                FinishReload(true);
                return;
            }

            switch (reload)
            {
                case Reload.Eject:
                    leftAt = controls.vrRoot.InverseTransformPoint(socket.transform.position) +
                             new Vector3(-0.05f, -0.06f, 0f);
                    leftTurn = Quaternion.Euler(70f, 30f, 0f);
                    // The eject waits 0.25 s so the hand is at the magazine well first. It is done
                    // only once, because ejected is set before the try.
                    if (!ejected && since > 0.25f)
                    {
                        ejected = true;
                        try
                        {
                            if (gun.HasMagazine())
                            {
                                // The plugged magazine is read before the eject, because afterward
                                // the socket no longer points to it.
                                Magazine m0 = socket._magazinePlug != null ? socket._magazinePlug.magazine : null;
                                socket.EjectMagazine();
                                //The old one is recorded, so that it can be cleared from
                                //the room later.
                                if (m0 != null) dropped.Add((m0, Time.time));
                            }
                        }
                        catch (Exception e) { MelonLogger.Warning("Bot Player: could not drop the magazine: " + e.Message); }
                    }
                    if (since > 0.40f) NextReload(Reload.Fetch);
                    break;

                case Reload.Fetch:
                    leftAt = hip;
                    leftTurn = Quaternion.Euler(80f, 0f, 0f);
                    Hand supportHand = LeftHand;
                    if (!magAsked && since > 0.3f && supportHand != null)
                    {
                        magAsked = true;
                        SpawnMag(supportHand.transform.position, supportHand.transform.rotation);
                    }
                    // The world is searched only after 0.15 s, so the crate has had time to spawn.
                    if (newMag == null && magAsked && Time.time - magAskedAt > 0.15f)
                        newMag = SpawnedMag();
                    if (newMag != null && newMag.grip != null && supportHand != null)
                    {
                        // If the hand is empty and cannot take the magazine, the reload gives up
                        // and loads the gun outright rather than waiting out the 3.5 s.
                        if (supportHand.m_CurrentAttachedGO == null && !Grab(supportHand, newMag.grip))
                        {
                            DropNewMag();
                            FinishReload(true);
                            return;
                        }
                        // The hand offset is measured again for each insert, because the grab has
                        // just changed it.
                        leftMeasured = false;
                        NextReload(Reload.Insert);
                    }
                    break;

                case Reload.Insert:
                    Insert(socket, since);
                    break;

                case Reload.Rack:
                    RackSlide(since);
                    break;
            }
        }

        /// A new magazine comes from the world itself: the gun's own default, spawned
        /// where the hand is. The magazines already near the hand are noted first, so
        /// none of them is taken for the new one.
        private void SpawnMag(Vector3 at, Quaternion turn)
        {
            try
            {
                var crate = gun.defaultMagazine.spawnable != null ? gun.defaultMagazine.spawnable.crateRef : null;
                if (crate == null) { FinishReload(true); return; }
                //Where the hand was when it went out, not where it is now.
                magAt = at;
                magAskedAt = Time.time;
                // Magazines already near the hand are noted by their native pointer, so SpawnedMag
                // never picks one of them for the new one.
                magsBefore.Clear();
                foreach (Collider c in Physics.OverlapSphere(at, 1f, -1, QueryTriggerInteraction.Ignore))
                {
                    Magazine m = c != null ? c.GetComponentInParent<Magazine>() : null;
                    if (m != null) magsBefore.Add(m.Pointer);
                }
                // Clone.Suppress comes just before the spawn, so this spawn is not treated like
                // any other.
                Clone.Suppress();
                HelperMethods.SpawnCrate(crate, at, turn, Vector3.one, false, null, null);
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: no magazine for " + gun.name + ": " + e.Message); FinishReload(true); }
        }

        /// The magazine that appeared, if one has. Magazines that were there before the
        /// spawn, that are in a gun or that are in a hand are passed over.
        private Magazine SpawnedMag()
        {
            foreach (Collider c in Physics.OverlapSphere(magAt, 1f, -1, QueryTriggerInteraction.Ignore))
            {
                Magazine m = c != null ? c.GetComponentInParent<Magazine>() : null;
                if (m == null || magsBefore.Contains(m.Pointer) || m.isMagazineInserted) continue;
                if (m.grip != null && m.grip.HasAttachedHands()) continue;
                // The new magazine is filled to the gun's default before it is used. If that
                // fails, the magazine is still returned.
                try { m.Initialize(gun.defaultCartridge, gun.defaultMagazine.rounds); } catch (Exception) { }
                return m;
            }
            return null;
        }

        /// Takes the magazines it ejected out of the room once they have lain there long
        /// enough, unless they went back into a gun or into a hand. They are despawned
        /// through their pool when they have one.
        public static void ClearDropped()
        {
            // The list is walked backward, so RemoveAt does not skip the entry after the one
            // removed.
            for (int i = dropped.Count - 1; i >= 0; i--)
            {
                var (m, at) = dropped[i];
                if (m == null) { dropped.RemoveAt(i); continue; }
                if (Time.time - at < DroppedFor) continue;
                // The entry is removed before the checks, so a magazine that went back into a gun
                // or a hand is forgotten and never despawned later.
                dropped.RemoveAt(i);
                try
                {
                    if (m.isMagazineInserted || (m.grip != null && m.grip.HasAttachedHands())) continue;
                    var pool = m.GetComponentInParent<Poolee>();
                    if (pool != null) pool.Despawn();
                    else UnityEngine.Object.Destroy(m.gameObject);
                }
                catch (Exception) { }
            }
        }

        /// Forgets the dropped magazines outright, for when the whole bench goes.
        public static void ForgetDropped() => dropped.Clear();

        /// Seat the new magazine with the PLUG half and the RAIL, on the GUN's own
        /// geometry.
        private void Insert(AmmoSocket socket, float since)
        {
            Hand supportHand = LeftHand;
            if (newMag == null || supportHand == null || newMag.magazinePlug == null)
                { FinishReload(true); return; }

            //Seated already: let go of the new one and go on to the rack.
            if (gun.HasMagazine())
            {
                LetGoOf(newMag.grip, supportHand);
                newMag = null;
                NextReload(Reload.Rack);
                return;
            }

            //The socket its RAIL slides the magazine into, not the gun's root.
            Transform plugTransform = newMag.magazinePlug.transform;
            Transform socketTransform = socket.transform;
            // The rail runs from the socket to its end transform when the two are apart. Otherwise
            // it falls back to the socket's down direction.
            Vector3 axis = socket.endTransform != null &&
                           (socket.endTransform.position - socketTransform.position).sqrMagnitude > 1e-6f
                ? (socket.endTransform.position - socketTransform.position).normalized
                : -socketTransform.up;

            //A point on the socket's own line a little way out, drawn in over time, so
            //the plug enters mouth-first.
            float u = Mathf.SmoothStep(0f, 1f, since / 0.70f);
            // The plug target starts 12 cm out along the rail and ends 1 cm past the socket over
            // 0.7 s, so the plug enters mouth-first and is pushed fully home.
            Pose plugTarget = new Pose(
                socketTransform.position - axis * Mathf.Lerp(0.12f, -0.01f, u),
                socketTransform.rotation);

            //Where the plug goes, carried back through the magazine to where the hand
            //holding it has to be.
            Transform magTransform = newMag.transform;
            // Poses are chained right to left. The target for the magazine is the plug target with
            // the plug's offset in the magazine and the hand's grip offset undone.
            Pose plugInMag = Pose.Of(magTransform).Inverse() * Pose.Of(plugTransform);
            Pose gripInHand = Pose.Of(supportHand.transform).Inverse() * Pose.Of(magTransform);
            Pose magTarget = plugTarget * plugInMag.Inverse() * gripInHand.Inverse();

            //The hand's own offset from its controller, measured and smoothed, so the
            //controller is put where the hand has to be.
            Pose handOnController = Pose.Of(controls.leftController.transform).Inverse() *
                                    Pose.Of(supportHand.transform);
            // The hand's offset from the controller is blended at a tenth per frame after the
            // first measurement, so physics jitter in the hand does not shake the target.
            leftOnController = leftMeasured ? Pose.Lerp(leftOnController, handOnController, 0.1f) : handOnController;
            leftMeasured = true;
            // The controller is placed so that the hand, at its measured offset, lands on the grip
            // target.
            Pose gripTarget = magTarget * leftOnController.Inverse();

            leftAt = controls.vrRoot.InverseTransformPoint(gripTarget.position);
            leftTurn = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f)) * gripTarget.rotation;

            //Drive it into the rail once it is close, and force it in when it is taking
            //too long.
            if ((plugTransform.position - socketTransform.position).magnitude < 0.06f && since > 0.40f)
            {
                try { newMag.magazinePlug.InsertPlug(socket); } catch (Exception) { }
            }
            if (since > 2.20f && !gun.HasMagazine())
            {
                try { newMag.magazinePlug.ForceInSocket(socket); } catch (Exception) { }
            }
        }

        /// Racks the slide by hand: grab it, pull it back along the gun and let go.
        private void RackSlide(float since)
        {
            Hand supportHand = LeftHand;

            //Chambered already: nothing to rack, unless the slide is being held.
            if (gun.cartridgeState == Gun.CartridgeStates.CHAMBERED && !slideHeld)
            { FinishReload(false); return; }

            if (slide == null) slide = SlideGrip(gun);
            if (slide == null || supportHand == null)
            {
                if (since > 0.30f) { TryCharge(); FinishReload(false); }
                return;
            }

            //Which way the slide is pulled depends on the gun: the muzzle is not
            //always on +Z.
            Vector3 pull = gun.firePointTransform != null
                ? -gun.firePointTransform.forward
                : Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.back;

            if (!slideHeld)
            {
                leftAt = controls.vrRoot.InverseTransformPoint(slide.transform.position);
                leftTurn = Quaternion.Inverse(Quaternion.Euler(0f, bodyYaw, 0f)) * slide.transform.rotation;
                if (since > 0.30f)
                {
                    slideHeld = Grab(supportHand, slide);
                    slideFrom = slide.transform.position;
                    // The clock restarts at the grab, so the 0.22 s pull is timed from when the
                    // slide is held.
                    reloadAt = Time.time;
                    if (!slideHeld) { TryCharge(); FinishReload(false); }
                }
                return;
            }

            // The slide is drawn back up to 10 cm along the gun's rear axis.
            leftAt = controls.vrRoot.InverseTransformPoint(slideFrom + pull * Mathf.Clamp01(since / 0.15f) * 0.10f);
            if (since > 0.22f)
            {
                LetGoOf(slide, supportHand);
                slideHeld = false;
                if (gun.cartridgeState != Gun.CartridgeStates.CHAMBERED) TryCharge();
                FinishReload(false);
            }
        }

        /// The grip the slide is racked by. A bolt-action's bolt is found here too,
        /// so the same branch racks it by hand rather than leaving it shut.
        private static Grip SlideGrip(Gun g)
        {
            if (g.otherGrips == null) return null;
            foreach (var gr in g.otherGrips)
            {
                if (gr == null || !gr.gameObject.activeInHierarchy) continue;
                string nm = gr.name.ToLowerInvariant();
                // Matching is done by name, so any grip called slide, charging or bolt is taken.
                // The first active one found wins.
                if (nm.Contains("slide") || nm.Contains("charg") || nm.Contains("bolt")) return gr;
            }
            return null;
        }

        /// Charges the gun: releases a slide held open, and charges it when nothing is
        /// chambered.
        private void TryCharge()
        {
            try
            {
                if (gun.slideState == Gun.SlideStates.HELD_OPEN) gun.SlideRelease();
                if (gun.cartridgeState != Gun.CartridgeStates.CHAMBERED) gun.Charge();
            }
            catch (Exception) { }
        }

        private void FinishReload(bool quick)
        {
            LabReloads++;

            //A by-hand reload that left the gun without a magazine, or with no rounds and
            //nothing chambered, falls back to loading it outright.
            if (!quick && gun != null)
            {
                try
                {
                    // A hand reload that ends with no magazine, or with no rounds and none
                    // chambered, counts as quick, so it falls through to an outright load.
                    if (!gun.HasMagazine() ||
                        (gun.AmmoCount() <= 0 && gun.cartridgeState != Gun.CartridgeStates.CHAMBERED))
                        quick = true;
                }
                catch (Exception) { }
            }

            reloadedAt = Time.time;

            if (gun != null) NoPushOnItself(gun.transform, true);

            //A magazine seated by hand that came in short is filled.
            if (!quick && gun != null)
            {
                try
                {
                    int want = gun.defaultMagazine != null ? gun.defaultMagazine.rounds : 0;
                    // A magazine missing more than one round is refilled. Being one short is
                    // accepted, since that round may already be chambered.
                    if (gun.HasMagazine() && gun.MagazineState != null && want > 0 &&
                        gun.MagazineState.AmmoCount < want - 1)
                    {
                        Lab.Event("reload: the magazine in it had " +
                                  gun.MagazineState.AmmoCount + " of " + want + ": filled");
                        gun.MagazineState.Refill();
                    }
                }
                catch (Exception) { }
            }
            Lab.Event("chamber after: " + SafeState());
            Lab.Event("reload done " + (quick ? "QUICK (fallback)" : "by hand") + " at stage " + reload);

            if (quick && gun != null)
            {
                Load(true);                              //plugged, chambered, filled
                loadSettleUntil = Time.time + Tuning.F("gun.settle", 1.5f);
            }
            else if (gun != null)
                MelonLogger.Msg("Bot Player: reloaded " + gun.name + " by hand (" + SafeAmmo() + " rounds)");

            Hand supportHand = LeftHand;
            // A slide still held when the reload ends is released, so the hand is not left
            // attached.
            if (slideHeld && slide != null && supportHand != null) LetGoOf(slide, supportHand);
            slideHeld = false;

            reload = Reload.None;
            leftOverride = false;
            supportTries = 0;        //a fresh reload earns a fresh attempt at the support hold
            supportTriedAt = -10f;

            if (gun != null)
            {
                // After the reload, the support hold is tried again when there is a support grip.
                // Otherwise the gun is settled.
                step = support != null ? Step.OneHand : Step.Settle;
                stepAt = Time.time;
                if (controls.leftController != null) leftStart = Pose.Of(controls.leftController.transform);
            }

            dryPulls = 0;
            wantedFireSince = -1f;
            Feel("reloaded");
        }

        private int SafeAmmo()
        {
            try { return gun.AmmoCount(); } catch (Exception) { return -1; }
        }
    }
}
