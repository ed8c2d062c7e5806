using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots;

/// <summary>The library of moves, cut from your own recordings: standing clips, walking clips
/// short of the sprint threshold, and sprinting clips, with the moves you set yourself
/// (MoveSlots) taking precedence. Rebuilt when the number of recordings changes.</summary>
public static class MotionLibrary
{
    public enum Gait { Idle, Walk, Run }
    static readonly System.Collections.Generic.List<Frame[]>[] clips =
    { new(), new(), new() };
    static readonly System.Collections.Generic.Dictionary<Frame[], (string, float)> about = new();
    static readonly System.Collections.Generic.Dictionary<Frame[], (bool, float)> tags = new();
    // clips taped with enemies near, per kind
    static readonly int[] tenseCount = new int[3];
    static int filesSeen = -1;
    const float WalkFrom = 0.12f;   // anything coming off the stick walks
    const float RunFrom = 0.8f;             // a stick further out than this runs
    const float ShortestClip = 1.2f;
    // Each run of one kind is cut into pieces of this much, the cuts falling at least this apart.
    const float Piece = 4f, Step = 3f;
    static int rejected;
    static int glancesSeen;
    public static float WalkPush { get; private set; } = 0.6f;
    public static float RunPush { get; private set; } = 1.0f;
    public static bool ClicksToRun { get; private set; } = false;
    public static float PlayerFightDistance { get; private set; } = -1;
    // Your habits (set by Habits): how often you glance about while standing, and how quickly
    // you get going / stop.
    public static float GlanceEvery { get; private set; } = 2.5f;
    public static float StartTime { get; private set; } = 0.5f;
    public static float StopTime { get; private set; } = 0.35f;
    const float SprintFrom = 2.9f;
    static float lastGlance = -10;

    /// <summary>Rebuild the library from the recordings, whether or not the folder has changed
    /// since the last build.</summary>
    public static void Reload() { filesSeen = -1; Refresh(); }

    /// <summary>One line on what the bot knows how to do, for the howto and the overlay.</summary>
    public static string Summary() => MoveSlots.Summary()
        + "; from watching: " + clips[0].Count + " standing, " + clips[1].Count + " walking, "
        + clips[2].Count + " running moves";

    /// <summary>
    /// A gait with its own moves counts five over the recorded clips; null from MoveSlots adds
    /// nothing.
    /// </summary>
    public static int Count(Gait gait) => clips[(int)gait].Count + (MoveSlots.For(gait, false, null, null) is null ? 0 : 5);

    public static Gait For(float push) => push >= RunFrom ? Gait.Run : push >= WalkFrom ? Gait.Walk : Gait.Idle;

