/*
 * Records what the player does into takes. Once a frame, Sample stores the pelvis, head and hand
 * poses and the controller input for each live session. The per-frame avatar and seat watchers and
 * the outside hooks OnSpawn, OnGrip and OnFired append timed events. The manual session and Lesson
 * run the same code but keep their own clock, spawn and thing numbering and button latches, so
 * every hook visits both and writes only to one with an open take. Begin opens a take, and End or
 * Stop closes it. Save and Load turn a take into a versioned binary file, field by field in the
 * same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace ValvaRel.Bots
{
    /// <summary>
    /// A bot that does what you did.
    ///
    /// This watches every frame you are in the level, writing down where the body was,
    /// where the hands were, what you held and where it was, what you spawned, what you fired.
    /// </summary>
    public static class Clone
    {
        /// <summary>
        /// Minimum gap between stored frames in seconds. Sample schedules the next frame this far
        /// after the current one, so at most one frame per about 16.7 ms is kept, roughly sixty a
        /// second, however fast the game runs.
        /// </summary>
        const float Rate = 0.016666668f;

        /// <summary>
        /// Only the manual session counts here, so an open Lesson take does not make this true.
        /// </summary>
        public static bool Recording => manual.taking != null;
        /// <summary>
        /// Most recent manual take, set by Stop or read lazily from disk by Last.
        /// </summary>
        static Take last;

        /// <summary>
        /// Spawns before this time are not recorded.
        /// </summary>
        public static float SuppressUntil;
        /// <summary>
        /// Moves the cutoff to 1.5 s past the current time, so OnSpawn ignores anything spawned in
        /// that window in both sessions. Calling it again restarts the window from the new time
        /// rather than adding to it.
        /// </summary>
        public static void Suppress() => SuppressUntil = Time.time + 1.5f;

        /// <summary>
        /// Two sessions: everything the player does, and what the lesson puppet did.
        /// </summary>
        public class Session
        {
            /// <summary>
            /// The open take. Null means the session is not recording, and the sampler and every
            /// hook return early on null.
            /// </summary>
            public Take taking;
            /// <summary>
            /// Time.time when Begin ran, and every frame and event time is measured from it.
            /// </summary>
            public float startedAt;
            /// <summary>
            /// Take-relative time from which the next frame may be stored. Begin resets it to zero,
            /// so the first sample is stored at once.
            /// </summary>
            public float nextFrameAt;
            public bool On => taking != null;
            public float Now => Time.time - startedAt;
            /// <summary>
            /// Maps a spawned object's native pointer to its spawn number, so a later grab on that
            /// object can refer to it by number rather than by place.
            /// </summary>
            public readonly Dictionary<IntPtr, int> spawned = new();
            /// <summary>
            /// Maps pointers of things not spawned in this take to numbers given in order of first
            /// sight, starting at 0. OnGrip and WatchSeat share it, so one object keeps one number
            /// whether it was grabbed or sat in.
            /// </summary>
            public readonly Dictionary<IntPtr, int> things = new();
            /// <summary>
            /// Counter behind spawn numbers; the next accepted spawn takes its current value.
            /// </summary>
            public int spawns;
            /// <summary>
            /// Avatar last seen, so WatchAvatar adds an event only on a change.
            /// </summary>
            public string wearing = "";
            /// <summary>
            /// Pointer of the seat last seen, IntPtr.Zero when not seated. WatchSeat compares
            /// against it to notice getting in, getting out or switching seats.
            /// </summary>
            public IntPtr seat;
            /// <summary>
            /// Presses caught between stored frames, one per hand. Latch ORs into them on every
            /// update, and InputOf empties them when a frame is stored.
            /// </summary>
            public HandInput leftLatch;
            public HandInput rightLatch;
        }

        /// <summary>
        /// Everything the player does; reached through Start, Stop, Set and Last.
        /// </summary>
        static readonly Session manual = new();
        public static readonly Session Lesson = new();
        /// <summary>
        /// Update and the hooks visit the sessions in this order.
        /// </summary>
        static readonly Session[] sessions = { manual, Lesson };

        /// <summary>
        /// Save creates this directory if it is missing.
        /// </summary>
        static string Folder => AssetFiles.SaveFolder("clones");

        public static void Set(bool on)
        {
            // Both branches do nothing when there is nothing to change: Begin refuses while manual
            // is recording, and Stop returns when it is not.
            if (on) Start();
            else Stop();
        }

        // ------------------------------------------------------------------
        // What a take is made of
        // ------------------------------------------------------------------

        /// <summary>
        /// Between two presses of the same key a hand can open and close entirely,
        /// and the catching of it cannot be timed against a framerate.
        /// </summary>
        public struct HandInput
        {
            /// <summary>
            /// In a stored frame, true means the button is down now or was pressed at some point
            /// since the previous stored frame.
            /// </summary>
            public bool primary, secondary;
            /// <summary>
            /// Analog values exactly as read when the frame was stored, with no latching.
            /// </summary>
            public float index, middle, ring, pinky, thumb, grip, trigger;
            public Vector2 stick;
            public bool a, b, menu, click, pad;
            public Vector2 padAxis;
        }

        /// <summary>What was there in one frame.</summary>
        public struct Frame
        {
            public float t;               // seconds into the take

            public Vector3 pelvis;        // world position of the pelvis
            public Vector3 pelvisVelocity;// how fast it was moving
            public Vector3 pelvisSpin;    // how fast it was turning

            public Quaternion pelvisTurn; // which way the body pointed

            public Quaternion playspace;  // the room rotation beneath it all

            /// <summary>
            /// Head and hand poses are local to their parent transforms (see LocalOf), not world
            /// space.
            /// </summary>
            public Bot.Pose head, left, right;
            public HandInput leftIn, rightIn;

            /// <summary>
            /// Read from the controller rig itself rather than from either hand.
            /// </summary>
            public bool aPrimary, aSecondary;
            /// <summary>
            /// Crouch target and feet offset taken from the rig manager's remapHeptaRig.
            /// </summary>
            public float crouch, feet;
            /// <summary>
            /// World position of the controller rig's vrRoot.
            /// </summary>
            public Vector3 root;

            /// <summary>In a seat, and where the seat was.</summary>
            public bool seated;
            /// <summary>
            /// Meaningful only when seated is true. Save writes it only then, and Load leaves it at
            /// its default otherwise.
            /// </summary>
            public Bot.Pose seat;
        }

        /// <summary>
        /// Saved as its int value, so reordering these names would change what existing files mean.
        /// </summary>
        public enum Kind { Spawn, Grab, Release, Fire, Avatar, Seat }

        /// <summary>
        /// One timed thing done during a take; which fields are filled depends on kind.
        /// </summary>
        public class Event
        {
            public float t;
            public Kind kind;
            /// <summary>
            /// 0 for left and 1 for right on Grab, Release and Fire. On Seat, 1 means sat down and
            /// 0 means got out.
            /// </summary>
            public int hand;
            public int spawn = -1;         // which spawn of the take

            public string barcode = "";    // what to spawn
            public string name = "";       // thing name + "|" + grip name + "|" + thing number
            /// <summary>
            /// Where the grabbed, spawned or seated thing was. Avatar events store the avatar's
            /// local scale here instead.
            /// </summary>
            public Vector3 at;
            public Quaternion turn = Quaternion.identity;
            /// <summary>
            /// Seat events store the seat's index among the seats under the thing here.
            /// </summary>
            public int grip = -1;          // grip index within the spawned copy
        }

        /// <summary>One take: the body running and everything that was done to it.</summary>
        public class Take
        {
            /// <summary>
            /// The rig's centre of pressure, or 1.6 units straight below the head when there is
            /// none.
            /// </summary>
            public Vector3 startFeet;
            public float startYaw;
            public string avatar = "";
            public Vector3 avatarScale = Vector3.one;
            public string item = "";
            public string itemName = "";
            public string level = "";
            /// <summary>
            /// Eye height in world units: the avatar's eyeHeight times its world y scale, or 0 with
            /// no avatar.
            /// </summary>
            public float eyes;
            /// <summary>
            /// The time of the last frame stands for the duration, and an empty take is 0 long.
            /// </summary>
            public float Length => frames.Count > 0 ? frames[frames.Count - 1].t : 0;
            public List<Frame> frames = new();
            public List<Event> events = new();
        }

        // ------------------------------------------------------------------
        // Making a take
        // ------------------------------------------------------------------
        public static void Start()
        {
            // Begin refuses while already recording or when the player rig is not ready, and then
            // nothing is announced.
            if (!Begin(manual)) return;
            Spawnables.Notify("Clone recording: everything you do");
            Lab.Event("clone: recording");
        }

        public static bool Begin(Session s)
        {
            // Returns false without touching an open take, or while the player's physics rig, head
            // or rig manager is missing.
            if (s.taking != null) return false;
            if (Player.PhysicsRig == null || Player.Head == null || Player.RigManager == null) return false;

            var t = new Take();
            s.startedAt = Time.time;
            // Zero, so Sample stores the very first frame it reaches.
            s.nextFrameAt = 0;
            s.spawned.Clear();
            s.things.Clear();
            s.spawns = 0;
            // Cleared so that presses from before the take cannot leak into its first frame.
            s.leftLatch = s.rightLatch = default;
            s.seat = IntPtr.Zero;

            var rig = Player.PhysicsRig;
            // Example: a head at y 1.7 with no centre of pressure gives start feet at y 0.1.
            t.startFeet = rig.centerOfPressure != null
                ? rig.centerOfPressure.position
                : Player.Head.position - Vector3.up * 1.6f;
            t.startYaw = Recorder.Yaw(Player.Head.forward);

            // The rest of the body, and the height it was built at.
            t.avatar = BotRig.AvatarOf(Player.RigManager);
            var wornAt = Player.RigManager.avatar;
            t.avatarScale = wornAt != null ? wornAt.transform.localScale : Vector3.one;
            t.eyes = wornAt != null ? wornAt.eyeHeight * wornAt.transform.lossyScale.y : 0;

            // Seeding wearing with the starting avatar keeps WatchAvatar from logging it as a
            // change on the first sample.
            s.wearing = t.avatar;
            // Set last, because the session only counts as recording once taking is non-null.
            s.taking = t;
            return true;
        }

        public static Take End(Session s)
        {
            // Hands back the closed take, or null if none was open. Unlike Stop, nothing is saved
            // or announced.
            var done = s.taking;
            s.taking = null;
            return done;
        }

        public static void Stop()
        {
            if (manual.taking == null) return;
            // Kept in memory so Last returns it without reading the file back.
            last = manual.taking;
            manual.taking = null;

            Spawnables.Notify($"Clone recorded: {last.Length:0} s, {last.events.Count} things done");
            Lab.Event($"clone: recorded {last.Length:0.0} s, {last.frames.Count} frames, {last.events.Count} events");

            // Written twice. clone_last.bin is overwritten each time and is what Last reads, while
            // the second name carries the local time to the second, so earlier takes stay on disk.
            // A failure is logged, not thrown, and if the first write fails the second is not
            // tried.
            try
            {
                Save(last, Path.Combine(Folder, "clone_last.bin"));
                Save(last, Path.Combine(Folder, $"clone_{DateTime.Now:yyyyMMdd_HHmmss}.bin"));
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the clone could not be saved: " + e.Message); }
        }

        public static Take Last
        {
            get
            {
                // The file is read only while nothing is in memory. A missing or unreadable file
                // leaves the value null, and the read is tried again on the next get.
                if (last == null)
                {
                    try
                    {
                        var f = Path.Combine(Folder, "clone_last.bin");
                        if (File.Exists(f)) last = Load(f);
                    }
                    catch (Exception e) { MelonLogger.Warning("Bot Player: the clone could not be read: " + e.Message); }
                }
                return last;
            }
        }

        // ------------------------------------------------------------------
        // Watching, once a frame
        // ------------------------------------------------------------------

        /// <summary>
        /// Every live recording, each one kept separate.
        /// </summary>
        public static void Update()
        {
            // Must be called once per game frame for anything to be sampled. Each session samples
            // on its own clock.
            foreach (var s in sessions) Sample(s);
        }

        static void Sample(Session s)
        {
            var take = s.taking;
            if (take == null) return;

            // Avatar and seat are checked on every update, before the frame gate, so their event
            // times are not rounded to frame slots.
            WatchAvatar(s);
            WatchSeat(s);

            var controller = Player.ControllerRig;
            if (controller != null && controller.leftController != null && controller.rightController != null)
            {
                // Latching also runs on every update, so a press and release that both fall
                // between two stored frames still show in the next one.
                Latch(ref s.leftLatch, controller.leftController);
                Latch(ref s.rightLatch, controller.rightController);
            }

            var now = Time.time - s.startedAt;
            // Example: after a frame at 0.010 s the next is due at 0.0267. An update at 0.020 is
            // skipped, and one at 0.030 stores a frame and sets the next to 0.0467.
            if (now < s.nextFrameAt) return;
            // Scheduled from now rather than from the missed slot, so a slow update never produces
            // a burst of catch-up frames.
            s.nextFrameAt = now + Rate;

            var rigManager = Player.RigManager;
            var physics = Player.PhysicsRig;
            // A missing rig part or pelvis body skips this slot with no frame, leaving a gap in
            // the take.
            if (controller == null || physics == null || rigManager == null || controller.vrRoot == null) return;

            var pelvis = physics.m_pelvis != null ? physics.m_pelvis.GetComponent<Rigidbody>() : null;
            if (pelvis == null) return;

            var frame = new Frame
            {
                t = now,
                pelvis = pelvis.position,
                pelvisTurn = pelvis.rotation,
                pelvisVelocity = pelvis.velocity,
                pelvisSpin = pelvis.angularVelocity,
                playspace = controller.vrRoot.rotation,

                head = LocalOf(controller.headset),
                left = LocalOf(controller.leftController.transform),
                right = LocalOf(controller.rightController.transform),

                leftIn = InputOf(controller.leftController, ref s.leftLatch),
                rightIn = InputOf(controller.rightController, ref s.rightLatch),
                aPrimary = controller._primaryAButton,
                aSecondary = controller._secondaryAButton,

                crouch = rigManager.remapHeptaRig._crouchTarget,
                feet = rigManager.remapHeptaRig._feetOffset,
                root = controller.vrRoot.position,
            };

            var seat = rigManager.activeSeat;
            if (seat != null)
            {
                frame.seated = true;
                // The seat pose is world space via Bot.Pose.Of, unlike the local head and hand
                // poses.
                frame.seat = Bot.Pose.Of(seat.transform);
            }

            take.frames.Add(frame);
        }

        /// <summary>
        /// Position and rotation relative to the parent transform.
        /// </summary>
        static Bot.Pose LocalOf(Transform t) => new(t.localPosition, t.localRotation);

        /// <summary>
        /// Which buttons were pressed since the last sample, separately from which are down.
        /// </summary>
        static void Latch(ref HandInput latch, BaseController c)
        {
            // OR only ever sets a flag, so it stays true until InputOf clears it.
            latch.primary |= c._primaryInteractionButton;
            latch.secondary |= c._secondaryInteractionButton;
            latch.a |= c._aButton;
            latch.b |= c._bButton;
            latch.menu |= c._menuTap;
            latch.click |= c._thumbstick;
            latch.pad |= c._touchPad;
        }

        static HandInput InputOf(BaseController c, ref HandInput latch)
        {
            // Copied before clearing, so this frame sees the caught presses and the next frame
            // starts from none.
            var slow = latch;
            latch = default;

            // Each button is true if down now or latched since the last frame. Example: a trigger
            // click that happens entirely between two frames still gives primary true in the next
            // frame, while trigger is just the current axis reading.
            return new HandInput
            {
                a = c._aButton || slow.a,
                b = c._bButton || slow.b,
                menu = c._menuTap || slow.menu,
                click = c._thumbstick || slow.click,
                pad = c._touchPad || slow.pad,
                padAxis = c._touchPadAxis,
                index = c._processedIndex,
                middle = c._processedMiddle,
                ring = c._processedRing,
                pinky = c._processedPinky,
                thumb = c._processedThumb,
                grip = c._solvedGrip,
                trigger = c._primaryAxis,
                primary = c._primaryInteractionButton || slow.primary,
                secondary = c._secondaryInteractionButton || slow.secondary,
                stick = c._thumbstickAxis,
            };
        }

        /// <summary>
        /// A body that was recorded in a seat is put back in one, so getting in and out
        /// is recorded along with the thing the seat belongs to.
        /// </summary>
        static void WatchSeat(Session s)
        {
            // Exceptions from the game objects are swallowed, so a failed seat check never stops
            // the sampling that follows.
            try
            {
                var rm = Player.RigManager;
                var seat = rm != null ? rm.activeSeat : null;
                var p = seat != null ? seat.Pointer : IntPtr.Zero;
                // Pointers are compared, so staying in one seat adds nothing, and moving straight
                // from one seat to another adds a single sit-down event.
                if (p == s.seat) return;
                s.seat = p;

                var e = new Event
                {
                    t = Time.time - s.startedAt,
                    kind = Kind.Seat,
                    hand = seat != null ? 1 : 0,
                };
                if (seat != null)
                {
                    var poolee = seat.GetComponentInParent<Poolee>();
                    // The thing is the pooled object holding the seat, or the scene root when the
                    // seat is not pooled.
                    var part = poolee != null ? poolee.transform : seat.transform.root;
                    e.barcode = poolee != null && poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode.ID : "";
                    var partPtr = poolee != null ? poolee.Pointer : part.Pointer;
                    // Numbers come from the map OnGrip also uses, so something first grabbed and
                    // then sat in keeps one number.
                    if (!s.things.TryGetValue(partPtr, out var n)) { n = s.things.Count; s.things[partPtr] = n; }
                    // The grip field is left empty, so GripName returns null while ThingNumber
                    // still finds n. Example: a part named Car numbered 2 gives Car||2.
                    e.name = part.name + "||" + n;
                    e.at = part.position;
                    e.turn = part.rotation;

                    // The seat's index among every seat under the part, inactive ones included;
                    // grip stays -1 if it is not found.
                    var seats = (Il2CppSLZ.Marrow.Seat[])part.GetComponentsInChildren<Il2CppSLZ.Marrow.Seat>(true);
                    for (int i = 0; i < seats.Length; i++) if (seats[i] == seat) e.grip = i;
                }
                s.taking.events.Add(e);
                Lab.Event((s == Lesson ? "lesson" : "clone") + ": you " + (seat != null ? "sat down in the " + ThingName(e) : "got out"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Recorded as it changes rather than once up front.
        /// </summary>
        static void WatchAvatar(Session s)
        {
            var rm = Player.RigManager;
            if (rm == null || rm.avatar == null) return;
            var now = BotRig.AvatarOf(rm);
            // Empty names and the avatar already seen are ignored, so wearing is never set to an
            // empty value.
            if (string.IsNullOrEmpty(now) || now == s.wearing) return;

            s.wearing = now;
            // The barcode holds the avatar and at holds its local scale, the same pair Begin
            // stores in the take for the start.
            s.taking.events.Add(new Event
            {
                t = Time.time - s.startedAt,
                kind = Kind.Avatar,
                barcode = now,
                at = rm.avatar.transform.localScale,
            });
            Lab.Event("clone: avatar " + now);
        }

        /// <summary>
        /// Whether a barcode or name belongs to a player body, which is never recorded as a prop.
        /// </summary>
        public static bool IsBody(string barcode, string name)
        {
            // Null counts as empty, so two nulls give false. The match is case-insensitive and may
            // be anywhere in either string.
            var b = barcode ?? "";
            var n = name ?? "";
            return b.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("RigManager", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void OnSpawn(Poolee poolee)
        {
            // Called for each pooled spawn; every session with an open take may record it on its
            // own numbering.
            foreach (var s in sessions) OnSpawn(s, poolee);
        }

        static void OnSpawn(Session s, Poolee poolee)
        {
            var take = s.taking;
            // One suppression window applies to both sessions at once.
            if (take == null || poolee == null || Time.time < SuppressUntil) return;
            try
            {
                if (poolee.SpawnableCrate == null) return;      // could not have been re-spawned
                var obj = poolee.gameObject;
                // Player bodies, anything with a RigManager under it, and things with no Rigidbody
                // among their active children are skipped.
                if (IsBody(poolee.SpawnableCrate.Barcode.ID, obj.name)) return;
                if (obj.GetComponentInChildren<RigManager>(true) != null) return;
                if (obj.GetComponentInChildren<Rigidbody>() == null) return;

                // What is fired is not spawned: the bullet is what a gun is already told to
                // make, and effects come along with it.
                var name = obj.name.ToLowerInvariant();
                if (name.Contains("cartridge") || name.Contains("casing") || name.Contains("shell") || name.Contains("bullet")) return;
                if (name.StartsWith("vfx", StringComparison.Ordinal) || name.Contains("muzzle") || name.Contains("flare") || name.Contains("decal") || name.Contains("blood") || name.Contains("impact")) return;

                // The spawn tool and magazines are not recorded as spawns.
                if (name.Contains("spawn_gun") || name.Contains("spawngun") || name.Contains("nimbus")
                    || obj.GetComponentInChildren<Magazine>() != null) return;

                // Only objects that pass every filter take a number, so spawn numbers run 0, 1, 2
                // without gaps.
                int n = s.spawns++;
                // Keyed by pointer, so a later grab on this object is named by this number.
                s.spawned[poolee.Pointer] = n;

                take.events.Add(new Event
                {
                    t = Time.time - s.startedAt,
                    kind = Kind.Spawn,
                    spawn = n,
                    barcode = poolee.SpawnableCrate.Barcode.ID,
                    name = obj.name,
                    at = obj.transform.position,
                    turn = obj.transform.rotation,
                });
                if (s == manual) Lab.Event("clone: spawn " + obj.name);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Not every grip on a thing goes onto the same part of it, so which grip was
        /// taken is recorded as well as the thing.
        /// </summary>
        public static void OnGrip(Grip grip, Hand hand, bool on)
        {
            foreach (var s in sessions) OnGrip(s, grip, hand, on);
        }

        static void OnGrip(Session s, Grip grip, Hand hand, bool on)
        {
            var take = s.taking;
            var clock = s.startedAt;
            if (take == null || grip == null || hand == null) return;
            // Any hand other than the player's left or right is ignored.
            int h = hand == Player.LeftHand ? 0 : hand == Player.RightHand ? 1 : -1;
            if (h < 0) return;

            if (!on)
            {
                // A Release carries only the hand. It is added before any of the filters below, so
                // it is recorded even when the grab it ends was filtered out.
                take.events.Add(new Event { t = Time.time - clock, kind = Kind.Release, hand = h });
                return;
            }

            try
            {
                // Grips on a body are not recorded.
                if (grip.GetComponentInParent<RigManager>() != null) return;

                var poolee = grip.GetComponentInParent<Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null
                    && IsBody(poolee.SpawnableCrate.Barcode.ID, poolee.gameObject.name)) return;

                // The grip index comes from GripIndex, counted among every grip under the thing's
                // entity.
                var e = new Event { t = Time.time - clock, kind = Kind.Grab, hand = h, grip = GripIndex(grip) };
                // A thing spawned in this take is named by spawn number. Its name then starts with
                // a bar, so ThingName gives an empty string and GripName gives the grip.
                if (poolee != null && s.spawned.TryGetValue(poolee.Pointer, out var n))
                {
                    e.spawn = n;
                    e.name = "|" + grip.name;
                }
                else
                {
                    // Something the player did not spawn: remembered by where it is in the level.
                    var part = poolee != null ? poolee.transform : grip.transform.root;
                    e.barcode = poolee != null && poolee.SpawnableCrate != null ? poolee.SpawnableCrate.Barcode.ID : "";
                    // Two guns of the same model are two things, not one, so they are numbered apart.
                    var partPtr = poolee != null ? poolee.Pointer : part.Pointer;
                    if (!s.things.TryGetValue(partPtr, out var thingNumber))
                    {
                        thingNumber = s.things.Count;
                        s.things[partPtr] = thingNumber;
                    }
                    // Example: the third new thing, Pistol, grabbed at Handle, gets number 2 and
                    // the name Pistol|Handle|2.
                    e.name = part.name + "|" + grip.name + "|" + thingNumber;
                    e.at = part.position;
                    e.turn = part.rotation;
                    e.spawn = -1;
                }

                // This check runs after the event is built but before it is added. It tests the
                // pooled object's name if there is one and otherwise the grip's own name,
                // upper-cased, so any casing matches.
                var gripName = (poolee != null ? poolee.gameObject.name : grip.name).ToUpperInvariant();
                // Spawn points and the spawn tool are not recorded.
                if (gripName.Contains("SPAWN")) return;
                if (gripName.Contains("NIMBUS")) return;

                take.events.Add(e);
            }
            catch (Exception) { }
        }

        public static void OnFired(Gun gun)
        {
            if (gun == null || gun.triggerGrip == null || gun.triggerGrip.attachedHands == null) return;
            // The left hand is checked first, so a trigger grip held by both player hands counts
            // as left. A shot from a trigger grip with no player hand on it is not recorded.
            int h = gun.triggerGrip.attachedHands.Contains(Player.LeftHand) ? 0
                  : gun.triggerGrip.attachedHands.Contains(Player.RightHand) ? 1 : -1;
            if (h < 0) return;

            // One Fire event goes into every open take.
            foreach (var s in sessions)
            {
                if (s.taking == null) continue;
                s.taking.events.Add(new Event
                {
                    t = Time.time - s.startedAt,
                    kind = Kind.Fire,
                    hand = h,
                });
            }
        }

        public static string ThingName(Event e)
        {
            // The text before the first bar, or the whole name when there is none. Spawned things
            // grabbed in the take give an empty string here.
            var n = e.name ?? "";
            int bar = n.IndexOf('|');
            return bar < 0 ? n : n.Substring(0, bar);
        }

        public static string GripName(Event e)
        {
            // The second field, or null when it is missing or empty. Example: Car||2 gives null.
            var parts = (e.name ?? "").Split('|');
            return parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null;
        }

        public static int ThingNumber(Event e)
        {
            // The third field parsed as an int, or -1 when it is missing or not a number.
            var parts = (e.name ?? "").Split('|');
            return parts.Length > 2 && int.TryParse(parts[2], out var n) ? n : -1;
        }

        public static int GripIndex(Grip grip)
        {
            // Searches the same list GripsOf returns, so an index taken here can be looked up
            // there; -1 when the grip is not in that list.
            var part = ((Component)grip).transform;
            var grips = GripsOf(part);
            for (int i = 0; i < grips.Length; i++) if (grips[i] == grip) return i;
            return -1;
        }

        public static Grip[] GripsOf(Transform part)
        {
            // Gathers from the MarrowEntity above the part, or from the scene root when there is
            // none, with inactive grips included.
            var entity = part.GetComponentInParent<MarrowEntity>();
            Component under = entity != null ? (Component)entity : part.root;
            return (Grip[])under.GetComponentsInChildren<Grip>(true);
        }

        // ------------------------------------------------------------------
        // Saving
        // ------------------------------------------------------------------
        public static void Save(Take take, string file)
        {
            // Missing folders are made first, and File.Create replaces any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using var w = new BinaryWriter(File.Create(file));

            // Load branches on this number, so every field must be read back in the order written
            // here, and a new field needs a higher version and a matching check in Load.
            w.Write(4);                 // version
            V(w, take.startFeet); w.Write(take.startYaw);

            w.Write(take.avatar ?? ""); V(w, take.avatarScale);
            w.Write(take.item ?? ""); w.Write(take.itemName ?? ""); w.Write(take.level ?? ""); w.Write(take.eyes);

            w.Write(take.frames.Count);
            foreach (var f in take.frames)
            {
                w.Write(f.t);
                V(w, f.pelvis); V(w, f.pelvisVelocity); V(w, f.pelvisSpin);
                Q(w, f.pelvisTurn); Q(w, f.playspace);
                P(w, f.head); P(w, f.left); P(w, f.right);
                H(w, f.leftIn); H(w, f.rightIn);
                w.Write(f.aPrimary); w.Write(f.aSecondary);
                w.Write(f.crouch); w.Write(f.feet);

                V(w, f.root);
                // The seat pose follows only when seated is true, so frames are not all the same
                // length on disk.
                w.Write(f.seated);
                if (f.seated) P(w, f.seat);
            }

            w.Write(take.events.Count);
            foreach (var e in take.events)
            {
                w.Write(e.t);
                w.Write((int)e.kind);
                w.Write(e.hand);
                w.Write(e.spawn);
                // Strings are written length-prefixed, and null is written as empty.
                w.Write(e.barcode ?? "");
                w.Write(e.name ?? "");
                V(w, e.at); Q(w, e.turn);
                w.Write(e.grip);
            }
        }

        public static Take Load(string file)
        {
            using var r = new BinaryReader(File.OpenRead(file));
            // Fields a version lacks keep their defaults: avatar empty and scale one before
            // version 2, item, itemName, level and eyes before 3, and root and seat before 4.
            int version = r.ReadInt32();
            var t = new Take { startFeet = V(r), startYaw = r.ReadSingle() };
            if (version >= 2) { t.avatar = r.ReadString(); t.avatarScale = V(r); }
            if (version >= 3) { t.item = r.ReadString(); t.itemName = r.ReadString(); t.level = r.ReadString(); t.eyes = r.ReadSingle(); }

            int frames = r.ReadInt32();
            for (int i = 0; i < frames; i++)
            {
                var f = new Frame { t = r.ReadSingle() };
                f.pelvis = V(r); f.pelvisVelocity = V(r); f.pelvisSpin = V(r);
                f.pelvisTurn = Q(r); f.playspace = Q(r);
                f.head = P(r); f.left = P(r); f.right = P(r);
                // Hand input needs the version too, because the a, b, menu, click and pad buttons
                // and the pad axis are only present from version 3.
                f.leftIn = H(r, version); f.rightIn = H(r, version);
                f.aPrimary = r.ReadBoolean(); f.aSecondary = r.ReadBoolean();
                f.crouch = r.ReadSingle(); f.feet = r.ReadSingle();
                if (version >= 4)
                {
                    f.root = V(r);
                    f.seated = r.ReadBoolean();
                    if (f.seated) f.seat = P(r);
                }
                t.frames.Add(f);
            }

            int events = r.ReadInt32();
            for (int i = 0; i < events; i++)
            {
                // Initializers run in the order written, which matches the write order of t, kind,
                // hand and spawn.
                var e = new Event { t = r.ReadSingle(), kind = (Kind)r.ReadInt32(), hand = r.ReadInt32(), spawn = r.ReadInt32() };
                e.barcode = r.ReadString(); e.name = r.ReadString();
                e.at = V(r); e.turn = Q(r);
                e.grip = r.ReadInt32();
                t.events.Add(e);
            }
            return t;
        }

        /// <summary>
        /// Vectors and quaternions are plain floats in x, y, z and then w order, matching the
        /// readers below.
        /// </summary>
        static void V(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static void Q(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        static void P(BinaryWriter w, Bot.Pose p) { V(w, p.position); Q(w, p.rotation); }

        /// <summary>
        /// Always writes the full hand; the reader below also accepts the shorter hands of files
        /// older than version 3.
        /// </summary>
        static void H(BinaryWriter w, HandInput h)
        {
            w.Write(h.index); w.Write(h.middle); w.Write(h.ring); w.Write(h.pinky);
            w.Write(h.thumb); w.Write(h.grip); w.Write(h.trigger);
            w.Write(h.primary); w.Write(h.secondary);
            w.Write(h.stick.x); w.Write(h.stick.y);
            w.Write(h.a); w.Write(h.b); w.Write(h.menu); w.Write(h.click); w.Write(h.pad);
            w.Write(h.padAxis.x); w.Write(h.padAxis.y);
        }

        static Vector3 V(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Quaternion Q(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Bot.Pose P(BinaryReader r) => new(V(r), Q(r));

        static HandInput H(BinaryReader r, int version)
        {
            var h = new HandInput
            {
                index = r.ReadSingle(), middle = r.ReadSingle(), ring = r.ReadSingle(), pinky = r.ReadSingle(),
                thumb = r.ReadSingle(), grip = r.ReadSingle(), trigger = r.ReadSingle(),
                primary = r.ReadBoolean(), secondary = r.ReadBoolean(),
                stick = new Vector2(r.ReadSingle(), r.ReadSingle()),
            };
            if (version >= 3)
            {
                h.a = r.ReadBoolean(); h.b = r.ReadBoolean(); h.menu = r.ReadBoolean();
                h.click = r.ReadBoolean(); h.pad = r.ReadBoolean();
                h.padAxis = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            return h;
        }
    }
}
