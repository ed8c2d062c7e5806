using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots;

// Lessons: the bot watches you use a thing and copies you with it.
//
// You pick a thing up and use it the way you want it done: shoot the gun,
// squeeze the bottle, open the door. Each use is kept as a recording, a Take.
// When a bot has nothing of its own to use, it can pick up a thing it has
// seen you use and play back your use of it.
//
// Later uses are kept and shown more often (see For). "Forget" on the Mind
// tab empties it all.
public static class Lessons
{
    // How many times something was hurt while a lesson was being recorded.
    private static int harmed;

    // How many uses of the same thing are kept.
    private const int KeptOfEach = 6;

    // Safety cut-off: a lesson is over when the thing goes, but not longer
    // than this.
    const float Longest = 90f;

    // ---------------------------------------------------------------
    // The ones that were saved, and each of their recordings.
    public class Lesson
    {
        public string file;          // the .bin
        public string item = "";     // the thing's barcode
        public string name = "";     // its title, for telling the player
        public string level = "";    // the room it was used in
        public float length;
        public float savedAt;
        public Clone.Take take;      // loaded, so each of them can be analysed
        public string purpose = "use";   // what the player used it for, worked out
        public float rise;           // how high the chest went, in metres
        public float riseAt;         // when the going up began, seconds in
        public float loopFrom;       // the part done again and again, seconds in
        public float loopTo;
        public float loopRise;       // how high each turn of it goes, in metres
        public float topAt;          // when the way up is done
        public float overRise;       // how far down from there the rest of the run goes
        public float afterLoop;      // how far down they stopped, after the loop
        public int moved;            // things they moved along the way
        public int harm;             // how many times they hurt something
    }

    // ---------------------------------------------------------------
    // A lesson kept for the given purpose, the latest most often.
    public static Lesson For(string purpose)
    {
        var hit = All.FindAll(l => l.purpose == purpose);
        if (hit.Count == 0) return null;
        // Later uses are kept and shown more often: what is seen last is what
        // counts. The chance falls off towards the earliest.
        return hit[Random.value < 0.7f ? hit.Count - 1 : Random.Range(0, hit.Count)];
    }

    // The lesson kept for the thing that is in someone's hand, whatever it is
    // used for: the newest one whose recording has the thing in it.
    public static Lesson With(string barcode)
    {
        if (string.IsNullOrEmpty(barcode)) return null;
        for (int i = All.Count - 1; i >= 0; i--)
            if (All[i].purpose != "drive" && All[i].purpose != "climb"
                && All[i].item != "wall" && All[i].take != null)
                foreach (var e in All[i].take.events)
                    if (e.barcode == barcode) return All[i];
        return null;
    }

    // Every lesson kept with a seat in it, the newest first, one per seat.
    public static List<Lesson> Drives()
    {
        var list = new List<Lesson>();
        var made = new HashSet<string>();
        for (int i = All.Count - 1; i >= 0; i--)
        {
            if (All[i].purpose != "drive") continue;
            var m = Driving.Of(All[i]);
            if (m != null && m.ok && made.Add(m.barcode)) list.Add(All[i]);
        }
        return list;
    }

    // The newest lesson in a seat that gives a usable model, wherever it was kept.
    public static Lesson Drive()
    {
        for (int i = All.Count - 1; i >= 0; i--)
        {
            if (All[i].purpose != "drive") continue;
            var m = Driving.Of(All[i]);
            if (m != null && m.ok) return All[i];
        }
        return null;
    }

    // A road driven in the level they are in, from a lesson with enough of it:
    // the latest most often.
    public static Driving.Model Road()
    {
        var made = new List<Driving.Model>();
        foreach (var l in All)
        {
            if (l.purpose != "drive" || l.level != Level) continue;
            var m = Driving.Of(l);
            if (m != null && m.road.Count > 8) made.Add(m);
        }
        if (made.Count == 0) return null;
        // Same bias as For but weaker: with two roads the newest is chosen 0.6 + 0.4 × 1/2 = 0.8
        // of the time.
        return made[Random.value < 0.6f ? made.Count - 1 : Random.Range(0, made.Count)];
    }

    public static string DriveSaid()
    {
        int n = 0;
        foreach (var l in All) if (l.purpose == "drive" && Driving.Of(l) != null) n++;
        return n + " lesson(s) with a seat";
    }