    public static void Refresh()
    {
        try
        {
            var files = System.IO.Directory.Exists(Recorder.Folder)
                ? System.IO.Directory.GetFiles(Recorder.Folder, "rec_*.csv") : new string[0];
            // Only the file count is compared, so a recording replaced by another of the same
            // count is not picked up; Reload forces a rebuild by setting this to -1.
            if (files.Length == filesSeen) return;
            filesSeen = files.Length;
            foreach (var c in clips) c.Clear();
            about.Clear();
            tags.Clear();
            System.Array.Clear(tenseCount);
            rejected = 0;
            // a stable order, so two takes are cut the same way whatever the filesystem lists first
            System.Array.Sort(files, System.StringComparer.Ordinal);
            int taken = 0;
            List<float> walkPushes = new(), runPushes = new(), fightDists = new();
            int runningFrames = 0, clicked = 0;
            foreach (var path in files)
            {
                // The take still being written is skipped, so a half-written file is never cut.
                if (Recorder.Recording && path == Recorder.CurrentFile) continue;
                List<Frame> frames;
                try { frames = Recorder.Load(path); }
                catch (System.Exception) { continue; }
                // Freshness runs from 0.5 for the first file in name order up to 1.5 for the last;
                // with one file it is 1. Three files give 0.5, 1.0, 1.5.
                float progress = files.Length > 1 ? 0.5f + 1f * taken / (files.Length - 1) : 1f;
                taken++;
                Cut(frames, System.IO.Path.GetFileNameWithoutExtension(path), progress);
                for (int i = 0; i < frames.Count; i++)
                {
                    var f = frames[i];
                    if (f.armed && f.enemyDistance > 0 && f.rightTrigger > 0.5f) fightDists.Add(f.enemyDistance);
                    float push = f.stick.magnitude, speed = Speed(frames, i);
                    // Speed over ground decides first; the stick only settles frames that barely
                    // move, so a slow walk with a full stick still counts as walking.
                    var gait = push < WalkFrom ? Gait.Idle : speed >= SprintFrom ? Gait.Run
                        : speed > 0.3f ? Gait.Walk : For(push);
                    if (gait == Gait.Walk) walkPushes.Add(push);
                    else if (gait == Gait.Run)
                    {
                        runPushes.Add(push);
                        runningFrames++;
                        if (f.primaryStick || f.secondaryStick) clicked++;
                    }
                }
            }
            // Habits loads every file again, including one being recorded.
            Habits(files);
            // Rank needs every clip tagged, which Add does before a clip enters the library.
            Rank();
            WalkPush = Median(walkPushes, 0.6f, 1f);
            RunPush = Median(runPushes, 1f);
            // whether they click the stick far more often than they hold it there
            ClicksToRun = runningFrames > 30 && clicked > runningFrames / 2;
            // Needs at least 20 armed, trigger-pulled frames with an enemy distance; -1 means not
            // learned.
            PlayerFightDistance = fightDists.Count >= 20 ? Mathf.Clamp(Median(fightDists, 9f, 25f), 3f, 25f) : -1;
            MelonLogger.Msg("Bot Player learned from " + files.Length + " recordings: "
                + Count(Gait.Idle) + " standing, " + Count(Gait.Walk) + " walking, " + Count(Gait.Run)
                + " running clips (walks at " + WalkPush.ToString("0.00")
                + ", runs at " + RunPush.ToString("0.00") + (ClicksToRun ? ", clicking the stick" : "")
                + "); " + rejected + " stretches left out for bad tracking; with enemies about: "
                + tenseCount[0] + " standing, " + tenseCount[1] + " walking, "
                + tenseCount[2] + " running");
            MelonLogger.Msg("Bot Player, to teach next: " + TeachNext());
        }
        catch (System.Exception e) { MelonLogger.Warning("Bot Player could not read the recordings: " + e.Message); }
    }

    // --- cutting a take into the moves in it (see Kind) ---
    // Each frame is given a kind; each run of frames of one kind, unbroken by a gap in the
    // recording, is cut into pieces of Piece seconds whose starts lie at least Step apart.
    static void Cut(List<Frame> frames, string file, float fresh)
    {
        var kinds = new int[frames.Count];
        for (int i = 0; i < frames.Count; i++) kinds[i] = Kind(frames[i], Speed(frames, i));
        int start = 0;
        // Runs to Count inclusive so the last run is closed; at i == Count only the closing branch
        // runs.
        for (int i = 1; i <= frames.Count; i++)
        {
            // a run ends where the kind changes or the recording skipped
            if (i < frames.Count && kinds[i] == kinds[start] && frames[i].time - frames[i - 1].time <= 0.2f) continue;
            int kind = kinds[start];
            // Kind -1 frames are never cut, and runs shorter than ShortestClip are dropped whole.
            if (kind >= 0 && frames[i - 1].time - frames[start].time >= ShortestClip)
            {
                for (int from = start; from < i;)
                {
                    int to = from;
                    while (to < i && frames[to].time - frames[from].time < Piece) to++;
                    // a leftover too short to stand alone goes with this piece
                    if (to < i && frames[i - 1].time - frames[to].time < ShortestClip) to = i;
                    // A piece shorter than ShortestClip is skipped and not counted as rejected.
                    if (frames[to - 1].time - frames[from].time >= ShortestClip) Add(kind, frames, from, to, file, fresh);
                    if (to >= i) break;
                    int next = from;
                    while (next < i && frames[next].time - frames[from].time < Step) next++;
                    from = next;
                }
            }
            start = i;
        }
    }

