/*
 * Records what the player's VR rig is doing into CSV files, at most one row per thirtieth of a
 * second of game time, and reads them back. Set opens a time-stamped file in the recordings folder
 * and writes the header. Each Update call may then sample through Capture, Context and Held,
 * format the row with Write and the Add overloads, and append it until Stop closes the file. Watch
 * runs apart from this and keeps the time of the latest jump, which Update turns into a flag that
 * is set once per jump. ForgetLast writes time spans to a ".forget" file beside a recording, and
 * Load leaves out rows inside those spans. All state sits in static fields, and Start does nothing
 * while a writer is open, so only one recording is written at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using MelonLoader;

using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    // Watches how the player plays, and keeps it.
    //
    // Each frame is what the player did right then: where his head is, where his hands are, how
    // they are turned, how far his thumb is down, whether a grip or a trigger is held, what is in
    // each hand, and what else is there to see (how many things are after him, how close the
    // nearest one is, whether he has something to shoot with at all).  Hands are written in the
    // player's own space, however he was turned, so it can be played back anywhere.
    public static class Recorder
    {
        const float Interval = 1f / 30f;                   // thirty frames a second
        /// <summary>
        /// There are 48 names, and Write emits exactly this many values in this order. Load counts
        /// on these positions, and it tells older, shorter rows apart by their column count.
        /// Although hx, hy and hz sit among the head columns, they hold the headset's world
        /// position.
        /// </summary>
        const string Header = "time,yaw,hx,hy,hz,height,hqx,hqy,hqz,hqw,lpx,lpy,lpz,lqx,lqy,lqz,lqw,rpx,rpy,rpz,rqx,rqy,rqz,rqw,sx,sy,tx,ty,lgrip,rgrip,ltrig,rtrig,la,lb,ra,rb,lheld,rheld,jump,pa,crouch,feet,jumped,pstick,sstick,enemies,edist,armed";

        /// <summary>
        /// Null whenever nothing is being written. Recording and CurrentFile both read it, and
        /// Update stops by setting it back to null.
        /// </summary>
        static StreamWriter writer;
        static string       path;
        /// <summary>
        /// Time.time when the recording began. The row times and the seconds reported by Stop are
        /// measured from here.
        /// </summary>
        static float        started;
        /// <summary>
        /// Elapsed time, not Time.time, at or after which the next row may be written.
        /// </summary>
        static float        next;
        static float        flushed;
        static int          frames;

        // Whether a recording is being written.
        public static bool Recording => writer != null;

        // Read once a frame, whether or not anything is being written: a jump is reported once,
        // and it was missed while nobody was listening.
        static bool wasJumping;

        /// <summary>
        /// Starts at -10 so that any real Time.time of zero or more counts as later. Update writes
        /// a jump only when this is newer than recordedJumpAt.
        /// </summary>
        public static float PlayerJumpedAt = -10f;
        static float recordedJumpAt = -10f;

        public static void Watch()
        {
            // The jump is only noticed as a rising edge: PlayerJumpedAt changes on the first call
            // where _jumping is true after a call where it was false. Holding the jump does not
            // keep resetting it. A missing rig counts as not jumping.
            var rig     = Player.RemapRig;
            bool jumping = rig != null && rig._jumping;
            if (jumping && !wasJumping) PlayerJumpedAt = Time.time;
            wasJumping = jumping;
        }
        public static string Folder => AssetFiles.SaveFolder("recordings");
        public static string CurrentFile => writer != null ? path : null;

        /// <summary>
        /// Only the flag is passed on: turning on while already recording, or off while stopped,
        /// changes nothing.
        /// </summary>
        public static void Set(bool on) { if (on) Start(); else Stop(); }

        static void Start()
        {
            if (writer != null) return;
            try
            {
                Directory.CreateDirectory(Folder);
                // The name carries the time to the second. Latest finds these files by their
                // "rec_" prefix.
                path   = Path.Combine(Folder, "rec_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");
                writer = new StreamWriter(path, false, new UTF8Encoding(false));
                writer.WriteLine(Header);
                started         = Time.time;
                next            = 0f;
                // Starting level with the last known jump means a jump made before the recording
                // is not reported in its first row.
                recordedJumpAt  = PlayerJumpedAt;
                flushed         = Time.time;
                frames          = 0;
                Spawnables.Notify("Recording your play");
            }
            catch (Exception e)
            {
                writer = null;
                MelonLogger.Error("Recording could not start: " + e.Message);
            }
        }

        public static void Stop()
        {
            if (writer == null) return;
            try { writer.Dispose(); } catch (Exception e) { MelonLogger.Warning("Recording could not be closed: " + e.Message); }
            writer = null;
            // The time is rounded to whole seconds, so 12.6 s of recording reads "13 seconds".
            Spawnables.Notify("Recording saved: " + (Time.time - started).ToString("0", CultureInfo.InvariantCulture) + " seconds");
        }

        public static void Update()
        {
            if (writer == null) return;
            float t = Time.time - started;
            // next is set from the current elapsed time, not from the previous next, so missed
            // time is never caught up and each call writes at most one row. At 72 calls a second,
            // rows come at 0, 0.0417 and 0.0833 s, one every third call, which is about 24 rows a
            // second.
            if (t < next) return;
            next = t + Interval;

            // When the rig is not all there, the slot is used up but no row is written.
            if (!Capture(out var f)) return;
            f.time         = t;
            Context(ref f);

            // Whether the player hit jump since the last frame that was written.
            f.jumped       = PlayerJumpedAt > recordedJumpAt;
            // The jump is consumed only by a row that is actually written, so a jump during frames
            // Capture rejected still shows in the next row that is written.
            if (f.jumped) recordedJumpAt = PlayerJumpedAt;

            f.leftHeld  = Held(Player.LeftHand);
            f.rightHeld = Held(Player.RightHand);

            try
            {
                writer.WriteLine(Write(f));
                frames++;
                // Rows are flushed to disk about every two seconds of game time, so only the rows
                // still in the buffer are lost if the process ends without Stop.
                if (Time.time - flushed > 2f) { writer.Flush(); flushed = Time.time; }
            }
            catch (Exception e)
            {
                MelonLogger.Error("Recording stopped: " + e.Message);
                // Dropping the writer turns Recording off, and Update does nothing more until the
                // next Start.
                writer = null;
            }
        }

        // What the player is doing right now, relative to his rig and his own facing.
        public static bool Capture(out Frame frame)
        {
            frame = default;
            var rig = Player.ControllerRig;
            // Both hands and the headset must exist, or the frame stays default and false is
            // returned.
            if (rig == null || rig.vrRoot == null || rig.headset == null || rig.leftController == null || rig.rightController == null) return false;

            var root    = rig.vrRoot;
            var headset = rig.headset;
            var rootRot = root.rotation;
            var toRoot  = Quaternion.Inverse(rootRot);
            var headPos = root.InverseTransformPoint(headset.position);
            var headRot = toRoot * headset.rotation;
            // The player's facing is the head's yaw inside the rig root. Pitch and roll are
            // dropped, so looking down does not change it.
            float yaw   = Yaw(headRot * Vector3.forward);
            var facing  = Quaternion.Euler(0f, yaw, 0f);
            var unturn  = Quaternion.Inverse(facing);
            // This is the floor point under the head in root space. Hand positions are taken from
            // here, so walking around the play space does not move the hands.
            var under   = new Vector3(headPos.x, 0f, headPos.z);
            var left    = rig.leftController.transform;
            var right   = rig.rightController.transform;

            // The world facing is the root's rotation combined with the head's yaw. With a root
            // turned 90° and a head turned 30° inside it, this gives 120°.
            frame.yaw       = Yaw(rootRot * facing * Vector3.forward);
            frame.headWorld = headset.position;
            frame.height    = headPos.y;
            // Taking the facing off leaves the head with only its pitch and roll, and the hands as
            // if the player faced the root's forward.
            frame.head      = unturn * headRot;
            frame.leftPos   = unturn * (root.InverseTransformPoint(left.position) - under);
            frame.rightPos  = unturn * (root.InverseTransformPoint(right.position) - under);
            frame.leftRot   = unturn * (toRoot * left.rotation);
            frame.rightRot  = unturn * (toRoot * right.rotation);

            var l = rig.leftController;
            var r = rig.rightController;
            frame.stick          = l.GetThumbStickAxis();
            frame.turnStick      = r.GetThumbStickAxis();
            frame.leftGrip       = l._solvedGrip;
            frame.rightGrip      = r._solvedGrip;
            frame.leftTrigger    = l._primaryAxis;
            frame.rightTrigger   = r._primaryAxis;
            frame.leftA          = l._aButton;
            frame.leftB          = l._bButton;
            frame.rightA         = r._aButton;
            frame.rightB         = r._bButton;
            frame.jump           = rig._secondaryAButton;
            frame.otherA         = rig._primaryAButton;
            frame.primaryStick   = rig._primaryStick;
            frame.secondaryStick = rig._secondaryStick;

            var remap = Player.RemapRig;
            if (remap != null)
            {
                frame.crouch = remap._crouchTarget;
                frame.feet   = remap._feetOffset;
            }
            return true;
        }

        // How many hostiles there are, how close the nearest is, and whether a gun is in hand.
        static void Context(ref Frame frame)
        {
            // -1 means there are no hostiles, which is also what is left if there is no head. In
            // that case enemies stays 0 and armed stays false.
            frame.enemyDistance = -1f;
            var head = Player.Head;
            if (head == null) return;

            float nearest = float.MaxValue;
            foreach (var target in Targets.Hostiles())
            {
                frame.enemies++;
                // Distances run from the head to each target's Point, and the smallest one is
                // kept.
                nearest = Mathf.Min(nearest, (target.Point - head.position).magnitude);
            }
            if (frame.enemies > 0) frame.enemyDistance = nearest;

            frame.armed = Player.GetComponentInHand<Gun>(Player.RightHand) != null
                       || Player.GetComponentInHand<Gun>(Player.LeftHand) != null;
        }

        /// <summary>
        /// Gives the compass angle in degrees around the up axis, with +z as 0 and +x as 90. A
        /// vector pointing almost straight up or down has no usable direction, so it gives 0.
        /// </summary>
        public static float Yaw(Vector3 forward)
        {
            forward.y = 0f;
            if (forward.sqrMagnitude < 1e-6f) return 0f;
            return Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        }

        static string Held(Hand hand)
        {
            var held = hand != null ? Player.GetObjectInHand(hand) : null;
            if (held == null) return "";
            // Commas and newlines become spaces so that a name cannot split or break a row and
            // shift every later column. An empty hand gives an empty column.
            return held.name.Replace(",", " ").Replace("\n", " ");
        }

        internal static string Write(Frame f)
        {
            // 320 is only the starting capacity, and the builder grows as needed.
            var line = new StringBuilder(320);
            Add(line, f.time);
            Add(line, f.yaw);
            Add(line, f.headWorld.x);
            Add(line, f.headWorld.y);
            Add(line, f.headWorld.z);
            Add(line, f.height);
            Add(line, f.head);
            Add(line, f.leftPos);
            Add(line, f.leftRot);
            Add(line, f.rightPos);
            Add(line, f.rightRot);
            Add(line, f.stick.x);
            Add(line, f.stick.y);
            Add(line, f.turnStick.x);
            Add(line, f.turnStick.y);
            Add(line, f.leftGrip);
            Add(line, f.rightGrip);
            Add(line, f.leftTrigger);
            Add(line, f.rightTrigger);
            Add(line, f.leftA);
            Add(line, f.leftB);
            Add(line, f.rightA);
            Add(line, f.rightB);
            // The names go in as they are. Held has already made them safe for a row.
            line.Append(f.leftHeld).Append(',').Append(f.rightHeld).Append(',');
            Add(line, f.jump);
            Add(line, f.otherA);
            Add(line, f.crouch);
            Add(line, f.feet);
            Add(line, f.jumped);
            Add(line, f.primaryStick);
            Add(line, f.secondaryStick);
            line.Append(f.enemies).Append(',');
            Add(line, f.enemyDistance);
            // The last value is written with no trailing comma, so the row splits into exactly 48
            // columns.
            line.Append(f.armed ? '1' : '0');
            return line.ToString();
        }

        /// <summary>
        /// Invariant culture keeps the decimal point a dot whatever the system locale. "0.####"
        /// keeps at most four decimals and drops zeros at the end: 1.23456 becomes "1.2346" and 2
        /// becomes "2".
        /// </summary>
        static void Add(StringBuilder s, float v) => s.Append(v.ToString("0.####", CultureInfo.InvariantCulture)).Append(',');
        static void Add(StringBuilder s, bool v) => s.Append(v ? '1' : '0').Append(',');
        static void Add(StringBuilder s, Vector3 v) { Add(s, v.x); Add(s, v.y); Add(s, v.z); }
        static void Add(StringBuilder s, Quaternion q) { Add(s, q.x); Add(s, q.y); Add(s, q.z); Add(s, q.w); }

        // The newest finished recording, leaving out the one being written.
        public static string Latest()
        {
            if (!Directory.Exists(Folder)) return null;
            string latest = null;
            DateTime newest = DateTime.MinValue;
            foreach (var file in Directory.GetFiles(Folder, "rec_*.csv"))
            {
                // The file still open for writing is skipped, so the newest file by write time is
                // the last one finished. The result is null when the folder or the files are
                // missing.
                if (file == path && writer != null) continue;
                var written = File.GetLastWriteTime(file);
                if (written > newest) { newest = written; latest = file; }
            }
            return latest;
        }

        // Marks the last few seconds of the recording as not to be learnt from.
        public static bool ForgetLast(float seconds)
        {
            try
            {
                string file = writer != null ? path : Latest();
                if (file == null) return false;

                float end;
                // While recording, the span ends at the current elapsed time.
                if (writer != null) end = Time.time - started;
                else
                {
                    end = 0f;
                    foreach (var line in File.ReadLines(file))
                    {
                        int comma = line.IndexOf(',');
                        // Otherwise the end is the time in the file's last row that parses. The
                        // header's "time" does not parse and is passed over.
                        if (comma > 0 && float.TryParse(line.Substring(0, comma), NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) end = t;
                    }
                }
                // Appends the span "from,to" to the recording's ".forget" file. With seconds 5 and
                // end 62.5 the line is "57.5,63.5". The extra second means rows written just after
                // the call, while recording goes on, fall inside the span too.
                File.AppendAllText(file + ".forget", (end - seconds).ToString(CultureInfo.InvariantCulture) + "," + (end + 1f).ToString(CultureInfo.InvariantCulture) + "\n");
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bot Player: could not forget the last part: " + e.Message);
                return false;
            }
        }

        static List<(float, float)> Forgotten(string file)
        {
            var spans = new List<(float, float)>();
            string forget = file + ".forget";
            // With no ".forget" file, nothing is left out.
            if (!File.Exists(forget)) return spans;
            foreach (var line in File.ReadAllLines(forget))
            {
                var parts = line.Split(',');
                // A line that is not exactly two numbers that parse is ignored, so a damaged line
                // does not stop loading.
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var from)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var to))
                    spans.Add((from, to));
            }
            return spans;
        }

        // Reads a recording back, leaving out the parts marked to be forgotten.  Older files
        // with fewer columns are read as far as they go.
        public static List<Frame> Load(string file)
        {
            var list      = new List<Frame>();
            var forgotten = Forgotten(file);
            foreach (var line in File.ReadLines(file))
            {
                if (line.StartsWith("time", StringComparison.Ordinal)) continue;
                var c = line.Split(',');
                // Rows shorter than the 38 columns up to rheld are skipped whole. This also
                // catches blank lines.
                if (c.Length < 38) continue;

                int i = 0;
                // F and B read c at the shared index i and move it along, so the reads below must
                // stay in the same order as the columns. float.Parse throws on a malformed number,
                // and that ends the whole Load.
                float F() => float.Parse(c[i++], CultureInfo.InvariantCulture);
                bool B() => c[i++] == "1";

                Frame f = default;
                f.time         = F();
                f.yaw          = F();
                f.headWorld    = new Vector3(F(), F(), F());
                f.height       = F();
                f.head         = new Quaternion(F(), F(), F(), F());
                f.leftPos      = new Vector3(F(), F(), F());
                f.leftRot      = new Quaternion(F(), F(), F(), F());
                f.rightPos     = new Vector3(F(), F(), F());
                f.rightRot     = new Quaternion(F(), F(), F(), F());
                f.stick        = new Vector2(F(), F());
                f.turnStick    = new Vector2(F(), F());
                f.leftGrip     = F();
                f.rightGrip    = F();
                f.leftTrigger  = F();
                f.rightTrigger = F();
                f.leftA        = B();
                f.leftB        = B();
                f.rightA       = B();
                f.rightB       = B();
                f.leftHeld     = c[i++];
                f.rightHeld    = c[i++];
                // Rows without a jump column use the right A button as the jump. Rows with 43 or
                // more columns then overwrite this.
                f.jump         = f.rightA;
                if (c.Length >= 43)
                {
                    f.jump   = B();
                    f.otherA = B();
                    f.crouch = F();
                    f.feet   = F();
                    f.jumped = B();
                }
                if (c.Length >= 45)
                {
                    f.primaryStick   = B();
                    f.secondaryStick = B();
                }
                if (c.Length >= 48)
                {
                    f.enemies       = (int)F();
                    f.enemyDistance = F();
                    f.armed         = B();
                }
                else f.enemyDistance = -1f;

                bool forget = false;
                foreach (var (from, to) in forgotten)
                    forget |= f.time >= from && f.time <= to;
                if (!forget) list.Add(f);
            }
            return list;
        }
    }
}