    // What each lesson was worked out to be for, for checking against the
    // player's own account.
    public static string Purposes()
    {
        var list = new List<string>();
        foreach (var l in All)
            list.Add(l.name + ": " + l.purpose
                + (l.purpose == "climb" ? " (" + l.rise.ToString("0.0") + " m up"
                    + (l.loopRise > 0 ? ", " + l.loopRise.ToString("0.0")
                        + " m a go, again and again" : "") + ")" : ""));
        return list.Count > 0 ? string.Join("; ", list) : "no lessons";
    }

    // ---------------------------------------------------------------
    // What each lesson is for, worked out from what was done in it: one that
    // took the player UP is for climbing, one that hurt something for
    // fighting, and so on.
    private static void Analyse(Lesson l)
    {
        var frames = l.take.frames;
        // Takes of fewer than 10 frames keep the default purpose "use"; the loader only lets in
        // takes of more than 10.
        if (frames.Count < 10) return;
        ReadInfo(l);
        float start = frames[0].pelvis.y;
        float high = start;
        int jumps = 0;
        for (int i = 1; i < frames.Count; i++)
        {
            high = Mathf.Max(high, frames[i].pelvis.y);
            // A pelvis step of more than 1.5 m between two frames is taken as a jump in place
            // rather than movement; one such step is enough to call the lesson "portal".
            if ((frames[i].pelvis - frames[i - 1].pelvis).magnitude > 1.5f) jumps++;
        }
        l.rise = high - start;
        float end = frames[frames.Count - 1].pelvis.y - start;
        int shots = l.take.events.FindAll(e => e.kind == Clone.Kind.Fire).Count;
        int made = l.take.events.FindAll(e => e.kind == Clone.Kind.Spawn).Count;
        bool riding = l.take.events.Exists(e => e.kind == Clone.Kind.Seat && e.hand == 1);
        // The order of the tests is the priority. Being seated in hand slot 1 beats everything,
        // then any jump, then climbing, then harm, shots, spawns and moved things. A climb that
        // also fired is still called "climb".
        l.purpose = riding ? "drive"
            : jumps > 0 ? "portal"
            : (l.rise > 1.5f && end > 1.2f) ? "climb"
            : l.harm > 0 ? "fight"
            : shots > 0 ? "shoot"
            : made > 0 ? "make"
            : l.moved > 0 ? "move"
            : "use";

        // Looking for the part that was done again and again while going up:
        // the earliest of them, up to that point, that the player came back
        // to, and how high a whole go of it went.
        l.loopRise = 0f;
        // The rise, top and loop fields are only worked out for climbs; for other purposes they
        // keep their earlier values, and only loopRise is reset.
        if (l.purpose != "climb") return;
        int up = 0;
        // Finds the last frame at or below 0.15 m above the start before the pelvis first reaches
        // 90% of the rise. That frame is where the going up begins. For a 3 m rise the scan stops
        // at 2.7 m.
        for (int i = 0; i < frames.Count && frames[i].pelvis.y < start + l.rise * 0.9f; i++)
            if (frames[i].pelvis.y <= start + 0.15f) up = i;
        l.riseAt = frames[up].t;
        l.topAt = l.take.Length;
        l.overRise = 0f;
        // The top is the first frame from the start of the going up that reaches 90% of the rise.
        // overRise is what is still gained above that point, using the highest point of the whole
        // take.
        for (int i = up; i < frames.Count; i++)
            if (frames[i].pelvis.y >= start + l.rise * 0.9f)
            {
                l.topAt = frames[i].t;
                l.overRise = high - frames[i].pelvis.y;
                break;
            }
        int from = up;
        while (from < frames.Count - 1 && frames[from].pelvis.y < start + l.rise * 0.2f) from++;
        int to = -1;
        float best = float.MaxValue;
        // Candidates end below 88% of the rise and must be at least 1 s and 0.4 m above the start
        // frame. The one whose hand pose is closest to the start is the end of one go.
        for (int i = from + 1; i < frames.Count
            && frames[i].pelvis.y < start + l.rise * 0.88f; i++)
        {
            if (frames[i].t - frames[from].t < 1f) continue;
            if (frames[i].pelvis.y - frames[from].pelvis.y < 0.4f) continue;
            float d = Apart(frames[from], frames[i]);
            if (d < best) { best = d; to = i; }
        }
        // If no candidate qualified, to stays at -1, loopRise stays 0, and the loop times keep
        // their earlier values.
        if (to > from)
        {
            l.loopFrom = frames[from].t;
            l.loopTo = frames[to].t;
            l.loopRise = frames[to].pelvis.y - frames[from].pelvis.y;
            l.afterLoop = high - frames[to].pelvis.y;
        }
    }

