using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.AI;

namespace ValvaRel.Bots
{
    public partial class Bot
    {
        private void NextAct(Transform you)
        {
            Vector3 feet = rig.physicsRig != null && rig.physicsRig.centerOfPressure != null
                ? rig.physicsRig.centerOfPressure.position
                : Feet;
            bool hasGun = gun != null;
            var choices = new[]
            {
                (Act.Go,      Tuning.F("life.go", 4f)),
                (Act.Idle,    0.45f * personality.calm),
                (Act.Sit,     enemy ? 0f : Tuning.F("life.sit", 0.6f) * personality.calm),
                (Act.Play,    0.5f * personality.curiosity),
                (Act.Shoot,   (hasGun || BotManager.OwnSpawns ? 0.6f : 0f) * personality.shooter),
                (Act.Use,     (Lessons.Count > 0 && !enemy ? Tuning.F("life.use", 0.8f) : 0f) * personality.curiosity),
                (Act.Tinker,  (!enemy && !hasGun ? Tuning.F("life.tinker", 1.7f) : 0f) * personality.curiosity),
            };
            // A tinker it has heard about comes before the weighted draw. If that can't start, it
            // falls back to the normal choice.
            if (tinkerWant != null && !enemy && Begin(Act.Tinker, you, feet))
            {
                lastAct = Act.Tinker;
                Lab.Event("life: Tinker (heard of it)");
                return;
            }
            for (int tries = 0; tries < 4; tries++)
            {
                float total = 0f;
                foreach (var (what, weight) in choices)
                {
                    // The last activity is left out so it doesn't do the same thing twice in a
                    // row. Go is the exception and can always come again.
                    if (what != lastAct || what == Act.Go) { total += weight; }
                }
                float pick = UnityEngine.Random.value * total;
                var chosen = Act.Go;
                foreach (var (what, weight) in choices)
                {
                    if (what != lastAct || what == Act.Go)
                    {
                        pick -= weight;
                        // If every weight is zero, total is zero, and the first eligible choice is
                        // taken as soon as its weight is subtracted.
                        if (pick <= 0f) { chosen = what; break; }
                    }
                }
                if (Begin(chosen, you, feet)) { lastAct = chosen; Lab.Event("life: " + chosen); return; }
            }
            // Four failed starts end in a short idle, and the next choice happens after that.
            Idle(Random(2f, 5f));
        }

