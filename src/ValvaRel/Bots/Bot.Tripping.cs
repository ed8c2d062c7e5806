using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using BoneLib;

namespace ValvaRel.Bots;

/// <summary>One clone's brain.</summary>
public partial class Bot
{
    public void Bumped(PlayerDamageReceiver.BodyPart part, Collision c)
    {
        // A clone that is dead, already down, rising or a puppet ignores bumps, so one fall cannot
        // start another.
        if (dead || down || rising || c == null || Puppet) return;
        if (part == PlayerDamageReceiver.BodyPart.RLeg || part == PlayerDamageReceiver.BodyPart.LLeg
         || part == PlayerDamageReceiver.BodyPart.RFoot || part == PlayerDamageReceiver.BodyPart.LFoot) return;
        // No tripping while bumps are suppressed, while a gun is being spawned, or for 1.5 s after
        // one was asked for.
        if (Time.time < Bots.Clone.SuppressUntil || spawningGun || Time.time - spawnAskedAt < 1.5f) return;
        if (InLesson) return;
        var body = c.rigidbody;
        if (body == null || body.isKinematic) return;
        var who = body.GetComponentInParent<RigManager>();
        if (who == rig) return;
        if (who != null && BotRig.IsBot(who)) return;
        // a thing we just let go of bumps wherever we left it: ours
        if (item != null && (Playing || Time.time - playAt < 2f))
        {
            var mine = item.GetComponentInParent<MarrowEntity>();
            if (body == item || (mine != null && body.transform.IsChildOf(mine.transform))) return;
        }
        if (leftVehicle != null && Time.time - leftVehicleAt < 5f && body.transform.IsChildOf(leftVehicle)) return;
        // our own gear does not bump us
        foreach (var h in new[] { LeftHand, RightHand })
        {
            var g = h != null ? h.m_CurrentAttachedGO : null;
            // A hand attached to the clone's own rig root is not skipped here, so grabbing its own
            // body does not hide bumps.
            if (g != null && body.transform.IsChildOf(g.transform.root) && g.transform.root != rig.transform) return;
        }
        // A loose object with no rig only counts if it is itself moving at least lying.speed.
        if (who == null && body.velocity.magnitude < Tuning.F("lying.speed", 1.5f)) return;

        float speed = c.relativeVelocity.magnitude;
        float force = c.impulse.magnitude;
        // This relies on the enum's order: every part declared at or after RUpperLeg counts as a
        // leg. Reordering BodyPart would change which hits use the lighter leg threshold.
        bool leg = part >= PlayerDamageReceiver.BodyPart.RUpperLeg;   // up or down, left or right
        bool arm = part == PlayerDamageReceiver.BodyPart.LUpperArm || part == PlayerDamageReceiver.BodyPart.RUpperArm;
        float hh = Mathf.Clamp(pose.height / 1.70f, 0.5f, 2f);
        // The impulse needed scales with the square of the clone's height against 1.70 m, never
        // below half. At 1.70 m the need is 30 Ns, or 18 Ns on a leg and 24 Ns on an upper arm. At
        // 0.85 m, hh is 0.5 and hh² is 0.25, which the floor lifts to 0.5, giving 15 Ns.
        float need = Tuning.F("trip.impulse", 30f) * Mathf.Max(0.5f, hh * hh) * (leg ? Tuning.F("trip.legs", 0.6f) : arm ? 0.8f : 1f);
        // Near misses above 40% of the need are logged too, at most once every half second, so the
        // lab can see how close a bump came.
        if (force > need * 0.4f && speed > 1.5f && Time.time - bumpSaidAt > 0.5f)
        {
            bumpSaidAt = Time.time;
            Lab.Event($"trip: bumped on {part} by {body.name}, {force:0} Ns at {speed:0.0} m/s (down at {need:0})");
        }
        // A bump has to be both fast enough and hard enough; either one alone does not trip.
        if (speed < Tuning.F("trip.speed", 2.2f) || force < need) return;
        // something standing still, bigger than a toy, rolling us over
        if (body.velocity.magnitude < Tuning.F("trip.speed", 2.2f) * 0.7f && who == null) return;
        // The strength runs from 0 at the need to 1 at three times it. With a need of 30, an
        // impulse of 60 Ns gives 0.5. The direction is the reverse of the relative velocity.
        Trip(Mathf.InverseLerp(need, need * 3f, force), -c.relativeVelocity, $"hit on {part} by {body.name}");
    }