    // How different two moments of a take are, from the hands' places and
    // what they held: low for the same moment again, whatever small steps
    // have gone by between the two.
    private static float Apart(Clone.Frame a, Clone.Frame b)
    {
        // Hand positions are taken relative to the head, so the same pose at a different height up
        // the wall still scores near zero.
        var al = a.left.position - a.head.position;
        var bl = b.left.position - b.head.position;
        var ar = a.right.position - a.head.position;
        var br = b.right.position - b.head.position;
        // Position distance is in metres. A full grip difference adds at most 0.25 per hand, and a
        // different primary button adds 0.15 per hand.
        return (al - bl).magnitude + (ar - br).magnitude
            + 0.25f * Mathf.Abs(a.leftIn.grip - b.leftIn.grip)
            + 0.25f * Mathf.Abs(a.rightIn.grip - b.rightIn.grip)
            + 0.15f * (a.leftIn.primary != b.leftIn.primary ? 1f : 0f)
            + 0.15f * (a.rightIn.primary != b.rightIn.primary ? 1f : 0f);
    }

    private static void ReadInfo(Lesson l)
    {
        try
        {
            string p = l.file + ".info";
            if (!File.Exists(p)) return;
            foreach (string line in File.ReadAllLines(p))
            {
                string[] parts = line.Split('=');
                // Lines that are not exactly "key=integer" are skipped. Unknown keys are ignored,
                // and a missing file leaves moved and harm at 0.
                if (parts.Length != 2 || !int.TryParse(parts[1], out int n)) continue;
                if (parts[0] == "moved") l.moved = n;
                else if (parts[0] == "harm") l.harm = n;
            }
        }
        catch (System.Exception) { }
    }

    // Counted when a flung piece hurts someone, for the run that was making one.
    public static void NoteHarm() { if (Clone.Lesson.On) harmed++; }

    // Things lying about, for counting afterwards which were moved: anything
    // near that is at rest now. The thing in hand is left out, so it is not
    // counted.
    private static readonly List<(Rigidbody rb, Vector3 was)> about = new List<(Rigidbody, Vector3)>();
    private static void LookAbout()
    {
        about.Clear();
        harmed = 0;
        var head = BoneLib.Player.Head;
        if (head == null) return;
        var seen = new HashSet<nint>();
        foreach (var c in Physics.OverlapSphere(head.position, 12f, -1, QueryTriggerInteraction.Ignore))
        {
            var rb = c != null ? c.attachedRigidbody : null;
            // One rigidbody can own many colliders, so its pointer is recorded to count it once.
            if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
            // Anything belonging to a rig, the player's own or another's, is not counted as a
            // moved thing.
            if (rb.GetComponentInParent<RigManager>() != null) continue;
            if (rb.velocity.magnitude > 0.3f) continue;  // it has to be at rest now
            // The thing in hand is skipped here, so Finish cannot count it as moved.
            if (watchedThing != null && rb.transform.IsChildOf(watchedThing)) continue;
            about.Add((rb, rb.worldCenterOfMass));
            // At most 40 bodies within 12 m of the head are kept. Past that, others may have moved
            // without being counted.
            if (about.Count >= 40) break;
        }
    }

    private static string Folder => AssetFiles.SaveFolder("lessons");

    // The room the player is in.
    public static string Level
    {
        get
        {
            try { return SceneStreamer.Session.Level.Barcode.ID; }
            catch (System.Exception) { return ""; }
        }
    }
    static List<Lesson> all;
    static nint watched;
    static Transform watchedThing;

