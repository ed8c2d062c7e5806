using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots;

// ---- playing with things, the gun in its hand, and the lab's calls for them ----------------
public partial class Bot
{
    // The throwing hand in rig space, its height under standing height: held, drawn back, and
    // through, overarm for a throw and underarm for a lob; with the tilt of the hand at each.
    private static readonly Vector3[] overArm = { new Vector3(0.2f, -0.45f, 0.35f), new Vector3(0.3f, 0.05f, -0.2f), new Vector3(0.2f, -0.2f, 0.55f) };
    private static readonly Vector3[] underArm = { new Vector3(0.2f, -0.45f, 0.35f), new Vector3(0.22f, -0.85f, -0.15f), new Vector3(0.2f, -0.35f, 0.5f) };
    private static readonly float[] overTilt = { -10f, -60f, 30f };
    private static readonly float[] underTilt = { -10f, 50f, -30f };

    /// <summary>
    /// One frame of play: going to the thing, reaching for it and taking it, holding it a
    /// moment, winding up and throwing it or putting it down, and the plays that have steps of
    /// their own (shooting, trying a thing out, a weapon, a shove, a carry, a catch). False once
    /// the play has ended.
    /// </summary>
    private bool PlayStep(Transform you, Transform head, float dt)
    {
        if (head == null) return GiveUp("it has no head");
        float since = Time.time - playAt;
        switch (play)
        {
            case Play.GoTo:
            {
                if (item == null || grip == null || !item.gameObject.activeInHierarchy) return EndPlay();
                if (grip.HasAttachedHands()) return GiveUp("somebody else has it");
                if (since > 20f || nav.StuckCount >= 3) return GiveUp("could not get to it");
                Vector3 at = item.worldCenterOfMass;
                // A thing that rolls on is followed.
                if (!nav.HasGoal || Flat(nav.Goal - at).magnitude > 1f) nav.SetGoal(at);
                float near = Tuning.F("play.reach.from", 0.55f);
                float far = Flat(at - Feet).magnitude;
                running = far > 6f;
                if (far > near && !Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, near, dt)) return true;
                nav.Clear();
                walk = Vector2.zero;
                running = false;
                // The pick-up is chosen again for another grip, or when the last choice is stale.
                if (pickFor != grip.Pointer || Time.time - pickChosenAt > 5f) ChoosePickUp();
                Next(Play.Reach);
                return true;
            }
            case Play.Reach:
            {
                Hand hand = RightHand;
                if (item == null || grip == null || hand == null) return EndPlay();
                if (grip.HasAttachedHands()) return GiveUp("somebody else has it");
                walk = Vector2.zero;
                leftOverride = false;
                playYaw = 0f;
                Vector3 at = grip.transform.position;
                Face(at, dt, 240f);
                // The way you pick things up, when there is a recording of it; else a plain reach.
                float takes = pickClip != null ? pickTakeAt : Tuning.F("play.reach.time", 0.7f);
                if (pickClip != null) ReachOfTheirs(at, since);
                else Reach(at, since / takes);
                float gap = (hand.transform.position - at).magnitude;
                // Taken once the hand is on it, or near it when the reach is done.
                if ((gap < 0.15f || (since >= takes && gap < Tuning.F("play.reach.grab", 0.4f))) && Grab(hand, grip))
                {
                    Took(you, head);
                    return Playing;
                }
                if (since > takes + 2f) return GiveUp("could not get hold of it, " + gap.ToString("0.00") + " m off");
                return true;
            }
            case Play.Hold:
            {
                if (item == null || !Holding()) return EndPlay();
                if (OthersHoldIt())
                {
                    Release();
                    Lab.Event("play: you took the " + item.name + " from it");
                    return EndPlay();
                }
                walk = Vector2.zero;
                ThrowArm(0, 0, 0f);
                // Caught: it turns to find the one it plays with.
                Transform other = catchWith != null ? catchWith.Head : null;
                if (other != null) { Face(other.position, dt, 200f); playPitch = LookPitch(other, head); }
                if (since < holdFor) return true;
                // A game of catch: begun with whoever is free, or the ball thrown back.
                if (catchNext || catchWith != null)
                {
                    bool fresh = catchNext;
                    catchNext = false;
                    if (!fresh && catchThrowsLeft <= 0) EndCatch("that was the last throw");
                    else if (StartCatchThrow(head, fresh ? CatchPartner(head) : catchWith, fresh)) return true;
                    else if (fresh) Lab.Event("catch: nobody to throw to (" + CatchWhyNot(head) + ")");
                    else EndCatch("the other one is gone");
                    then = Then.Drop;
                }
                // A spare gun is always handed over.
                if (forceToss) { forceToss = false; then = Then.TossToYou; }
                if (then == Then.TossToYou && you != null) throwDir = Flat(you.position - head.position).normalized;
                else if (then == Then.Throw) throwDir = PickThrowTarget(head);
                else { then = Then.Drop; Next(Play.Drop); return true; }
                Next(Play.WindUp);
                return true;
            }
            case Play.WindUp:
            {
                if (!Holding()) return EndPlay();
                walk = Vector2.zero;
                Face(head.position + throwDir, dt, 300f);
                float windUp = Tuning.F("play.windup", 0.45f);
                ThrowArm(0, 1, Mathf.SmoothStep(0f, 1f, since / windUp));
                // It throws once it faces the way, or in any case after two seconds.
                bool facing = Mathf.Abs(Mathf.DeltaAngle(bodyYaw, Recorder.Yaw(throwDir))) < 20f;
                if (since >= windUp && (facing || since > 2f))
                {
                    released = false;
                    Next(Play.Throw);
                }
                return true;
            }
            case Play.Throw:
            {
                walk = Vector2.zero;
                Face(head.position + throwDir, dt, 300f);
                float k = Mathf.Clamp01(since / Tuning.F("play.throw.swing", 0.18f));
                ThrowArm(1, 2, k);
                // Let go half way through the swing, where the arm goes fastest.
                if (!released && k >= 0.5f)
                {
                    released = true;
                    if (then == Then.TossToYou && item != null) Lab.Event("play: tossed the " + item.name + " to you");
                    Let(true, you);
                }
                // The arm follows through before the play is over.
                return since < 0.4f || PlayDone();
            }
            case Play.Drop:
            {
                walk = Vector2.zero;
                leftOverride = false;
                playYaw = 0f;
                float lay = Tuning.F("play.drop.time", 0.8f);
                // Bent down to put it down in front of it.
                if (Holding() && since < lay)
                {
                    Reach(Feet + Quaternion.Euler(0f, bodyYaw, 0f) * new Vector3(0.15f, 0.35f, 0.45f), since / lay);
                    return true;
                }
                if (item != null) Lab.Event("play: put the " + item.name + " down");
                return PlayDone();
            }
            case Play.Shoot: Shoot(you, head, dt); break;
            case Play.Tinker: TinkerStep(you, head, dt); break;
            case Play.Melee: MeleeStep(you, head, dt); break;
            case Play.Shove: ShoveStep(head, dt); break;
            case Play.Carry: CarryStep(you, head, dt); break;
            case Play.Catch: CatchStep(head, dt); break;
            default: return false;
        }
        // Each of these ends the play itself when it is over.
        return Playing;
    }

    /// <summary>Got hold of what it went for: one to bring is carried to you, a gun is shot with,
    /// a weapon swung, a thing to try tried; anything else is held a moment, then thrown to the
    /// one it plays catch with, thrown, tossed to you or put down.</summary>
    private void Took(Transform you, Transform head)
    {
        // Brought to you, or thrown about in a game of catch, even a gun is only a thing.
        if (bringNext || catchNext) { gun = null; support = null; }
        if (bringNext) { bringNext = false; offerSince = -1f; Next(Play.Carry); return; }
        if (gun != null) { StartShooting(); return; }
        if (meleeWanted) { MeasureMelee(); Next(Play.Melee); return; }
        if (tinkering) { StartTrials(); return; }
        Lab.Event("play: picked up the " + item.name);
        holdFor = Random(Tuning.F("play.hold.least", 1f), Tuning.F("play.hold.most", 3f));
        bool near = you != null && Flat(you.position - head.position).magnitude < Tuning.F("play.toss.far", 8f);
        float roll = UnityEngine.Random.value;
        then = near && roll < Tuning.F("play.toss", 0.35f) ? Then.TossToYou
            : roll < Tuning.F("play.throw", 0.7f) ? Then.Throw : Then.Drop;
        Next(Play.Hold);
    }

    /// <summary>The throwing hand k of the way between two of its places (0 held, 1 drawn back,
    /// 2 through), overarm for a throw and underarm for anything lobbed.</summary>
    private void ThrowArm(int from, int to, float k)
    {
        bool over = then == Then.Throw;
        Vector3[] at = over ? overArm : underArm;
        float[] tilt = over ? overTilt : underTilt;
        handOverride = true;
        leftOverride = false;
        playHeight = standingHeight;
        playPitch = 15f;
        playYaw = 0f;
        handAt = new Vector3(0f, standingHeight, 0f) + Vector3.Lerp(at[from], at[to], k);
        handTurn = Quaternion.Euler(Mathf.Lerp(tilt[from], tilt[to], k), -15f, 0f);
    }

    /// <summary>The play is over with the thing out of its hand. It stays what the bot was busy
    /// with for a moment, so it is not taken for something else striking it. Always false.</summary>
    private bool PlayDone()
    {
        Rigidbody was = item;
        EndPlay();
        item = was;
        playAt = Time.time;
        return false;
    }

    /// <summary>Gives up on what it went for, saying why; what it meant to do with it, a bring or
    /// a game of catch, ends with it. Always false.</summary>
    private bool GiveUp(string why)
    {
        Lab.Event("play: gave up on the " + (item != null ? item.name : "thing") + " (" + why + ")");
        bringNext = catchNext = false;
        if (catchWith != null) EndCatch(why);
        return EndPlay();
    }

    /// <summary>
    /// Gunplay: with a gun in its hand it shoots at practice targets and whatever it is set
    /// against; without one it draws the one it carries, or goes for the nearest it can have,
    /// looked for every few seconds.
    /// </summary>
    private void Gunplay(Transform you, Transform head, float dt)
    {
        if (Playing)
        {
            PlayStep(you, head, dt);
            return;
        }
        walk = Vector2.zero;
        Watch(you, head, dt, 60f);
        // A gun asked for is on its way.
        if (spawningGun) return;
        if (HasStowed)
        {
            if (!Draw()) DropStowed();
            return;
        }
        if (Time.time < noGunUntil || GetAGun()) return;
        noGunUntil = Time.time + Tuning.F("gunplay.look", 3f);
        if (Time.time - noGunSaidAt > 30f)
        {
            noGunSaidAt = Time.time;
            Lab.Event("gunplay: no gun to be had near");
        }
    }

    /// <summary>
    /// Drives the way you drove on this level (Lessons.Road), from the point of it nearest
    /// the bot on to its end; a vehicle of its own is set down on the way, facing along it.
    /// False with no such way, none of it left ahead, or no drive to be had.
    /// </summary>
    private bool DriveTheirWay()
    {
        Driving.Model road = Lessons.Road();
        if (road == null) return false;
        List<Vector3> way = road.road;
        Vector3 at = Feet;
        int from = 0;
        for (int i = 1; i < way.Count; i++)
            if (Flat(way[i] - at).sqrMagnitude < Flat(way[from] - at).sqrMagnitude) from = i;
        // Too near its end to be worth driving.
        if (from > way.Count - 4) return false;
        driveFacing = Flat(way[from + 2] - way[from]).normalized;
        if (!DriveTo(way[way.Count - 1], "the way you drove"))
        {
            driveFacing = Vector3.zero;
            return false;
        }
        driveRoute = way;
        driveRouteSpeed = road.roadSpeed;
        driveRouteAt = from;
        driveTrail = false;
        // Set after DriveTo, whose lesson start clears it.
        placeAt = way[from];
        placeAtSet = true;
        return true;
    }

    /// <summary>
    /// Aims with the gun as it sits in the controller (measured by LockGunInHand): the
    /// controller, held where this body aims from, is turned so the barrel lies on the point,
    /// and a miss that stays is worked off slowly. False when there is nothing to aim with or
    /// the point is out of its arc, so the built hold takes over.
    /// </summary>
    private bool AimLocked(Vector3 point, Transform head)
    {
        Transform muzzle = gun != null ? gun.firePointTransform : null;
        Transform vrRoot = controls.vrRoot;
        if (muzzle == null || gun.triggerGrip == null || item == null || vrRoot == null || head == null) return false;
        Vector3 dir = point - muzzle.position;
        if (dir.sqrMagnitude < 0.0001f || Mathf.Abs(Mathf.DeltaAngle(bodyYaw, Recorder.Yaw(dir))) > Tuning.F("aim.locked.arc", 75f)) return false;
        // The fix belongs to one gun.
        if (aimLockGun != gun.Pointer)
        {
            aimLockGun = gun.Pointer;
            aimLockFix = Quaternion.identity;
        }
        Quaternion bodyTurn = Quaternion.Euler(0f, bodyYaw, 0f);
        // The fix is kept in the body's frame, so it turns with the body.
        Quaternion gunTurn = bodyTurn * aimLockFix * Quaternion.Inverse(bodyTurn) * GunTurnAlong(dir);
        Vector3 from = LongGun ? Tuning.V("aim.rifle", new Vector3(0.12f, -0.33f, 0.3f)) : Tuning.V("aim.pistol", new Vector3(0.06f, -0.32f, 0.36f));
        from.y += standingHeight;
        Pose held = new Pose(vrRoot.TransformPoint(from), gunTurn * Quaternion.Inverse(gunInController.rotation));
        // Where the gun is wanted, so the front hand follows it.
        gunWant = held * gunInController;
        gunWantSet = true;
        handOverride = true;
        handAt = vrRoot.InverseTransformPoint(held.position);
        handTurn = Quaternion.Inverse(bodyTurn) * held.rotation;
        float off = Vector3.Angle(muzzle.forward, dir);
        // What the barrel still misses by, once the gun is steady and the kick is over.
        if (GunSteady() && Time.time - firedAt > Tuning.F("hold.fix.afterShot", 0.4f))
        {
            Quaternion miss = Quaternion.Inverse(bodyTurn) * Quaternion.FromToRotation(muzzle.forward, dir.normalized) * bodyTurn;
            aimLockFix = Quaternion.Slerp(Quaternion.identity, miss, Mathf.Clamp01(Time.deltaTime * Tuning.F("aim.locked.rate", 1.5f))) * aimLockFix;
            // A fix run past its limit is thrown away whole.
            if (Quaternion.Angle(Quaternion.identity, aimLockFix) > Tuning.F("aim.locked.most", 25f)) aimLockFix = Quaternion.identity;
        }
        if (Time.time - aimLockSaidAt > 15f)
        {
            aimLockSaidAt = Time.time;
            Lab.Event("aim: locked in its hand, barrel " + off.ToString("0.0") + " deg off the point, fix "
                + Quaternion.Angle(Quaternion.identity, aimLockFix).ToString("0.0") + " deg");
        }
        playHeight = standingHeight * 0.985f;
        Vector3 toPoint = Quaternion.Inverse(bodyTurn) * (point - head.position);
        playPitch = Mathf.Clamp(-Mathf.Atan2(toPoint.y, Mathf.Max(new Vector2(toPoint.x, toPoint.z).magnitude, 0.1f)) * Mathf.Rad2Deg, -50f, 60f);
        playYaw = Mathf.Clamp(Mathf.Atan2(toPoint.x, toPoint.z) * Mathf.Rad2Deg, -50f, 50f);
        return true;
    }

    /// <summary>A shot from anywhere. Its own gun's shot is counted against the burst and the
    /// target, the trigger is known to work when the pull alone fired it, and the round is
    /// judged.</summary>
    public void OnAnyGunFired(Gun g)
    {
        if (Puppet || !Holds(g)) return;
        firedAt = Time.time;
        LabShots++;
        burstRoundsLeft--;
        if (target.transform != null) shotsAtTarget++;
        // Not fired by hand, or forced, in this same step: the game's own trigger fired it.
        if (trigger > 0.5f && firedByHandAt < Time.time && forcedAt < Time.time) triggerWorks = true;
        NoteShot();
        ZombieShot();
    }

    /// <summary>The physics step of the gun in its hand: the one-hand hold is metered, and an
    /// automatic whose pull the game does not answer is fired by hand at its own rate while
    /// the trigger is held and the burst lasts, so a fast gun's rounds are not held to the
    /// frames.</summary>
    public void GunFixed(float dt)
    {
        if (gun == null || play != Play.Shoot || Reloading || !Holding()) return;
        OneHandMeter();
        if (triggerWorks || trigger <= 0.5f || gun.fireMode != Gun.FireMode.AUTOMATIC || burstRoundsLeft <= 0) return;
        // The game is given its own chance at the pull first; a round falls due within this step.
        if (Time.time - triggerSince < 0.05f || Time.time + dt - firedAt < 1f / Mathf.Max(1f, gun.roundsPerSecond) || Empty()) return;
        try
        {
            firedByHandAt = Time.time;
            if (!gun.isCharged) gun.Charge();
            gun.Fire();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Every tenth of a second (GunWeight.Sweep): where the held gun sits in the controller
    /// that carries it, measured once it has settled in the hand, with the hand's joint on it
    /// locked so it stays there; and where the off hand's controller sits on the gun, once it
    /// has settled on the front grip. A gun that has slipped is measured again.
    /// </summary>
    public void LockGunInHand()
    {
        Hand hand = RightHand;
        BaseController ctl = controls.rightController;
        if (gun == null || item == null || hand == null || ctl == null || !Holding())
        {
            lockSet = leftOnGunSet = false;
            lockGun = IntPtr.Zero;
            return;
        }
        // A new gun starts from its take.
        if (lockGun != gun.Pointer)
        {
            lockGun = gun.Pointer;
            lockSince = Time.time;
            lockSet = leftOnGunSet = false;
            heldWrongSince = -1f;
        }
        Pose inController = Pose.Of(ctl.transform).Inverse() * Pose.Of(item.transform);
        if (!lockSet)
        {
            if (Time.time - lockSince < Tuning.F("lock.after", 0.5f) || !GunSteady()) return;
            gunInController = inController;
            lockSet = true;
            bool fast = LockJoint(hand);
            if (Time.time - lockSaidAt > 5f)
            {
                lockSaidAt = Time.time;
                Lab.Event("gun: the " + gun.name + " kept fast in its hand, " + (inController.position.magnitude * 100f).ToString("0")
                    + " cm from the controller" + (fast ? "" : " (no joint of its hand on it to lock)"));
            }
        }
        else
        {
            // Steady but well off its place for a second: it has slipped in the hand.
            bool off = Quaternion.Angle(inController.rotation, gunInController.rotation) > Tuning.F("lock.slip", 25f)
                || (inController.position - gunInController.position).magnitude > 0.08f;
            if (!off || !GunSteady()) heldWrongSince = -1f;
            else if (heldWrongSince < 0f) heldWrongSince = Time.time;
            else if (Time.time - heldWrongSince > 1f)
            {
                Lab.Event("gun: the " + gun.name + " slipped in its hand, measured again");
                lockSet = false;
                lockSince = Time.time;
                heldWrongSince = -1f;
            }
        }
        var lc = controls.leftController;
        Hand left = LeftHand;
        if (!supportHeld || lc == null || left == null) leftOnGunSet = false;
        else if (!leftOnGunSet && step == Step.Ready)
        {
            // With the hand's own place on that controller, for a recorded two-hand hold.
            leftOnGun = Pose.Of(item.transform).Inverse() * Pose.Of(lc.transform);
            leftHandOnController = Pose.Of(lc.transform).Inverse() * Pose.Of(left.transform);
            leftOnGunSet = true;
        }
    }

    /// <summary>The joint between the hand and the gun, found the way LabJoints finds it, with
    /// its turning locked; false when there is none.</summary>
    private bool LockJoint(Hand hand)
    {
        Transform gunRoot = GunWeight.RootOf(item);
        foreach (Component side in new Component[] { hand, gunRoot })
            foreach (ConfigurableJoint j in side.GetComponentsInChildren<ConfigurableJoint>(true))
            {
                if (j == null) continue;
                Rigidbody a = j.GetComponent<Rigidbody>(), b = j.connectedBody;
                bool toHand = (a != null && a == hand.rb) || (b != null && b == hand.rb);
                bool toGun = (a != null && a.transform.IsChildOf(gunRoot)) || (b != null && b.transform.IsChildOf(gunRoot));
                if (!toHand || !toGun) continue;
                if (j.Pointer != lockedJoint)
                {
                    j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Locked;
                    lockedJoint = j.Pointer;
                }
                return true;
            }
        return false;
    }

    /// <summary>"wave N": waves N times now, unless its hands are busy.</summary>
    public void LabWave(int n)
    {
        WaveNow(n);
        Lab.Event(Time.time < waveUntil ? "wave: " + n + " times" : "wave: its hands are busy");
    }

    /// <summary>"sprint": off at a run to somewhere 15 to 35 m away, wandering, with its legs
    /// traced for the lab on the way.</summary>
    public void LabSprint()
    {
        StopPlaying();
        if (mode != Mode.Wander) SetMode(Mode.Wander);
        runTraceUntil = Time.time + Tuning.F("sprint.trace", 15f);
        if (!Begin(Act.Sprint, BoneLib.Player.Head, Feet))
        {
            Lab.Event("sprint: nowhere to run to");
            return;
        }
        lastAct = Act.Sprint;
        Lab.Event("sprint: off at a run, " + Flat(nav.Goal - Feet).magnitude.ToString("0") + " m");
    }

    /// <summary>"toss": a gun of that barcode spawned in its hand, held a moment and tossed to
    /// you.</summary>
    public void LabToss(string barcode)
    {
        StopPlaying();
        tossNext = true;
        if (SpawnGun(barcode)) return;
        tossNext = false;
        Lab.Event("toss: could not spawn " + barcode);
    }

    /// <summary>A gun for a battle: one of SpawnGuns that this game's warehouse has, at random;
    /// null with none.</summary>
    public static string RandomGun()
    {
        var warehouse = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance;
        if (warehouse is null) return null;
        var have = new List<string>();
        foreach (string barcode in SpawnGuns)
            if (warehouse.HasCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode))) have.Add(barcode);
        return have.Count > 0 ? have[UnityEngine.Random.Range(0, have.Count)] : null;
    }

    /// <summary>A rig's legs in a line, as RunTrace gives them: the traversal state, the top
    /// speed and the most now, its own speed, the crouch, and whether it is jumping.</summary>
    public static string LegsOf(RigManager r)
    {
        RemapRig legs = r != null ? r.remapHeptaRig : null;
        if (legs == null) return "no legs";
        return "legs " + legs.travState + ", top " + legs.maxVelocity.ToString("0.0")
            + ", most now " + legs.currentMaxVelocity.ToString("0.0")
            + ", its own " + legs._currentVelocity.magnitude.ToString("0.0") + " m/s"
            + ", crouch " + legs._crouchTarget.ToString("0.00")
            + (legs._jumping ? ", jumping" : "");
    }
}