    /// <summary>A hit that came in over the air: decided by how hard than by where, because a bullet
    /// says where it landed too late and never goes through a joint.</summary>
    private void TripByHit(float damage, PlayerDamageReceiver.BodyPart part, Attack attack, bool bullet = false)
    {
        // MaxHp is floored at 0.01 so a zero never divides. For example, 30 damage against 100 HP
        // gives 0.3. That does not pass the strict 0.3 test, so it does not knock the clone over.
        float frac = damage / Mathf.Max(0.01f, MaxHp);
        bool leg = part >= PlayerDamageReceiver.BodyPart.RUpperLeg;
        Vector3 from = attack != null ? attack.direction : Vector3.zero;
        // a bullet has its own attack type; read it so, not by where it lands
        try { bullet |= attack != null && attack.attackType.ToString().IndexOf("Pierc", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch (Exception) { }
        if (bullet)
        {
            if (frac > Tuning.F("trip.bullet", 0.65f)) { Trip(frac, from, "a hard hit"); return; }
            // A bullet that is not hard enough can still take out a leg, but only by chance.
            if (leg && UnityEngine.Random.value < Tuning.F("trip.bullet.leg", 0.25f)) Trip(0.3f + frac * 0.5f, from, "shot in the leg");
            return;
        }
        if (frac > Tuning.F("trip.damage", 0.3f)) { Trip(frac, from, "a hard hit"); return; }
        // Leg hits below 6% of health never trip.
        if (leg && frac > 0.06f && UnityEngine.Random.value < Tuning.F("trip.leg.chance", 0.6f))
            Trip(0.3f + frac, from, "hit in the leg");
    }

    /// <summary>The player pulled at something the clone was holding: yanked like that, it goes over.
    /// Held things move under the hand, so the hand's own speed reads as the drag, less what the
    /// clone is doing.</summary>
    private void TripByPull()
    {
        if (down || rising || dead) return;
        foreach (var h in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
        {
            var g = h != null ? h.m_CurrentAttachedGO : null;
            if (g == null || h.rb == null || !g.transform.IsChildOf(rig.transform)) continue;
            var pr = Pelvis();
            // Half of the pelvis's flat velocity is removed, so the clone walking away from the
            // hand is not read as a pull.
            var drag = h.rb.velocity - (pr != null ? Flat(pr.velocity) * 0.5f : Vector3.zero);
            if (drag.magnitude > Tuning.F("trip.pull", 2.4f))
            {
                // The strength starts at 0 at 2.4 m/s and reaches 1 at 6 m/s. These numbers are
                // fixed even if trip.pull is tuned.
                Trip(Mathf.InverseLerp(2.4f, 6f, drag.magnitude), drag, "you pulled it over");
                return;
            }
        }
    }

    /// <summary>Slow what is flying: every part of the body is capped at most, and upward at half of it.
    /// Zero means still: the spin is halved too.</summary>
    private void Calm(float most)
    {
        // The list of bodies is rebuilt when it is empty or its first entry has been destroyed.
        if (bodyParts == null || bodyParts.Length == 0 || bodyParts[0] == null)
            bodyParts = rig.physicsRig != null ? rig.physicsRig.GetComponentsInChildren<Rigidbody>() : null;
        if (bodyParts == null) return;
        foreach (var b in bodyParts)
        {
            if (b == null || b.isKinematic) continue;
            var v = b.velocity;
            // The upward speed is capped first and the total after, so the total cap always wins.
            // With most = 2, a velocity of (0, 3, 0) becomes (0, 1, 0).
            if (v.y > most * 0.5f) v.y = most * 0.5f;
            if (v.magnitude > most) v = v.normalized * most;
            b.velocity = v;
            if (most <= 0f) b.angularVelocity *= 0.5f;
        }
    }

    // Knocked over, its body takes over: for a blow the brain had no say in.
    private void Limp(bool on)
    {
        var p = rig.physicsRig;
        if (p == null) return;
        // The joints are shut down only when trip.limp is above 0.5. The limp flag records this,
        // so getting up turns the rig back on only when it was really shut.
        bool shut = Tuning.F("trip.limp", 1f) > 0.5f;
        if (on)
        {
            if (shut) { p.ShutdownRig(); limp = true; }   // the joints stop resisting: the whole body goes limp
            p.RagdollRig();
            return;
        }
        if (limp) p.TurnOnRig();                           // the body goes back to standing
        limp = false;
        p.UnRagdollRig();
    }

    /// <summary>Knocked down by something else: a ragdoll put on the clone from outside.</summary>
    private bool RagdolledByOthers()
    {
        var p = rig.physicsRig;
        // Only a ragdoll that none of the clone's own states explain counts: not dead, climbing, a
        // puppet, in ball locomotion, seated or controlled.
        return p != null && !dead && !climbing && !Puppet && !p.ballLocoEnabled
            && rig.activeSeat == null && rig.bodyState != RigManager.BodyState.CONTROLLED;
    }

    /// <summary>Down and getting up. True while it is nothing else's turn: on the ground, waking,
    /// or standing tall again.</summary>
    private bool DownStep(float dt)
    {
        if (!down && !rising)
        {
            TripByPull();
            // down is checked again because TripByPull may already have knocked the clone down
            // this frame.
            if (!down && RagdolledByOthers())
            {
                try { Limp(true); } catch (Exception) { }
                down = true; downAt = Time.time;
                // A knock from outside keeps the clone down for the longest time, trip.most,
                // rather than a time scaled by the blow.
                downFor = Tuning.F("trip.most", 4.5f);
                walk = Vector2.zero; stick = Vector2.zero;
                Lab.Event("trip: ragdolled by something else: limp till it lies still");
            }
            if (!down) return false;
        }

        walk = Vector2.zero; stick = Vector2.zero; running = false;
        jump = otherA = false;
        var head = Head;
        if (down)
        {
            var pr = Pelvis();
            bool still = pr == null || pr.velocity.magnitude < 1.2f;
            bool held = false;
            foreach (var hand in new[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand })
            {
                var g = hand != null ? hand.m_CurrentAttachedGO : null;
                held |= g != null && g.transform.IsChildOf(rig.transform);
            }
            // a minimum time down, then lying still; a body the player is holding stays down
            // up to 6s longer.
            if (Time.time - downAt < downFor || !still || (held && Time.time - downAt < downFor + 6f)) return true;
            if (limp)
            {
                // A limp body is turned back on first, then held still for a beat before it stands.
                if (wakeAt < 0f) { try { rig.physicsRig.TurnOnRig(); } catch (Exception) { } wakeAt = Time.time; Calm(0f); return true; }
                if (Time.time - wakeAt < Tuning.F("trip.wake", 0.35f)) { Calm(0f); return true; }    // then frozen for a beat
            }
            // This is reset so that the next fall waits for its own wake again.
            wakeAt = -1f;
            // Getting up: the body comes out of the ragdoll.
            try { Limp(false); } catch (Exception e) { Lab.Event("trip: could not get up: " + e.Message); }
            down = false; rising = true; riseAt = Time.time;
            // The clone faces the way it lay, head from pelvis, but only when the two are more
            // than 25 cm apart flat. Otherwise that direction means nothing.
            if (head != null && pr != null && Flat(head.position - pr.position).magnitude > 0.25f)
                bodyYaw = Recorder.Yaw(Flat(head.position - pr.position));
            droveHas = false; droveHeadHas = false; portalHeadHas = false; fallHas = false;
            // The landing reaction is held off for 2.5 s, so pushing up does not read as a
            // landing.
            noLandUntil = Time.time + 2.5f;
            nav.Clear(); steer = Vector3.zero;
            Lab.Event("trip: getting up");
            Call("up");
            return true;
        }

        // Rising: the same pose machinery as standing, but the eyes start near the floor and the
        // hands sweep away from the body before pushing up.
        float rise = Tuning.F("trip.rise", 1.7f);
        // The progress of getting up, from 0 to 1 over trip.rise seconds. With the 1.7 s default,
        // 0.85 s in gives 0.5.
        float ind = Mathf.Clamp01((Time.time - riseAt) / rise);

        // While it still lies, slow the body down so it stays flat till it starts to rise.
        if (Time.time - riseAt < Tuning.F("trip.calm", 0.9f)) Calm(Tuning.F("trip.calm.speed", 2.5f));

        // How tall the head ended up the last time the body stood, and the target fades in
        float standing = StandingEyes();
        // Use 97% of the last measured standing eye height when one above 0.30 m is known,
        // otherwise standingHeight.
        float tall = standing > 0.30f ? standing * 0.97f : standingHeight;
        float h = tall / 1.70f;

        // The eyes start low and fade up to full height. They begin to rise only once progress
        // passes 0.15.
        float appear = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 1f, ind));
        float legEyes = Mathf.Lerp(tall * Tuning.F("trip.low", 0.38f), tall, appear);
        // seated stays at 1 until progress reaches 0.35 and is 0 after 0.85: the hands push off
        // the floor, then fall away.
        float seated = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.85f, ind));