        private bool Begin(Act what, Transform you, Vector3 feet)
        {
            nav.Clear();
            act = what;
            // A 30 s default limit for every activity. Sit replaces it with its own longer one.
            actUntil = Time.time + 30f;
            // every so often a stroll starts off crouched
            if (what == Act.Stroll && UnityEngine.Random.value < Tuning.F("life.sneak", 0.22f))
            {
                Squat(Random(3f, 6f), 0.5f);
            }
            switch (what)
            {
                case Act.Idle:
                    Idle(Random(3f, 8f) * personality.calm);
                    if (UnityEngine.Random.value < Tuning.F("life.squat", 0.5f)) { StartCrouchOfTheirs(); }
                    return true;
                case Act.Stroll:
                case Act.Jog:
                case Act.Sprint:
                {
                    float radius = what == Act.Stroll ? Random(4f, 12f) : what == Act.Jog ? Random(10f, 22f) : Random(15f, 35f);
                    if (!Navigator.RandomPlace(feet, radius * 0.6f, radius, out Vector3 goal)) { return false; }
                    // Up to four more tries for a spot it has done badly at twice or more. If none
                    // turns up, the bad spot is kept and not dropped.
                    for (int second = 0; second < 4 && SelfTaught.BadAt(goal) >= 2; second++)
                    {
                        if (Navigator.RandomPlace(feet, radius * 0.6f, radius, out Vector3 better)) { goal = better; }
                    }
                    nav.SetGoal(goal);
                    return true;
                }
                case Act.Visit:
                    // near the spot the player is standing on, off to one side
                    if (you == null || !Navigator.RandomPlace(you.position - Vector3.up * 1.4f, 1.5f, 3f, out Vector3 goal2)) { return false; }
                    nav.SetGoal(goal2);
                    return true;
                case Act.Tinker:
                    return BeginTinker(feet);
                case Act.Sit:
                    actUntil = Time.time + Random(Tuning.F("life.sit.least", 20f), Tuning.F("life.sit.most", 60f));
                    return true;
                case Act.Go:
                    return BeginGo(you, feet);
                case Act.Climb:
                    // Climbing only starts while the lab window is open.
                    if (Time.time >= labClimbUntil) { return false; }
                    // now and then it goes up to somewhere it has already been
                    if (UnityEngine.Random.value < 0.35f && SelfTaught.KnownTop(feet, 50f, out Vector3 known))
                    {
                        nav.SetGoal(known);
                        Lab.Event("life: back up to a high place it knows");
                        return true;
                    }
                    if (!FindHighGround(feet, out Vector3 top)) { return false; }
                    nav.SetGoal(top);
                    return true;
                case Act.Explore:
                    // out to a piece of ground it has not stood on before
                    if (!FarPlace(feet, out Vector3 far)) { return false; }
                    nav.SetGoal(far);
                    Lab.Event("life: exploring " + Flat(far - feet).magnitude.ToString("0") + " m off" + (visited.Contains(Cell(far)) ? "" : ", somewhere new"));
                    return true;
                case Act.Use:
                    return BeginLessonAct(feet);
                case Act.Play:
                    // shoving something is the most people-looking thing there is, so it gets a fair share
                    if (UnityEngine.Random.value < Tuning.F("play.shove", 0.35f) && FindSomethingToShove()) { return true; }
                    return FindSomethingToPlayWith();
                case Act.Shoot:
                    return GetAGun();
            }
            return false;
        }

        /// <summary>
        /// Somewhere it has not stood yet - not just the farthest point of a few random tries. Each try
        /// is scored: new places first, then simply farther away. Going up or down and places it did
        /// badly at are penalties rather than rules.
        /// </summary>
        private bool FarPlace(Vector3 feet, out Vector3 place)
        {
            place = feet;
            float best = float.MinValue;
            float near = Tuning.F("explore.near", 20f), far = Tuning.F("explore.far", 60f);
            // 28 random spots on a ring from near to far. The best score wins, even if every spot
            // is poor.
            for (int i = 0; i < 28; i++)
            {
                Vector2 ring = UnityEngine.Random.insideUnitCircle.normalized * Random(near, far);
                Vector3 guess = feet + new Vector3(ring.x, 0f, ring.y);
                Vector3 spot;
                try
                {
                    if (NavMesh.SamplePosition(guess, out NavMeshHit hit, 4f, NavMesh.AllAreas)) { spot = Navigator.Surface(hit.position, feet.y); }
                    else if (!Ground(guess, out spot)) { continue; }
                }
                catch (Exception) { if (!Ground(guess, out spot)) { continue; } }
                // Somewhere new adds 3, which outweighs the distance term (at most 1) and the 0.6
                // of randomness. A 10 m height change costs 0.2, and each bad mark costs 1.5.
                float score = (visited.Contains(Cell(spot)) ? 0f : 3f)
                    + Flat(spot - feet).magnitude / far
                    + UnityEngine.Random.value * 0.6f
                    - Mathf.Abs(spot.y - feet.y) * 0.02f
                    - SelfTaught.BadAt(spot) * 1.5f;
                if (score > best) { best = score; place = spot; }
            }
            // False only when every one of the 28 tries found no ground.
            return best > float.MinValue;
        }

