/*
 * Social and reflex behaviour for a bot: noticing fast movers near it, pairing up with a nearby
 * bot to wave and talk, surrendering and being spared, counting team odds, and being knocked down.
 * NoticePeople is the per-frame entry that scans movers and starts meetups. It hands off to Rushed
 * and SawRunner for reactions and to MeetStep for a meetup in progress. SocialStep then turns the
 * resulting state (rushStep, friend, meetStage) into walking. SocialPose and HandsUpPose shape the
 * hands and head from the same fields. Two bots in a meetup point at each other through friend,
 * and each one ends its own side when that link breaks.
 */
using System;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        /// <summary>
        /// Smooths sudden jumps in a requested position. If the result would land more than far
        /// from was, it returns was and stores the gap (was - asked) in e.from. On later calls it
        /// returns asked + e.from scaled by Left(elapsed, time), until Left gives zero or less.
        /// Example: asked (1,0,0), was (0,0,0), far 0.5 gives a jump of 1, so e.from = (-1,0,0) and
        /// the result stays at the origin.
        /// </summary>
        static Vector3 EasePlace(ref Eased e, Vector3 asked, Vector3 was, float far, float time)
        {
            var place = asked;
            if (e.moving)
            {
                var left = Left(Time.time - e.at, time);
                if (left <= 0) e.moving = false;
                else place = asked + e.from * left;
            }
            // Tested against the already-eased place, so a fresh jump while easing restarts the
            // ease from wherever was is.
            if ((place - was).magnitude > far)
            {
                e.from = was - asked;
                e.at = Time.time;
                e.moving = true;
                place = was;
            }
            return place;
        }

        /// <summary>
        /// Rotation version of EasePlace. turnFrom is chosen so that turnFrom * asked equals was,
        /// and slerping it from identity by Left's factor shrinks the leftover turn towards asked.
        /// </summary>
        static Quaternion EaseTurn(ref Eased e, Quaternion asked, Quaternion was, float round, float time)
        {
            var turned = asked;
            if (e.turning)
            {
                var left = Left(Time.time - e.turnAt, time);
                if (left <= 0) e.turning = false;
                else turned = Quaternion.Slerp(Quaternion.identity, e.turnFrom, left) * asked;
            }
            if (Quaternion.Angle(turned, was) > round)
            {
                e.turnFrom = was * Quaternion.Inverse(asked);
                e.turnAt = Time.time;
                e.turning = true;
                turned = was;
            }
            return turned;
        }

        /// <summary>
        /// True only when nothing is seen, there is no brain target, and the bot is not reloading,
        /// climbing, in a lesson, playing or down.
        /// </summary>
        bool CalmNow
        {
            get
            {
                return nearestSeen.transform == null && brainTarget.transform == null
                       && !Reloading && !climbing && !InLesson && !Playing && !Down;
            }
        }

        /// <summary>
        /// Depth is clamped to 0.2..0.9 and stored negative: deep 1.5 becomes -0.9. Calls are
        /// ignored while climbing, down, in a lesson, or when squat.on is off.
        /// </summary>
        void Squat(float seconds, float deep)
        {
            if (climbing || Down || InLesson || Tuning.F("squat.on", 1) < 0.5f) return;
            squatUntil = Time.time + seconds;
            squatDepth = -Mathf.Clamp(deep, 0.2f, 0.9f);
        }

        /// <summary>
        /// Eases squatNow towards squatDepth at 2.2 units per second, so reaching -0.55 from 0
        /// takes 0.25 s. A crouch planned less than 0.6 s ago keeps the target at 0.
        /// </summary>
        void Squatting(float dt)
        {
            var want = Time.time < squatUntil && !climbing && !Down && !InLesson
                       && Time.time - crouchPlannedAt > 0.6f;
            squatNow = Mathf.MoveTowards(squatNow, want ? squatDepth : 0, dt * 2.2f);
            // Takes over the crouch fields only when the squat is deeper than duckNow and no
            // crouchClip plays. The -0.02 margin ignores the tail of the ease-out.
            if (squatNow < -0.02f && squatNow < duckNow && crouchClip == null)
            {
                crouching = true;
                crouch = squatNow;
                feet = 0;
                crouchReset = true;
            }
        }

        void NoticePeople(Transform head, float dt)
        {
            // Runs before the head check so a squat keeps easing even without a head.
            Squatting(dt);
            if (head == null) return;
            if (friend != null) MeetStep(head);
            // runnerLookAt is the follow-up look time set by SawRunner, and -1 means none is
            // pending. An alarmed bot looks back at runnerFrom, otherwise ahead at runnerPoint,
            // and only if still calm.
            if (runnerLookAt > 0 && Time.time >= runnerLookAt)
            {
                runnerLookAt = -1f;
                if (CalmNow) Look(runnerAlarm ? runnerFrom : runnerPoint, null, runnerAlarm ? "what they ran from" : "where they ran", Random(1f, 1.8f));
            }
            // The mover scan runs at most every 0.12 s; squatting, meeting and the follow-up look
            // above still run every call.
            if (Time.time < peopleAt || Tuning.F("people.on", 1) < 0.5f) return;
            peopleAt = Time.time + 0.12f;
            var calm = CalmNow;
            var run = Tuning.F("people.run", 3f);

            foreach (var m in Movers.All)
            {
                if (m.rig == rig || m.rig == null || m.head == null) continue;
                var v = Flat(m.velocity);
                var speed = v.magnitude;
                // Only movers at or above people.run (3 m/s by default) are considered.
                if (speed < run) continue;
                var away = Flat(head.position - m.head.position);
                var far = away.magnitude;
                if (far > Tuning.F("people.far", 18f) || far < 0.3f) continue;
                if (Mathf.Abs(head.position.y - m.head.position.y) > 3f) continue;  // another floor
                var dir = v / speed;
                // Cosine between the mover's heading and the line from it to this bot: 1 means
                // running straight at it.
                var running = Vector3.Dot(dir, away / far);
                // For an enemy bot, the player, non-bot movers and non-enemy bots count as the
                // other side; for a friendly bot only enemy bots do.
                var enemy = this.enemy ? m.you || m.bot == null || !m.bot.enemy : m.bot != null && m.bot.enemy;
                if (!calm && !enemy) continue;   // working bots do not stop and watch friends run past

                // Someone sprinting straight at it (you, or another player): it
                // notices, and steps out of the way if it is on its feet.
                if (running > 0.9f && far < 7f && far / speed < Tuning.F("people.rush.time", 1.3f)
                    && Time.time - rushedAt > 4f && !Down && !climbing && !InLesson
                    && (far < 3f || Targets.InSight(head.position, m.head.position, m.rig.transform, rig)))
                {
                    Rushed(m, head, dir, far);
                    continue;
                }
                // Someone sprinting past it
                var fromThem = this.enemy ? m.you || m.bot == null || !m.bot.enemy : m.bot != null && m.bot.enemy;
                // Runner test: not heading at it (cosine at most 0.6), at least 0.4 m/s over
                // people.run, within 16 m, in sight, and at most once per people.runner.every
                // seconds.
                if (calm && !fromThem && running <= 0.6f && speed >= run + 0.4f && far <= 16f
                    && Time.time - runnerAt > Tuning.F("people.runner.every", 7f)
                    && Targets.InSight(head.position, m.head.position, m.rig.transform, rig))
                    SawRunner(m, head, dir);
            }

            // Friend search is tried every 0.6 s while calm and not already met up.
            if (friend == null && calm && Time.time >= meetTryAt)
            {
                meetTryAt = Time.time + 0.6f;
                LookForFriend(head);
            }
        }

        // Someone sprints straight at it: look at them, and if it is up and safe,
        // take a step aside. Reaction first, then the step, still facing them.
        void Rushed(Movers.Mover m, Transform head, Vector3 way, float far)
        {
            rushedAt = Time.time;
            // Direction to the runner turned into body space by undoing bodyYaw; its x component
            // gives the side it comes from.
            var there = Quaternion.Euler(0, -bodyYaw, 0) * Flat(m.head.position - head.position).normalized;
            if (HandsFree)
            {
                flinchSide = Mathf.Clamp(there.x, -1f, 1f);
                // Flinch size grows as the runner gets closer: 0.5 at 7 m, 1 at 2 m, 0.75 at 4.5
                // m.
                flinchSize = Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(7f, 2f, far));
                // The flinch is delayed 0.04 to 0.1 s, scaled by personality.reaction. The brace
                // that SocialPose draws starts 0.1 s later and lasts 0.7 to 1.2 s.
                flinchAt = Time.time + Random(0.04f, 0.1f) * personality.reaction;
                braceFrom = flinchAt + 0.1f;
                braceUntil = braceFrom + Random(0.7f, 1.2f);
            }
            Look(m.head.position, m.head, "someone running at it", Random(1.2f, 2f));
            if (!Playing && nearestSeen.transform == null
                && (mode == Mode.Follow || mode == Mode.Wander || mode == Mode.Brain)
                && Tuning.F("people.rush.step", 1) > 0.5f)
            {
                // Perpendicular to the runner's heading, flipped so it points to this bot's side
                // of their path and away from it.
                var side = Vector3.Cross(Vector3.up, way);
                if (Vector3.Dot(side, head.position - m.head.position) < 0) side = -side;
                var body = Quaternion.Euler(0, -bodyYaw, 0) * side;
                var push = new Vector2(body.x, body.z) * MotionLibrary.WalkPush;
                // The step is kept only if RoomToStep allows it, checked 0.4 m below head height.
                if (RoomToStep(head.position - Vector3.up * 0.4f, push))
                {
                    // Stored in world space; SocialStep turns it by the current bodyYaw every
                    // frame while the step lasts.
                    rushStep = side;
                    rushStepUntil = Time.time + Random(0.35f, 0.6f);
                }
            }
            // The 4 s rush cooldown is longer than any step, so the "steps aside" note shows only
            // when a step was just set here.
            Lab.Event("people: " + Who(m) + " comes running at it, " + far.ToString("0.0")
                      + " m off: it starts" + (Time.time < rushStepUntil ? " and steps aside" : ""));
        }

        // Someone sprints past it and there is nothing in the moment pulling it
        // away: notice, and now and then take off after them.
        void SawRunner(Movers.Mover m, Transform head, Vector3 way)
        {
            runnerAt = Time.time;
            var wait = Random(1.2f, 2f);
            Look(m.head.position, m.head, "someone running", wait);
            // Points 10 m ahead of and 9 m behind the runner along its heading, used for the
            // follow-up look and for following.
            runnerPoint = m.head.position + way * 10f;
            runnerFrom = m.head.position - way * 9f;
            var crowd = 0;
            // Counts movers over 3 m/s heading within about 53 degrees of the runner and within 22
            // m. The runner itself usually qualifies, so a count of 2 means at least two running
            // together.
            foreach (var other in Movers.All)
            {
                var v = Flat(other.velocity);
                if (other.rig != rig && v.magnitude > 3f && Vector3.Dot(v.normalized, way) > 0.6f
                    && (other.head.position - head.position).magnitude < 22f) crowd++;
            }
            // Alarm also follows a sound heard or a flinch within the last 6 s.
            runnerAlarm = crowd >= 2 || Time.time - heardTime < 6f || Time.time - flinchAt < 6f;
            runnerLookAt = Time.time + wait;
            // Reactions below apply only to a wandering or brain-driven bot that is idle,
            // strolling or jogging and not met up.
            var free = (mode == Mode.Wander || mode == Mode.Brain) && (act == Act.Idle || act == Act.Stroll || act == Act.Jog) && friend == null;
            var note = "";
            if (free && runnerAlarm)
            {
                nav.Clear();
                // An alarmed bot stops and idles past the look time, and squats with chance
                // people.alarm.squat.
                Idle(wait + Random(1.5f, 3f));
                if (UnityEngine.Random.value < Tuning.F("people.alarm.squat", 0.5f)) Squat(Random(1.5f, 3f), 0.55f);
                note = ", and takes it that something is up";
            }
            else if (free && !enemy && UnityEngine.Random.value < Tuning.F("people.runner.follow", 0.3f) * personality.curiosity
                     && Navigator.RandomPlace(runnerPoint - Vector3.up * 1.5f, 0.5f, 3f, out var place))
            {
                nav.Clear();
                act = Act.Jog;
                actUntil = Time.time + 12f;
                nav.SetGoal(place);
                note = ", and goes after them to see";
            }
            Lab.Event("people: sees " + Who(m) + " running" + note);
        }

        static string Who(Movers.Mover m)
        {
            return m.you ? "you" : (m.bot == null ? "another player" : "the bot " + m.bot.Name);
        }

        bool CanMeet
        {
            get
            {
                // Cooldown of meet.every seconds since the last meetup, at least 8 s since birth,
                // and no wave running or due.
                return !dead && friend == null && CalmNow && Time.time - metAt > Tuning.F("meet.every", 40f)
                       && Time.time - born > 8f && Time.time >= waveUntil && waveDue < 0 && Time.time > rushStepUntil
                       && (mode == Mode.Stand || mode == Mode.Follow || mode == Mode.Wander || mode == Mode.Brain);
            }
        }

        /// <summary>
        /// Takes the first qualifying bot in BotManager.All order: same side, within meet.far (6 m)
        /// and 1.2 m height, in sight, and able to meet itself.
        /// </summary>
        void LookForFriend(Transform head)
        {
            if (!CanMeet || Tuning.F("meet.on", 1) < 0.5f) return;
            foreach (var o in BotManager.All)
            {
                if (o == this || !o.Alive || o.Puppet || o.enemy != enemy || !o.CanMeet) continue;
                var oh = o.Head;
                if (oh == null) continue;
                if ((oh.position - head.position).magnitude > Tuning.F("meet.far", 6f)) continue;
                if (Mathf.Abs(oh.position.y - head.position.y) > 1.2f) continue;
                if (!Targets.InSight(head.position, oh.position, o.rig.transform, rig)) continue;
                // On a failed roll it stops searching and backdates metAt so the next try is 12 s
                // away: now - metAt = 40 - 12 = 28, and 40 is needed.
                if (UnityEngine.Random.value > Tuning.F("meet.chance", 0.6f)) { metAt = Time.time - Tuning.F("meet.every", 40f) + 12f; return; }
                var time = Random(7f, 12f);
                // Both get the same duration; this bot leads and walks over.
                BeginMeet(o, true, time);
                o.BeginMeet(this, false, time);
                Lab.Event("meet: " + Name + " goes up to " + o.Name + ", for " + time.ToString("0") + " s");
                return;
            }
        }

        void BeginMeet(Bot other, bool lead, float time)
        {
            friend = other;
            meetLead = lead;
            meetFrom = Time.time;
            meetUntil = Time.time + time;
            metAt = Time.time;
            meetStage = 0;
            meetLookAt = 0;
            meetWaveDue = -1;
            meetTalking = false;
            // Wanderers idle one second longer than the meetup, because MeetStep ends it as soon
            // as such a bot's act is no longer Idle.
            if (mode == Mode.Wander || mode == Mode.Brain) { nav.Clear(); Idle(time + 1f); }
        }

        void EndMeet()
        {
            // Only this side is cleared; the partner ends its own side when its MeetStep sees
            // friend no longer points back.
            friend = null;
            metAt = Time.time;
            meetStage = 0;
            meetTalking = false;
            meetWaveDue = -1;
        }

        void WaveNow(int times)
        {
            // Ignored while a wave is still running. Duration is 0.35 + 0.7 s per wave, so two
            // waves take 1.75 s.
            if (!HandsFree || Time.time < waveUntil) return;
            waveStart = Time.time;
            waveUntil = Time.time + 0.35f + times * 0.7f;
            waveLeft = personality.mirror > 0.5f;
            WaveOfTheirs();
        }

        void MeetStep(Transform head)
        {
            var other = friend;
            var oh = other != null && other.Alive ? other.Head : null;
            // Any of these ends the meetup on this side, as does drifting more than 10 m apart.
            var done = oh == null || other.dead || other.Down || Down || other.friend != this
                       || Time.time > meetUntil
                       || nearestSeen.transform != null || brainTarget.transform != null || climbing
                       || InLesson || Playing || Time.time - flinchAt < 0.6f
                       || ((mode == Mode.Wander || mode == Mode.Brain) && act != Act.Idle);
            var dist = oh != null ? Flat(oh.position - head.position).magnitude : 0f;
            if (done || dist > 10f) { EndMeet(); return; }

            if (Time.time >= meetLookAt)
            {
                // Renewed every 0.8 s with a 1.3 s hold so the gaze at the partner does not lapse.
                meetLookAt = Time.time + 0.8f;
                Look(oh.position, oh, "another bot", 1.3f);
            }
            var since = Time.time - meetFrom;
            // Stage 1 starts within meet.near + 0.5 m (2.2 m by default) or after 3 s. The leader
            // waves at once; the other answers 0.9 to 1.5 s later, scaled by reaction.
            if (meetStage == 0 && (dist < Tuning.F("meet.near", 1.7f) + 0.5f || since > 3f)) // closed the gap
            {
                meetStage = 1;
                meetNearAt = Time.time;
                if (meetLead) WaveNow(2);
                else meetWaveDue = Time.time + Random(0.9f, 1.5f) * personality.reaction;
            }
            if (meetWaveDue > 0 && Time.time >= meetWaveDue)
            {
                meetWaveDue = -1;
                WaveNow(2);
            }
            // Reset every call so talking stops the moment stage 1 or the meetup ends.
            meetTalking = false;
            if (meetStage == 1)
            {
                // Talk starts 2.4 s after they closed the gap, in 1.9 s turns: the leader speaks
                // in even turns and the other in odd ones. At 2.0 s into talk the slot is 1, so
                // the follower talks.
                var turns = Time.time - meetNearAt - 2.4f;
                // The last 1.6 s is stage 2, where the follower waves once goodbye.
                if (meetUntil - Time.time < 1.6f)
                {
                    meetStage = 2;
                    if (!meetLead) WaveNow(1);
                }
                else if (turns >= 0) meetTalking = (int)(turns / 1.9f) % 2 == 0 == meetLead;
            }
        }

        // While met up, the leading bot still walks over to the other and both face
        // each other; the other one stops where it was standing.
        void SocialStep(float dt)
        {
            if (Down || climbing) return;
            // The rush step overrides walking even with no friend, unless it is playing.
            if (Time.time < rushStepUntil && !Playing)
            {
                var d = Quaternion.Euler(0, -bodyYaw, 0) * rushStep;
                walk = new Vector2(d.x, d.z) * MotionLibrary.WalkPush;
                running = false;
            }
            if (friend == null) return;
            var head = Head;
            var oh = friend.Alive ? friend.Head : null;
            if (head == null || oh == null) return;
            var gap = Flat(oh.position - head.position);
            var dist = gap.magnitude;
            Face(oh.position, dt, 170f);
            running = false;
            // Only the leader walks, at 0.85 of walk push, and only in stage 0 until within
            // meet.near.
            if (meetLead && mode != Mode.Stand && dist > Tuning.F("meet.near", 1.7f) && meetStage == 0)
            {
                var body = Quaternion.Euler(0, -bodyYaw, 0) * (gap / dist);
                walk = new Vector2(body.x, body.z) * MotionLibrary.WalkPush * 0.85f;
            }
            else if (dist < 0.9f)
            {
                var body = Quaternion.Euler(0, -bodyYaw, 0) * (-gap / Mathf.Max(dist, 0.01f));
                walk = new Vector2(body.x, body.z) * MotionLibrary.WalkPush * 0.5f;
            }
            else walk = Vector2.zero;
        }

        // While met up: the hands shape out a little as they talk, and while they
        // are being careful they come up and in.
        void SocialPose(float dt)
        {
            var height = pose.height;
            // Hand offsets are scaled to body height against 1.7: a height of 1.53 gives 0.9.
            var size = height / 1.7f;

            if (Time.time >= braceFrom && Time.time < braceUntil && HandsFree)
            {
                // b ramps in over 1/7 s from braceFrom and out over the last 1/3.5 s (about 0.29
                // s), smoothed and scaled by people.brace.
                var b = Mathf.SmoothStep(0, 1, Mathf.Min((Time.time - braceFrom) * 7f, (braceUntil - Time.time) * 3.5f)) * Tuning.F("people.brace", 1f);
                pose.height = height - 0.06f * b * size;
                pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-0.17f * size, height - 0.36f * size, 0.30f * size), b);
                pose.rightPos = Vector3.Lerp(pose.rightPos, new Vector3(0.17f * size, height - 0.36f * size, 0.30f * size), b);
                pose.leftRot = Quaternion.Slerp(pose.leftRot, Quaternion.Euler(-70f, 12f, 0), b);
                pose.rightRot = Quaternion.Slerp(pose.rightRot, Quaternion.Euler(-70f, -12f, 0), b);
                curl = Mathf.Lerp(curl, 0.05f, b);
            }

            var talk = friend != null && meetTalking && HandsFree && Time.time >= waveUntil;
            // Talk weight fades at 3 per second, so about a third of a second in or out.
            talkK = Mathf.MoveTowards(talkK, talk ? 1 : 0, dt * 3f);
            // Keeps applying the fade-out after the meetup ends, and stops only once talkK is 0.
            if (friend == null && talkK <= 0) return;
            // Phase shift from the seed, up to 16 × 0.37 = 5.92 s, so two bots' gestures differ.
            var t = (Time.time - meetFrom) + personality.seed % 17 * 0.37f;
            if (talkK > 0 && HandsFree)
            {
                var k = Mathf.SmoothStep(0, 1, talkK);
                var pos = new Vector3((0.20f + 0.05f * Mathf.Cos(t * 3.7f)) * size,
                                      height - (0.5f - 0.06f * Mathf.Sin(t * 5.2f)) * size,
                                      (0.3f + 0.03f * Mathf.Sin(t * 2.9f)) * size);
                var rot = Quaternion.Euler(-35f + 14f * Mathf.Sin(t * 5.2f), 0f, -55f + 18f * Mathf.Cos(t * 3.7f));
                // Mirror-handed bots gesture with the left hand, with x position and z angle
                // mirrored.
                if (personality.mirror > 0.5f)
                {
                    pose.leftPos = Vector3.Lerp(pose.leftPos, new Vector3(-pos.x, pos.y, pos.z), k);
                    pose.leftRot = Quaternion.Slerp(pose.leftRot, Quaternion.Euler(rot.eulerAngles.x, 0, -rot.eulerAngles.z), k);
                }
                else
                {
                    pose.rightPos = Vector3.Lerp(pose.rightPos, pos, k);
                    pose.rightRot = Quaternion.Slerp(pose.rightRot, rot, k);
                }
                curl = Mathf.Lerp(curl, 0.3f, k);
                pose.head = Quaternion.Euler(Mathf.Sin(t * 2.3f) * 3f * k, Mathf.Sin(t * 1.7f) * 5f * k, 0) * pose.head;
            }
            else if (friend != null && meetStage == 1 && !meetTalking)
            {
                // Nods while listening in stage 1: only the positive half of the sine, up to 7
                // degrees of pitch.
                pose.head = Quaternion.Euler(Mathf.Max(0f, Mathf.Sin(t * 4.4f)) * 7f, 0, 0) * pose.head;
            }
        }

        // Until this time, enemy bots are dead against the player.
        public static bool Furious { get { return Time.time < FuriousUntil; } }

        // An enemy bot at low health is sometimes going to give in instead of
        // fighting on to death: rolled once, the moment it is gone this low.
        void MaybeSurrender()
        {
            // Rolled once, the first time hp is at or below surrender.below of MaxHp; for MaxHp 1
            // that is 0.35. surrenderRolled is not reset here.
            if (!enemy || surrendered || dead || Puppet || hp <= 0) return;
            if (hp > MaxHp * Tuning.F("surrender.below", 0.35f)) return;
            if (surrenderRolled) return;
            surrenderRolled = true;
            if (UnityEngine.Random.value > Tuning.F("surrender.chance", 0.5f)) return;
            Surrender();
        }

        void Surrender()
        {
            surrendered = true;
            surrenderedAt = Time.time;
            reload = Reload.None;
            spareNearSince = -1;
            // Letting go is guarded; if it throws, the message is logged and the fields below are
            // still cleared.
            try
            {
                StopPlaying();
                Pull(false);
                foreach (var h in new[] { LeftHand, RightHand })
                {
                    if (h == null || h.m_CurrentAttachedGO == null) continue;
                    var g = h.m_CurrentAttachedGO.GetComponent<Grip>();
                    if (g != null) LetGoOf(g, h);
                }
                DropStowed();
            }
            catch (Exception ex) { Lab.Event("surrender: letting go: " + ex.Message); }
            gun = null;
            item = null;
            support = null;
            handOverride = false;
            leftOverride = false;
            target = default;
            Spawnables.Notify("An enemy bot surrenders: come close to spare it, or shoot it");
            Lab.Event("surrender: hands up, its gun dropped (" + Mathf.Max(hp, 0f).ToString("0.00") + " health left)");
        }

        // Shooting one with its hands up kills it, and if it was you who shot,
        // the other enemy bots are furious for a while.
        bool HitWhileSurrendered()
        {
            if (!surrendered) return false;
            // The player is credited if they fired within surrender.you.within seconds (0.5) of
            // this hit.
            var you = Time.time - PlayerWatch.FiredAt < Tuning.F("surrender.you.within", 0.5f);
            Lab.Event("surrender: shot with its hands up" + (you ? " by you" : ""));
            // Returns true so the caller knows the hit was taken as a kill of a surrendered bot.
            surrendered = false;
            hp = 0;
            Die();
            if (you)
            {
                FuriousUntil = Time.time + Tuning.F("surrender.fury", 60f);
                var others = false;
                // The notice is shown only if another live enemy bot exists to be furious.
                foreach (var o in BotManager.All) others |= o != this && o.enemy && !o.dead;
                if (others) Spawnables.Notify("You shot one with its hands up: the enemy bots are furious");
                Lab.Event("surrender: the enemy bots are furious for " + Tuning.F("surrender.fury", 60f).ToString("0") + " s");
            }
            return true;
        }

        // Steps a surrendered bot through standing still with its hands raised,
        // counting time the player stays close enough with the weapon down
        // before sparing it. Returns true while it has surrendered.
        bool SurrenderStep(Transform you, Transform head, float dt)
        {
            if (!surrendered) return false;
            walk = Vector2.zero;
            running = false;
            Pull(false);
            handOverride = false;
            leftOverride = false;
            if (you != null) Face(you.position, dt, 90f);
            playPitch = 0;
            playYaw = 0;

            // The spare timer runs while the player is within surrender.spare.near (6 m) and has
            // not fired for 2 s. Leaving or firing resets it to -1, and after surrender.spare.time
            // (4 s) of continuous closeness the bot is spared.
            var near = you != null && head != null && Flat(you.position - head.position).magnitude < Tuning.F("surrender.spare.near", 6f)
                       && Time.time - PlayerWatch.FiredAt > 2f;
            if (!near) spareNearSince = -1;
            else if (spareNearSince < 0) spareNearSince = Time.time;
            else if (Time.time - spareNearSince > Tuning.F("surrender.spare.time", 4f))
                Spared();
            return true;
        }

        void Spared()
        {
            surrendered = false;
            // Switches sides, removes the enemy marker child, and lifts hp to at least half of
            // MaxHp.
            enemy = false;
            try
            {
                var old = rig.transform.Find(EnemyMark);
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
            }
            catch (Exception) { }
            hp = Mathf.Max(hp, MaxHp * Tuning.F("surrender.spared.health", 0.5f));
            hurtAt = Time.time;
            Spawnables.Notify("Spared: the bot is on your side now");
            Lab.Event("surrender: spared, on the player's side now");
        }

        void HandsUpPose()
        {
            if (!surrendered) return;
            var height = pose.height;
            // Fixed offsets not scaled by body size, replacing any hand pose set earlier.
            pose.leftPos = new Vector3(-0.28f, height + 0.12f, 0.08f);
            pose.rightPos = new Vector3(0.28f, height + 0.12f, 0.08f);
            pose.leftRot = Quaternion.Euler(-90f, 0f, 20f);   // hands up
            pose.rightRot = Quaternion.Euler(-90f, 0f, -20f);
        }

        public void LabSurrender()
        {
            if (enemy && !surrendered && !dead) Surrender();
        }

        // TeamOdds: number of our side's bots minus the other side's. The player
        // counts as ours. Recounted every half second.
        int TeamOdds()
        {
            // Counts are cached in shared fields and recounted at most every 0.5 s. Dead,
            // surrendered, not alive and puppet bots are skipped.
            if (Time.time - teamsAt > 0.5f)
            {
                teamsAt = Time.time;
                ours = theirs = 0;
                foreach (var b in BotManager.All)
                {
                    if (b.dead || b.surrendered || !b.Alive || b.Puppet) continue;
                    if (b.enemy) theirs++;
                    else ours++;
                }
                // The player counts for the non-enemy side. With 3 enemies, 1 friendly bot and the
                // player, an enemy bot gets 3 - 2 = 1.
                if (BoneLib.Player.RigManager != null) ours++;
            }
            return enemy ? theirs - ours : ours - theirs;
        }

        // The step a bot that has met an enemy is willing to take towards it,
        // cut down (or lifted) by how the balance of power currently runs.
        float TeamKeep(out int odds)
        {
            // When team.tactics is off, odds is reported as 0 and the factor is 1. At odds 1 or
            // better it is team.push (0.55); at -1 or worse it is team.fall (1.7).
            odds = TeamOdds();
            if (Tuning.F("team.tactics", 1) < 0.5f) { odds = 0; return 1f; }
            if (odds >= 1) return Tuning.F("team.push", 0.55f);
            if (odds <= -1) return Tuning.F("team.fall", 1.7f);
            return 1f;
        }

        /// <summary>
        /// Rising still counts as down, so every check using Down waits until the bot is fully up.
        /// </summary>
        public bool Down { get { return down || rising; } }

        // Knocks the bot down: it stays down a few seconds, and only then gets up.
        public void Trip(float hard, Vector3 push, string why)
        {
            // Ignored when dead, already down or rising, climbing, or within trip.rest seconds of
            // getting up.
            if (dead || down || rising || climbing
                || Time.time - upAt < Tuning.F("trip.rest", 1.5f)
                || Tuning.F("trip.on", 1f) <= 0) return;
            hard = Mathf.Clamp01(hard);
            try
            {
                if (InLesson) EndLesson("broken off: knocked down");
                else if (mode == Mode.Clone) SetMode(Mode.Stand);
                portalGoing = false;
                Pull(false);
                walk = Vector2.zero;
                stick = Vector2.zero;
                Limp(true);
                var pelvis = Pelvis();
                // Shove speed goes from 0.6 to 2.2 with hard, for example 1.4 at hard 0.5. It is
                // applied only for a non-zero push.
                if (pelvis != null && push.sqrMagnitude > 0.0001f)
                    pelvis.AddForce(Flat(push).normalized * Mathf.Lerp(0.6f, 2.2f, hard) * Tuning.F("trip.shove", 1f),
                                    ForceMode.VelocityChange);
            }
            catch (Exception ex)
            {
                Lab.Event("trip: could not be knocked down: " + ex.Message);
                // If setup throws, it returns before down is set, so the bot is not left marked
                // down.
                return;
            }
            down = true;
            downAt = Time.time;
            // Time down goes from trip.least to trip.most and is scaled by 0.85 to 1.2. At hard
            // 0.5 that is 3.05 s before scaling, so about 2.6 to 3.7 s.
            downFor = Mathf.Lerp(Tuning.F("trip.least", 1.6f), Tuning.F("trip.most", 4.5f), hard)
                      * Random(0.85f, 1.2f);
            Voice(hard > 0.6f, false);
            Lab.Event("trip: down (" + why + "), for " + downFor.ToString("0.0") + " s");
        }
    }
}