    private static List<Lesson> All
    {
        get
        {
            if (all != null) return all;
            // Every lesson kept is loaded, oldest first: if there are more
            // than one, which to use is chosen at the time.
            all = new List<Lesson>();
            try
            {
                if (Directory.Exists(Folder))
                {
                    var files = Directory.GetFiles(Folder, "*.bin");
                    // Sorted by name ordinally. Names end in a yyyyMMdd_HHmmss stamp, so each
                    // item's files load oldest first. Across different items the order follows the
                    // barcode first.
                    System.Array.Sort(files, System.StringComparer.Ordinal);
                    foreach (string f in files)
                    {
                        try
                        {
                            var take = Clone.Load(f);
                            // Takes of 10 frames or fewer, or with no item, are left on disk but
                            // not loaded.
                            if (take.frames.Count > 10 && !string.IsNullOrEmpty(take.item))
                            {
                                // What each one was for is worked out once, from the recording.
                                var lesson = new Lesson { file = f, item = take.item, name = take.itemName, level = take.level, length = take.Length, take = take, savedAt = -1000f };
                                Analyse(lesson);
                                all.Add(lesson);
                            }
                        }
                        catch (System.Exception ex) { MelonLogger.Warning("Bot Player: a lesson could not be read (" + Path.GetFileName(f) + "): " + ex.Message); }
                    }
                }
            }
            catch (System.Exception ex) { MelonLogger.Warning("Bot Player: the lessons could not be read: " + ex.Message); }
            return all;
        }
    }

    // "Forget" on the Mind tab, for clearing out a bad lesson.
    public static void Reset() { Cancel(); all = null; }
    public static int Count => All.Count;

    // Every lesson kept is a thing the player has been seen to use.
    public static void TellSeen()
    {
        foreach (var l in All) SelfTaught.Seen(l.item, l.name);
    }

    public static string Summary()
    {
        var items = new HashSet<string>();
        foreach (var l in All) items.Add(l.item);
        return All.Count + " lessons with " + items.Count + " tools";
    }

    public static string Names()
    {
        var names = new List<string>();
        foreach (var l in All) if (!names.Contains(l.name)) names.Add(l.name);
        return names.Count > 0 ? string.Join(", ", names) : "nothing yet";
    }

    // ---------------------------------------------------------------
    // Picking one, for something the bot has nothing of its own to use with.
    // notItem, if given, is a thing not to pick the same as last time, when
    // there are more things to choose from. named, if given, is the thing
    // they asked for, and only that is taken: "ask it to go and use the
    // shotgun" is not "go and use the katana".
    public static Lesson Pick(string notItem, string named = null)
    {
        // Different lessons can be kept for the same barcode, so the distinct
        // things are worked out first, and then one of their uses is chosen
        // at random, biased towards the most recent. It is a different thing
        // each time so the same one is not picked over and over.
        var things = new List<string>();
        foreach (var l in All)
        {
            if (named != null
                && l.name.IndexOf(named, System.StringComparison.OrdinalIgnoreCase) < 0
                && l.item.IndexOf(named, System.StringComparison.OrdinalIgnoreCase) < 0) continue;
            // A climb is not something to go and pick up.
            if (l.purpose == "climb") continue;
            // Nor is a wall: it is climbed directly.
            if (l.item == "wall") continue;
            // Neither is a drive: it is played when a bot wants its seat, and
            // answers to its own name.
            if (l.purpose == "drive" && named == null) continue;
            // Nor anything that was driven, unless it was asked for by name.
            if (named == null && All.Exists(d => d.purpose == "drive" && d.item == l.item)) continue;
            if (!things.Contains(l.item)) things.Add(l.item);
        }
        if (things.Count == 0) return null;
        // notItem is only removed when another thing remains, so a single thing can be picked
        // again.
        if (things.Count > 1 && notItem != null) things.Remove(notItem);
        string thing = things[Random.Range(0, things.Count)];
        // The later lessons for this thing are more likely to be what the player
        // meant by it; where there is only one, there is only one.
        var these = All.FindAll(l => l.item == thing && l.purpose != "climb"
            && (l.purpose != "drive" || named != null));
        float total = 0;
        // Each lesson for the thing gets weight 1 plus its place from 0 to 1, so the newest weighs
        // twice the oldest. With three lessons the weights are 1, 1.5 and 2, total 4.5, and the
        // newest is picked 2 times in 4.5. With one lesson its weight is 1 and no division by zero
        // happens.
        for (int i = 0; i < these.Count; i++) total += 1f + (these.Count > 1 ? (float)i / (these.Count - 1) : 0);
        float chance = Random.value * total;
        for (int i = 0; i < these.Count; i++)
        {
            chance -= 1f + (these.Count > 1 ? (float)i / (these.Count - 1) : 0);
            if (chance <= 0) return these[i];
        }
        // Reached only if floating-point rounding leaves a sliver of chance after the last
        // subtraction; the newest is returned then.
        return these[these.Count - 1];
    }