        private static bool Ground(Vector3 p, out Vector3 ground)
        {
            ground = p;
            // The ray starts 25 m up and reaches 35 m below the point. Slopes steeper than about
            // 49°, and anything with a rigidbody, are turned down.
            if (!Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out RaycastHit hit, 60f, ~0, QueryTriggerInteraction.Ignore)
                || hit.normal.y < 0.65f || hit.collider.attachedRigidbody != null)
            {
                return false;
            }
            // and not somewhere there is no room to stand - under a roof, or pressed into a wall
            if (Physics.CheckCapsule(hit.point + Vector3.up * 0.4f, hit.point + Vector3.up * 1.6f, 0.25f, ~0, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            ground = hit.point;
            return true;
        }

        /// <summary>
        /// A roof to stand on. Feet go where the ray landed, so the top has to be flat (the real
        /// surface normal), a climbable height above it, with headroom, and not a climb it has
        /// already failed at.
        /// </summary>
        private bool FindHighGround(Vector3 feet, out Vector3 top)
        {
            top = Vector3.zero;
            float start = UnityEngine.Random.Range(0f, 360f);
            // 16 directions, 22.5° apart, starting from a random bearing so it doesn't always
            // favour the same wall.
            for (int i = 0; i < 16; i++)
            {
                Vector3 bearing = Quaternion.Euler(0f, start + i * 22.5f, 0f) * Vector3.forward;
                // Walls closer than 1.5 m, moving objects and other rigs are skipped.
                if (!Physics.Raycast(feet + Vector3.up * 0.6f, bearing, out RaycastHit wall, 15f, ~0, QueryTriggerInteraction.Ignore)
                    || wall.distance < 1.5f || wall.collider.attachedRigidbody != null || wall.collider.GetComponentInParent<RigManager>() != null)
                {
                    continue;
                }
                Vector3 away = -Flat(wall.normal);
                if (away.sqrMagnitude < 0.01f) { continue; }
                away.Normalize();
                // come up over this wall, down onto the far side: that top has to be level
                if (!Physics.Raycast(wall.point + away * 0.6f + Vector3.up * 3.3f, Vector3.down, out RaycastHit ground, 3.6f, ~0, QueryTriggerInteraction.Ignore)
                    || ground.normal.y < 0.7f)
                {
                    continue;
                }
                float rise = ground.point.y - feet.y;
                if (rise < Tuning.F("climb.min", 1.2f) || rise > Tuning.F("climb.max", 2.5f)) { continue; }
                // Anything overhead within 1.6 m means there isn't headroom to stand on
                // top.
                if (Physics.Raycast(ground.point + Vector3.up * 0.05f, Vector3.up, 1.6f, ~0, QueryTriggerInteraction.Ignore)) { continue; }
                if (SelfTaught.ClimbFails(ground.point) >= 2) { continue; }     // it has tried this climb twice - the wall won
                top = ground.point + Vector3.up * 0.05f;
                return true;
            }
            return false;
        }

        private static float Random(float a, float b) => UnityEngine.Random.Range(a, b);

        /// <summary>
        /// A network puppet is driven from afar: poses arrive from its owner, buffered and played back
        /// about a tenth of a second late, so between them it has two frames to be somewhere between.
        /// The pelvis is pulled with a force rather than set, so a shove still knocks it over.
        /// </summary>
        public bool Puppet => netOwner >= 0;

        public Vector3 NetFeet => rig.physicsRig != null && rig.physicsRig.centerOfPressure != null ? rig.physicsRig.centerOfPressure.position : Feet;

        public float NetYaw => bodyYaw;

        /// <summary>
        /// Who owns it, and what it is to them. Starts its pose buffer over and marks the rig as a
        /// puppet.
        /// </summary>
        public void BecomePuppet(byte owner, byte id)
        {
            netOwner = owner;
            netId = id;
            netFrames.Clear();
            netOffsetSet = false;
            if (rig.transform.Find("ValneLioNetPuppet") == null) { new GameObject("ValneLioNetPuppet").transform.SetParent(rig.transform, false); }
        }

        /// <summary>
        /// Sort it out to wear what its owner is wearing, and note when it is. Asked at most once
        /// every four seconds.
        /// </summary>
        public void NetWear(string avatar, UnityEngine.Vector3 scale)
        {
            // The time gate applies even to a new avatar, so a quick switch shows up on the next
            // ask after four seconds. netWearing is only set once the avatar is actually on, so a
            // load still in progress gets asked for again.
            if (string.IsNullOrEmpty(avatar) || avatar == netWearing || NetBots.Now - netWoreAt < 4f) { return; }
            netWoreAt = NetBots.Now;
            if (BotRig.AvatarOf(rig) == avatar) { netWearing = avatar; return; }
            // Copied to its own local so the callback records the avatar that was asked for.
            string asked = avatar;
            BotRig.UseAvatar(rig, avatar, scale, () => netWearing = asked);
        }

        /// <summary>
        /// Everything it does, as where the pelvis is and how it is holding itself: the playspace,
        /// head and hands, what its fingers are doing, crouch and feet - plus what each hand holds.
        /// </summary>
        public byte[] NetPose()
        {
            // Null means there is no pose to send this frame, and the caller has to cope with
            // that.
            if (rig.physicsRig == null || controls == null || controls.vrRoot == null || controls.headset == null
                || controls.leftController == null || controls.rightController == null) { return null; }
            Rigidbody pelvis = Pelvis();
            if (pelvis == null) { return null; }
            var f = new Clone.Frame
            {
                t = NetBots.Now,
                pelvis = pelvis.position, pelvisTurn = pelvis.rotation, pelvisVelocity = pelvis.velocity,
                playspace = controls.vrRoot.rotation,
                head = new Bot.Pose(controls.headset.localPosition, controls.headset.localRotation),
                left = new Bot.Pose(controls.leftController.transform.localPosition, controls.leftController.transform.localRotation),
                right = new Bot.Pose(controls.rightController.transform.localPosition, controls.rightController.transform.localRotation),
                leftIn = NetHand(controls.leftController), rightIn = NetHand(controls.rightController),
                crouch = rig.remapHeptaRig != null ? rig.remapHeptaRig._crouchTarget : 0f,
                feet = rig.remapHeptaRig != null ? rig.remapHeptaRig._feetOffset : 0f,
            };

            // Held items are looked up about once a second, not every pose. In between, the last
            // ids found go out again.
            if (NetBots.Now - netOwnAt > 1f)
            {
                netOwnAt = NetBots.Now;
                netHolds[0] = NetHeld(LeftHand);
                netHolds[1] = NetHeld(RightHand);
            }
            return NetBots.Pack((byte)netId, dead, down, f, netHolds[0], netHolds[1]);
        }

        private static Clone.HandInput NetHand(BaseController c) => new()
        {
            index = c._processedIndex, middle = c._processedMiddle, ring = c._processedRing, pinky = c._processedPinky,
            thumb = c._processedThumb, grip = c._solvedGrip, trigger = c._primaryAxis,
        };

        /// <summary>What its hand is holding, as the NetBots number the thing was given - or 65535 if it is holding nothing we gave one to.</summary>
        private static ushort NetHeld(Hand hand)
        {
            try
            {
                GameObject gun = hand != null ? hand.m_CurrentAttachedGO : null;
                MarrowEntity thing = gun != null ? gun.GetComponentInParent<MarrowEntity>() : null;
                // 65535 means "nothing shared" and matches the empty-hand check in NetHolding.
                return thing != null ? NetBots.Own(thing) : ushort.MaxValue;
            }
            catch (Exception) { return ushort.MaxValue; }
        }

        public void NetFrame(Clone.Frame f, bool deadThere, bool downThere, ushort leftHolds, ushort rightHolds)
        {
            float offset = NetBots.Now - f.t;
            // A jump of more than half a second in the clock gap counts as a new clock. Smaller
            // drift is eased in 5% per frame, so jitter in arrival times doesn't shake the
            // playback.
            if (!netOffsetSet || Mathf.Abs(offset - netOffset) > 0.5f)
            {
                // The clocks moved apart: start the buffer over rather than play back stale poses.
                netOffset = offset; netOffsetSet = true; netFrames.Clear(); netAt = 0;
            }
            else { netOffset = Mathf.Lerp(netOffset, offset, 0.05f); }
            // Poses that arrive late or twice are dropped, which keeps the buffer in time order
            // for NetNow's forward walk.
            if (netFrames.Count > 0 && f.t <= netFrames[netFrames.Count - 1].t) { return; }
            netFrames.Add(f);
            // Once past 60 poses the oldest 20 go, and the cursor moves back by the same 20 so it
            // still points at the same pose.
            if (netFrames.Count > 60) { netFrames.RemoveRange(0, 20); netAt = Mathf.Max(0, netAt - 20); }
            try
            {
            // Death only goes one way here. Down and up follow the owner, but a dead puppet
            // ignores later down flags.
            if (deadThere && !dead)
            {
                dead = true;
                diedAt = Time.time;
                Limp(true);
                Lab.Event("net: its owner's bot died");
            }
            else if (downThere != netDown && !dead)
            {
                netDown = downThere;
                Limp(netDown);
            }
            // What it is holding follows them, both hands, so its own things don't push on its body.
            NetHolding(0, leftHolds);
            NetHolding(1, rightHolds);
            } catch (Exception) { /* this runs inside the message pump - one odd bot must not take it down */ }
        }

        /// <summary>
        /// Notes what one of its hands holds over there, and keeps that thing from pushing on its own
        /// body.
        /// </summary>
        private void NetHolding(int hand, ushort thing)
        {
            // Only acts when the held id changes. 65535 means empty-handed, so nothing is looked
            // up for it.
            if (netHolds[hand] == thing) { return; }
            netHolds[hand] = thing;
            if (thing == ushort.MaxValue) { return; }
            Transform item = NetBots.Shared(thing);
            if (item != null) { NoPushOnItself(item, true); }
        }

        /// <summary>
        /// The two buffered poses it should be between right now, and how far between, or false while
        /// there isn't enough down to be going on with. A tenth of a second late so there is something
        /// on either side to be between except while it is catching up.
        /// </summary>
        private bool NetNow(out Clone.Frame a, out Clone.Frame b, out float k)
        {
            a = b = default; k = 0f;
            if (netFrames.Count == 0) { return false; }
            // Play back 0.12 s behind the owner's clock, mapped into local time by the smoothed
            // offset, so there is usually a later pose to move towards.
            float when = NetBots.Now - netOffset - 0.12f;
            // The cursor only ever walks forward. If it has run off the end, or the buffer was
            // trimmed or reset under it, it starts over from the oldest pose.
            if (netAt >= netFrames.Count || netFrames[netAt].t > when) { netAt = 0; }
            // Stops one short of the last pose, so b is always a real later pose whenever two or
            // more are buffered.
            while (netAt < netFrames.Count - 2 && netFrames[netAt + 1].t <= when) { netAt++; }
            a = netFrames[netAt];
            b = netFrames[Mathf.Min(netAt + 1, netFrames.Count - 1)];
            // With one pose, or two poses on the same stamp, k stays 0 and it holds still at a.
            // Past the newest pose k clamps to 1, so it waits there instead of guessing ahead.
            k = b.t > a.t ? Mathf.Clamp01((when - a.t) / (b.t - a.t)) : 0f;
            return true;
        }

        private void NetUpdate()
        {
            StayWhole();
            if (Whole) { KeepAwake(); }
            if (!dead && !netDown) { HurtPlayer(); }
        }

        /// <summary>
        /// The blow happened on another player's computer; apply it here too, the same way.
        /// </summary>
        public void NetHit(float damage, int part, bool bullet, byte from)
        {
            if (dead || damage <= 0f) { return; }
            Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart where = (Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart)part;
            if (bullet) { damage = BulletHarm(damage, where); }
            else { damage = Mathf.Min(damage, MaxHp * Tuning.F("bot.knock.most", 0.3f)); }
            // A negative hp is taken to mean it has not been set yet, and it starts from full.
            if (hp < 0f) { hp = MaxHp; }
            hp -= damage * (enemy ? Tuning.F("enemy.hurt", 1f) : Tuning.F("bot.hurt", 1f));
            Lab.Event($"[{Name}] {(enemy ? "enemy bot" : "bot")} hit by player {from}{(bullet ? " (a bullet)" : " (a blow)")}: {damage:0.00}, {Mathf.Max(hp, 0f):0.00} left");
            if (hp <= 0f) { Die(); return; }
            Hurt(damage, null);
            TripByHit(damage, where, null, bullet);
        }

        /// <summary>
        /// Struck here by the local player, or by a bot driven here: passed on to its owner, who
        /// applies it. At most one every twentieth of a second.
        /// </summary>
        private void NetStruck(float damage, Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            // Limited to one hit every 0.05 s, so several colliders struck by one blow send one
            // hit, not a burst.
            if (dead || damage <= 0f || Time.time - netStruckAt < 0.05f) { return; }
            bool bullet = false, blow = false;
            try
            {
                if (attack is not null)
                {
                    // Matched by name, so any piercing attack type counts as a bullet.
                    bullet = attack.attackType.ToString().IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0;
                    RigManager whose = attack.proxy != null ? attack.proxy.GetComponentInParent<RigManager>() : null;
                    if (whose != null)
                    {
                        Bot by = BotManager.Of(whose);
                        // Only blows from the local player or a locally driven bot get passed on.
                        // A puppet's own blows are reported by whoever owns it.
                        blow = whose == BoneLib.Player.RigManager || (by != null && !by.Puppet);
                    }
                    else
                    {
                        foreach (Hand hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
                        {
                            // With no rig behind the attack, it counts as the player's blow when
                            // one of the player's hands was within 0.5 m of where it started and
                            // moving faster than 1.2 m/s.
                            if (hand != null && hand.rb != null && (hand.transform.position - attack.origin).magnitude < 0.5f && hand.rb.velocity.magnitude > 1.2f) { blow = true; }
                        }
                    }
                }
            }
            catch (Exception) { }
            if (!blow) { return; }
            netStruckAt = Time.time;
            NetBots.SendHit((byte)netOwner, (byte)netId, damage, (int)part, bullet);
        }

        private void NetDrive()
        {
            // Nothing is driven while it is down, so the limp body just falls.
            if (netDown || !NetNow(out Clone.Frame a, out Clone.Frame b, out float k)) { return; }
            Transform view = controls.vrRoot;
            rig.remapHeptaRig.inWeight = 1f;
            view.rotation = Quaternion.Slerp(a.playspace, b.playspace, k);
            Pose head = Pose.Lerp(a.head, b.head, k), left = Pose.Lerp(a.left, b.left, k), right = Pose.Lerp(a.right, b.right, k);
            controls.headset.SetLocalPositionAndRotation(head.position, head.rotation);
            controls.leftController.transform.SetLocalPositionAndRotation(left.position, left.rotation);
            controls.rightController.transform.SetLocalPositionAndRotation(right.position, right.rotation);
            // Written raw, where PutInput also takes a spring to them - a spring behind someone else's
            // fingers is them lagging twice, once in the network and once in the spring.
            PutInput(controls.leftController, a.leftIn, b.leftIn, k, false, false);
            PutInput(controls.rightController, a.rightIn, b.rightIn, k, false, false);
            rig.remapHeptaRig._crouchTarget = Mathf.Lerp(a.crouch, b.crouch, k);
            rig.remapHeptaRig._feetOffset = Mathf.Lerp(a.feet, b.feet, k);
            // Sticks are zeroed so the rig's own locomotion never adds movement on top of the
            // replayed pose.
            controls.leftController._thumbstickAxis = Vector2.zero;
            controls._axisPrimary = Vector2.zero;
            // Kept in step with the playspace so anything reading NetYaw gets the replayed facing.
            bodyYaw = view.eulerAngles.y;
        }

        /// <summary>
        /// Pulled towards where it should be rather than pushed - a big upward force sends it through
        /// the floor it is meant to be standing on - and kept slack enough that sliding round a corner,
        /// or a shove of its own doing, isn't fought against the whole time. Small height gaps while
        /// it is neither rising nor falling leave the height alone.
        /// </summary>
        public void NetFixed(float dt)
        {
            if (dead || !Whole || !NetNow(out Clone.Frame a, out Clone.Frame b, out float k)) { return; }
            Rigidbody pelvis = Pelvis();
            if (pelvis == null) { return; }
            Vector3 want = Vector3.Lerp(a.pelvis, b.pelvis, k);
            Vector3 vel = Vector3.Lerp(a.pelvisVelocity, b.pelvisVelocity, k);
            Vector3 gap = want - pelvis.position;
            // Past 2.5 m the whole rig is moved by the gap instead. For example, a gap of 3 m east
            // moves the centre of pressure 3 m east, and the pelvis comes along with it.
            if (gap.magnitude > Tuning.F("net.snap", 2.5f))
            {
                // Too far behind to be worth catching up by force. Put it back rather than fling it.
                try { rig.Teleport(rig.physicsRig.centerOfPressure.position + gap, false); } catch (Exception) { }
                return;
            }
            float pull = Tuning.F("net.pull", 14f);
            // The velocity it wants is the owner's velocity plus a spring on the flat gap. For
            // example, with a 0.1 m gap and a pull of 14, that adds 1.4 m/s. Its current velocity
            // is taken off, so the force shrinks as it catches up.
            Vector3 wantV = vel + new Vector3(gap.x, 0f, gap.z) * pull - pelvis.velocity;
            // Height is left alone while it is standing; while it is rising or falling, or its owner
            // has put it down, the height gap is pulled in too.
            if (Mathf.Abs(vel.y) < Tuning.F("net.vertical", 1.2f) && Mathf.Abs(gap.y) < 0.5f && !netDown) { wantV.y = 0f; }
            else { wantV.y += gap.y * pull * 0.5f; }
            // Acceleration mode, so the pull doesn't depend on the avatar's mass. It is capped at
            // 120 m/s² so a large error can't throw the body.
            pelvis.AddForce(Vector3.ClampMagnitude(wantV * Tuning.F("net.push", 18f), 120f), ForceMode.Acceleration);
        }

        /// <summary>
        /// Where it is, for aiming at - the chest, between the pelvis it carries and the head it
        /// looks through.
        /// </summary>
        public Transform Chest { get { try { return rig.physicsRig != null ? rig.physicsRig.m_chest : null; } catch (Exception) { return null; } } }

        /// <summary>
        /// Whether a thing is something it can swing, judged by the first rigidbody in it.
        /// </summary>
        public static bool IsWeapon(Transform whole)
        {
            Rigidbody item = whole.GetComponentInChildren<Rigidbody>();
            return item != null && IsMelee(item);
        }

        /// <summary>
        /// Looks about for a moment.
        /// </summary>
        public void Ready() => waveUntil = Time.time + 1.2f;

        /// <summary>
        /// Somebody picked something out for it to go after: another bot, or one of the hostiles.
        /// The order stands for a while, and a bot that was not fighting starts to.
        /// </summary>
        public void Ordered(Transform what)
        {
            Bot asBot = null;
            foreach (var other in BotManager.All)
            {
                // Takes the last matching bot. Anything that isn't a bot is looked up among the
                // hostiles.
                if (other.rig != null && other.rig.transform == what) { asBot = other; }
            }
            Targets.Target target;
            if (asBot != null)
            {
                target = new Targets.Target { transform = asBot.rig.transform, aim = asBot.Head, offset = -Vector3.up * 0.3f, hostile = true, bot = asBot };
            }
            else
            {
                target = default;
                foreach (Targets.Target seen in Targets.Hostiles()) { if (seen.transform == what) { target = seen; } }
            }
            // Unknown targets leave any order already in place alone.
            if (target.transform == null) { Lab.Event("orders: could not make out what was pointed at"); return; }
            ordered = target;
            orderedUntil = Time.time + Tuning.F("orders.for", 60f);
            if (mode != Mode.Brain && mode != Mode.Fists) { SetMode(Mode.Brain); }
        }

        /// <summary>
        /// While an order stands, count what it was sent after as what it sees this tick - nearest
        /// seen, most dangerous, last enemy seen - so the rest of it follows the order.
        /// </summary>
        private void ObeyOrder(Vector3 eye)
        {
            if (ordered.transform == null) { return; }
            if (Time.time > orderedUntil || !Targets.Alive(ordered))
            {
                // Finishing before the time runs out means the target fell, not that it gave up.
                bool down = Time.time <= orderedUntil;
                Lab.Event("orders: " + (down ? "what it was sent after is down" : "gave up on what it was sent after"));
                if (down) { Spawnables.Notify(Name + ": target down"); }
                ordered = default;
                return;
            }
            // Overwrites what it saw on its own this tick, so aiming and chasing follow the order.
            nearestSeen = ordered;
            mostDangerous = ordered;
            nearestSeenDistance = (ordered.Point - eye).magnitude;
            lastEnemyAt = ordered.Point;
            lastEnemyTime = Time.time;
        }

        /// <summary>
        /// Taken out of the player's hand: a gun it starts shooting with, anything else it holds to
        /// swing.
        /// </summary>
        public void TakeFromYou(Transform thing)
        {
            try
            {
                Hand hand = RightHand;
                if (hand == null) { return; }
                StopPlaying();
                // A second knife, or a blade over a pistol, is two targets on one controller - a spring
                // each, and a fingertip moving between the two the way it never could for a player.
                if (hand.m_CurrentAttachedGO != null) { FreeHand(hand); }
                Gun found = thing.GetComponentInChildren<Gun>();
                bool held;
                if (found != null && found.triggerGrip != null)
                {
                    Take(found);
                    held = Grab(hand, found.triggerGrip);
                    if (held) { StartShooting(); }
                }
                else
                {
                    Rigidbody blade = thing.GetComponentInChildren<Rigidbody>();
                    Grip hold = blade != null ? GripOf(blade) : null;
                    // The gun reference is cleared even when nothing gets held, so it no longer
                    // counts as armed.
                    item = blade; grip = hold; gun = null;
                    held = hold != null && Grab(hand, hold);
                    if (held) { MeasureMelee(); Next(Play.Melee); }
                }
                Lab.Event("give: " + (held ? "took the " + thing.name + " from your hand" : "could not take the " + thing.name));
                if (held) { Spawnables.Notify(Name + " took the " + thing.name); }
            }
            catch (Exception ex) { Lab.Event("give: " + ex.Message); }
        }

        public static void LabOrder()
        {
            Bot asker = null;
            // The first living friendly bot does the asking.
            foreach (var mine in BotManager.All) { if (!mine.enemy && !mine.dead) { asker = mine; break; } }
            if (asker == null || asker.Head == null) { return; }
            Transform what = null;
            float nearest = float.MaxValue;
            foreach (Targets.Target seen in Targets.Hostiles())
            {
                float d = seen.transform != null ? (seen.Point - asker.Head.position).magnitude : float.MaxValue;
                if (d < nearest) { nearest = d; what = seen.transform; }
            }
            // With no hostiles about, another living bot becomes the target.
            if (what == null)
            {
                foreach (var other in BotManager.All)
                {
                    if (!ReferenceEquals(other, asker) && !other.dead) { what = other.rig.transform; break; }
                }
            }
            if (what == null) { Lab.Event("orders: nothing about to send it after"); return; }
            asker.Ordered(what);
            Lab.Event("orders: " + asker.Name + " sent after " + what.name + " (lab)");
        }
    }
}