    // Whether a piece is taped cleanly: no hand flung faster than 7 m/s, no head jumping more
    // than 4 m/s, and no hand frozen for over 0.6 s (a tracker that passed out).
    static bool Good(List<Frame> frames, int from, int to)
    {
        float leftStill = 0, rightStill = 0;
        for (int i = from + 1; i < to; i++)
        {
            float dt = frames[i].time - frames[i - 1].time;
            // Repeated or backward timestamps are skipped to avoid dividing by zero.
            if (dt <= 0) continue;
            float left = (frames[i].leftPos - frames[i - 1].leftPos).magnitude;
            float right = (frames[i].rightPos - frames[i - 1].rightPos).magnitude;
            if (left / dt > 7f || right / dt > 7f
                || Mathf.Abs(frames[i].height - frames[i - 1].height) / dt > 4f) return false;
            // A hand counts as frozen only while each step moves under 0.15 mm; any larger move
            // resets its timer.
            leftStill = left < 0.00015f ? leftStill + dt : 0;
            rightStill = right < 0.00015f ? rightStill + dt : 0;
            if (leftStill > 0.6f || rightStill > 0.6f) return false;
        }
        return true;
    }

    // Takes a clean piece into the library, tagged with whether enemies were near for most of it
    // and how much the hands moved per second; its times start from zero.
    static void Add(int kind, List<Frame> frames, int from, int to, string file, float fresh)
    {
        if (!Good(frames, from, to)) { rejected++; return; }
        var clip = frames.GetRange(from, to - from).ToArray();
        int near = 0;
        float travel = 0;
        for (int i = 0; i < clip.Length; i++)
        {
            if (clip[i].enemies > 0 && clip[i].enemyDistance > 0 && clip[i].enemyDistance < 20f) near++;
            if (i > 0)
                travel += (clip[i].leftPos - clip[i - 1].leftPos).magnitude
                    + (clip[i].rightPos - clip[i - 1].rightPos).magnitude;
        }
        // At least half a second, so a short clip does not give a huge per-second travel.
        float seconds = Mathf.Max(0.5f, clip[^1].time - clip[0].time);
        // Tense only when more than half its frames have an enemy within 20 m.
        bool tense = near * 2 > clip.Length;
        // Tags and about are keyed by the array itself, so they hold before the times below are
        // shifted.
        tags[clip] = (tense, travel / seconds);
        if (tense) tenseCount[kind]++;
        about[clip] = (file + ":" + from, fresh);
        float start = clip[0].time;
        // Only the copy's times are shifted; the frames list loaded from the file keeps its own
        // times.
        for (int i = 0; i < clip.Length; i++) clip[i].time -= start;
        clips[kind].Add(clip);
    }

    // Reads your habits off the recordings: how often you glance about while standing, and how
    // long you take to get going and to stop.
    static void Habits(string[] files)
    {
        float standing = 0;
        int glances = 0;
        List<float> starts = new(), stops = new();
        foreach (var path in files)
        {
            List<Frame> frames;
            try { frames = Recorder.Load(path); }
            catch (System.Exception) { continue; }
            float stoppedAt = -1, movingAt = -1;
            bool moving = false;
            // Reset per file so a glance late in one file does not hold back the start of the
            // next.
            lastGlance = -10;
            for (int i = 1; i < frames.Count; i++)
            {
                float dt = frames[i].time - frames[i - 1].time;
                // Steps over 0.2 s are gaps in the recording and count neither as standing nor as
                // a glance.
                if (dt <= 0 || dt > 0.2f) continue;
                float speed = Speed(frames, i);
                if (speed < 0.3f)
                {
                    standing += dt;
                    // a turn of the head, not of the stick, over the last quarter second
                    int j = i;
                    // Any stick turn in the window cancels the glance, so only head yaw counts.
                    bool turned = Mathf.Abs(frames[i].turnStick.x) > 0.3f;
                    while (j > 0 && frames[i].time - frames[j - 1].time <= 0.25f)
                    {
                        j--;
                        turned |= Mathf.Abs(frames[j].turnStick.x) > 0.3f;
                    }
                    float look = turned ? 0f : Mathf.Abs(Mathf.DeltaAngle(frames[j].yaw, frames[i].yaw));
                    // Glances are 15 degrees of yaw or more, at most one per half second.
                    if (look > 15f && frames[i].time - lastGlance > 0.5f)
                    {
                        glances++;
                        lastGlance = frames[i].time;
                    }
                    // A stop counts only within 2 s of the last moving frame; slower slowdowns are
                    // not learned.
                    if (moving && movingAt >= 0 && frames[i].time - movingAt < 2f) stops.Add(frames[i].time - movingAt);
                    stoppedAt = frames[i].time;
                    moving = false;
                }
                else if (speed > 1.5f)
                {
                    // Starts need a standing frame within 2 s before; speeds between 0.3 and 1.5
                    // change neither state.
                    if (!moving && stoppedAt >= 0 && frames[i].time - stoppedAt < 2f) starts.Add(frames[i].time - stoppedAt);
                    movingAt = frames[i].time;
                    moving = true;
                }
            }
        }
        glancesSeen = glances;
        // Ten glances over 50 s standing give one every 5 s; fewer than ten keep the 2.5 s
        // default.
        GlanceEvery = glances >= 10 ? Mathf.Clamp(standing / glances, 0.8f, 6f) : 2.5f;
        StartTime = starts.Count >= 5 ? Mathf.Clamp(MedianOf(starts), 0.15f, 1.5f) : 0.5f;
        StopTime = stops.Count >= 5 ? Mathf.Clamp(MedianOf(stops), 0.15f, 1.5f) : 0.35f;
        MelonLogger.Msg("Bot Player learned your habits: a glance about every " + GlanceEvery.ToString("0.0")
            + " s standing, " + StartTime.ToString("0.00") + " s to get going, "
            + StopTime.ToString("0.00") + " s to stop");
    }