    // ---------------------------------------------------------------
    // Recording a lesson starts the moment the player takes hold of one of
    // these things, and ends when they let go.
    public static void OnGrip(Grip grip, Hand hand, bool on)
    {
        // Only the player's own hands, taking hold.
        if (!on || grip == null || hand == null) return;
        if (hand != BoneLib.Player.LeftHand && hand != BoneLib.Player.RightHand)
            return;
        NoteSeen(grip);  // it counts whether or not a lesson is being recorded
        // NoteSeen has already run by now. A second grab while a lesson runs does not start
        // another.
        if (!Recorder.Recording || Clone.Lesson.On) return;
        try
        {
            if (grip.GetComponentInParent<RigManager>() != null) return;
            var poolee = grip.GetComponentInParent<Poolee>();
            if (poolee == null || poolee.SpawnableCrate == null) return;
            string barcode = poolee.SpawnableCrate.Barcode.ID;
            string obj = poolee.gameObject.name;
            string up = obj.ToUpperInvariant();
            if (Clone.IsBody(barcode, obj) || up.Contains("SPAWN") || up.Contains("NIMBUS")) return;
            // Magazines and ammunition are not the thing the player meant to
            // be used.
            if (poolee.GetComponent<Magazine>() != null) return;
            var gun = poolee.GetComponentInChildren<Gun>();
            // A gun with a default magazine is refused here. Other guns pass and may become
            // lessons.
            if (gun != null && gun.defaultMagazine != null) return;
            if (up.Contains("AMMO") || barcode.ToUpperInvariant().Contains("AMMO")) return;
            // Begin can refuse; nothing is set up for watching then.
            if (!Clone.Begin(Clone.Lesson)) return;

            var take = Clone.Lesson.taking;
            take.item = barcode;
            string title = null;
            try { title = poolee.SpawnableCrate.Title; } catch (System.Exception) { }
            take.itemName = string.IsNullOrEmpty(title) ? Clean(obj) : title;
            take.level = Level;
            // watchedThing is what Update checks. Grabs on any child of the poolee count as still
            // holding it.
            watched = poolee.Pointer;
            watchedThing = poolee.transform;
            lastHeldAt = Time.time;
            // Takes the resting snapshot and zeroes the harm count, so only this lesson's effects
            // are counted.
            LookAbout();
            Lab.Event("lesson: watching you with the " + take.itemName);
        }
        catch (System.Exception ex) { MelonLogger.Warning("Bot Player: a lesson could not begin: " + ex.Message); }
    }

    // ---------------------------------------------------------------
    // What a thing is called, for telling it to the player.
    public static string NameOf(Il2CppSLZ.Marrow.Pool.Poolee poolee)
    {
        string title = null;
        try { title = poolee.SpawnableCrate.Title; } catch (System.Exception) { }
        return string.IsNullOrEmpty(title) ? Clean(poolee.gameObject.name) : title;
    }

    // Noted for asking about later: a thing the player took hold of, whether
    // or not what they do with it could be learned (a prop is worth saying
    // yes or no about all the same).
    private static void NoteSeen(Grip grip)
    {
        try
        {
            if (grip.GetComponentInParent<RigManager>() != null) return;
            var poolee = grip.GetComponentInParent<Poolee>();
            if (poolee == null || poolee.SpawnableCrate == null) return;
            string barcode = poolee.SpawnableCrate.Barcode.ID;
            string up = poolee.gameObject.name.ToUpperInvariant();
            if (Clone.IsBody(barcode, poolee.gameObject.name) || up.Contains("SPAWN")
                || up.Contains("NIMBUS")) return;
            if (poolee.GetComponentInChildren<Gun>() != null
                || poolee.GetComponentInChildren<Magazine>() != null) return;
            SelfTaught.Seen(barcode, NameOf(poolee));
        }
        catch (System.Exception) { }
    }

    private static string Clean(string name)
    {
        // Cuts off everything from the first " [" and removes "(Clone)". A name starting with " ["
        // is kept whole, because the cut needs i > 0.
        int i = name.IndexOf(" [", System.StringComparison.Ordinal);
        return (i > 0 ? name.Substring(0, i) : name).Replace("(Clone)", "").Trim();
    }

