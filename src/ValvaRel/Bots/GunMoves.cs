using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// How the bot holds its gun, how it reloads and how it punches, learned by
    /// watching the player. A hold or a reload is kept per gun model, with each hand
    /// taken relative to the head, so it holds wherever the player is standing.
    /// </summary>
    public static class GunMoves
    {
        private static Store store;
        private static readonly List<(float t, Action undo)> learned = new();

        public static bool Teaching;

        private static void Learned(Action undo)
        {
            learned.Add((Time.time, undo));
            // Keeps only the last 200 lessons undoable; older ones stay learned for good.
            if (learned.Count > 200) learned.RemoveAt(0);
        }

        /// <summary>
        /// Undo every lesson learned since a time. Returns how many were forgotten.
        /// </summary>
        public static int ForgetSince(float since)
        {
            int count = 0;
            // Walks back from the newest lesson and stops at the first one older than since; this
            // relies on learned being in time order, which Learned keeps by appending Time.time.
            for (int i = learned.Count - 1; i >= 0 && learned[i].t >= since; i--)
            {
                // A failing undo is swallowed so one bad lesson cannot stop the rest from being
                // forgotten.
                try { learned[i].undo(); }
                catch (System.Exception) { }
                learned.RemoveAt(i);
                count++;
            }
            // Forgetting is written to disk at once rather than left to the ten-second save.
            if (count > 0) { dirty = true; Save(); }
            return count;
        }

        private static string File => Path.Combine(AssetFiles.SaveFolder(""), "gunmoves.json");
        private static Store Data
        {
            get
            {
                // Loads lazily on first use; a missing or unreadable file, or a JSON null, leaves
                // an empty store rather than null.
                if (store != null) return store;
                store = new Store();
                try
                {
                    if (System.IO.File.Exists(File))
                        store = JsonSerializer.Deserialize<Store>(System.IO.File.ReadAllText(File)) ?? new Store();
                }
                catch (Exception e) { MelonLogger.Warning("Bot Player: the gun moves could not be read: " + e.Message); }
                return store;
            }
        }
        private static bool dirty;
        private static float savedAt;
        public static void Save()
        {
            // Nothing is written until the store has been loaded and changed.
            if (!dirty || store == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, JsonSerializer.Serialize(store));
                // savedAt is only set on success, so a failed save is retried by Update after
                // another ten seconds.
                dirty = false; savedAt = Time.time;
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the gun moves could not be saved: " + e.Message); }
        }

        // ===================================================================== keys

        /// <summary>
        /// The key a gun's lessons are kept under: the barcode of the crate it was
        /// spawned from, or "long" / "pistol" when it has none.
        /// </summary>
        public static string KeyOf(Gun gun, bool twoHanded)
        {
            try
            {
                var poolee = gun.GetComponentInParent<Poolee>();
                if (poolee != null && poolee.SpawnableCrate != null)
                {
                    string barcode = poolee.SpawnableCrate.Barcode.ID;
                    NoteKind(barcode, gun);
                    return barcode;
                }
            }
            catch (Exception) { }
            // Guns with no crate share one of two generic keys, split only by whether the second
            // hand is on.
            return twoHanded ? "long" : "pistol";
        }

        /// <summary>
        /// A gun's kind, from its geometry: the distance from the trigger grip to the
        /// muzzle decides whether it is a pistol, an smg or a long gun.
        /// </summary>
        public static string KindOf(Gun gun)
        {
            // A gun whose grip or muzzle cannot be read counts as 0.2 m, a pistol under the
            // default thresholds.
            float reach = 0.2f;
            try
            {
                if (gun.triggerGrip != null && gun.firePointTransform != null)
                    reach = (gun.firePointTransform.position - gun.triggerGrip.transform.position).magnitude;
            }
            catch (Exception) { }
            // With the defaults, under 0.30 m is a pistol, 0.30 to 0.46 m an smg, 0.46 m or more a
            // long gun.
            if (reach < Tuning.F("gun.kind.smg", 0.30f)) return "pistol";
            return reach < Tuning.F("gun.kind.long", 0.46f) ? "smg" : "long";
        }

        private static void NoteKind(string barcode, Gun gun)
        {
            if (Data.kinds == null) Data.kinds = new();
            // A barcode's kind is worked out once and never revised.
            if (Data.kinds.ContainsKey(barcode)) return;
            string kind = KindOf(gun);
            Data.kinds[barcode] = kind; dirty = true;
            float reach = gun.triggerGrip != null && gun.firePointTransform != null
                ? (gun.firePointTransform.position - gun.triggerGrip.transform.position).magnitude : 0f;
            Lab.Event("gun kind: " + gun.name + " is a " + kind + " (" + reach.ToString("0.00") + " m from handle to muzzle)");
        }

        private static float scannedAt = -100f;
        /// <summary>
        /// File every gun in the world by kind (at most every 15 seconds), so a lesson
        /// earned on one model can serve the other models of its kind.
        /// </summary>
        private static void ScanGuns()
        {
            // FindObjectsOfType walks the whole scene, so it runs at most every 15 seconds.
            if (Time.time - scannedAt < 15f) return;
            scannedAt = Time.time;
            try
            {
                foreach (var gun in UnityEngine.Object.FindObjectsOfType<Gun>())
                {
                    if (gun == null || gun.triggerGrip == null) continue;
                    // Called only for its side effect of noting the kind; the two-handed flag does
                    // not matter for guns with a crate.
                    KeyOf(gun, false);
                }
            }
            catch (Exception) { }
        }

        private static GunRecord OfItsKind(string key, Func<GunRecord, int> worth)
        {
            ScanGuns();
            if (Data.kinds == null || !Data.kinds.TryGetValue(key, out string kind)) return null;
            GunRecord best = null; int bestN = 0;
            foreach (var pair in Data.guns)
            {
                // Skips the gun itself and any barcode of unknown or different kind.
                if (pair.Key == key || !Data.kinds.TryGetValue(pair.Key, out string k) || k != kind) continue;
                int n = worth(pair.Value);
                // Ties keep the first found, and a record worth zero is never chosen, so null
                // means no usable lesson.
                if (n > bestN) { bestN = n; best = pair.Value; }
            }
            return best;
        }

        private static GunRecord Record(string key)
        {
            if (!Data.guns.TryGetValue(key, out var record)) Data.guns[key] = record = new GunRecord();
            return record;
        }

        // ===================================================================== using

        /// <summary>
        /// A moment's own samples, with enough of them to mean anything - under
        /// <paramref name="least"/> the bot holds as built.
        /// </summary>
        public static Hold Own(string key, bool aimed, int least = 15)
        {
            if (!Data.guns.TryGetValue(key, out var record)) return null;
            var h = aimed ? record.aim : record.low;
            return h != null && h.n >= least ? h : null;
        }

        /// <summary>
        /// A hold, worth holding by: enough samples, and - when the gun is held in two
        /// hands - the second hand's grip among them too.
        /// </summary>
        public static Hold Held(string key, bool twoHanded, bool aimed, int least = 15)
        {
            Hold hold = null;
            if (Data.guns.TryGetValue(key, out var record))
                hold = aimed ? record.aim : record.low;
            // Another model's hold is used only when this gun's own is missing or too thin.
            if (hold == null || hold.n < least)
            {
                // One model's lesson serves the others - same rule as reloads.
                var kind = OfItsKind(key, g => (aimed ? g.aim : g.low)?.n ?? 0);
                var h2 = kind != null ? (aimed ? kind.aim : kind.low) : null;
                if (h2 != null && h2.n >= least) hold = h2;
            }
            if (hold == null || hold.n < least) return null;
            // A two-handed gun needs a learned left grip; a one-handed hold without one is refused
            // rather than guessed.
            return twoHanded && hold.left == null ? null : hold;
        }

        public static Reload ReloadFor(string key, bool twoHanded)
        {
            List<Reload> list = null;
            if (Data.guns.TryGetValue(key, out var record) && record.reloads.Count > 0) list = record.reloads;
            else
            {
                // A gun that has never been reloaded uses a reload learned on another of
                // the same kind: a reload is about getting a magazine in, and carries.
                var kind = OfItsKind(key, g => g.reloads.Count);
                if (kind != null && kind.reloads.Count > 0) list = kind.reloads;
            }
            // A reload is picked at random among those on record, so the bot does not repeat one
            // exactly.
            return list == null ? null : list[UnityEngine.Random.Range(0, list.Count)];
        }

        /// <summary>
        /// The punches on record for a fist, coming or going.
        /// </summary>
        public static Punch PunchFor(bool right)
        {
            var found = new List<Punch>();
            foreach (var p in Data.punches ?? new List<Punch>())
                if (p.right == right && p.frames.Count > 3) found.Add(p);
            return found.Count > 0 ? found[UnityEngine.Random.Range(0, found.Count)] : null;
        }

        private static readonly List<Moment> moments = new();
        private static bool punchRight;
        private static float momentAt;
        private static void WatchFists(OpenControllerRig controls)
        {
            float now = Time.time;
            // Samples the fists at most 60 times a second, whatever the frame rate.
            if (now - momentAt < 1f / 60f) return;
            momentAt = now;
            var at = controls.vrRoot;
            var m = new Moment
            {
                t = now,
                head = Local(at, controls.headset),
                right = Local(at, controls.rightController.transform),
                left = Local(at, controls.leftController.transform),
            };
            moments.Add(m);
            while (moments.Count > 0 && now - moments[0].t > 1f) moments.RemoveAt(0);
            // The speed below needs two moments, and a punch some frames before its peak.
            if (moments.Count < 3) return;

            // A punch is a fist moving at speed, forward from its own head
            // - and not the hand holding something.
            var last = moments[moments.Count - 2];
            float dt = Mathf.Max(m.t - last.t, 0.001f);
            var fwd = m.head.rotation * Vector3.forward;
            // A new peak is looked for only when none is pending and half a second has passed
            // since the last punch.
            if (punchPeak < 0f && now - PlayerPunchedAt > 0.5f)
                foreach (bool right in new[] { true, false })
                {
                    var h = right ? Player.RightHand : Player.LeftHand;
                    // A hand holding anything is not punching.
                    if (h == null || h.m_CurrentAttachedGO != null) continue;
                    var v = ((right ? m.right : m.left).position - (right ? last.right : last.left).position) / dt;
                    // With the defaults a fist must move above 3 m/s overall and above 1.8 m/s
                    // along the head's facing.
                    if (v.magnitude > Tuning.F("teach.punch.speed", 3f)
                        && Vector3.Dot(v, fwd) > Tuning.F("teach.punch.forward", 1.8f))
                    {
                        punchPeak = now; punchRight = right;
                        break;
                    }
                }
            // Waits 0.3 s after the peak so the frames cover 0.3 s either side of it.
            if (punchPeak > 0 && now - punchPeak > 0.3f)
            {
                var p = new Punch { right = punchRight };
                float from = punchPeak - 0.3f;
                foreach (var mm in moments)
                {
                    if (mm.t < from) continue;
                    // Measured from the head at THAT moment, not the present one -
                    // head movement during the punch must not bend the arm taken
                    // back afterwards.
                    var inv = mm.head.Inverse();
                    p.frames.Add(new ReloadFrame { t = mm.t - from, right = P(inv * mm.right), left = P(inv * mm.left) });
                }
                // The fist slots hold authored throws now, so the punches learned by
                // watching are forgotten.
                if (Data.punches != null && Data.punches.Count > 0)
                {
                    Data.punches.Clear();
                    Lab.Event("teach: the punches learned by watching are forgotten (its punches are the Punch slots now)");
                }
                int n = p.frames.Count; _ = n;
                // Clears the peak so the next punch can be found, and stamps the time that gates
                // the half-second wait.
                PlayerPunchedAt = punchPeak; punchPeak = -1f;
            }
        }
        private static float punchPeak = -1f;

        /// <summary>Aimed moments the bot has watched.</summary>
        public static int AimMoments()
        {
            int n = 0;
            foreach (var record in Data.guns.Values) n += record.aim?.n ?? 0;
            return n;
        }
        public static float PlayerPunchedAt = -10f;
        public static void ForgetGun(string barcode, bool reloads, bool holds)
        {
            if (!Data.guns.TryGetValue(barcode, out var record)) return;
            if (reloads) record.reloads.Clear();
            if (holds) record.aim = record.low = null;
            dirty = true; Save();
        }

        /// <summary>
        /// Forget everything learned, start from an empty store and stop teaching.
        /// </summary>
        public static void Reset() { store = new Store(); learned.Clear(); dirty = false; Teaching = false; }

        /// <summary>
        /// What teaching has amounted to, so far: how many guns have an aimed hold of their
        /// own, and how many reloads there are on record.
        /// </summary>
        public static void Lessons(out int guns, out int reloads, out int punches)
        {
            guns = reloads = 0;
            foreach (var pair in Data.guns)
            {
                if (pair.Key == "long" || pair.Key == "pistol") continue;
                // A gun counts once its aimed hold has 20 moments or more.
                if (pair.Value.aim != null && pair.Value.aim.n >= 20) guns++;
                reloads += pair.Value.reloads.Count;
            }
            punches = Data.punches?.Count ?? 0;
        }

        public static string Summary()
        {
            int aim = 0, low = 0, reloads = 0;
            foreach (var pair in Data.guns)
            {
                if (pair.Key == "long" || pair.Key == "pistol") continue;
                aim += pair.Value.aim?.n ?? 0; low += pair.Value.low?.n ?? 0; reloads += pair.Value.reloads.Count;
            }
            return "watched " + aim + " moments aiming, " + low + " holding low, "
                 + reloads + " reloads, " + (Data.punches?.Count ?? 0) + " punches, "
                 + PlayerWatch.Imitated + " choices of yours";
        }

        // ===================================================================== watching

        private static float sampleAt;

        /// <summary>
        /// Saves now and then, and while teaching watches the player's fists and the gun
        /// in their hand: a reload is followed from the moment the magazine leaves, and
        /// otherwise the hold is sampled ten times a second, aimed or held low.
        /// </summary>
        public static void Update()
        {
            // Saves at most every ten seconds while teaching, not on every sample.
            if (store != null && dirty && Time.time - savedAt > 10f) Save();
            if (!Teaching) { taking = null; return; }

            var controls = Player.ControllerRig;
            if (controls != null && controls.vrRoot != null && controls.headset != null
                && controls.rightController != null && controls.leftController != null)
                WatchFists(controls);

            var inRight = Player.GetComponentInHand<Gun>(Player.RightHand);
            var inLeft = Player.GetComponentInHand<Gun>(Player.LeftHand);
            var gun = inRight ?? inLeft;
            if (gun != null)
            {
                string name = gun.name.ToUpperInvariant();
                // Guns whose names contain SPAWN or NIMBUS are not learned from.
                if (name.Contains("SPAWN") || name.Contains("NIMBUS")) gun = null;
            }

            bool lefty = inRight == null && inLeft != null;
            if (gun != null && gun.triggerGrip != null && gun.triggerGrip.attachedHands != null)
            {
                bool onLeft = gun.triggerGrip.attachedHands.Contains(Player.LeftHand);
                bool onRight = gun.triggerGrip.attachedHands.Contains(Player.RightHand);
                // When the trigger grip is held by exactly one hand, that hand decides handedness,
                // over which hand the gun was found in.
                if (onLeft != onRight) lefty = onLeft;
            }
            var otherHand = lefty ? Player.RightHand : Player.LeftHand;
            if (controls == null || controls.vrRoot == null || controls.headset == null
                || gun == null || gun.firePointTransform == null)
            {
                watched = null; taking = null;
                return;
            }

            bool twoHanded = OtherHandOn(gun, otherHand);
            string key = KeyOf(gun, twoHanded);
            var at = controls.vrRoot;
            var head = Local(at, controls.headset);
            var gunHand = Local(at, (lefty ? controls.leftController : controls.rightController).transform);
            var offHand = Local(at, (lefty ? controls.rightController : controls.leftController).transform);
            var muzzle = Local(at, gun.firePointTransform);
            bool has = Safe(() => gun.HasMagazine(), true);

            // Switching guns drops any reload in progress and restarts the magazine tracking.
            if (gun != watched) { watched = gun; hadMagazine = has; taking = null; }
            // A reload begins on the frame the magazine goes from in to out.
            if (hadMagazine && !has && taking == null)
            {
                taking = new Reload { eject = 0f };
                takingSince = Time.time;
                // A gun with more than one other grip is treated as two-handed for the reload even
                // if the second hand is off it now, and the reload is kept under that key.
                takingTwoHanded = twoHanded || Safe(() => gun.otherGrips != null && gun.otherGrips.Length > 1, false);
                takingKey = KeyOf(gun, takingTwoHanded);
                takeFrameAt = 0f;
                Lab.Event("teach: reload started (" + takingKey + ")");
            }
            hadMagazine = has;
            // While a reload is followed, no hold is sampled.
            if (taking != null) { Take(gun, head, gunHand, offHand, has, otherHand, lefty); return; }

            if (Time.time < sampleAt) return;
            // Holds are sampled ten times a second.
            sampleAt = Time.time + 0.1f;
            bool firing = (lefty ? controls.leftController : controls.rightController)._primaryAxis > 0.5f
                || Time.time - PlayerWatch.FiredAt < 0.6f;
            var body = gun.GetComponentInParent<Rigidbody>();
            // A gun being swung is neither aimed nor held.
            if (!firing && body != null && body.angularVelocity.magnitude > 1.2f) return;

            float off = Vector3.Angle(head.rotation * Vector3.forward, muzzle.rotation * Vector3.forward);
            var right = head.Inverse() * gunHand;
            var left = head.Inverse() * offHand;
            var aim = Quaternion.Inverse(head.rotation) * muzzle.rotation;
            if (lefty) { right = Mirrored(right); left = Mirrored(left); aim = Mirrored(new Bot.Pose(Vector3.zero, aim)).rotation; }

            // Aimed means the muzzle within 12 degrees of where the head looks, or within 50 while
            // firing.
            if (off < 12f || firing && off < 50f)
            {
                // With SlotFresh on, each gun's aimed hold is wiped once in the session before the
                // first new sample.
                if (slotFresh && freshened.Add(key))
                {
                    Record(key).aim = null;
                    Lab.Event("teach: the aimed hold of " + key + " begun afresh" + (lefty ? " (left-handed, learned mirrored)" : "")
                        + (twoHanded ? ", two hands" : ", one hand"));
                }
                Add(Record(key), true, right, twoHanded ? left : (Bot.Pose?)null, aim);
                return;
            }
            // Between 12 and 30 degrees, or firing off-axis, the moment is neither aimed nor low
            // and is skipped.
            if (off > 30f && !firing) Add(Record(key), false, right, twoHanded ? left : (Bot.Pose?)null, aim);
        }

        public class Hold
        {
            public int n { get; set; }
            public float[] right { get; set; }
            public float[] left { get; set; }
            public float[] muzzle { get; set; }
        }

        public class ReloadFrame
        {
            public float t { get; set; }
            public float[] head { get; set; }
            public float[] right { get; set; }
            public float[] left { get; set; }
        }

        public class Reload
        {
            public List<ReloadFrame> frames { get; set; } = new();
            /// <summary>When, into the reload, each thing of note happened.</summary>
            public float eject { get; set; } = -1f;
            public float grab { get; set; } = -1f;
            public float insert { get; set; } = -1f;
            public float rack { get; set; } = -1f;
            public float end { get; set; }
        }

        public class GunRecord
        {
            public Hold aim { get; set; }
            public Hold low { get; set; }
            public List<Reload> reloads { get; set; } = new();
        }

        /// <summary>
        /// A punch, as the player threw it: both hands, for a moment before the peak,
        /// each taken relative to the head at that moment.
        /// </summary>
        public class Punch
        {
            public bool right { get; set; }
            public List<ReloadFrame> frames { get; set; } = new();
        }

        public class Store
        {
            public Dictionary<string, GunRecord> guns { get; set; } = new();
            public List<Punch> punches { get; set; } = new();
            /// <summary>
            /// The kind of gun each barcode is, worked out once from its geometry.
            /// </summary>
            public Dictionary<string, string> kinds { get; set; } = new();
        }

        private struct Moment { public float t; public Bot.Pose head, right, left; }

        private static Gun watched;
        private static bool hadMagazine;
        private static Reload taking;
        private static float takingSince;
        private static string takingKey;
        private static bool takingTwoHanded;
        private static float takeFrameAt;
        private static bool slotFresh;
        private static readonly HashSet<string> freshened = new();

        /// <summary>The session's AIM slots may be discarded once, before learning.</summary>
        public static void SlotFresh(bool on) { slotFresh = on; freshened.Clear(); }

        /// <summary>Mirror a pose left to right.</summary>
        private static Bot.Pose Mirrored(Bot.Pose p) => new(new Vector3(-p.position.x, p.position.y, p.position.z),
            new Quaternion(p.rotation.x, -p.rotation.y, -p.rotation.z, p.rotation.w));

        /// <summary>
        /// Follow one reload, frame by frame, from the magazine leaving until the gun is
        /// racked. The instants are read off what the reload DID, not off the clock: a
        /// magazine in the other hand, the gun's own magazine test, SLZ's cartridge state.
        /// </summary>
        private static void Take(Gun gun, Bot.Pose head, Bot.Pose right, Bot.Pose left, bool has, Hand otherHand, bool lefty)
        {
            float now = Time.time - takingSince;
            if (now >= takeFrameAt)
            {
                takeFrameAt = now + 1f / 30f;
                // Only the head's yaw is taken out of the hands; the pitch is kept apart in its
                // own pose, so a reload replays level whichever way the player was looking down.
                var upright = Quaternion.Euler(0f, head.rotation.eulerAngles.y, 0f);
                var uh = new Bot.Pose(head.position, upright);
                var pitch = new Bot.Pose(Vector3.zero, Quaternion.Inverse(upright) * head.rotation);
                var ur = uh.Inverse() * right;
                var ul = uh.Inverse() * left;
                // Left-handed reloads are stored mirrored, as if done right-handed, like the
                // holds.
                if (lefty) { pitch = Mirrored(pitch); ur = Mirrored(ur); ul = Mirrored(ul); }
                taking.frames.Add(new ReloadFrame { t = now, head = P(pitch), right = P(ur), left = P(ul) });
            }

            var held = otherHand != null ? otherHand.m_CurrentAttachedGO : null;
            if (taking.grab < 0f && held != null && held.GetComponentInParent<Magazine>() != null) taking.grab = now;
            if (taking.insert < 0f && has) taking.insert = now;
            bool ready = Safe(() => gun.cartridgeState == Gun.CartridgeStates.UNSPENT, false);
            // The 0.15 s after insertion keeps a chamber that was already loaded from counting as
            // a rack in the same instant.
            if (taking.insert >= 0f && taking.rack < 0f && ready && now - taking.insert > 0.15f) taking.rack = now;

            // Ends once the gun is racked and 0.4 s have passed, or once it is ready 1.2 s after
            // the magazine went in with no rack seen, or after 10 s in any case so a reload never
            // runs forever.
            if (taking.insert >= 0f && (taking.rack >= 0f && now - taking.rack > 0.4f || ready && now - taking.insert > 1.2f) || now > 10f)
            {
                taking.end = now;
                // A reload that timed out without the magazine going back in, or that has ten
                // frames or fewer, is thrown away.
                if (taking.insert >= 0f && taking.frames.Count > 10)
                {
                    // Kept per gun, the last eight at most.
                    foreach (string key in new[] { takingKey })
                    {
                        var list = Record(key).reloads;
                        list.Add(taking);
                        var added = taking;
                        Learned(() => list.Remove(added));
                        // Trims to the last eight; the undo lambda for a trimmed reload then
                        // removes nothing, since List.Remove on a missing item does nothing.
                        if (list.Count > 8) list.RemoveAt(0);
                    }
                    dirty = true;
                    Lab.Event("teach: reload learned (" + now.ToString("0.0") + " s, grab " + taking.grab.ToString("0.0")
                        + ", in " + taking.insert.ToString("0.0") + ", rack " + taking.rack.ToString("0.0") + ")");
                    Spawnables.Notify("Learned your reload");
                }
                taking = null;
            }
        }

        /// <summary>One moment fed into a hold, a running average per slot (capped, so
        /// the player's style keeps a weight and the file cannot grow without end).</summary>
        private static void Add(GunRecord record, bool aimed, Bot.Pose right, Bot.Pose? left, Quaternion muzzle)
        {
            var hold = aimed ? record.aim : record.low;
            if (hold == null) { hold = new Hold(); if (aimed) record.aim = hold; else record.low = hold; }
            // The weight is 1/(n+1) until n reaches 199, a true running average; after that it
            // stays at 1/200, so a new moment moves the hold by half a percent. At n = 0 the
            // weight is 1 and the first sample replaces the fallback outright.
            float weight = 1f / Mathf.Min(hold.n + 1, 200);
            // U falls back to the new pose when nothing is stored yet, so the first Lerp lands
            // exactly on the sample.
            hold.right = P(Bot.Pose.Lerp(U(hold.right, right), right, weight));
            hold.muzzle = Q(Quaternion.Slerp(UQ(hold.muzzle, muzzle), muzzle, weight));
            // The left hand is blended only on two-handed moments, so its own average can trail n;
            // a hold may have n samples and still no left grip, which Held turns away for
            // two-handed guns.
            if (left.HasValue) hold.left = P(Bot.Pose.Lerp(U(hold.left, left.Value), left.Value, weight));
            hold.n++; dirty = true;
            if (hold.n == 15 || hold.n == 100) Lab.Event("teach: " + (aimed ? "aimed" : "low") + " hold learned (" + hold.n + " moments)" + (left.HasValue ? ", two hands" : ""));
        }

        private static bool OtherHandOn(Gun gun, Hand other)
        {
            var held = other != null ? other.m_CurrentAttachedGO : null;
            // A magazine in the other hand is a reload, not a two-handed hold.
            if (held == null || held.GetComponentInParent<Magazine>() != null) return false;
            var gunEntity = gun.GetComponentInParent<MarrowEntity>();
            // Two hands on the same entity means the other hand is on this gun.
            return gunEntity != null && held.GetComponentInParent<MarrowEntity>() == gunEntity;
        }

        /// <summary>The root's own frame, so a pose taken here holds wherever the rig is
        /// standing or moving.</summary>
        private static Bot.Pose Local(Transform root, Transform t) => new(
            root.InverseTransformPoint(t.position), Quaternion.Inverse(root.rotation) * t.rotation);

        public static float[] P(Bot.Pose p) => new[] { p.position.x, p.position.y, p.position.z, p.rotation.x, p.rotation.y, p.rotation.z, p.rotation.w };
        /// <summary>
        /// Arrays shorter than seven floats, or null, yield the fallback pose.
        /// </summary>
        public static Bot.Pose U(float[] a, Bot.Pose otherwise) => a == null || a.Length < 7
            ? otherwise : new Bot.Pose(new Vector3(a[0], a[1], a[2]), new Quaternion(a[3], a[4], a[5], a[6]));
        public static float[] Q(Quaternion q) => new[] { q.x, q.y, q.z, q.w };
        public static Quaternion UQ(float[] a, Quaternion otherwise) => a != null && a.Length >= 4 ? new Quaternion(a[0], a[1], a[2], a[3]) : otherwise;
        /// <summary>
        /// Calls into the game that throw yield the fallback instead.
        /// </summary>
        private static T Safe<T>(Func<T> f, T otherwise) { try { return f(); } catch (Exception) { return otherwise; } }
    }
}