        var p = Standing(Time.time - born, Mathf.Lerp(35f, 0f, appear), 0f, 0f);
        p.height = legEyes;
        // While seated, the palms sit 0.62·h below the eyes but never lower than 0.08·h off the
        // floor. As the clone stands they drop to 0.78·h below the eyes.
        float palm = Mathf.Lerp(legEyes - 0.78f * h, Mathf.Max(0.08f * h, legEyes - 0.62f * h), seated);
        p.leftPos = new Vector3(-0.24f * h, palm, Mathf.Lerp(0.06f, 0.34f, seated) * h);
        p.rightPos = new Vector3(0.24f * h, palm, Mathf.Lerp(0.06f, 0.34f, seated) * h);
        p.leftRot = Quaternion.Euler(Mathf.Lerp(65f, 80f, seated), 10f, 0f);
        p.rightRot = Quaternion.Euler(Mathf.Lerp(65f, 80f, seated), -10f, 0f);
        pose = p;
        curl = Mathf.Lerp(0.25f, 0.05f, seated);

        // On finishing, this returns false in the same frame, so normal control takes over without
        // a gap.
        if (ind >= 1f) { rising = false; upAt = Time.time; Lab.Event("trip: up"); return false; }
        return true;
    }

    /// <summary>The lab: knock the clone down as if something heavy had hit it, so the
    /// ragdoll, the falling and the getting up can be tested with nothing else around.</summary>
    public void LabTrip(float hard) => Trip(hard, Quaternion.Euler(0f, bodyYaw, 0f) * Vector3.back, "the lab");

    /// <summary>Every joint the held gun puts in the clone's way, written down in full.</summary>
    public void LabJoints()
    {
        var h = RightHand; if (h == null || item == null) { Lab.Event("joints: no gun in hand"); return; }
        var gun = GunWeight.RootOf(item);
        var seen = new List<ConfigurableJoint>();
        foreach (var j in rig.physicsRig.GetComponentsInChildren<ConfigurableJoint>(true)) seen.Add(j);
        foreach (var j in gun.GetComponentsInChildren<ConfigurableJoint>(true)) seen.Add(j);
        var hand = h.rb;
        foreach (var j in seen)
        {
            if (j == null) continue;
            var a = j.GetComponent<Rigidbody>();
            var b = j.connectedBody;
            // Only joints touching the gun are logged; the rig's own joints are gathered only to
            // find the ones that connect to it.
            bool mine = (a != null && a.transform.IsChildOf(gun)) || (b != null && b.transform.IsChildOf(gun));
            bool isHand = (a == hand) || (b == hand) || j.transform.IsChildOf(h.transform);
            if (!mine) continue;
            Lab.Event($"joint on {j.name} to {(b != null ? b.name : "world")}{(isHand ? " (the hand)" : "")}: move {j.xMotion}/{j.yMotion}/{j.zMotion}, turn {j.angularXMotion}/{j.angularYMotion}/{j.angularZMotion}, drive mode {j.rotationDriveMode}, slerp {j.slerpDrive.positionSpring:0}/{j.slerpDrive.positionDamper:0} max {j.slerpDrive.maximumForce:0}, angX {j.angularXDrive.positionSpring:0}/{j.angularXDrive.positionDamper:0}, proj {j.projectionMode}, enabled {j.enableCollision}");
        }
        Lab.Event($"joints: {seen.Count} looked at, hand body {(hand != null ? hand.name : "none")}");
    }

    /// <summary>The guns the clone is holding, right hand first. A thing with its own motion means
    /// the gun inside it, found whether the hand caught on the barrel or on a piece of the gun itself.</summary>
    public IEnumerable<Gun> GunsInHand()
    {
        var got = new List<Gun>();
        foreach (var h in new[] { RightHand, LeftHand })
        {
            try
            {
                var g = h != null ? h.m_CurrentAttachedGO : null;
                var gun = g != null ? g.GetComponentInParent<Gun>() : null;
                // When the grabbed piece has no Gun above it, the gun is searched for anywhere
                // under its entity.
                if (gun == null && g != null)
                {
                    var e = g.GetComponentInParent<MarrowEntity>();
                    gun = e != null ? e.GetComponentInChildren<Gun>() : null;
                }
                if (gun != null) got.Add(gun);
            }
            catch (Exception) { }
        }
        return got;
    }

    /// <summary>When the last shot was fired.</summary>
    public static float LastShotAt = -10f;


    /// <summary>Hold a gun the way a recording held one whose trigger hand the recording knows: every
    /// frame that sat where this gun sits relative to that hand is a way to hold it, picked from,
    /// crossed over between. False when there is nothing to do it with, so the aiming holds and
    /// behaviours do their own grips.</summary>
    private bool HoldFromRecording(Vector3 point, Transform head, bool aimed)
    {
        if (Tuning.F("hold.recorded", 1f) < 0.5f || !lockSet || gun == null || item == null
            || gun.triggerGrip == null || gun.firePointTransform == null) return false;
        var grip = GripBook.ThingOf(gun.triggerGrip);
        var headset = controls.headset;
        if (grip == null || headset == null) return false;
        var key = GripBook.KeyOf(grip);
        // The recording is split into aimed and carried frames only when the grip's key changes,
        // not every frame.
        if (key != recKey)
        {
            // A new kind of gun: sort the recording into ways to aim and ways to carry, once, here.
            recKey = key; recFrames = HoldLibrary.For(key);
            recAimed.Clear(); recCarried.Clear();
            if (recFrames != null)
            {
                var along = Quaternion.Inverse(grip.rotation) * gun.firePointTransform.forward;
                // A frame counts as aimed when its barrel, seen from the head, lies within
                // hold.recorded.aimed degrees of straight ahead.
                for (int i = 0; i < recFrames.Count; i++)
                    (Vector3.Angle(recFrames[i].thingInHead.rotation * along, Vector3.forward)
                        < Tuning.F("hold.recorded.aimed", 20f) ? recAimed : recCarried).Add(i);
            }
            recCursor = UnityEngine.Random.Range(0f, 1000f);
        }
        var pool = aimed ? recAimed : recCarried;
        // With fewer than 10 frames of the wanted kind, the clone falls back to its other grips.
        if (recFrames == null || pool.Count < 10) return false;
        if (aimed != recWasAimed)
        {
            // Going between carrying and shooting turns the hand, so both the way held and the way it
            // moved have to be picked again rather than sliding.
            recWasAimed = aimed;
            recCursor = UnityEngine.Random.Range(0f, pool.Count);
        }
        // The cursor walks the pool at 15 frames per second and wraps. The 0 to 1000 start
        // above is wrapped into range here.
        recCursor = (recCursor + Time.deltaTime * 15f) % pool.Count;
        var row = recFrames[pool[(int)recCursor]];
        var givenHand = Pose.Of(headset) * row.thingInHead;
        // The gun is the hand's business: its own place in the hand is recorded too, not left to grab.
        var handInGun = Pose.Of(grip).Inverse() * Pose.Of(item.transform);
        var firePointInFrame = Pose.Of(grip).Inverse() * Pose.Of(gun.firePointTransform);
        var triggerInFrame = (Pose.Of(grip).Inverse() * Pose.Of(gun.triggerGrip.transform)).position;
        if (aimed)
        {
            // Swing the whole thing about the trigger till the barrel points where the clone wants: the
            // hand is what comes round with it, the body stays still, and the trigger is never held on a
            // guess. This is what keeps the muzzle on a man running past, instead of the muzzle dropping
            // to wherever the trigger hand happens to hold.
            var c = givenHand.position + givenHand.rotation * triggerInFrame;
            var muzzle = givenHand.position + givenHand.rotation * firePointInFrame.position;
            var swing = Quaternion.FromToRotation(givenHand.rotation * (firePointInFrame.rotation * Vector3.forward),
                (point - muzzle).normalized);
            // The hand is rotated about the trigger point, so the trigger stays put while the
            // barrel turns onto the point.
            givenHand = new Pose(c + swing * (givenHand.position - c), swing * givenHand.rotation);
        }
        var wanted = givenHand * handInGun;
        // Never snap: a recording held it still, a man moves it, and from 20 metres a snap is a flinch.
        if (Time.time - aimedSince > 0.3f) aimedWantSet = false;
        aimedSince = Time.time;
        // At 90 frames per second with the default rate of 9, each frame moves about a tenth of
        // the way to the target.
        float ease = Mathf.Clamp01(Time.deltaTime * Tuning.F("hold.recorded.ease", 9f));
        aimedWant = aimedWantSet ? Pose.Lerp(aimedWant, wanted, ease)
                                 : Pose.Lerp(Pose.Of(item.transform), wanted, 0.15f);
        aimedWantSet = true;
        var vrRoot = controls.vrRoot;
        var flatTurn = Quaternion.Euler(0f, bodyYaw, 0f);
        // The controller pose that would put the gun at aimedWant.
        var held = aimedWant * gunInController.Inverse();
        handOverride = true;
        learnedHoldAt = Time.time;
        holdAimedNow = aimed;
        handAt = vrRoot.InverseTransformPoint(held.position);
        handTurn = Quaternion.Inverse(flatTurn) * held.rotation;
        // Stand near full height to hold it.
        playHeight = standingHeight * 0.985f;
        // The left hand goes on the gun the way that recording held it, when it did: pinned to the
        // gun, which wanders within the handful of centimetres a recording of the same grip had,
        // where a hand chosen at random put somewhere else entirely never made sense.
        if (supportHeld && step == Step.Ready)
        {
            // This uses the recording's own second hand when it had one, otherwise the learned
            // left grip on the gun. With neither, the pose is left unset and not used.
            var leftHand = row.two && leftOnGunSet
                ? Pose.Of(grip) * row.leftInThing * leftHandOnController.Inverse()
                : leftOnGunSet ? aimedWant * leftOnGun : default;
            if (leftOnGunSet)
            {
                leftOverride = true;
                leftAt = vrRoot.InverseTransformPoint(leftHand.position);
                leftTurn = Quaternion.Inverse(flatTurn) * leftHand.rotation;
            }
        }
        var toP = aimed ? Quaternion.Inverse(flatTurn) * (point - head.position) : new Vector3(0, -0.15f, 1f);
        // The flat distance is floored at 0.1 m so that a point straight above or below gives a
        // finite pitch. When carrying, the fixed (0, −0.15, 1) looks about 8.5° down.
        playPitch = Mathf.Clamp(-Mathf.Atan2(toP.y, Mathf.Max(new Vector2(toP.x, toP.z).magnitude, 0.1f)) * Mathf.Rad2Deg, -50f, 60f);
        playYaw = Mathf.Clamp(Mathf.Atan2(toP.x, toP.z) * Mathf.Rad2Deg, -50f, 50f);
        return true;
    }

    private static float pointSince = -1f;
    private static float pointedAt = -100f;
    private static int pointFrame = -1;
    private static int youFrame = -1;
    #region PartnerCover
    // The cover spots taken, by the henchman holding each.
    private static readonly Dictionary<Bot, Vector3> coverTaken = new();
    /// <summary>Spawn spots recently used, with when.</summary>
    private static readonly List<(Vector3 at, float when)> recentSpawns = new();
    /// <summary>Angles to try, nearest first.</summary>
    private static readonly float[] feelAngles = { 0f, 15f, -15f, 30f, -30f, 50f, -50f, 75f, -75f };
    private static readonly Dictionary<nint, KeyValuePair<Vector3, float>> driveSpots = new();
    #endregion
    #region Guns
    private static readonly string[] meleeWords = {
        "knife", "dagger", "sword", "katana", "machete", "cleaver", "axe", "hatchet", "bat",
        "crowbar", "hammer", "sledge", "pipe", "wrench", "shovel", "spear", "club", "baton", "mace",
        "pickaxe", "kunai", "blade", "pan", "bottle", "golf", "hook", "shiv", "chainsaw"
    };
    private static readonly string[] SpawnGuns = {
        "c1534c5a-fcfc-4f43-8fb0-d29531393131",
        "c1534c5a-bcb7-4f02-a4f5-da9550333530",
        "c1534c5a-2a4f-481f-8542-cc9545646572",
        "c1534c5a-d00c-4aa8-adfd-3495534d474d",
        "c1534c5a-8d03-42de-93c7-f595534d4755",
        "c1534c5a-4c47-428d-b5a5-b05747756e56",
        "c1534c5a-40e5-40e0-8139-194347756e55",
        "c1534c5a-a6b5-4177-beb8-04d947756e41",
        "c1534c5a-9112-49e5-b022-9c955269666c",
        "c1534c5a-c061-4c5c-a5e2-3d955269666c"
    };
    // Guns somebody has decided to pick up, by the claimant and when.
    private static readonly Dictionary<nint, (Bot bot, float at)> claims = new();
    private static readonly HashSet<nint> magless = new();
    private static readonly Dictionary<nint, float> wontLoad = new();
    #endregion
    #region Zombie
    private static float zombieDamage = 25f;
    #endregion
    #region Reload
    /// <summary>One blow: the clip it was in, how hard it landed, and the hand that was swinging.</summary>
    private class Strike { public Frame[] clip; public float peak; public bool right; }
    private static readonly Dictionary<Frame[], List<Strike>> strikesOf = new();
    #endregion
    #region Reload
    /// <summary>Magazines that hit the floor loose, with when.</summary>
    private static readonly List<(Magazine mag, float at)> dropped = new();
    #endregion
    #region Persistence
    public static float FuriousUntil = -10f;
    private static float teamsAt = -10f;
    #endregion

    /// <summary>A place and a turn, put together like transforms.</summary>
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;
        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public static Pose Of(Transform t) => new Pose(t.position, t.rotation);
        /// <summary>
        /// Composing works like parenting: b is expressed in a's frame, so a * b differs from b *
        /// a.
        /// </summary>
        public static Pose operator *(Pose a, Pose b) => new Pose(a.position + a.rotation * b.position, a.rotation * b.rotation);
        /// <summary>
        /// The inverse is such that p * p.Inverse() is the identity pose.
        /// </summary>
        public Pose Inverse() { var turn = Quaternion.Inverse(rotation); return new Pose(turn * -position, turn); }
        public static Pose Lerp(Pose a, Pose b, float k) => new Pose(Vector3.Lerp(a.position, b.position, k), Quaternion.Slerp(a.rotation, b.rotation, k));
        public static readonly Pose identity = new Pose(Vector3.zero, Quaternion.identity);
    }

    public enum Goal { Idle, Fight, Retreat, TakeCover, ArmUp, Investigate, Explore, Follow, Guard, Play, Practice, Brawl }
    public enum Mode { Stand, Follow, Wander, Gunplay, Brain, Fists, Clone, Exact, Copy, Replay }
    enum Sight { Open, Thing, High, Bot, New, You, Tall, Drive }            // where the eyes are looking, and why

    enum Hold { Aimed, Low, Reload }                                        // how the firing hand holds the thing

    enum Step { OneHand, Reach, Settle, Ready }        // lifting a gun with both hands

    enum Reload { None, Eject, Fetch, Insert, Rack }   // the whole reload of a gun with an internal magazine and a grip action

    enum CoverPhase { None, Going, Hidden, Peeking }

    struct Eased { public Vector3 from; public Quaternion turnFrom; public float at, turnAt; public bool turning, moving; }

    enum Act                                           // what the body is doing, for the clips to match
    {
        Idle, Stroll, Jog, Sprint, Climb,
        Play, Shoot, Visit, Explore, Use, Tinker, Go, Sit
    }

    enum Fid { None, Hand, Scratch, Neck, Stretch, Hips, Shake, Down, Behind }

    enum Play
    {
        None,
        GoTo, Reach, Hold, WindUp, Throw, Drop, Shoot, Tinker, Melee, Shove, Carry,
        Catch   // holding its hands out for something tossed at it
    }

    enum Then { Throw, TossToYou, Drop, ToPartner }
}