    // ---------------------------------------------------------------
    // While a lesson is being recorded: a live driving model every few
    // seconds if the player is in a seat, and the end of the lesson when the
    // player has let go, the thing has gone, or too long is being recorded.
    static float liveAt;
    static bool liveSaid;
    public static void Update()
    {
        Tidy();
        // While nothing is being recorded, the live model is dropped and its message may be said
        // again next time.
        if (!Clone.Lesson.On) { Driving.Live = null; liveSaid = false; return; }
        if (Time.time >= liveAt)
        {
            // Worked out from how the player is driving right now, so it
            // follows as they do.
            liveAt = Time.time + Tuning.F("drive.live", 4f);
            var take = Clone.Lesson.taking;
            // A live model needs more than 300 frames and a seat event in slot 1. It is retried
            // every drive.live seconds, 4 by default.
            if (take != null && take.frames.Count > 300
                && take.events.Exists(e => e.kind == Clone.Kind.Seat && e.hand == 1))
            {
                var m = Driving.LearnNow(take);
                if (m.ok)
                {
                    Driving.Live = m;
                    if (!liveSaid)
                    {
                        liveSaid = true;
                        Lab.Event(
                            "driving, live: from how you are driving now, it " + m.Said());
                    }
                }
            }
        }
        // A lesson of climbing by your hands is finished when both have let go
        // of the wall for a while.
        if (wallLesson)
        {
            if (WallGrab.Holding(BoneLib.Player.LeftHand)
                || WallGrab.Holding(BoneLib.Player.RightHand)) lastHeldAt = Time.time;
            // A wall lesson ends 2.5 s after both hands leave the wall, or after 90 s. It keeps
            // 1.5 s past the last hold so the final pull-up stays in.
            if (!Recorder.Recording || Time.time - lastHeldAt > 2.5f || Clone.Lesson.Now > Longest)
                Finish(lastHeldAt - Clone.Lesson.startedAt + 1.5f);
            return;
        }
        bool watchedGone = watchedThing == null;
        if (!watchedGone && (Holds(BoneLib.Player.LeftHand) || Holds(BoneLib.Player.RightHand)))
            lastHeldAt = Time.time;
        // A held-thing lesson ends 1.5 s after letting go, when the thing is destroyed, or after
        // 90 s. It is cut 0.35 s after the last hold; only a stop that comes within 0.2 s of the
        // last hold keeps the whole take.
        if (watchedGone || !Recorder.Recording
            || Time.time - lastHeldAt > 1.5f || Clone.Lesson.Now > Longest)
            Finish(Recorder.Recording || Time.time - lastHeldAt >= 0.2f ? lastHeldAt - Clone.Lesson.startedAt + 0.35f
                : Clone.Lesson.Now);
    }

    // ---------------------------------------------------------------
    // Hands on a wall, without holding anything: each grab and let-go of the
    // wall goes into the take as an event.
    static bool wallLesson;
    static float lastHeldAt;

    public static void OnWall(int hand, bool on)
    {
        try
        {
            if (on && Recorder.Recording && !Clone.Lesson.On && Clone.Begin(Clone.Lesson))
            {
                var take = Clone.Lesson.taking;
                take.item = "wall"; take.itemName = "Bare hands"; take.level = Level;
                wallLesson = true; watchedThing = null; lastHeldAt = Time.time;
                LookAbout();
                Lab.Event("lesson: watching you climb by your hands");
            }
            if (Clone.Lesson.On && wallLesson)
                Clone.Lesson.taking.events.Add(new Clone.Event
                {
                    t = Clone.Lesson.Now,
                    kind = (on ? Clone.Kind.Grab : Clone.Kind.Release),
                    hand = hand, name = "@wall",
                });
        }
        catch (System.Exception) { }
    }

    private static bool Holds(Hand hand)
    {
        var held = hand != null ? hand.m_CurrentAttachedGO : null;
        return held != null && watchedThing != null && held.transform.IsChildOf(watchedThing);
    }

    // Called when a level is left, so a partly recorded lesson is not saved.
    public static void Cancel()
    {
        Clone.End(Clone.Lesson);
        watchedThing = null;
        wallLesson = false;
    }