    static float MedianOf(List<float> values)
    {
        // Sorts the caller's list in place; an empty list would throw, so callers check the count
        // first.
        values.Sort();
        // The upper middle for an even count: 1,2,3,4 gives 3.
        return values[values.Count / 2];
    }

    // How fast the head moves over the ground, measured over a quarter second either side.
    static float Speed(List<Frame> frames, int j)
    {
        int a = j; while (a > 0 && frames[j].time - frames[a - 1].time <= 0.25f) a--;
        int b = j; while (b < frames.Count - 1 && frames[b + 1].time - frames[j].time <= 0.25f) b++;
        // Under 0.05 s of window gives 0, so a lone frame reads as standing.
        float seconds = frames[b].time - frames[a].time; if (seconds < 0.05f) return 0f;
        var d = frames[b].headWorld - frames[a].headWorld;
        // Height change is left out; only the horizontal distance counts.
        return new Vector2(d.x, d.z).magnitude / seconds;
    }

    /// <summary>What a frame counts as: 0 standing still, 1 walking, 2 sprinting, -1 left out
    /// (something held, jumping, turning with the stick, crouched or low, or a hand above the
    /// head or far out from the body).</summary>
    static int Kind(Frame f, float speed)
    {
        if (!string.IsNullOrEmpty(f.leftHeld) || !string.IsNullOrEmpty(f.rightHeld) || f.jump || f.jumped) return -1;
        if (Mathf.Abs(f.turnStick.x) > 0.5f || f.crouch < -.25f || f.height < 1.1f) return -1;
        if (f.leftPos.y > f.height || f.rightPos.y > f.height
            || new Vector2(f.leftPos.x, f.leftPos.z).magnitude > .65f
            || new Vector2(f.rightPos.x, f.rightPos.z).magnitude > .65f) return -1;
        // Thresholds repeat WalkFrom, SprintFrom and the 0.3 walking speed used in Refresh.
        if (f.stick.magnitude < 0.12f && speed < .5f) return 0;
        // Near-still frames with the stick pushed get the stick's gait, so pushing into a wall can
        // still count.
        if (speed < .3f) return (int)For(f.stick.magnitude);
        if (speed >= 2.9f) return 2;
        return 1;
    }

    /// <summary>Lets a hand held by the waist, arms in, sink to where a resting arm hangs.
    /// <paramref name="amount"/> runs 0 to 1 (0 leaves the frame as it is). A hand at face level
    /// or reaching far out is left as it stands.</summary>
    public static Frame Relax(Frame f, float amount)
    {
        if (amount <= 0) return f;
        f.leftPos = Relax(f.leftPos, f.height, -1, amount);
        f.rightPos = Relax(f.rightPos, f.height, 1, amount);
        return f;
    }

