/*
 * Records the player's own movements into numbered slots per kind of move, keeps one such set per
 * avatar on disk, and hands the recorded clips to bots. Update must run every frame: it watches
 * the record buttons, and a signal starts a three-second countdown, then Begin, then a Sample on
 * each later call, until a second signal or the time limit calls End. End trims and checks the
 * take, then stores it in the slot and writes it as a CSV file. The static fields hold one shared
 * recording state, and the Editing property switches that state to whichever avatar the rig wears.
 * The byClip map ties each loaded clip array back to its slot so that bots can ask for its speed,
 * jump time and size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BoneLib.BoneMenu;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.VRMK;
using Il2CppTMPro;
using MelonLoader;

namespace ValvaRel.Bots
{
    /// <summary>
    /// All state is static, so there is one recorder, one picked slot and one HUD for the whole
    /// game.
    /// </summary>
    public static class MoveSlots
    {
        /// <summary>
        /// The integer value of each kind indexes Names, Hints and Set.slots, and is multiplied by
        /// 100 in Tag, so the order here must match those arrays.
        /// </summary>
        public enum Kind
        {
            Idle,
            Walk,
            FastWalk,
            Run,
            Jump,
            Crouch,
            Climb,
            Wave,
            Reload,
            Fire,
            Punch,
            Melee,
            PickUp
        }

        /// <summary>
        /// Names and Hints are read by (int)Kind and must stay as long as Kind; Names.Length also
        /// sizes each set's slot array and every loop over kinds.
        /// </summary>
        static readonly string[] Names = { "Idle", "Walk", "Fast walk", "Run", "Jump", "Crouch", "Climb", "Wave", "Reload", "Fire", "Punch", "Melee", "Pick up" };
        static readonly string[] Hints = {
            "stand as you do, hands empty",
            "walk slowly",
            "walk at your usual pace",
            "sprint (click the stick)",
            "jump once",
            "crouch down, stay, and stand up",
            "climb up onto a ledge",
            "wave",
            "reload the gun in your hand",
            "aim and fire the gun in your hand",
            "punch at something in front of you, hands empty",
            "hit at something in front of you with the weapon in your hand",
            "bend down, pick something up off the ground, and stand up with it"
        };

        /// <summary>
        /// Each is the slot count a kind starts with, and Most is the ceiling that both slots.txt
        /// values and Add are held to.
        /// </summary>
        public const int Each = 5;
        public const int Most = 20;

        /// <summary>
        /// Packs the edited avatar's id, the kind and the slot into one number. For example, id 42,
        /// Climb (6) and slot index 2 give 42000 + 600 + 2 = 42602. Since slots never exceed Most
        /// (20), the slot part stays below 100. The ids reach 100000 at most, so the largest tag is
        /// about 100,001,219, which still fits in an int.
        /// </summary>
        public static int Tag(Kind kind, int slot) => Editing.id * 1000 + (int)kind * 100 + slot;

        static string Root => AssetFiles.SaveFolder("moves");

        /// <summary>
        /// Turns an avatar code into a folder name by replacing every character that is not a
        /// letter, a digit, '.' or '-' with '_'. For example, "a:b c" becomes "a_b_c".
        /// </summary>
        static string Safe(string code)
        {
            var chars = code.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.' && chars[i] != '-') chars[i] = '_';
            return new string(chars);
        }

        // A short number for an avatar's code, never 0.
        static int IdOf(string code)
        {
            // This is 32-bit FNV-1a over the UTF-16 chars, using the standard offset basis and
            // prime; the multiply wraps silently. Taking the result mod 100000 and adding 1 gives
            // a range of 1 to 100000.
            uint hash = 2166136261u;
            foreach (char c in code) hash = (hash ^ c) * 16777619u;
            return (int)(hash % 100000u) + 1;
        }

        // One Set per avatar that has a folder of moves, as well as the avatar the player's own rig
        // is wearing. The avatar's code is what tells them apart, so each avatar keeps its own.
        public class Set
        {
            /// <summary>
            /// avatar is the code that keys the sets dictionary, name is only for display, folder
            /// is where set.txt, slots.txt and the CSV files live, and slots[(int)kind][i] is slot
            /// i of that kind.
            /// </summary>
            public string avatar = "";
            public string name = "";
            public string folder = "";
            public int id;
            public List<Slot>[] slots;

            /// <summary>
            /// Counts slots that hold either frames or a seen count, so climb, reload and fire
            /// slots count here.
            /// </summary>
            public int Filled { get { int n = 0; foreach (var s in slots) foreach (var x in s) n += x.filled ? 1 : 0; return n; } }
            /// <summary>
            /// Only slots with frames count here, so a kind whose slots hold only counts (climb,
            /// reload, fire) is never reported as present, and Pick never lends those kinds.
            /// </summary>
            public bool Has(Kind kind)
            {
                foreach (var slot in slots[(int)kind]) if (slot.clip != null) return true;
                return false;
            }
        }

        /// <summary>
        /// sets stays null until first read from disk, and setting it back to null makes the next
        /// access rescan the folders. editing is the cached set of the worn avatar.
        /// </summary>
        static Dictionary<string, Set> sets;
        static Set editing;

        // The avatar the player's rig is wearing, the name it goes by, and how high its eyes are.
        static void PlayerAvatar(out string code, out string name, out float eyes)
        {
            // The defaults are set before the try block, so any failure, or a missing rig, leaves
            // the code "default" with unknown eyes (0).
            code = "default"; name = "your avatar"; eyes = 0f;
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (rig == null) return;
                string v = BotRig.AvatarOf(rig);
                if (!string.IsNullOrEmpty(v)) code = v;
                var avatar = rig.avatar;
                if (avatar != null)
                {
                    name = avatar.name.Replace("(Clone)", "").Trim();
                    // The eye height is scaled by the avatar's world y scale, so a scaled-up
                    // avatar reports its real eye height.
                    eyes = avatar.eyeHeight * avatar.transform.lossyScale.y;
                }
            }
            catch (Exception) { }
        }

        static Dictionary<string, Set> Sets
        {
            get
            {
                // The sets are loaded once, lazily; Reload clears the cache to force a fresh scan.
                if (sets != null) return sets;
                sets = new Dictionary<string, Set>();
                // Read re-adds an entry for every clip it loads, so entries left from an earlier
                // load are dropped first.
                byClip.Clear();
                try
                {
                    if (Directory.Exists(Root))
                        foreach (string folder in Directory.GetDirectories(Root))
                        {
                            string manifest = Path.Combine(folder, "set.txt");
                            if (!File.Exists(manifest)) continue;
                            string[] lines = File.ReadAllLines(manifest);
                            // set.txt holds the avatar code on its first line and the display name
                            // on the second; a missing name falls back to the code, and a folder
                            // with an empty first line is skipped.
                            if (lines.Length == 0 || lines[0].Length == 0) continue;
                            var set = Make(lines[0], lines.Length > 1 ? lines[1] : lines[0], folder);
                            // If two folders name the same code, the one read later replaces the
                            // earlier one.
                            sets[set.avatar] = set;
                        }
                }
                catch (Exception e) { MelonLogger.Warning("Bot Player: the moves could not be read: " + e.Message); }
                return sets;
            }
        }

        /// <summary>
        /// Builds a set from its folder. It creates as many empty slots as ReadCounts gives for
        /// each kind, then fills each one from its CSV file if the file exists. A file that fails
        /// to parse is logged and leaves just that slot empty.
        /// </summary>
        static Set Make(string avatar, string name, string folder)
        {
            var set = new Set { avatar = avatar, name = name, folder = folder, id = IdOf(avatar), slots = new List<Slot>[Names.Length] };
            int[] counts = ReadCounts(set);
            for (int k = 0; k < Names.Length; k++)
            {
                set.slots[k] = new List<Slot>();
                for (int i = 0; i < counts[k]; i++)
                {
                    set.slots[k].Add(new Slot());
                    try { Read(set, (Kind)k, i); }
                    catch (Exception e) { MelonLogger.Warning("Bot Player: a move could not be read (" + name + ", " + ((Kind)k).ToString() + " " + (i + 1) + "): " + e.Message); }
                }
            }
            return set;
        }

        // The set that is being worked on: that of the avatar the player's own rig is wearing, looked at
        // again at most once a second.
        static Set Editing
        {
            get
            {
                // The rig's avatar is checked again at most once a second; between checks the
                // cached set is returned.
                if (editing != null && Time.time - lookedAt < 1f) return editing;
                lookedAt = Time.time;
                PlayerAvatar(out string code, out string name, out _);
                // A check that finds the same avatar keeps the set and does nothing else.
                if (editing != null && editing.avatar == code) return editing;
                // An avatar seen for the first time gets an empty set with a folder name taken
                // from Safe(code); nothing is written to disk until something is saved.
                if (!Sets.TryGetValue(code, out var set))
                {
                    set = Make(code, name, Path.Combine(Root, Safe(code)));
                    Sets[code] = set;
                }
                var previous = editing;
                // editing is assigned before Menu runs, because Menu reads Slots, which comes back
                // here, and lookedAt was already refreshed, so that nested read returns this set
                // at once.
                editing = set;
                // Leaving the "default" fallback only rebuilds the menu, without a notice. On the
                // very first lookup, previous is null and neither branch runs.
                if (previous != null && previous.avatar == "default") Menu();
                if (previous != null && previous.avatar != "default")
                {
                    // Changing avatar between pressing the key and the count would record into the wrong avatar.
                    if (recording || counting)
                    {
                        recording = counting = false;
                        GunMoves.Teaching = taughtBefore;
                        Spawnables.Notify("Recording called off: you changed avatar");
                    }
                    // The picked slot belonged to the old avatar's lists, so nothing stays picked.
                    armedKind = -1;
                    Spawnables.Notify("Moves: now those of " + set.name + " (" + set.Filled + " recorded)");
                    Menu();
                }
                return editing;
            }
        }

        /// <summary>
        /// Both go through Editing, so any use of them can switch to another avatar's set.
        /// </summary>
        static List<Slot>[] Slots => Editing.slots;
        static string Folder => Editing.folder;

        static string FileOf(Kind kind, int i) => FileOf(Editing, kind, i);
        /// <summary>
        /// Slot indexes are zero-based but the file numbers start at 1: Walk slot index 2 is stored
        /// as "Walk_3.csv".
        /// </summary>
        static string FileOf(Set set, Kind kind, int i) => Path.Combine(set.folder, kind.ToString() + "_" + (i + 1) + ".csv");

        // How many slots of each kind this avatar keeps: five each, unless its slots.txt says otherwise.
        static int[] ReadCounts(Set set)
        {
            var counts = new int[Names.Length];
            for (int k = 0; k < counts.Length; k++) counts[k] = Each;
            try
            {
                string path = Path.Combine(set.folder, "slots.txt");
                if (File.Exists(path))
                    foreach (string line in File.ReadAllLines(path))
                    {
                        string[] parts = line.Split('=');
                        // Each line reads like "Walk=8". Lines that don't split into exactly two
                        // parts, or whose name or number doesn't parse, are skipped. A count is
                        // clamped to 1..20, so "Walk=0" gives 1 slot.
                        if (parts.Length == 2 && Enum.TryParse(parts[0], out Kind kind) && int.TryParse(parts[1], out int n))
                            counts[(int)kind] = Mathf.Clamp(n, 1, Most);
                    }
            }
            catch (Exception) { }
            return counts;
        }

        static void EnsureFolder(Set set)
        {
            // set.txt is written only when it is missing, and it is what lets the Sets scan find
            // this folder again later.
            Directory.CreateDirectory(set.folder);
            string path = Path.Combine(set.folder, "set.txt");
            if (!File.Exists(path)) File.WriteAllLines(path, new[] { set.avatar, set.name });
        }

        static void WriteCounts()
        {
            try
            {
                var set = Editing;
                EnsureFolder(set);
                var lines = new List<string>();
                // Every kind is written, not just the one that changed, so the file always
                // reflects all current list lengths.
                for (int k = 0; k < Names.Length; k++) lines.Add(((Kind)k).ToString() + "=" + set.slots[k].Count);
                File.WriteAllLines(Path.Combine(set.folder, "slots.txt"), lines);
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the number of slots could not be saved: " + e.Message); }
        }

        public static void Reload()
        {
            // The sets are re-read from disk on the next access, which Menu triggers right away
            // through Slots.
            sets = null; editing = null; armedKind = -1;
            Menu();
        }

        // One recorded move: its frames, or for climbs, reloads and firing how many of them were seen,
        // and the gun it was made with.
        public class Slot
        {
            /// <summary>
            /// filled is true once a slot holds frames or a positive count. length is in seconds.
            /// jumpAt is the clip time of the first jump, with 0 meaning none. count is used by
            /// climb, reload and fire slots. eyes is the recording avatar's eye height. gun and
            /// gunName are the barcode and label of the gun held at the end.
            /// </summary>
            public bool filled;
            public Frame[] clip;
            public float length;
            public float speed;   // metres the head moved a second
            public float jumpAt;
            public int count;
            public float eyes;
            public string gun = "";
            public string gunName = "";
        }

        public enum Button
        {
            /// <summary>
            /// None is only meaningful as the second button; ReadKeys rejects it as the first, and
            /// the menu turns it into LeftStickClick.
            /// </summary>
            LeftStickClick, RightStickClick,
            LeftX, LeftY, RightA, RightB,
            LeftTrigger, RightTrigger, LeftGrip, RightGrip,
            None
        }

        public enum Press { Hold, DoubleTap }

        // One button, or a pair of them, starts and stops every sort of recording, so there is no menu
        // button to reach for. None for the second button makes it one button alone.
        static readonly Dictionary<Frame[], Slot> byClip = new Dictionary<Frame[], Slot>();
        /// <summary>
        /// Starting at -10 makes the first Editing access look the avatar up immediately.
        /// </summary>
        static float lookedAt = -10f;
        /// <summary>
        /// -1 means no kind is picked; when it is 0 or more, it and armedSlot name the slot that a
        /// signal records into.
        /// </summary>
        static int armedKind = -1;
        static readonly List<Frame> taking = new List<Frame>();
        /// <summary>
        /// -1 while the configured buttons are not all down; otherwise it is the time they all went
        /// down.
        /// </summary>
        static float bothSince = -1f;
        static Button firstButton = Button.LeftStickClick;
        static Button secondButton = Button.RightStickClick;
        static Press pressKind = Press.Hold;
        static float holdFor = 0.7f;
        static float tappedAt = -10f;
        /// <summary>
        /// Starting at -10 keeps the 1.5-second guard in Signal from blocking the first recording.
        /// </summary>
        static float endedAt = -10f;
        static string hudNote = "";

        /// <summary>
        /// Reads one slot's file. Leading lines that start with "#," carry key=value pairs
        /// separated by ';', and the first line without that prefix ends the header. The frames
        /// come from Recorder.Load.
        /// </summary>
        static void Read(Set set, Kind kind, int i)
        {
            string path = FileOf(set, kind, i);
            if (!File.Exists(path)) return;
            var slot = set.slots[(int)kind][i];
            foreach (string line in File.ReadLines(path))
            {
                if (!line.StartsWith("#,", StringComparison.Ordinal)) break;
                foreach (string part in line.Substring(2).Split(';'))
                {
                    int eq = part.IndexOf('=');
                    if (eq <= 0) continue;
                    string k = part.Substring(0, eq), v = part.Substring(eq + 1);
                    // Unknown keys are ignored. A malformed number throws, which is caught and
                    // logged in Make.
                    if (k == "length") slot.length = float.Parse(v, CultureInfo.InvariantCulture);
                    else if (k == "speed") slot.speed = float.Parse(v, CultureInfo.InvariantCulture);
                    else if (k == "jumpAt") slot.jumpAt = float.Parse(v, CultureInfo.InvariantCulture);
                    else if (k == "eyes") slot.eyes = float.Parse(v, CultureInfo.InvariantCulture);
                    else if (k == "gun") slot.gun = v;
                    else if (k == "gunName") slot.gunName = v;
                    else if (k == "count") slot.count = int.Parse(v, CultureInfo.InvariantCulture);
                }
            }
            var clip = Recorder.Load(path);
            // A clip of one frame or none is not kept, so such a slot has no frames.
            if (clip.Count > 1)
            {
                slot.clip = clip.ToArray();
                byClip[slot.clip] = slot;
            }
            slot.filled = slot.clip != null || slot.count > 0;
        }

        /// <summary>
        /// Overwrites the slot's file as UTF-8 without a byte order mark, putting the header line
        /// in the form Read expects first, then one line per frame from Recorder.Write.
        /// </summary>
        static void Write(Kind kind, int i, Slot slot)
        {
            EnsureFolder(Editing);
            using (var w = new StreamWriter(FileOf(kind, i), false, new System.Text.UTF8Encoding(false)))
            {
                w.WriteLine("#,length=" + slot.length.ToString("0.###", CultureInfo.InvariantCulture) +
                    ";speed=" + slot.speed.ToString("0.###", CultureInfo.InvariantCulture) +
                    ";jumpAt=" + slot.jumpAt.ToString("0.###", CultureInfo.InvariantCulture) +
                    ";eyes=" + slot.eyes.ToString("0.###", CultureInfo.InvariantCulture) +
                    ";gun=" + slot.gun +
                    ";gunName=" + slot.gunName.Replace(';', ' ').Replace('=', ' ') +
                    ";count=" + slot.count.ToString(CultureInfo.InvariantCulture));
                if (slot.clip != null)
                    foreach (var frame in slot.clip) w.WriteLine(Recorder.Write(frame));
            }
        }

        /// <summary>
        /// This looks at the edited avatar only and counts count-only slots too, unlike Set.Has.
        /// </summary>
        public static bool Any(Kind kind)
        {
            foreach (var slot in Slots[(int)kind]) if (slot.filled) return true;
            return false;
        }

        // A clip of that kind from a set, at random, preferring one that was not used lately.
        static Frame[] PickIn(Set set, Kind kind, List<Frame[]> lately)
        {
            // For example, with clips A, B and C where lately holds A and B, only C is a
            // candidate. If lately holds all three, the choice falls back to any of the three.
            // Random.Range with ints excludes the upper bound.
            if (set == null) return null;
            var filled = new List<Frame[]>();
            var candidates = new List<Frame[]>();
            foreach (var slot in set.slots[(int)kind])
                if (slot.clip != null)
                {
                    filled.Add(slot.clip);
                    if (lately == null || !lately.Contains(slot.clip)) candidates.Add(slot.clip);
                }
            if (filled.Count == 0) return null;
            var pool = candidates.Count > 0 ? candidates : filled;   // all of them once each was used lately
            return pool[UnityEngine.Random.Range(0, pool.Count)];
        }

        public static Frame[] Pick(Kind kind, List<Frame[]> lately, string avatar)
        {
            Set own = null;
            // When the avatar is null or empty, or has no set, own stays null and the choice goes
            // straight to a donor.
            if (!string.IsNullOrEmpty(avatar)) Sets.TryGetValue(avatar, out own);
            var clip = PickIn(own, kind, lately);
            if (clip != null) return clip;

            // This avatar has none of that kind. Lend it the same kind recorded for another, so each avatar
            // does not have to be taken through all of them to be used. The lender is the avatar with the
            // most moves recorded.
            Set donor = null;
            foreach (var s in Sets.Values)
                if (s != own && s.Has(kind) && (donor == null || s.Filled > donor.Filled)) donor = s;
            return PickIn(donor, kind, lately);
        }

        // A move for a gait:
        //
        //   idle      an idle move
        //   walk      slow: walk, fast walk, run; otherwise fast walk, walk, run
        //   the rest  run, fast walk, walk
        public static Frame[] For(MotionLibrary.Gait gait, bool slow, List<Frame[]> lately, string avatar)
        {
            switch (gait)
            {
                case MotionLibrary.Gait.Idle:
                    return Pick(Kind.Idle, lately, avatar);
                case MotionLibrary.Gait.Walk:
                {
                    Frame[] clip = Pick(slow ? Kind.Walk : Kind.FastWalk, lately, avatar);
                    // When slow is false, the order is FastWalk, then Walk, then Run; each
                    // fallback runs only when the one before found nothing, even from a donor.
                    if (clip == null) clip = Pick(slow ? Kind.FastWalk : Kind.Walk, lately, avatar) ?? Pick(Kind.Run, lately, avatar);
                    return clip;
                }
                default:
                    return Pick(Kind.Run, lately, avatar) ?? Pick(Kind.FastWalk, lately, avatar) ?? Pick(Kind.Walk, lately, avatar);
            }
        }

        // Whether a clip is one of the recorded slots.
        public static bool IsSlot(Frame[] clip) { return clip != null && byClip.ContainsKey(clip); }

        // How fast a recorded move was moving: what a bot says it wants, to walk at its own pace. 0 for one
        // that was not recorded here, so a bot lets the move be.
        public static float SpeedOf(Frame[] clip)
        {
            // This is the average horizontal head speed that End computed for the clip.
            return clip != null && byClip.TryGetValue(clip, out Slot slot) ? slot.speed : 0f;
        }

        // How many seconds into a move its jump is.
        public static float JumpAt(Frame[] clip)
        {
            return clip != null && byClip.TryGetValue(clip, out Slot slot) ? slot.jumpAt : 0f;
        }

        // The size a bot should be to use a move: the ratio of its eye height to that of the avatar the move
        // was recorded with. 1 when either is not known.
        public static float Size(Frame[] clip, float eyes)
        {
            // For example, a bot with eyes at 1.2 m using a clip recorded at 1.6 m gets 0.75. Eye
            // heights of 0.3 m or less count as unknown.
            if (clip == null || eyes < 0.3f || !byClip.TryGetValue(clip, out Slot slot)) return 1f;
            // A slot saved without an eyes value falls back to the height of the clip's first
            // frame.
            float recorded = slot.eyes > 0.3f ? slot.eyes : clip[0].height;
            // Written as a negation so that a NaN height also returns 1.
            if (!(recorded > 0.3f)) return 1f;
            // The ratio is clamped: eyes of 6 m against 1.5 m recorded would be 4, which is cut to
            // 3.5.
            return Mathf.Clamp(eyes / recorded, 0.3f, 3.5f);
        }

        // The kinds the avatar being worked on has nothing recorded of.
        public static string EmptyKinds()
        {
            var gap = new List<string>();
            for (int k = 0; k < Names.Length; k++)
                if (!Any((Kind)k)) gap.Add(Names[k]);
            // The result is an empty string when every kind has at least one filled slot.
            return string.Join(", ", gap);
        }

        /// <summary>
        /// Produces, for example, "moves of X: Walk 2, Jump 1 (1 other avatars have moves)". Only
        /// kinds with filled slots are listed.
        /// </summary>
        public static string Summary()
        {
            int filled = 0;
            var parts = new List<string>();
            for (int k = 0; k < Names.Length; k++)
            {
                int n = 0;
                for (int i = 0; i < Slots[k].Count; i++) n += Slots[k][i].filled ? 1 : 0;
                filled += n;
                if (n > 0) parts.Add(Names[k] + " " + n);
            }
            int others = 0;
            foreach (var set in Sets.Values) if (set != Editing && set.Filled > 0) others++;
            return (filled == 0
                ? "no moves recorded for " + Editing.name + " yet"
                : "moves of " + Editing.name + ": " + string.Join(", ", parts))
                + (others > 0 ? " (" + others + " other avatars have moves)" : "");
        }

        // Whether this kind is the one being recorded, and which slot of it is.
        public static bool Recording(Kind kind) => (recording || counting) && armedKind == (int)kind;
        public static int RecordingSlot(Kind kind) => recording && armedKind == (int)kind ? armedSlot : -1;

        /// <summary>
        /// The keys file sits beside the avatar folders, so the shortcut is shared by every avatar.
        /// </summary>
        static string KeysFile => Path.Combine(AssetFiles.SaveFolder("moves"), "record_keys.txt");

        static bool keysRead;

        /// <summary>
        /// Reads the shortcut once per session. The file holds four words, such as "LeftStickClick
        /// RightStickClick Hold 0.70". Unless all four parse and the first button is not None, the
        /// current settings stay as they are. The hold time is clamped to 0.2..3 s.
        /// </summary>
        static void ReadKeys()
        {
            if (keysRead) return;
            keysRead = true;
            try
            {
                if (!File.Exists(KeysFile)) return;
                string[] p = File.ReadAllText(KeysFile).Trim().Split(' ');
                if (p.Length >= 4 &&
                    Enum.TryParse(p[0], out Button a) && Enum.TryParse(p[1], out Button b) &&
                    Enum.TryParse(p[2], out Press r) && float.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float t) &&
                    a != Button.None)
                {
                    firstButton = a; secondButton = b; pressKind = r; holdFor = Mathf.Clamp(t, 0.2f, 3f);
                }
            }
            catch (Exception) { }
        }

        static void SaveKeys()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(KeysFile));
                // Enum names are written so that ReadKeys' Enum.TryParse reads them back, and the
                // time uses invariant culture so the decimal point survives any locale.
                File.WriteAllText(KeysFile, firstButton + " " + secondButton + " " + pressKind + " " + holdFor.ToString("0.00", CultureInfo.InvariantCulture));
            }
            catch (Exception) { }
        }

        static bool Down(OpenControllerRig controls, Button button)
        {
            var left = controls.leftController;
            var right = controls.rightController;
            switch (button)
            {
                // The X and Y buttons are read from the left controller's _aButton and _bButton
                // fields, and A and B from the right's. None, and any other value, reads as not
                // pressed.
                case Button.LeftStickClick: return left._thumbstick;
                case Button.RightStickClick: return right._thumbstick;
                case Button.LeftX: return left._aButton;
                case Button.LeftY: return left._bButton;
                case Button.RightA: return right._aButton;
                case Button.RightB: return right._bButton;
                case Button.LeftTrigger: return left._primaryInteractionButton;
                case Button.RightTrigger: return right._primaryInteractionButton;
                case Button.LeftGrip: return left._secondaryInteractionButton;
                case Button.RightGrip: return right._secondaryInteractionButton;
                default: return false;
            }
        }

        static string Said(Button button)
        {
            switch (button)
            {
                case Button.LeftStickClick: return "left stick click";
                case Button.RightStickClick: return "right stick click";
                case Button.LeftX: return "left X";
                case Button.LeftY: return "left Y";
                case Button.RightA: return "right A";
                case Button.RightB: return "right B";
                case Button.LeftTrigger: return "left trigger";
                case Button.RightTrigger: return "right trigger";
                case Button.LeftGrip: return "left grip";
                case Button.RightGrip: return "right grip";
                default: return "";
            }
        }

        /// <summary>
        /// When the second button is None or the same as the first, pressing the first button alone
        /// is enough.
        /// </summary>
        static bool Two { get { return secondButton != Button.None && secondButton != firstButton; } }

        // Said in the menu, so what a key is set to is not something that has to be remembered.
        public static string HowToSignal()
        {
            ReadKeys();
            // The default pair is said as "both sticks"; otherwise both buttons are named, or just
            // the first.
            string what = secondButton == Button.RightStickClick && firstButton == Button.LeftStickClick
                ? "both sticks"
                : Two ? Said(firstButton) + " + " + Said(secondButton) : Said(firstButton);
            return pressKind == Press.Hold ? "hold " + what : "press " + what + " twice";
        }

        // How long one of them takes: a hold until it has been down that long, a double tap by the length of
        // the second tap.
        static float SignalTakes { get { return pressKind == Press.Hold ? holdFor : 0.5f; } }

        public static void Update()
        {
            // Without a rig and both controllers nothing happens, so the countdown and recording
            // pause too.
            var controls = BoneLib.Player.ControllerRig;
            if (controls == null || controls.leftController == null || controls.rightController == null) return;
            ReadKeys();
            Set edits = Editing;

            // both is true while every configured button is down: one button when Two is false,
            // otherwise the pair.
            bool both = Down(controls, firstButton) && (!Two || Down(controls, secondButton));
            // started is true only on the first call where the buttons are all down, which is what
            // counts as a tap.
            bool started = both && bothSince < 0f;
            if (!both)
            {
                bothSince = -1f;
                // Letting go re-arms the hold, so one long hold gives one signal, not one for each
                // holdFor period.
                bothUsed = false;
            }
            else if (bothSince < 0f) bothSince = Time.time;

            if (pressKind == Press.Hold)
            {
                // A hold signals once, after holdFor seconds; bothUsed keeps it from firing again
                // until the buttons are released.
                if (both && !bothUsed && Time.time - bothSince >= holdFor)
                {
                    bothUsed = true;
                    Signal();
                }
            }
            else if (started)
            {
                // Two taps that start under 0.45 s apart make a signal. tappedAt is then reset, so
                // a third quick tap starts a new pair instead of completing another.
                if (Time.time - tappedAt < 0.45f)
                {
                    tappedAt = -10f;
                    Signal();
                }
                else tappedAt = Time.time;
            }

            // When the countdown ends, Begin runs, and the Sample call in this same update already
            // takes the first frame, because nextFrameAt is 0.
            if (counting && Time.time >= countUntil) Begin();
            if (recording) Sample();
            Hud();
        }

        static bool bothUsed;

        // One signal starts a recording when nothing is being recorded, and stops it when something is.
        static void Signal()
        {
            // The checks run in this order, so a signal stops a recording, or else cancels a
            // countdown, before anything asks for a picked slot.
            if (recording) { End(); return; }
            if (counting)
            {
                counting = false;
                Spawnables.Notify("Recording called off");
                return;
            }
            if (armedKind < 0)
            {
                Spawnables.Notify("Pick a slot first: Bot Player, Moves");
                return;
            }
            // Right after a recording ends the buttons may still be down, so no new one starts so soon.
            if (Time.time - endedAt < 1.5f) return;
            // Recording starts three seconds from now, through Update calling Begin. The countdown
            // is shown by Hud.
            counting = true;
            counted = 0;
            countUntil = Time.time + 3f;
        }

        static bool recording;
        static bool counting;
        /// <summary>
        /// countUntil is the Time.time at which the countdown ends. startedAt is the time base for
        /// frame.time. nextFrameAt is the elapsed time of the next sample.
        /// </summary>
        static float countUntil;
        static int counted;
        static float startedAt;
        static float nextFrameAt;
        static float lastJumpSeen;

        static bool taughtBefore;
        /// <summary>
        /// These are the counters taken at Begin; End subtracts them from the new values to find
        /// what happened during the take.
        /// </summary>
        static int climbsBefore, reloadsBefore, aimsBefore;
        static float shotsBefore;

        /// <summary>
        /// Starts taking frames into the armed slot. The GunMoves and climb counts are snapshotted
        /// now, and End measures against them.
        /// </summary>
        static void Begin()
        {
            counting = false;
            recording = true;
            startedAt = Time.time;
            nextFrameAt = 0f;
            lastJumpSeen = Recorder.PlayerJumpedAt;
            taking.Clear();
            var kind = (Kind)armedKind;
            taughtBefore = GunMoves.Teaching;
            // Reload and Fire takes switch GunMoves.Teaching on for the length of the take; End,
            // or a change of avatar, puts the old value back.
            if (kind == Kind.Reload || kind == Kind.Fire) GunMoves.Teaching = true;
            GunMoves.SlotFresh(kind == Kind.Fire);
            // Climbing: forget what was recorded here before, so re-recording this slot does not stack.
            if (kind == Kind.Climb) ClimbMoves.ClearSlot(Tag(kind, armedSlot));
            climbsBefore = ClimbMoves.Count;
            GunMoves.Lessons(out _, out reloadsBefore, out _);
            aimsBefore = GunMoves.AimMoments();
            shotsBefore = PlayerWatch.ShotsSeen;
            Lab.Event("moves: recording " + kind + " " + (armedSlot + 1));
        }

        /// <summary>
        /// Takes at most one frame per 1/60 s of elapsed time, however often Update is called.
        /// </summary>
        static void Sample()
        {
            float elapsed = Time.time - startedAt;
            if (elapsed < nextFrameAt) return;
            nextFrameAt = elapsed + 1f / 60f;
            if (!Recorder.Capture(out var frame)) return;
            frame.time = elapsed;
            frame.enemyDistance = -1f;
            // Frames of a recorded move carry no enemy distance and no held-item names.
            frame.leftHeld = frame.rightHeld = "";
            bool jumped = Recorder.PlayerJumpedAt > lastJumpSeen;   // once per jump, whichever frame is read
            frame.jumped = jumped;
            if (jumped) lastJumpSeen = Recorder.PlayerJumpedAt;
            taking.Add(frame);
            // The take ends by itself once it passes the "moves.longest" tuning value, which is 30
            // s unless tuned.
            if (elapsed > Tuning.F("moves.longest", 30f)) End();
        }

        /// <summary>
        /// Finishes a take. It trims the frames, and then either keeps a count (climb, reload,
        /// fire) or keeps the frames after checking speed, jump and tracking. It stores a passing
        /// take in the armed slot, writes it to disk, and moves the pick on to the next empty slot.
        /// A failing take leaves the slot as it was.
        /// </summary>
        static void End()
        {
            recording = false;
            endedAt = Time.time;
            var kind = (Kind)armedKind;
            GunMoves.Teaching = taughtBefore;
            GunMoves.SlotFresh(false);
            float seconds = Time.time - startedAt;
            float from = 0.25f;
            // The first 0.25 s and the last SignalTakes + 0.35 s are dropped. For example, a 5 s
            // take with a 0.7 s hold keeps 0.25..3.95 s. A take under about 1.3 s keeps nothing
            // and fails as too short.
            float to = seconds - SignalTakes - 0.35f;   // what was said, from a hold or from a double tap
            var kept = taking.FindAll(f => f.time >= from && f.time <= to);
            Tighten(kind, kept);

            // Climbs, reloads and firing are kept as how many were seen; every other move as its frames.
            var slot = new Slot();
            // The eye height is taken now, at the end of the take, from the avatar being worn.
            PlayerAvatar(out _, out _, out slot.eyes);
            string reason = null;
            if (kind == Kind.Climb)
            {
                int gained = ClimbMoves.Count - climbsBefore;
                slot.count = gained;
                slot.length = to;
                if (gained <= 0) reason = "no climb was seen (take hold of a ledge and pull yourself up onto it)";
            }
            else if (kind == Kind.Reload || kind == Kind.Fire)
            {
                GunMoves.Lessons(out _, out int afterReloads, out _);
                // A Fire count is the new aim moments plus the shots seen, rounded, so aiming
                // alone without a shot still counts.
                slot.count = kind == Kind.Reload ? afterReloads - reloadsBefore
                    : GunMoves.AimMoments() - aimsBefore + Mathf.RoundToInt(PlayerWatch.ShotsSeen - shotsBefore);
                slot.length = to;
                // The gun that counts is the one in hand when the take stops.
                HeldGun(out slot.gun, out slot.gunName);
                if (slot.count <= 0) reason = kind == Kind.Reload
                    ? "no reload was seen (magazine out, a new one in, the slide worked)"
                    : "no aiming or firing was seen (hold the gun up and fire it)";
            }
            else if (kept.Count < 2 || kept[kept.Count - 1].time - kept[0].time < 0.8f) reason = "too short";
            else
            {
                float start = kept[0].time;
                float travelled = 0f;
                for (int i = 0; i < kept.Count; i++)
                {
                    var frame = kept[i];
                    // Times are moved so the kept clip starts at 0, and jumpAt is taken from the
                    // first jump frame on that new scale.
                    frame.time -= start;
                    if (frame.jumped && slot.jumpAt <= 0f) slot.jumpAt = frame.time;
                    // Only the horizontal (x, z) head path is summed, so crouching or jumping in
                    // place adds no distance.
                    if (i > 0) travelled += new Vector2(frame.headWorld.x - kept[i - 1].headWorld.x, frame.headWorld.z - kept[i - 1].headWorld.z).magnitude;
                    kept[i] = frame;
                }
                slot.clip = kept.ToArray();
                slot.length = kept[kept.Count - 1].time;
                // For example, 6 m travelled over 4 s gives 1.5 m/s. The length is floored at 0.1
                // s so the division stays finite.
                slot.speed = travelled / Mathf.Max(0.1f, slot.length);
                // Only the first failing check gives the reason; the tracking check runs only when
                // the others pass.
                if ((kind == Kind.Walk || kind == Kind.FastWalk || kind == Kind.Run) && slot.speed < 0.4f)
                    reason = "you were hardly moving in it (" + slot.speed.ToString("0.0") + " m/s)";
                else if (kind == Kind.Idle && slot.speed > 0.5f)
                    reason = "you were moving in it (" + slot.speed.ToString("0.0") + " m/s)";
                else if (kind == Kind.Jump && slot.jumpAt <= 0f) reason = "there was no jump in it";
                else if (Glitched(slot.clip)) reason = "your tracking jumped in it";
            }

            hudNote = reason != null ? "<color=#ff6060>Not saved</color>" : "<color=#70ff90>Saved</color>";
            hudNoteUntil = Time.time + 1.6f;
            if (reason != null)
            {
                // The climbs recorded under this slot's tag are cleared, so a failed take leaves
                // none behind.
                if (kind == Kind.Climb) ClimbMoves.ClearSlot(Tag(kind, armedSlot));
                Spawnables.Notify(Names[armedKind] + " " + (armedSlot + 1) + " not saved: " + reason + ". To try again: " + HowToSignal() + ".");
                Lab.Event("moves: " + kind + " " + (armedSlot + 1) + " not saved: " + reason);
                return;
            }

            slot.filled = true;
            Slot previous = Slots[armedKind][armedSlot];
            // The old clip's byClip entry goes before the new one is added, so lookups never
            // return a replaced slot.
            if (previous.clip != null) byClip.Remove(previous.clip);
            Slots[armedKind][armedSlot] = slot;
            if (slot.clip != null) byClip[slot.clip] = slot;
            // A failed write is only logged; the slot stays filled in memory until the sets are
            // reloaded.
            try { Write(kind, armedSlot, slot); }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the move could not be saved: " + e.Message); }

            string label = Names[armedKind] + " " + (armedSlot + 1);
            string done = label + " saved: " + Describe(kind, slot);
            Lab.Event("moves: " + done);

            // Show it, and move on to the next slot that has nothing in it: a row of signals without
            // reading the menu in between, until all of them are recorded.
            int saved = armedSlot;
            if (slot.clip != null) BotManager.Preview(slot.clip);
            int count = Slots[armedKind].Count;
            // The search starts at the slot after the saved one and wraps around. For example,
            // with 5 slots, saving slot index 3 while indexes 4 and 0 are empty picks 4. If every
            // slot is filled, the pick stays on the saved slot.
            for (int step = 1; step <= count; step++)
            {
                int next = (saved + step) % count;
                if (Slots[armedKind][next].filled) continue;
                armedSlot = next;
                done += ". Next: slot " + (next + 1);
                break;
            }
            Spawnables.Notify(done);
            Menu();
        }

        // Cuts the still stretches off both ends of a move, so only the move itself is kept; a jump is cut
        // down to the time around it. Idle, climbs, reloads and firing are left as they are.
        static void Tighten(Kind kind, List<Frame> frames)
        {
            // Clips of fewer than 20 frames, about a third of a second, are left as they are.
            if (frames.Count < 20 || kind == Kind.Idle || kind == Kind.Climb || kind == Kind.Reload || kind == Kind.Fire) return;
            // Kinds other than Jump trim to where speed rises above a threshold. A Jump keeps a
            // fixed window around its first jump frame, and a take without a jump is left whole.
            int start = 0, end = frames.Count - 1;
            if (kind == Kind.Jump)
            {
                // A little standing before the jump and the time in the air after it.
                int at = frames.FindIndex(f => f.jumped);
                if (at < 0) return;
                float begin = frames[at].time;
                // That window runs from 0.7 s before the jump to 1.3 s after it.
                start = frames.FindIndex(f => f.time >= begin - 0.7f);
                end = frames.FindLastIndex(f => f.time <= begin + 1.3f);
            }
            else
            {
                bool moving = kind == Kind.Walk || kind == Kind.FastWalk || kind == Kind.Run;
                float need = moving ? 0.45f : 0.35f;   // head speed when moving, hand speed otherwise
                // Measures speed across up to six frames on each side of j (about 0.2 s at 60
                // frames a second). Walk, fast walk and run use the horizontal head speed; other
                // kinds use the largest of either hand's travel or the change in height.
                bool Going(int j)
                {
                    int from = Mathf.Max(0, j - 6), to = Mathf.Min(frames.Count - 1, j + 6);
                    float dt = frames[to].time - frames[from].time;
                    if (dt <= 0f) return false;
                    float speed = moving
                        ? new Vector2(frames[to].headWorld.x - frames[from].headWorld.x, frames[to].headWorld.z - frames[from].headWorld.z).magnitude / dt
                        : Mathf.Max((frames[to].leftPos - frames[from].leftPos).magnitude, (frames[to].rightPos - frames[from].rightPos).magnitude, Mathf.Abs(frames[to].height - frames[from].height)) / dt;
                    return speed > need;
                }
                while (start < end && !Going(start)) start++;
                while (end > start && !Going(end)) end--;
                float pad = moving ? 0f : 0.25f;   // a walk is cut right where the moving starts and stops
                // Non-walking moves keep 0.25 s of stillness on each side, found again by time,
                // because the index search stopped on moving frames.
                float stop = frames[start].time - pad, go = frames[end].time + pad;
                start = frames.FindIndex(f => f.time >= stop);
                end = frames.FindLastIndex(f => f.time <= go);
            }
            // If the trimmed part would be under 0.8 s, nothing is cut at all, so End's own
            // too-short check still sees the whole take.
            if (start < 0 || end <= start || frames[end].time - frames[start].time < 0.8f) return;
            // The tail is removed first, so start still points at the same frame when the head is
            // removed.
            frames.RemoveRange(end + 1, frames.Count - end - 1);
            frames.RemoveRange(0, start);
        }

        /// <summary>
        /// Shows text on the HUD for the given seconds, unless a countdown or recording is showing.
        /// </summary>
        public static void Note(string text, float seconds)
        {
            hudNote = text;
            hudNoteUntil = Time.time + seconds;
        }

        static float hudNoteUntil;
        static TextMeshPro hud;

        // Said where the player is looking, so it is read through the headset: the countdown before a
        // recording, the one during it, and then whether what came of it was kept.
        static void Hud()
        {
            string said = null;
            float feet = 0.1f;   // how far below the eyes it stands
            if (counting)
            {
                // The number is rounded up and never below 1, so with 2.3 s left it shows 3.
                said = "<size=260%>" + Mathf.Max(1, Mathf.CeilToInt(countUntil - Time.time)) + "</size>\n<size=70%>" + Names[armedKind] + " " + (armedSlot + 1) + ": " + Hints[armedKind] + "</size>";
                feet = 0.02f;
            }
            else if (recording)
            {
                said = "<color=#ff4040>● REC</color> " + (Time.time - startedAt).ToString("0.0") + " s\n<size=60%>" + Names[armedKind] + " " + (armedSlot + 1) + " - " + HowToSignal() + " to stop</size>";
                feet = 0.2f;
            }
            else if (Time.time < hudNoteUntil) said = hudNote;

            Transform head = BoneLib.Player.Head;
            if (said == null || head == null)
            {
                if (hud != null) hud.gameObject.SetActive(false);
                return;
            }
            try
            {
                if (hud == null)
                {
                    // A leftover object with the same name is destroyed first, so only one HUD
                    // exists after the reference is lost.
                    var stale = GameObject.Find("ValneLioMovesHud");
                    if (stale != null) UnityEngine.Object.Destroy(stale);
                    hud = new GameObject("ValneLioMovesHud").AddComponent<TextMeshPro>();
                    // The first loaded TextMeshPro font found is used.
                    foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                    { if (f != null) { hud.font = f; break; } }
                    hud.fontSize = 0.45f;
                    hud.rectTransform.sizeDelta = new Vector2(2f, 0.8f);
                    hud.alignment = TextAlignmentOptions.Center;
                    hud.enableWordWrapping = false;
                    hud.richText = true;
                    hud.color = Color.white;
                }
                hud.gameObject.SetActive(true);
                hud.text = said;
                var t = hud.transform;
                t.position = head.position + head.forward * 0.75f - head.up * feet;
                t.rotation = Quaternion.LookRotation(head.forward, head.up);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A take in progress is dropped without saving, and the HUD is destroyed, so a later Hud
        /// call builds a new one.
        /// </summary>
        public static void Shutdown()
        {
            try { if (hud != null) UnityEngine.Object.Destroy(hud.gameObject); } catch (Exception) { }
            hud = null;
            recording = counting = false;
        }

        // A jump in the tracking that was not the player's hands moving.
        static bool Glitched(Frame[] clip)
        {
            for (int i = 1; i < clip.Length; i++)
            {
                float dt = clip[i].time - clip[i - 1].time;
                if (dt <= 0f) continue;
                if ((clip[i].leftPos - clip[i - 1].leftPos).magnitude / dt > 9f ||
                    (clip[i].rightPos - clip[i - 1].rightPos).magnitude / dt > 9f ||
                    Mathf.Abs(clip[i].height - clip[i - 1].height) / dt > 5f) return true;
            }
            return false;
        }

        static void HeldGun(out string barcode, out string name)
        {
            barcode = name = "";
            try
            {
                // The right hand is checked first; the left hand is checked only when the right
                // holds no gun.
                Gun gun = BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.RightHand) ?? BoneLib.Player.GetComponentInHand<Gun>(BoneLib.Player.LeftHand);
                Poolee poolee = gun != null ? gun.GetComponentInParent<Poolee>() : null;
                // A gun that did not come from a spawnable crate leaves both outputs empty.
                if (poolee == null || poolee.SpawnableCrate == null) return;
                barcode = poolee.SpawnableCrate.Barcode.ID;
                name = Lessons.NameOf(poolee);
            }
            catch (Exception) { }
        }

        // What a slot holds, as the line beside it in the menu.
        static string Describe(Kind kind, Slot slot)
        {
            if (!slot.filled) return "empty";
            switch (kind)
            {
                case Kind.Climb: return slot.count + (slot.count == 1 ? " climb" : " climbs");
                case Kind.Reload: return slot.count + (slot.count == 1 ? " reload" : " reloads") + (slot.gunName.Length > 0 ? ", " + slot.gunName : "");
                case Kind.Fire: return "aim and fire" + (slot.gunName.Length > 0 ? ", " + slot.gunName : "");
                case Kind.Walk: case Kind.FastWalk: case Kind.Run: return slot.length.ToString("0.0") + " s at " + slot.speed.ToString("0.0") + " m/s";
                default: return slot.length.ToString("0.0") + " s";
            }
        }

        // A reload or fire slot's gun is only forgotten when no other slot of this kind was made with it.
        static void ForgetGunOf(Kind kind, int i, Slot old)
        {
            if ((kind != Kind.Reload && kind != Kind.Fire) || old.gun.Length == 0) return;
            bool otherStill = false;
            var list = Slots[(int)kind];
            for (int j = 0; j < list.Count; j++) otherStill |= j != i && list[j].filled && list[j].gun == old.gun;
            if (!otherStill) GunMoves.ForgetGun(old.gun, kind == Kind.Reload, kind == Kind.Fire);
        }

        /// <summary>
        /// Empties one slot but keeps the number of slots. It drops the clip from byClip, clears
        /// its climbs, forgets its gun if no other slot uses it, and deletes its file. An already
        /// empty slot is left untouched, with no notice.
        /// </summary>
        static void Clear(Kind kind, int i)
        {
            Slot old = Slots[(int)kind][i];
            if (!old.filled) return;
            if (old.clip != null) byClip.Remove(old.clip);
            if (kind == Kind.Climb) ClimbMoves.ClearSlot(Tag(kind, i));
            ForgetGunOf(kind, i, old);
            Slots[(int)kind][i] = new Slot();
            try { File.Delete(FileOf(kind, i)); } catch (Exception) { }
            Spawnables.Notify(Names[(int)kind] + " " + (i + 1) + " cleared");
            Menu();
        }

        /// <summary>
        /// Adds a slot at the end of the list and picks it. Nothing happens during a countdown or
        /// recording, or once a kind has Most slots.
        /// </summary>
        static void Add(Kind kind)
        {
            var list = Slots[(int)kind];
            if (recording || counting) return;
            if (list.Count >= Most) { Spawnables.Notify(Names[(int)kind] + " has " + Most + " slots: no more"); return; }
            // The new slot is picked, and the number of slots is saved for next time.
            list.Add(new Slot());
            armedKind = (int)kind;
            armedSlot = list.Count - 1;
            WriteCounts();
            Spawnables.Notify(Names[(int)kind] + " now has " + list.Count + " slots. Slot " + list.Count + " picked: " + HowToSignal() + " to record");
            Menu();
        }

        /// <summary>
        /// The index into the list of armedKind; it only means something while armedKind is 0 or
        /// more.
        /// </summary>
        static int armedSlot;
        /// <summary>
        /// Removes a slot and renumbers the ones after it, so the files keep matching their
        /// indexes. A kind always keeps at least one slot, and nothing happens during a countdown
        /// or recording or for an index out of range.
        /// </summary>
        static void Remove(Kind kind, int i)
        {
            var list = Slots[(int)kind];
            if (recording || counting) return;
            if (i < 0 || i >= list.Count) return;
            if (list.Count <= 1) { Spawnables.Notify(Names[(int)kind] + " keeps one slot at least (clear it instead)"); return; }
            Slot old = list[i];
            if (old.clip != null) byClip.Remove(old.clip);
            if (kind == Kind.Climb) ClimbMoves.ClearSlot(Tag(kind, i));
            ForgetGunOf(kind, i, old);
            list.RemoveAt(i);
            try
            {
                File.Delete(FileOf(kind, i));
                // The slots after the one that goes move down one number: their files and their climb tags.
                for (int j = i; j < list.Count; j++)
                {
                    if (File.Exists(FileOf(kind, j + 1))) File.Move(FileOf(kind, j + 1), FileOf(kind, j));
                    if (kind == Kind.Climb) ClimbMoves.MoveSlot(Tag(kind, j + 1), Tag(kind, j));
                }
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the slots' files could not be moved up: " + e.Message); }
            // The pick is clamped so it stays inside the shortened list.
            armedSlot = Mathf.Clamp(armedSlot, 0, list.Count - 1);
            WriteCounts();
            Spawnables.Notify(Names[(int)kind] + " slot " + (i + 1) + " removed: " + list.Count + " left");
            Menu();
        }

        // For the lab.
        public static void LabAddRemove(string kindName, bool add)
        {
            // The kind name is matched without regard to case. Removing acts only on the picked
            // slot, and only when the picked kind is the one named.
            if (!Enum.TryParse(kindName, true, out Kind kind)) return;
            if (add) Add(kind);
            else if (armedKind == (int)kind) Remove(kind, armedSlot);
            Lab.Event("moves: " + kind + " has " + Slots[(int)kind].Count + " slots");
        }

        static Page movesPage;
        /// <summary>
        /// Only the first Names.Length entries are used, one page per kind.
        /// </summary>
        static readonly Page[] kindPages = new Page[32];

        /// <summary>
        /// Creates the menu pages once; Menu refills the slot page of each kind afterwards.
        /// </summary>
        public static void BuildMenu(Page page)
        {
            movesPage = page.CreatePage("Moves (record in slots)", Color.green, 0, true);
            movesPage.CreateFunction("Whose moves are these?", Color.cyan, () => Spawnables.Notify("Each avatar has its own moves. " + Summary() + ". An avatar with none of a kind borrows another's, sized to it."));
            ReadKeys();
            Page keysPage = movesPage.CreatePage("Record shortcut (buttons)", Color.yellow, 0, true);
            keysPage.CreateFunction("What is it now?", Color.cyan, () => Spawnables.Notify("To start and stop recording a move: " + HowToSignal() + "."));
            // Choosing None for the first button sets it to the left stick click, so there is
            // always a first button.
            keysPage.CreateEnum("Button 1", Color.white, firstButton, (v) => { firstButton = (Button)v == Button.None ? Button.LeftStickClick : (Button)v; SaveKeys(); Spawnables.Notify("Record shortcut: " + HowToSignal()); });
            keysPage.CreateEnum("Button 2 (None = one button only)", Color.white, secondButton, (v) => { secondButton = (Button)v; SaveKeys(); Spawnables.Notify("Record shortcut: " + HowToSignal()); });
            keysPage.CreateEnum("Hold, or press twice", Color.white, pressKind, (v) => { pressKind = (Press)v; SaveKeys(); Spawnables.Notify("Record shortcut: " + HowToSignal()); });
            // The hold time moves in steps of 0.1 between 0.2 and 3 seconds.
            keysPage.CreateFloat("Hold for (seconds)", Color.white, holdFor, 0.1f, 0.2f, 3f,
                (v) => { holdFor = v; SaveKeys(); });
            keysPage.CreateFunction("Back to both sticks, held", Color.red, () =>
            {
                firstButton = Button.LeftStickClick; secondButton = Button.RightStickClick; pressKind = Press.Hold; holdFor = 0.7f;
                SaveKeys();
                Spawnables.Notify("Record shortcut: " + HowToSignal() + " (the menu shows it after it is opened again)");
            });
            for (int k = 0; k < Names.Length; k++)
                kindPages[k] = movesPage.CreatePage(Names[k], Color.white, 0, true);
            Menu();
        }

        /// <summary>
        /// Rebuilds every kind's page from scratch, marking the picked slot with "&gt; " and green.
        /// It does nothing until BuildMenu has run, and a failure is only logged.
        /// </summary>
        static void Menu()
        {
            if (movesPage == null) return;
            try
            {
                for (int k = 0; k < Names.Length; k++)
                {
                    var page = kindPages[k];
                    if (page == null) continue;
                    page.RemoveAll();
                    // The kind and index are copied into locals so that each button's closure
                    // keeps its own values, not the loop variables' final ones.
                    int kind = k;
                    for (int i = 0; i < Slots[kind].Count; i++)
                    {
                        int index = i;
                        bool active = armedKind == kind && armedSlot == index;
                        page.CreateFunction((active ? "> " : "") + "Slot " + (i + 1) + ": " + Describe((Kind)kind, Slots[kind][i]),
                            active ? Color.green : (Slots[kind][i].filled ? Color.white : Color.gray), () =>
                            {
                                armedKind = kind; armedSlot = index;
                                Spawnables.Notify(Names[kind] + " " + (index + 1) + " picked. To record: " + HowToSignal() + ". It counts 3 and records (" + Hints[kind] + "). The same again to stop.");
                                Menu();
                            });
                    }
                    page.CreateFunction("Show the picked slot on a bot", Color.yellow, () =>
                    {
                        Slot shown = armedKind == kind ? Slots[kind][armedSlot] : null;
                        if (shown == null || shown.clip == null) { Spawnables.Notify("Pick a slot of this kind with a move in it first"); return; }
                        BotManager.Preview(shown.clip);
                    });
                    page.CreateFunction("Clear the picked slot", Color.red, () => { if (armedKind == kind) Clear((Kind)kind, armedSlot); else Spawnables.Notify("Pick a slot of this kind first"); });
                    page.CreateFunction("Add a slot", Color.cyan, () => Add((Kind)kind));
                    page.CreateFunction("Remove the picked slot", Color.red, () => { if (armedKind == kind) Remove((Kind)kind, armedSlot); else Spawnables.Notify("Pick a slot of this kind first"); });
                }
            }
            catch (Exception e) { MelonLogger.Warning("Bot Player: the moves menu could not be made: " + e.Message); }
        }

        // For the lab.
        public static void LabArm(string kindName, int slot)
        {
            // The slot number is one-based and clamped into the list: "walk" with 9 and 5 slots
            // picks index 4. An unknown name only logs the summary.
            if (Enum.TryParse(kindName, true, out Kind kind))
            {
                armedKind = (int)kind;
                armedSlot = Mathf.Clamp(slot - 1, 0, Slots[armedKind].Count - 1);
                Menu();
                Lab.Event("moves: picked " + kind + " " + (armedSlot + 1) + "; " + Summary());
            }
            else Lab.Event("moves: " + Summary());
        }
        public static void LabSignal() => Signal();
        /// <summary>
        /// Reports "recording" with the seconds elapsed, "counting" during the countdown, or
        /// "idle".
        /// </summary>
        public static string State() => recording ? "recording " + (Time.time - startedAt).ToString("0.0") + " s" : counting ? "counting" : "idle";

    }
}