    private static void Finish(float until)
    {
        var take = Clone.End(Clone.Lesson);
        watchedThing = null;
        bool fromWall = wallLesson;
        wallLesson = false;
        if (take == null) return;

        // Nothing after the thing has gone, such as the floor carrying on below.
        take.frames.RemoveAll(f => f.t > until);
        take.events.RemoveAll(e => e.t > until);

        // What the take says was done, for judging whether saving it made sense.
        int pressed = 0;
        float moved = 0;
        for (int i = 1; i < take.frames.Count; i++)
        {
            var a = take.frames[i - 1]; var b = take.frames[i];
            pressed += Presses(a.leftIn, b.leftIn) + Presses(a.rightIn, b.rightIn);
            float dt = b.t - a.t;
            // The fastest hand speed in m/s over the take; above 2.5 it counts as use even with no
            // presses.
            if (dt > 0) moved = Mathf.Max(moved,
                (b.left.position - a.left.position).magnitude / dt,
                (b.right.position - a.right.position).magnitude / dt);
        }
        int shots = take.events.FindAll(e => e.kind == Clone.Kind.Fire).Count;
        bool rides = take.events.Exists(e => e.kind == Clone.Kind.Seat);
        // A lesson of climbing by hands: the player moving up the wall is
        // what it is for, whether or not anything was pressed.
        if (fromWall)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var f in take.frames) { lo = Mathf.Min(lo, f.pelvis.y); hi = Mathf.Max(hi, f.pelvis.y); }
            // For wall lessons rides is reused to mean "went more than 1.2 m up over more than 30
            // frames", which lets a take with no presses be kept.
            rides = take.frames.Count > 30 && hi - take.frames[0].pelvis.y > 1.2f;
            if (!rides)
            {
                Lab.Event("lesson: your hands on a wall, but not up it ("
                    + (take.frames.Count > 0 ? (hi - take.frames[0].pelvis.y).ToString("0.0") : "0")
                    + " m), not kept");
                return;
            }
        }

        // Shorter than 2 s, or nothing pressed, fired, waved, ridden or climbed: not saved, and no
        // file is written.
        if (take.frames.Count < 2 || take.Length < 2f
            || (pressed == 0 && shots == 0 && moved < 2.5f && !rides))
        {
            Lab.Event("lesson: nothing done with the " + take.itemName + " (" + take.Length.ToString("0.0") + " s), not kept");
            return;
        }

        try
        {
            Directory.CreateDirectory(Folder);
            // The seconds-level timestamp keeps names unique and sortable. Two saves of one item
            // in the same second would share a path.
            string path = Path.Combine(Folder, Safe(take.item) + "__" + System.DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin");
            var list = All;
            Clone.Save(take, path);
            var lesson = new Lesson { file = path, item = take.item, name = take.itemName, level = take.level, length = take.Length, take = take, savedAt = Time.time };
            // What it did, for judging; and the count is saved too, so it is
            // there when the lesson is loaded again.
            foreach (var pair in about)
                if (pair.rb != null && (pair.rb.worldCenterOfMass - pair.was).magnitude > 0.5f)
                    lesson.moved++;
            lesson.harm = harmed;
            // The counts go in a side file, because the .bin take does not carry them and ReadInfo
            // restores them on load.
            try { File.WriteAllLines(path + ".info", new[] { "moved=" + lesson.moved, "harm=" + lesson.harm }); } catch (System.Exception) { }
            Analyse(lesson);
            list.Add(lesson);
            Lab.Event("lesson: the " + lesson.name + " is for: " + lesson.purpose
                + (lesson.purpose == "climb" ? " (" + lesson.rise.ToString("0.0")
                    + " m up; the part to do again and again: "
                    + (lesson.loopRise > 0 ? lesson.loopFrom.ToString("0.0") + " to " + lesson.loopTo.ToString("0.0")
                        + " s, " + lesson.loopRise.ToString("0.0") + " m each" : "none found") + ")" : "")
                + (lesson.moved > 0 ? ", moved " + lesson.moved + " things" : "")
                + (lesson.harm > 0 ? ", hurt something " + lesson.harm + " times" : ""));
            // Only the latest few of the same thing are kept: later uses are
            // what should be shown, so they are not crowded out by the first.
            var same = list.FindAll(l => l.item == take.item);
            // same is oldest first, so everything but the newest KeptOfEach (6) are deleted from
            // the list and disk.
            for (int i = 0; i < same.Count - KeptOfEach; i++) Remove(same[i]);
            // Any bot currently wanting something is told at once, rather than
            // waiting for its own next idle check.
            foreach (var bot in BotManager.All) bot.LessonSoon();
            string doing = lesson.purpose == "climb" ? " to climb" : lesson.purpose == "portal" ? " to get somewhere"
                : lesson.purpose == "fight" ? " to fight" : lesson.purpose == "move" ? " to move things" : "";
            Spawnables.Notify("Learned how you use the " + take.itemName + doing + " (" + take.Length.ToString("0") + " s" + (pressed > 0 ? ", " + pressed + " presses" : "") + ")");
            Lab.Event("lesson: kept " + take.itemName + ", " + take.Length.ToString("0.0") + " s, " + pressed + " presses, " + shots + " shots, " + take.events.Count + " events");
        }
        catch (System.Exception ex) { MelonLogger.Warning("Bot Player: the lesson could not be saved: " + ex.Message); }
    }

    private static int Presses(Clone.HandInput a, Clone.HandInput b)
    {
        int n = 0;
        // A trigger crossing 0.5 counts only when primary is not held, so a full squeeze that also
        // sets primary counts once.
        if (b.primary && !a.primary || b.trigger > 0.5f && a.trigger <= 0.5f && !b.primary) n++;
        if (b.a && !a.a) n++; if (b.b && !a.b) n++; if (b.menu && !a.menu) n++;
        if (b.click && !a.click) n++; if (b.pad && !a.pad) n++;
        return n;
    }

    private static void Remove(Lesson lesson)
    {
        All.Remove(lesson);
        try { File.Delete(lesson.file); } catch (System.Exception) { }
    }

    // What the player has told a bot not to do again, forgotten: every lesson
    // kept at or after that time, and any recording still being made.
    public static int ForgetSince(float since)
    {
        int n = 0;
        if (Clone.Lesson.On) { Cancel(); n++; }
        // FindAll copies the list first, because Remove changes All during the loop.
        foreach (var l in All.FindAll(l => l.savedAt >= since)) { Remove(l); n++; }
        return n;
    }

    private static string Safe(string barcode)
    {
        char[] c = barcode.ToCharArray();
        for (int i = 0; i < c.Length; i++)
            if (!char.IsLetterOrDigit(c[i]) && c[i] != '.' && c[i] != '-') c[i] = '_';
        return new string(c);
    }

    // Things the bots have made, to be cleared away after a while.
    static readonly List<(Poolee thing, float at)> litter = new List<(Poolee, float)>();
    public static void Litter(Poolee thing)
    {
        // Only when bots' own spawns are to be cleared away.
        if (!BotManager.OwnSpawns) return;
        if (thing != null) litter.Add((thing, Time.time));
    }

    // The same, but cleared away after the given number of seconds instead.
    public static void Litter(Poolee thing, float after)
    {
        if (!BotManager.OwnSpawns) return;
        // Backdates the stamp so Tidy's lesson.litter limit falls due after the given seconds.
        // With 30 and after = 5, it is stamped 25 s ago.
        if (thing != null) litter.Add((thing, Time.time - Tuning.F("lesson.litter", 30f) + after));
    }

    public static void ForgetLevel() { litter.Clear(); Cancel(); }

    private static void Tidy()
    {
        for (int i = litter.Count - 1; i >= 0; i--)
        {
            var (thing, at) = litter[i];
            if (thing == null) { litter.RemoveAt(i); continue; }
            if (Time.time - at < Tuning.F("lesson.litter", 30f)) continue;
            // Removed before the checks: a thing found in use is not looked at again and stays.
            litter.RemoveAt(i);  // checked only once
            // Never remove a thing that is being used: a seat with someone in
            // it, or anything held in a hand.
            try
            {
                bool taken = false;
                foreach (var g in thing.GetComponentsInChildren<Grip>())
                    taken |= g != null && g.attachedHands != null && g.attachedHands.Count > 0;
                // Includes inactive seats, so a seat that is turned off but has a rider still
                // blocks removal.
                foreach (var sx in thing.GetComponentsInChildren<Seat>(true))
                    taken |= sx != null && sx.rigManager != null;
                if (!taken) thing.Despawn();
            }
            catch (System.Exception) { }
        }
    }
}