    static Vector3 Relax(Vector3 hand, float height, float side, float amount)
    {
        float drop = height - hand.y;                                             // metres below the head
        float reach = new Vector2(hand.x, hand.z).magnitude;                      // out from the spine
        // Full effect with the hand 0.25 to 0.55 m below the head and within 0.40 m of the spine,
        // fading to none by 0.05 and 0.75 m drop or 0.55 m reach.
        float still = Mathf.Clamp01((drop - 0.05f) / 0.20f) * Mathf.Clamp01((0.75f - drop) / 0.20f)
                    * Mathf.Clamp01((0.55f - reach) / 0.15f);                     // by the waist, arms in
        still *= amount;
        if (still <= 0) return hand;
        // down where a resting arm hangs, a little out to the side and back from the front
        float push = Tuning.F("relax.drop", .22f);
        // The hand is pulled back by half of how far it sits more than 6 cm forward.
        return hand + new Vector3(side * .05f * still, -push * still,
            -Mathf.Max(0f, hand.z - .06f) * .5f * still);
    }

    static float Median(List<float> values, float otherwise, float most = 1f)
    {
        // Fewer than 20 samples keep the default; otherwise the median is clamped to between 0.2
        // and most.
        if (values.Count < 20) return otherwise;
        values.Sort();
        return Mathf.Clamp(values[values.Count / 2], 0.2f, most);
    }

    /// <summary>A frame seen from a mirror: left and right swap places, and the positions and
    /// rotations are reflected through the vertical plane ahead of the body (x flips, y and z
    /// pass).</summary>
    public static Frame Mirror(Frame f)
    {
        var m = f;
        m.head = Flip(f.head);
        m.leftPos = Flip(f.rightPos);
        m.rightPos = Flip(f.leftPos);
        m.leftRot = Flip(f.rightRot);
        m.rightRot = Flip(f.leftRot);
        m.leftGrip = f.rightGrip;
        m.rightGrip = f.leftGrip;
        return m;
    }

    static Vector3 Flip(Vector3 v) => new(-v.x, v.y, v.z);
    /// <summary>
    /// Mirroring across the x plane keeps x and w and negates y and z, the rotation matching Flip
    /// on positions.
    /// </summary>
    static Quaternion Flip(Quaternion q) => new(q.x, -q.y, -q.z, q.w);

    // whether the pick being made is for a moment with enemies about
    static bool pickTense;

    /// <summary>Pick a move to play for a gait: your own moves (MoveSlots) first; otherwise a
    /// recorded clip of that kind, then of the nearest other kinds, weighted by Worth and
    /// avoiding the ones played lately.</summary>
    public static Frame[] Pick(Gait gait, List<Frame[]> lately, Personality who, bool tense = false,
        bool slow = false, string avatar = null)
    {
        var m = MoveSlots.For(gait, slow, lately, avatar);            // yours: always used for its kind
        if (m is not null) return m;
        // Stored for Worth, which has no parameter for it.
        pickTense = tense;
        foreach (var kind in gait == Gait.Idle ? new[] { 0, 1, 2 }
                 : gait == Gait.Walk ? new[] { 1, 2, 0 } : new[] { 2, 1, 0 })
        {
            var c = clips[kind];
            if (c.Count == 0) continue;
            // weighted, leaving out the clips played lately
            float total = 0;
            foreach (var clip in c) if (!lately.Contains(clip)) total += Worth(clip, who);
            // When every clip was played lately, or all are worth nothing, one is drawn evenly
            // from all.
            if (total <= 0) return c[Random.Range(0, c.Count)];
            float r = Random.value * total;
            foreach (var clip in c)
            {
                if (lately.Contains(clip)) continue;
                r -= Worth(clip, who);
                if (r <= 0) return clip;
            }
            // Reached only when float rounding leaves r just above zero.
            return c[^1];
        }
        return null;
    }
    /// <summary>How much a clip counts for in the pick: how fresh its recording is, times the
    /// personality's liking for it, more where it was taped in the same situation (enemies about
    /// or not; Tuning learn.context), and more where its hand movement suits the personality's
    /// energy.</summary>
    static float Worth(Frame[] clip, Personality who)
    {
        // Clips not in the map count 1.
        if (!about.TryGetValue(clip, out var a)) return 1f;
        float w = a.Item2 * (who?.Likes(a.Item1) ?? 1f);
        if (tags.TryGetValue(clip, out var t))
        {
            // With learn.context at 3, a clip from the same situation weighs 9 times one from the
            // other.
            w *= t.Item1 == pickTense ? Tuning.F("learn.context", 3f) : 1f / Tuning.F("learn.context", 3f);
            // A clip whose hand rank matches the energy mapped into 0-1 gets 1.7 times; a full
            // mismatch gets 0.5.
            if (who != null) w *= Mathf.Lerp(1.7f, 0.5f, Mathf.Abs(t.Item2 - Mathf.InverseLerp(0.4f, 1.6f, who.energy)));
        }
        return w;
    }

