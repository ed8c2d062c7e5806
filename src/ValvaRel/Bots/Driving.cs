/*
 * Learns, from one recorded take of someone sitting in a craft and driving it, a Model of how it
 * is driven, and gives back hand poses for any amount of turning. Learn cuts the frames to the
 * time spent seated and measures speed along the heading and the path's curvature. It fits which
 * control changes the speed with a regularised least-squares solve, then reads steering either
 * from a side stick that moves with the curvature or from where the grabbing hands were. Hand
 * poses are averaged into eleven bins across the turning range, gaps are filled, and the bins are
 * trimmed and, when one side was barely shown, mirrored from the other. Of keeps one Model per
 * lesson, LearnNow learns one without keeping it, and Hands reads the finished bins.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// Learns how a craft is driven from one take in it: what makes it go and back,
    /// how it is steered, how fast and how tight it goes, and where the hands were
    /// at each amount of turning.
    /// </summary>
    public static class Driving
    {
        /// <summary>
        /// The first four are tried in Learn for what makes it go, and the last two for steering;
        /// Read and Name switch on the same order, with the right stick's side axis as their
        /// default.
        /// </summary>
        public enum Channel { LeftStickY, RightStickY, LeftTrigger, RightTrigger, LeftStickX, RightStickX }

        public static Model Live;

        public class Model
        {
            /// <summary>
            /// ok is set true only at the very end of Learn; each earlier return leaves it false
            /// with why naming the step that gave up, and a thrown exception puts its message in
            /// why.
            /// </summary>
            public bool ok;
            public string why = "";
            public float seatAt;
            /// <summary>
            /// Seconds in the take: the first and last analysed frames moving faster than 0.7 m/s
            /// along the heading, with driveTo padded by 0.3 s.
            /// </summary>
            public float driveFrom, driveTo;
            public Clone.Event leftGrab, rightGrab;
            public Clone.Event sit;
            public string barcode = "";
            /// <summary>
            /// goSign and backSign say which half of a control's range does it: 1 is the positive
            /// half of the reading and -1 the negative, which Name shows as forward or back for a
            /// stick.
            /// </summary>
            public Channel go, back, steer;
            public float goSign = 1, backSign = 1;
            /// <summary>
            /// goPull is the fitted change of speed per unit of the go control, in m/s2; forward is
            /// -1 when the summed speed along the heading was negative, so the take mostly went
            /// backwards in its own frame.
            /// </summary>
            public float goPull, forward = 1;
            public bool hasBack, stickSteer;
            /// <summary>
            /// turnLeft and turnRight are curvatures in 1/m, negative to the left; steerGain is
            /// curvature per unit of stick; top is the 95th percentile of speed on turning frames,
            /// at least 2 m/s.
            /// </summary>
            public float steerGain, top, turnLeft, turnRight;
            /// <summary>
            /// Sideways acceleration in m/s2: curvature times speed squared at its 90th percentile,
            /// held between 2 and 9.
            /// </summary>
            public float side;
            public bool inSeat;
            /// <summary>
            /// fit is the correlation between the chosen steering and the measured curvature:
            /// absolute for a stick, signed for hands.
            /// </summary>
            public float fit, trim;
            /// <summary>
            /// One pose per bin, bin 0 at turnLeft and the last bin at turnRight with even steps
            /// between, in the seat frame or the upright pelvis frame; Learn may swap in new arrays
            /// while trimming or mirroring.
            /// </summary>
            public Bot.Pose[] left = new Bot.Pose[11], right = new Bot.Pose[11];
            public Quaternion head = Quaternion.identity;
            public float answers = 1;
            /// <summary>
            /// Points at least 1.5 m apart while the craft went 1.8 m/s or more, with roadSpeed
            /// holding the matching speeds; both stay empty unless the take was seated at both
            /// ends.
            /// </summary>
            public List<Vector3> road = new List<Vector3>();
            public List<float> roadSpeed = new List<float>();
            public string mirrored = "";

            /// <summary>
            /// Interpolates the bin poses at a curvature. The input is clamped to the learned range
            /// widened on each side by a tunable fraction of the span (0.25 by default), and the
            /// unclamped lerp extrapolates past the end bins. Example: with a range of -0.2 to 0.2
            /// and turning 0.25, at = 0.45/0.4*10 = 11.25, so i = 9 and b = 2.25, and the pose runs
            /// 1.25 bin steps past bin 10.
            /// </summary>
            public void Hands(float turning, out Bot.Pose l, out Bot.Pose r)
            {
                float span = turnRight - turnLeft;
                float at = (Mathf.Clamp(turning, turnLeft - span * Tuning.F("drive.past", 0.25f), turnRight + span * Tuning.F("drive.past", 0.25f)) - turnLeft) / span * (Bins - 1);
                int i = Mathf.Clamp(Mathf.FloorToInt(at), 0, Bins - 2);
                float b = at - i;
                l = new Bot.Pose(Vector3.LerpUnclamped(left[i].position, left[i + 1].position, b), Quaternion.SlerpUnclamped(left[i].rotation, left[i + 1].rotation, b));
                r = new Bot.Pose(Vector3.LerpUnclamped(right[i].position, right[i + 1].position, b), Quaternion.SlerpUnclamped(right[i].rotation, right[i + 1].rotation, b));
            }

            /// <summary>
            /// Tightest turn is shown as a radius, one over the larger curvature limit, with that
            /// curvature floored at 0.01 so a zero range reads 100 m instead of dividing by zero.
            /// </summary>
            public string Said()
            {
                if (!ok) return "cannot be driven from this lesson: " + why;
                return "goes by " + Name(go, goSign) + " (" + goPull.ToString("0.0") + " m/s2)"
                    + (hasBack ? ", back by " + Name(back, backSign) : ", no going back shown")
                    + ", steered by " + (stickSteer ? Name(steer, 1) : "its " + (leftGrab != null && rightGrab != null ? "two hands" : leftGrab != null ? "left hand" : "right hand") + " (fit " + fit.ToString("0.00") + ")")
                    + ", " + top.ToString("0.0") + " m/s at most, turns as tight as " + (1f / Mathf.Max(0.01f, Mathf.Max(-turnLeft, turnRight))).ToString("0.0") + " m, driven from " + driveFrom.ToString("0.0") + " to " + driveTo.ToString("0.0") + " s"
                    + (mirrored.Length > 0 ? ", turning " + mirrored + " hardly shown (made up from the other way)" : "")
                    + (road.Count > 1 ? ", its way kept (" + road.Count + " points)" : "")
                    + (inSeat ? "" : " (an older recording: hands placed roughly)");
            }
        }

        static string Name(Channel c, float sign)
        {
            switch (c)
            {
                case Channel.LeftStickY:  return "the left stick " + (sign > 0 ? "forward" : "back");
                case Channel.RightStickY: return "the right stick " + (sign > 0 ? "forward" : "back");
                case Channel.LeftTrigger:  return "the left trigger";
                case Channel.RightTrigger: return "the right trigger";
                case Channel.LeftStickX:  return "the left stick, side to side";
                default:                  return "the right stick, side to side";
            }
        }

        /// <summary>
        /// Keyed by the lesson's file or, lacking one, its name; failed models are kept too, so
        /// each lesson is learned and logged once until Forget clears this.
        /// </summary>
        static readonly Dictionary<string, Model> models = new Dictionary<string, Model>();

        public static void Forget() { models.Clear(); }

        /// <summary>One take, not from a lesson: learned afresh and not kept.</summary>
        public static Model LearnNow(Clone.Take take)
        {
            // Failure is reported in the model, not thrown: the caller gets ok false and why
            // holding the exception message.
            Model m = new Model();
            try { Learn(take, m); }
            catch (System.Exception e) { m.ok = false; m.why = e.Message; }
            return m;
        }

        public static Model Of(Lessons.Lesson lesson)
        {
            if (lesson == null || lesson.take == null) return null;
            string key = lesson.file ?? lesson.name;
            if (!models.TryGetValue(key, out Model m))
            {
                m = new Model();
                try { Learn(lesson.take, m); }
                catch (System.Exception e) { m.ok = false; m.why = e.Message; }
                models[key] = m;
                Lab.Event("driving: the " + lesson.name + " " + m.Said());
            }
            return m;
        }

        public static float Read(Clone.Frame f, Channel c)
        {
            switch (c)
            {
                case Channel.LeftStickY:  return f.leftIn.stick.y;
                case Channel.RightStickY: return f.rightIn.stick.y;
                case Channel.LeftTrigger:  return f.leftIn.trigger;
                case Channel.RightTrigger: return f.rightIn.trigger;
                case Channel.LeftStickX:  return f.leftIn.stick.x;
                default:                  return f.rightIn.stick.x;
            }
        }

        // -------------------------------------------------------- the frame a take was in.
        // In a seat: the seat's own frame. On foot: the pelvis, facing where the pelvis
        // faced, kept upright.
        static Bot.Pose From(Clone.Frame f, bool inSeat)
        {
            if (inSeat) return f.seat;
            // Only the horizontal part of the pelvis facing is kept; when it points almost
            // straight up or down, the rotation falls back to identity.
            Vector3 turn = f.pelvisTurn * Vector3.forward; turn.y = 0;
            return new Bot.Pose(f.pelvis, turn.sqrMagnitude > 0.001f ? Quaternion.LookRotation(turn.normalized, Vector3.up) : Quaternion.identity);
        }
        static Vector3 Root(Clone.Frame f, bool inSeat)
        {
            // Seated, this is the frame's recorded root; on foot it is estimated from the pelvis
            // and the playspace head, so that World can place playspace-local hand and head poses
            // in the world.
            return inSeat ? f.root : f.pelvis + Vector3.up * 0.55f - f.playspace * f.head.position;
        }
        static Bot.Pose World(Clone.Frame f, Bot.Pose local, bool inSeat)
        {
            return new Bot.Pose(Root(f, inSeat) + f.playspace * local.position, f.playspace * local.rotation);
        }

        /// <summary>
        /// Number of hand-pose bins across the turning range; Hands needs at least two of them.
        /// </summary>
        const int Bins = 11;

        // -------------------------------------------------------- learning
        static void Learn(Clone.Take take, Model m)
        {
            List<Clone.Frame> all = take.frames;
            // when they sat down, and when they got up again
            float sat = -1, leave = float.MaxValue;
            foreach (Clone.Event c in take.events)
                if (c.kind == Clone.Kind.Seat)
                {
                    // Only the first sit counts, and only a getting-up after it; if none follows,
                    // leave stays at float.MaxValue and the window runs to the take's end.
                    if (c.hand == 1 && sat < 0) { sat = c.t; m.sit = c; m.barcode = c.barcode; }
                    else if (c.hand == 0 && sat >= 0 && leave == float.MaxValue) leave = c.t;
                }
            if (sat < 0) { m.why = "you did not sit in anything"; return; }
            m.seatAt = sat;
            // Frames from 0.4 s after sitting to 0.1 s before getting up; fewer than 150 of them
            // is too little to learn from.
            int a = 0; while (a < all.Count && all[a].t < sat + 0.4f) a++;
            int b = all.Count - 1; while (b > a && all[b].t > leave - 0.1f) b--;
            int len = b - a + 1;
            if (len < 150) { m.why = "you were hardly in it"; return; }
            // Counted as seated only if both ends of the window are; otherwise poses are taken
            // relative to the pelvis and the road is not kept.
            m.inSeat = all[a].seated && all[b].seated;
            Vector3[] hit = new Vector3[len], heading = new Vector3[len];
            float[] yaw = new float[len], speed = new float[len], curve = new float[len], turning = new float[len], answer = new float[len];
            bool[] turn = new bool[len];
            for (int k = 0; k < len; k++)
            {
                Bot.Pose p = From(all[a + k], m.inSeat);
                hit[k] = p.position;
                Vector3 f = p.rotation * Vector3.forward; f.y = 0;
                heading[k] = f.sqrMagnitude > 0.001f ? f.normalized : Vector3.forward;
                yaw[k] = Mathf.Atan2(heading[k].x, heading[k].z) * Mathf.Rad2Deg;
            }
            // which way round: the speed along its heading, and whether it mostly went backwards
            float total = 0;
            // Central differences six frames each way, so speed and curve exist only for k from 6
            // to len-7. Speed is the horizontal velocity along the heading, curve is the yaw rate
            // in rad/s, and frame pairs under 0.01 s apart leave zeros.
            for (int k = 6; k < len - 6; k++)
            {
                float dt = all[a + k + 6].t - all[a + k - 6].t; if (dt < 0.01f) continue;
                Vector3 v = (hit[k + 6] - hit[k - 6]) / dt; v.y = 0;
                speed[k] = Vector3.Dot(v, heading[k]);
                curve[k] = Mathf.DeltaAngle(yaw[k - 6], yaw[k + 6]) * Mathf.Deg2Rad / dt;
                total += speed[k];
            }
            // After this flip, forward motion reads as positive for every later threshold and fit,
            // whichever way the frame faces.
            if (total < 0) { m.forward = -1; for (int k = 0; k < len; k++) speed[k] = -speed[k]; }
            int count = 0;
            int from = -1, to = -1;
            // Starting at 18 and stopping 18 short keeps k±12 inside the range where speed was
            // computed.
            for (int k = 18; k < len - 12 - 6; k++)
            {
                float dt = all[a + k + 12].t - all[a + k - 12].t;
                // acceleration: the longer run of each end, so a two-frame stutter does not show
                turning[k] = dt > 0.01f ? (speed[k + 12] - speed[k - 12]) / dt : 0;
                if (Mathf.Abs(speed[k]) > 0.7f)
                {
                    if (from < 0) from = k;
                    to = k;
                }
                turn[k] = Mathf.Abs(speed[k]) > 1.2f;
                // answer is curvature in 1/m, the yaw rate over the speed, taken only above 1.2
                // m/s so that slow creeping does not blow it up. Example: 0.3 rad/s at 3 m/s gives
                // 0.1, a 10 m radius.
                if (turn[k]) { count++; answer[k] = curve[k] / speed[k]; }
            }
            if (count < 90) { m.why = "you did not drive it anywhere (drive it about for a while: forward, turning both ways, stopping, backing)"; return; }
            m.driveFrom = all[a + from].t;
            m.driveTo = all[a + to].t + 0.3f;
            // while in it, the way it went, a point every metre and a half
            if (m.inSeat)
            {
                for (int k = from; k <= to; k++)
                {
                    // Skips slow frames, and any frame within 1.5 m of the last kept point.
                    if (speed[k] < 1.8f) continue;
                    if (m.road.Count > 0 && (hit[k] - m.road[m.road.Count - 1]).magnitude < 1.5f) continue;
                    m.road.Add(hit[k]);
                    m.roadSpeed.Add(Mathf.Abs(speed[k]));
                }
            }

            // which control, pushed which way, made it speed up or slow down
            Channel[] channels = { Channel.LeftStickY, Channel.RightStickY, Channel.LeftTrigger, Channel.RightTrigger };
            // Normal equations for acceleration as a weighted sum of the four control readings,
            // the current speed and a constant; sum builds XᵀX and sxy builds Xᵀy over the frames
            // where acceleration was measured.
            double[,] sum = new double[6, 6]; double[] sxy = new double[6]; double[] w = new double[6];
            int n = 0;
            for (int k = 18; k < len - 12 - 6; k++)
            {
                Clone.Frame f = all[a + k];
                for (int c = 0; c < 4; c++) w[c] = Read(f, channels[c]);
                w[4] = speed[k]; w[5] = 1;
                for (int i = 0; i < 6; i++)
                {
                    sxy[i] += w[i] * turning[k];
                    for (int j = 0; j < 6; j++) sum[i, j] += w[i] * w[j];
                }
                n++;
            }
            // Ridge of 0.02 per sample on each diagonal, so a control that never moved still gives
            // a solvable system and a pull near zero.
            for (int i = 0; i < 6; i++) sum[i, i] += 0.02 * n;
            double[] pull = Solve(sum, sxy, 6);
            // To count, a candidate must score over 0.4 for go or under -0.4 for back. The score
            // is the fitted pull for that half of the control times how far it was pushed, its
            // 97th percentile; halves pushed under 0.3 are not tried. Example: a stick axis with
            // pull 2 pushed fully both ways scores 2 as go with sign 1, and -2 as back with sign
            // -1.
            float bestGo = 0.4f, bestBack = -0.4f;
            bool anyGo = false;
            for (int c = 0; c < 4; c++)
            {
                List<float> fwd = new List<float>(), back = new List<float>();
                for (int k = 0; k < len; k++) { float v = Read(all[a + k], channels[c]); fwd.Add(Mathf.Max(0, v)); back.Add(Mathf.Max(0, -v)); }
                float F = Part(fwd, 0.97f), B = Part(back, 0.97f);
                for (int s = 0; s < 2; s++)
                {
                    float share = s == 0 ? F : B; if (share < 0.3f) continue;
                    float p = (float)pull[c] * (s == 0 ? 1 : -1);
                    if (p * share > bestGo) { bestGo = p * share; m.go = channels[c]; m.goSign = s == 0 ? 1 : -1; m.goPull = p; anyGo = true; }
                    if (p * share < bestBack) { bestBack = p * share; m.back = channels[c]; m.backSign = s == 0 ? 1 : -1; m.hasBack = true; }
                }
            }
            if (!anyGo) { m.why = "could not tell what makes it go"; return; }

            // its top speed, and how hard it pulls sideways in a turn
            List<float> sp = new List<float>(), ag = new List<float>(), curves = new List<float>();
            for (int k = 0; k < len; k++)
                if (turn[k])
                {
                    sp.Add(speed[k]);
                    ag.Add(Mathf.Abs(answer[k]) * speed[k] * speed[k]);
                    curves.Add(answer[k]);
                }
            // Taken over turning frames only, which already leave out anything under 1.2 m/s.
            m.top = Mathf.Max(2, Part(sp, 0.95f));
            m.side = Mathf.Clamp(Part(ag, 0.9f), 2, 9);

            // A stick to the side, moving together with the turning, is a stick that
            // steers. It is tried first, because it needs nothing of the hands, and it is
            // how something counts as steered: the hands only steer when no stick did.
            foreach (Channel cand in new Channel[] { Channel.LeftStickX, Channel.RightStickX })
            {
                List<float> stick = new List<float>();
                List<float> turned = new List<float>();
                List<float> spun = new List<float>();
                for (int k = 0; k < len; k++)
                {
                    if (!turn[k]) continue;
                    stick.Add(Read(all[a + k], cand));
                    turned.Add(answer[k]);
                    spun.Add(Mathf.Abs(stick[stick.Count - 1]));
                }
                float together = Together(stick, turned);
                // A stick must correlate more than 0.6 either way with curvature, reach 0.3 at its
                // 95th percentile and beat the fit so far, so the right stick replaces the left
                // only when it fits better.
                if (Mathf.Abs(together) <= 0.6f || Part(spun, 0.95f) <= 0.3f || Mathf.Abs(together) <= m.fit) continue;
                float num = 0, den = 0;
                // Least-squares slope through zero: sum(stick*curvature) over sum(stick²), with
                // its sign kept so that steering follows the stick's direction.
                for (int k = 0; k < stick.Count; k++) { num += stick[k] * stick[k]; den += stick[k] * turned[k]; }
                m.stickSteer = true; m.steer = cand; m.steerGain = den / Mathf.Max(0.001f, num); m.fit = Mathf.Abs(together);
            }

            // For each hand, the grab in this craft held longest while driving, or null when that
            // is under 40% of the driving time.
            Clone.Event lg = HeldMost(take, 0, m.barcode, m.driveFrom, m.driveTo);
            Clone.Event rg = HeldMost(take, 1, m.barcode, m.driveFrom, m.driveTo);
            m.leftGrab = lg; m.rightGrab = rg;

            Bot.Pose[] l = new Bot.Pose[len], r = new Bot.Pose[len];
            Quaternion[] al = new Quaternion[len];
            for (int k = 0; k < len; k++)
            {
                Clone.Frame f = all[a + k];
                // Hands and head are made relative to the craft frame, so the bins built from them
                // are replayed in that frame.
                Bot.Pose inv = From(f, m.inSeat).Inverse();
                l[k] = inv * World(f, f.left, m.inSeat);
                r[k] = inv * World(f, f.right, m.inSeat);
                al[k] = (inv * World(f, f.head, m.inSeat)).rotation;
            }
            {
                Vector4 heads = Vector4.zero; foreach (Quaternion q in al) Add(ref heads, q);
                m.head = Mean(heads);
            }

            float[] steering = new float[len];
            if (m.stickSteer)
            {
                // Stick steering spans exactly ±|gain|, the curvature at full stick either way, so
                // each frame's steering is just the scaled stick reading.
                m.turnRight = Mathf.Abs(m.steerGain);
                m.turnLeft = -m.turnRight;
                for (int k = 0; k < len; k++) steering[k] = m.steerGain * Read(all[a + k], m.steer);
            }
            else
            {
                if (m.leftGrab == null && m.rightGrab == null)
                { m.why = "could not tell how you steer it (no stick turned it, and your hands were not on it)"; return; }

                // No stick steered it: the turning is read off where the hands were,
                // fitted to how it turned.
                double[] mean = new double[6];
                // Centred fit of curvature on the held hand positions over turning frames;
                // turning0 ends up equal to count, at least 90, so the mean never divides by zero.
                int turning0 = 0;
                for (int k = 0; k < len; k++)
                    if (turn[k])
                    {
                        double[] feature = Feature(l[k], r[k], m);
                        for (int i = 0; i < 6; i++) mean[i] += feature[i];
                        turning0++;
                    }
                for (int i = 0; i < 6; i++) mean[i] /= turning0;
                double[,] cov = new double[6, 6]; double[] xy = new double[6]; double sig = 0;
                for (int k = 0; k < len; k++)
                    if (turn[k])
                    {
                        double[] d = Feature(l[k], r[k], m);
                        for (int i = 0; i < 6; i++)
                        {
                            xy[i] += (d[i] - mean[i]) * answer[k];
                            for (int j = 0; j < 6; j++) cov[i, j] += (d[i] - mean[i]) * (d[j] - mean[j]);
                        }
                    }
                for (int i = 0; i < 6; i++) sig += cov[i, i];
                // Ridge of 1% of the average feature variance plus a tiny constant, so a feature
                // that never varies, such as an absent hand's zeros, leaves the system solvable.
                for (int i = 0; i < 6; i++) cov[i, i] += 0.01 * sig / 6 + 1e-6;
                double[] wts = Solve(cov, xy, 6);
                List<float> f2 = new List<float>(), t2 = new List<float>(), steers = new List<float>();
                for (int k = 0; k < len; k++)
                {
                    double[] d = Feature(l[k], r[k], m);
                    double s = wts[0] * (d[0] - mean[0]) + wts[1] * (d[1] - mean[1]) + wts[2] * (d[2] - mean[2])
                             + wts[3] * (d[3] - mean[3]) + wts[4] * (d[4] - mean[4]) + wts[5] * (d[5] - mean[5]);
                    // Fitted curvature for every frame, not only turning ones, so the bins also
                    // cover slow driving.
                    steering[k] = (float)s;
                    if (all[a + k].t >= m.driveFrom && all[a + k].t <= m.driveTo) steers.Add(steering[k]);
                    if (turn[k]) { f2.Add(steering[k]); t2.Add(answer[k]); }
                }
                // Signed correlation: a fit that runs the wrong way counts as failing.
                m.fit = Together(f2, t2);
                if (m.fit < 0.45f) { m.why = "could not tell how you steer it (drive it about longer, turning both ways)"; return; }
                // Range from the 3rd to the 97th percentile of fitted steering while driving,
                // pushed out to at least 0.02 on each side so the span is never zero.
                m.turnLeft = Mathf.Min(-0.02f, Part(steers, 0.03f));
                m.turnRight = Mathf.Max(0.02f, Part(steers, 0.97f));
            }

            // where their hands were in the take, at those amounts of turning
            Vector3[] lh = new Vector3[Bins], rh = new Vector3[Bins];
            Vector4[] lq = new Vector4[Bins], rq = new Vector4[Bins];
            int[] count2 = new int[Bins];
            for (int k = 0; k < len; k++)
            {
                float t = all[a + k].t;
                if (t < m.driveFrom || t > m.driveTo) continue;
                // Nearest bin by where steering falls in the range, clamped so that values past
                // either end land in the end bins. Example: on -0.2 to 0.2, steering 0.05 gives
                // 0.625*10 = 6.25, which is bin 6.
                int i = Mathf.Clamp(Mathf.RoundToInt(Mathf.InverseLerp(m.turnLeft, m.turnRight, steering[k]) * (Bins - 1)), 0, Bins - 1);
                lh[i] += l[k].position; rh[i] += r[k].position;
                Add(ref lq[i], l[k].rotation);
                Add(ref rq[i], r[k].rotation);
                count2[i]++;
            }
            int kept = 0;
            for (int i = 0; i < Bins; i++)
            {
                // Bins with under three frames are dropped and marked empty, which the filling and
                // the trimming below both read.
                if (count2[i] < 3) { count2[i] = 0; continue; }
                m.left[i] = new Bot.Pose(lh[i] / count2[i], Mean(lq[i]));
                m.right[i] = new Bot.Pose(rh[i] / count2[i], Mean(rq[i]));
                kept++;
            }
            if (kept == 0) { m.why = "nothing kept of where your hands were"; return; }
            for (int i = 0; i < Bins; i++)
            {
                if (count2[i] > 0) continue;
                // An empty bin takes a linear blend of the nearest kept bins on each side, or a
                // copy of the one kept neighbour at the ends. Example: with bins 2 and 5 kept, bin
                // 3 sits a third of the way from 2 to 5.
                int lo = i - 1; while (lo >= 0 && count2[lo] == 0) lo--;
                int hi = i + 1; while (hi < Bins && count2[hi] == 0) hi++;
                if (lo >= 0 && hi < Bins)
                {
                    float f = (float)(i - lo) / (hi - lo);
                    m.left[i] = Bot.Pose.Lerp(m.left[lo], m.left[hi], f);
                    m.right[i] = Bot.Pose.Lerp(m.right[lo], m.right[hi], f);
                }
                else
                {
                    int only = lo >= 0 ? lo : hi;
                    m.left[i] = m.left[only]; m.right[i] = m.right[only];
                }
            }

            // trimmed to the amounts of turning that were actually shown
            if (!m.stickSteer)
            {
                // For hand steering, the bins are spread again across just the kept ones and the
                // range shrinks to match, still at least 0.02 each side. Example: kept bins 2 to
                // 10 on -0.2 to 0.2 give a new range of -0.12 to 0.2, with new bin i read at key 2
                // + 0.8i.
                int usedLow = 0;
                while (usedLow < Bins && count2[usedLow] == 0) usedLow++;
                int usedHigh = Bins - 1;
                while (usedHigh > 0 && count2[usedHigh] == 0) usedHigh--;
                float smallLeft = Mathf.Lerp(m.turnLeft, m.turnRight, usedLow / (float)(Bins - 1));
                float smallRight = Mathf.Lerp(m.turnLeft, m.turnRight, usedHigh / (float)(Bins - 1));
                if (usedLow > 0 || usedHigh < Bins - 1)
                {
                    Bot.Pose[] tl = new Bot.Pose[Bins], tr = new Bot.Pose[Bins];
                    for (int i = 0; i < Bins; i++)
                    {
                        float key = Mathf.Lerp(usedLow, usedHigh, i / (float)(Bins - 1));
                        int lo = Mathf.Clamp(Mathf.FloorToInt(key), 0, Bins - 2);
                        tl[i] = Bot.Pose.Lerp(m.left[lo], m.left[lo + 1], key - lo);
                        tr[i] = Bot.Pose.Lerp(m.right[lo], m.right[lo + 1], key - lo);
                    }
                    m.left = tl; m.right = tr;
                    m.turnLeft = Mathf.Min(-0.02f, smallLeft);
                    m.turnRight = Mathf.Max(0.02f, smallRight);
                }
            }

            // only what was shown is given; the other way round is made up from it
            float adding = Mathf.Max(-m.turnLeft, m.turnRight);
            float shown = Mathf.Min(-m.turnLeft, m.turnRight);
            // Hand steering whose smaller side is under three quarters of the larger gets a range
            // symmetric about zero at the larger side's size. Example: -0.2 to 0.1 becomes -0.2 to
            // 0.2, sampled every 0.04.
            if (!m.stickSteer && shown < adding * 0.75f)
            {
                // True when the left, negative side was the larger one shown; mirrored then names
                // the other side.
                bool left = -m.turnLeft >= m.turnRight;
                Bot.Pose[] hl = new Bot.Pose[Bins], hr = new Bot.Pose[Bins];
                for (int i = 0; i < Bins; i++)
                {
                    float at = Mathf.Lerp(-adding, adding, i / (float)(Bins - 1));
                    Bot.Pose nl, nr; m.Hands(at, out nl, out nr);
                    if (!(left ? at <= 0 : at >= 0))
                    {
                        Bot.Pose ml, mr; m.Hands(-at, out ml, out mr);
                        // On the side that was made up, the pose blends toward the other hand
                        // mirrored from the opposite turn, more so the further past zero relative
                        // to what was shown: at 0.04 with 0.1 shown it is 40% mirrored, and from
                        // 0.1 on it is fully mirrored. Hands still reads the old arrays and range
                        // here, because they are swapped only after the loop.
                        float past = Mathf.Clamp01(Mathf.Abs(at) / Mathf.Max(0.02f, shown));
                        nl = Bot.Pose.Lerp(nl, Mirror(mr), past);
                        nr = Bot.Pose.Lerp(nr, Mirror(ml), past);
                    }
                    hl[i] = nl; hr[i] = nr;
                }
                m.left = hl; m.right = hr;
                m.turnLeft = -adding; m.turnRight = adding;
                m.mirrored = left ? "right" : "left";
            }
            m.ok = true;
        }

        /// <summary>
        /// Swaps left and right by negating x, and negates the rotation's y and z parts so that
        /// turning about the up and forward axes reverses.
        /// </summary>
        static Bot.Pose Mirror(Bot.Pose p)
        {
            return new Bot.Pose(new Vector3(-p.position.x, p.position.y, p.position.z),
                                new Quaternion(p.rotation.x, -p.rotation.y, -p.rotation.z, p.rotation.w));
        }

        // where the hands that held it were, in the craft's frame
        static double[] Feature(Bot.Pose l, Bot.Pose r, Model m)
        {
            // A hand with no grab gives zeros, which stay constant and add nothing to the hand
            // fit.
            Vector3 hl = m.leftGrab != null ? l.position : Vector3.zero;
            Vector3 hr = m.rightGrab != null ? r.position : Vector3.zero;
            return new double[] { hl.x, hl.y, hl.z, hr.x, hr.y, hr.z };
        }

        // the grab, in this craft, most of the time
        static Clone.Event HeldMost(Clone.Take take, int hand, string barcode, float from, float to)
        {
            Clone.Event holding = null, most = null;
            float since = 0, longest = 0;
            // Ends the current hold at a given time, counting only its overlap with from to to;
            // the longest overlap wins.
            void Close(float at)
            {
                if (holding == null) return;
                float d = Mathf.Min(at, to) - Mathf.Max(since, from);
                if (d > longest) { longest = d; most = holding; }
                holding = null;
            }
            foreach (Clone.Event c in take.events)
            {
                if (c.hand != hand) continue;
                // Any grab by this hand ends the last hold; only a grab on this craft's non-empty
                // barcode starts a new one.
                if (c.kind == Clone.Kind.Grab) { Close(c.t); if (c.barcode == barcode && barcode.Length > 0) { holding = c; since = c.t; } }
                else if (c.kind == Clone.Kind.Release) Close(c.t);
            }
            // A hold that is never released runs to the take's end.
            Close(take.Length);
            return longest > (to - from) * 0.4f ? most : null;
        }

        // -------------------------------------------------------- rotations and numbers
        static void Add(ref Vector4 sum, Quaternion q)
        {
            // q and -q are the same rotation; flipping each one to agree with the running sum
            // keeps opposite signs from cancelling.
            Vector4 v = new Vector4(q.x, q.y, q.z, q.w);
            if (Vector4.Dot(sum, v) < 0) v = -v;
            sum += v;
        }
        static Quaternion Mean(Vector4 sum)
        {
            // A near-zero sum, such as an empty bin's, gives identity.
            if (sum.sqrMagnitude < 1e-8f) return Quaternion.identity;
            sum.Normalize();
            return new Quaternion(sum.x, sum.y, sum.z, sum.w);
        }
        static float Part(List<float> values, float part)
        {
            if (values.Count == 0) return 0;
            List<float> s = new List<float>(values); s.Sort();
            // Nearest-rank percentile on a sorted copy, with 0 for an empty list. Example: ten
            // values at 0.95 pick index round(8.55) = 9, the largest.
            return s[Mathf.Clamp(Mathf.RoundToInt(part * (s.Count - 1)), 0, s.Count - 1)];
        }
        static float Together(List<float> a, List<float> b)
        {
            int n = Mathf.Min(a.Count, b.Count);
            // Pearson correlation over the first n pairs; under ten pairs, or either side
            // constant, gives 0.
            if (n < 10) return 0;
            double ma = 0, mb = 0;
            for (int i = 0; i < n; i++) { ma += a[i]; mb += b[i]; }
            ma /= n; mb /= n;
            double cov = 0, va = 0, vb = 0;
            for (int i = 0; i < n; i++) { cov += (a[i] - ma) * (b[i] - mb); va += (a[i] - ma) * (a[i] - ma); vb += (b[i] - mb) * (b[i] - mb); }
            return va < 1e-9 || vb < 1e-9 ? 0 : (float)(cov / System.Math.Sqrt(va * vb));
        }
        static double[] Solve(double[,] a, double[] b, int n)
        {
            double[,] m = (double[,])a.Clone(); var x = (double[])b.Clone();
            for (int col = 0; col < n; col++)
            {
                // Gauss-Jordan elimination with partial pivoting on copies of a and b; a column
                // whose best pivot is under 1e-12 is skipped, and its unknown comes back 0, so a
                // singular system still yields an answer.
                int pick = col; for (int r = col + 1; r < n; r++) if (System.Math.Abs(m[r, col]) > System.Math.Abs(m[pick, col])) pick = r;
                if (System.Math.Abs(m[pick, col]) < 1e-12) continue;
                if (pick != col) { for (int i = 0; i < n; i++) { double t = m[col, i]; m[col, i] = m[pick, i]; m[pick, i] = t; } { double t = x[col]; x[col] = x[pick]; x[pick] = t; } }
                for (int r = 0; r < n; r++) if (r != col) { double f = m[r, col] / m[col, col]; if (f != 0) { for (int i = col; i < n; i++) m[r, i] -= f * m[col, i]; x[r] -= f * x[col]; } }
            }
            double[] o = new double[n];
            for (int r = 0; r < n; r++) o[r] = System.Math.Abs(m[r, r]) < 1e-12 ? 0 : x[r] / m[r, r];
            return o;
        }
    }
}