    // Re-norm every kind's hand movement as a 0-1 rank within that kind.
    static void Rank()
    {
        foreach (var c in clips)
        {
            var all = new List<float>();
            foreach (var f in c) all.Add(tags[f].Item2);
            all.Sort();
            foreach (var f in c)
            {
                var t = tags[f];
                // Equal values may find any of their positions in BinarySearch; a lone clip ranks
                // 0.5.
                tags[f] = (t.Item1, all.Count > 1 ? (float)all.BinarySearch(t.Item2) / (all.Count - 1) : .5f);
            }
        }
    }

    /// <summary>One line on what to record next: first any of your own moves still missing, then
    /// what the library is shortest of, and after a ";" what follows.</summary>
    public static string TeachNext()
    {
        string empty = MoveSlots.EmptyKinds();
        if (empty.Length > 0) return "record these in Moves: " + empty;
        GunMoves.Lessons(out int gunsSeen, out int reloads, out int punches);
        var all = new List<(float value, string s)>
        {
            (Count(Gait.Idle) / 40f,    "stand about, hands empty, looking round (" + Count(Gait.Idle) + " standing moves)"),
            (Count(Gait.Walk) / 40f,   "walk about without sprinting (" + Count(Gait.Walk) + " walking moves)"),
            (Count(Gait.Run)  / 30f,   "sprint: click the stick and run (" + Count(Gait.Run) + " running moves)"),
            (glancesSeen / 30f,      "stand still and look about you ("
                + glancesSeen + " glances seen)"),
            (ClimbMoves.Count / 5f,  "climb up onto ledges (" + ClimbMoves.Count + " climbs)"),
            (punches / 20f,          "throw punches, hands empty (" + punches + " punches)"),
            (gunsSeen / 3f,          "aim and fire different guns (" + gunsSeen + " guns known)"),
            (reloads / 6f,           "reload by hand (" + reloads + " reloads)"),
            ((tenseCount[0] + tenseCount[1] + tenseCount[2]) / 15f,
                "move about, hands empty, with enemies near ("
                + (tenseCount[0] + tenseCount[1] + tenseCount[2]) + " such moves)"),
        };
        all.Sort((a, b) => a.value.CompareTo(b.value));
        // Each value is progress toward a target, where 1 is enough; the lowest is offered first,
        // then the second if also short.
        return all[0].value >= 1 ? "nothing lacking: just keep playing with Learn from me on"
            : all[0].s + (all[1].value < 1 ? "; then " + all[1].s : "");
    }

    /// <summary>The pose a clip has at time t within itself (clamped to its ends), blending the two
    /// frames either side so playback is smooth even where the recording dropped out.</summary>
    public static Frame Sample(Frame[] clip, float t)
    {
        float end = clip[^1].time;
        // A clip with one frame or a zero-length span just returns its first frame.
        if (end <= 0) return clip[0];
        t = Mathf.Clamp(t, 0f, end);
        int a = 0, b = clip.Length - 1;
        // Binary search for the last frame at or before t; b stays the one after.
        while (b - a > 1) { int m = (a + b) / 2; if (clip[m].time <= t) a = m; else b = m; }
        return Bot.Blend(clip[a], clip[b], Mathf.InverseLerp(clip[a].time, clip[b].time, t));
    }
}
