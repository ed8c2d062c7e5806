/*
 * Handles a bot's hands, his rescue from the ground, and getting him in and out of vehicles. A
 * downed friendly bot waits for a set time, and either you or a bot of his own side can stand over
 * him to revive him. A rescuer claims the downed bot through the downed bot's rescuedBy field, and
 * StopRescue gives that claim back. RideStep works in three phases each frame: sitting in a seat,
 * walking to a claimed seat (boardingSeat and boardingCar), or looking for a ride at most every
 * half second. The Lab methods place a crate, list seats and force a bot in or out of a seat,
 * logging the outcome through Lab.Event.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ValvaRel.Bots;

public partial class Bot
{
    // ---- the ammunition he had let fall --------------------------------

    private void DropNewMag()
    {
        // Lets the left hand release the spare magazine's grip, then records the magazine with the
        // current time in dropped. newMag is cleared even when it was already null.
        var hand = LeftHand;
        if (newMag != null && newMag.grip != null && hand != null) LetGoOf(newMag.grip, hand);
        if (newMag != null) dropped.Add((newMag, Time.time));
        newMag = null;
    }

    // ---- taking something back out of his hand -------------------------

    /// <summary>
    /// Empties the hand: every grip of the thing it holds lets go of it first,
    /// then the grip that is held, and last the hand itself.
    /// </summary>
    private static void FreeHand(Hand hand)
    {
        // Any failure along the way is logged rather than thrown, so a bad hand state cannot stop
        // the caller's frame.
        try
        {
            var hag = hand != null ? hand.m_CurrentAttachedGO : null;
            if (hag == null) return;
            var root = hag.GetComponentInParent<MarrowEntity>();
            var top = root != null ? root.transform : hag.transform.root;

            // A held body that carries a RigManager is skipped here, so no other grip on a whole
            // rig is forced off this hand. For any other held thing, every grip under its entity
            // root, inactive ones included, lets go of this hand.
            if (top.GetComponent<RigManager>() == null)
                foreach (var g in top.GetComponentsInChildren<Grip>(true)) LetGoOf(g, hand);
            // If letting go of every grip already emptied the hand, there is nothing more to
            // detach.
            if (hand.m_CurrentAttachedGO == null) return;

            var grip = hag.GetComponent<Grip>() ?? hag.GetComponentInParent<Grip>();
            if (grip != null) grip.ForceDetach(hand);
            // DetachObject runs only when the held grip's ForceDetach still left something
            // attached.
            if (hand.m_CurrentAttachedGO != null) hand.DetachObject();
        }
        catch (Exception ex)
        {
            Lab.Event("hand could not be emptied: " + ex.Message);
        }
    }

    private static void LetGoOf(Grip g, Hand hand)
    {
        try
        {
            // Detaches only when this hand is among the grip's attached hands, and any error is
            // swallowed silently.
            if (g != null && hand != null && g.attachedHands != null
                && g.attachedHands.Contains(hand)) g.ForceDetach(hand);
        }
        catch (Exception) { }
    }

    // ---- getting back to his feet, now he has nothing in his hand ------

    /// <summary>How long a man waits in the dust before the game lets him down for real.</summary>
    private float RescueWait => Tuning.F("rescue.wait", 40f);

    /// <summary>
    /// Marks him as down and waiting for somebody to get him up again.
    /// Enemies and puppets are not, nor anyone while rescues are turned off.
    /// </summary>
    private bool DownForRescue()
    {
        // A tuning value below 0.5 counts as rescues being off. Both timers reset, so he starts
        // with no rescuer and with you not yet standing over him.
        if (enemy || Puppet || Tuning.F("rescue", 1f) < 0.5f) return false;
        downedForRescue = true;
        rescuedBy = null;
        youOverSince = -1f;
        return true;
    }

    private bool WaitingForRescue()
    {
        // Returns true while he is still waiting, which includes the frame on which he gets
        // revived. When the wait since diedAt runs past RescueWait (40 s if the tuning gives 40),
        // he is marked no longer waiting and returns false.
        if (!downedForRescue) return false;
        if (Time.time - diedAt > RescueWait)
        {
            downedForRescue = false;
            Lab.Event("rescue: nobody came, gone");
            return false;
        }
        var me = Pelvis();
        var head = Player.Head;
        // youOverSince is -1 while your head is away from his pelvis. For example, if your head
        // stays 1.2 m away from t=50 on, with a reach of 1.6 and a time of 3, he is revived by
        // "you" once the time passes 53.
        if (me == null || head == null
            || ((head.position - me.position).magnitude >= Tuning.F("rescue.you.near", 1.6f)))
            youOverSince = -1f;
        else if (youOverSince < 0f) youOverSince = Time.time;
        else if (Time.time - youOverSince > Tuning.F("rescue.time", 3f)) Revive("you");
        return true;
    }

    private void Revive(string by)
    {
        // Brings him back with part of his health, for example 40 hp for a MaxHp of 100 at 0.4. He
        // is marked down again for 0.3 s starting now, not stood up at once.
        downedForRescue = false;
        dead = false;
        rescuedBy = null;
        hp = MaxHp * Tuning.F("rescue.health", 0.4f);
        hurtAt = Time.time;
        down = true;
        downAt = Time.time;
        downFor = 0.3f;
        Spawnables.Notify("A bot is back on its feet");
        Lab.Event("rescue: got up again by " + by);
    }

    /// <summary>Another bot of his own who has gone down without a rescuer, nearest.</summary>
    private Bot BuddyDown(Vector3 from)
    {
        // best starts at the range limit, so only bots nearer than rescue.range can be picked,
        // measured flat without height.
        Bot near = null;
        var best = Tuning.F("rescue.range", 40f);
        foreach (var b in BotManager.All)
        {
            if (b == this || !b.downedForRescue) continue;
            // A buddy this bot has already claimed stays eligible. One claimed by another rescuer
            // is skipped, as is any bot of the other side.
            if (b.rescuedBy != null && b.rescuedBy != this) continue;
            if (b.enemy != enemy) continue;
            var body = b.Pelvis();
            if (body == null) continue;
            var d = Flat(body.position - from).magnitude;
            if (d < best) { best = d; near = b; }
        }
        return near;
    }

    private bool RescueStep(Transform head, float dt)
    {
        // Any state that rules out rescuing silently drops a claim he holds. A return of false
        // lets the caller's other behaviours run this frame.
        if (enemy || dead || down || surrendered || climbing || Puppet || head == null
            || (mode != Mode.Brain && mode != Mode.Follow && mode != Mode.Wander))
        {
            StopRescue(null);
            return false;
        }
        if (target.transform != null || Reloading) { StopRescue("busy fighting"); return false; }

        // Chooses a new buddy when he has none, or when the current one is no longer waiting
        // because he was revived or timed out. Setting rescuedBy claims that buddy so other
        // rescuers skip him.
        if (rescuing == null || !rescuing.downedForRescue)
        {
            if (rescuing != null) StopRescue(null);
            rescuing = BuddyDown(head.position);
            if (rescuing == null) return false;
            rescuing.rescuedBy = this;
            rescueSince = Time.time;
            kneelSince = -1f;
            nav.Clear();
            Lab.Event("rescue: going to get " + rescuing.Name + " up");
        }

        var at = rescuing.Pelvis();
        // Gives up once the whole attempt, counted from the claim, runs past rescue.most seconds.
        if (at == null || Time.time - rescueSince > Tuning.F("rescue.most", 25f))
        {
            StopRescue("could not get there");
            return false;
        }
        var across = Flat(at.position - head.position).magnitude;
        // Once kneeling has begun, the approach is not resumed even if the distance grows again.
        // He runs when more than 3 m away.
        if (kneelSince < 0f && across > Tuning.F("rescue.reach", 1.1f))
        {
            if (!nav.HasGoal) nav.SetGoal(at.position);
            running = across > 3f;
            // Clearing the goal on arrival, or after three stuck reports, makes the next frame set
            // the goal again from the buddy's current position.
            if (Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 0.9f, dt)
                || nav.StuckCount >= 3) nav.Clear();
            return true;
        }

        nav.Clear();
        walk = Vector2.zero;
        running = false;
        Face(at.position, dt, 180f);
        if (kneelSince < 0f) kneelSince = Time.time;
        // The claim is dropped before Revive, which also clears the buddy's rescuedBy.
        if (Time.time - kneelSince > Tuning.F("rescue.time", 3f))
        {
            var them = rescuing;
            rescuing = null;
            kneelSince = -1f;
            them.Revive(Name);
        }
        return true;
    }

    private void StopRescue(string why)
    {
        // Releases the buddy's rescuedBy only if it still points at this bot. A null reason leaves
        // no log entry.
        if (rescuing == null) return;
        if (rescuing.rescuedBy == this) rescuing.rescuedBy = null;
        if (why != null) Lab.Event("rescue: left off getting " + rescuing.Name + " up (" + why + ")");
        rescuing = null;
        kneelSince = -1f;
    }

    /// <summary>While this man is kneeling beside one down, everyone else sees a man kneeling.</summary>
    private void KneelPose()
    {
        // Acts only in the kneeling phase of a rescue.
        if (rescuing == null || kneelSince < 0f) return;
        var them = rescuing.Pelvis();
        var vr = controls.vrRoot;
        if (them == null || vr == null) return;
        var drop = Tuning.F("rescue.kneel.drop", 1.15f);
        // Lowers the pose below his standing height, by 1.15 m if the tuning gives that.
        pose.height = standingHeight - drop;
        Transform chest = null;
        try { chest = ((Rig)rescuing.rig.physicsRig).m_chest; } catch (Exception) { }
        // Aims the hands 0.1 m above the downed bot's chest, or above his pelvis when the chest
        // cannot be read, in the local space of vrRoot.
        var at = vr.InverseTransformPoint((chest != null ? chest.position : them.position) + Vector3.up * 0.1f);
        // |sin(6t)| repeats every π/6 ≈ 0.52 s, so the hands press down by up to 6 cm about twice
        // a second, 10 cm apart on either side, pitched 90° down.
        var push = Mathf.Abs(Mathf.Sin((Time.time - kneelSince) * 6f)) * 0.06f;
        pose.leftPos  = at + new Vector3(-0.10f, -push, 0f);
        pose.rightPos = at + new Vector3(0.10f, -push, 0f);
        pose.leftRot  = Quaternion.Euler(90f, 0f, 0f);
        pose.rightRot = Quaternion.Euler(90f, 0f, 0f);
    }

    // ---- climbing in ---------------------------------------------------

    /// <summary>Turns his body off against a car's own collision shapes, or back on.</summary>
    private void IgnoreCar(Transform car, bool ignore)
    {
        try
        {
            // Every non-trigger collider of the car, inactive ones included, is paired with every
            // non-trigger collider of his physics rig, so the work grows with the product of the
            // two counts.
            if (car == null || rig.physicsRig == null) return;
            var colliders = car.GetComponentsInChildren<Collider>(true);
            var mine = rig.physicsRig.GetComponentsInChildren<Collider>(true);
            foreach (var a in colliders)
            {
                if (a == null || a.isTrigger) continue;
                foreach (var b in mine)
                    if (b != null && !b.isTrigger) Physics.IgnoreCollision(a, b, ignore);
            }
        }
        catch (Exception e) { Lab.Event("ride: car collisions not " + (ignore ? "ignored" : "back") + ": " + e.Message); }
    }

    /// <summary>Puts a crate of the given barcode on the ground 6 m in front of you.</summary>
    public static void LabSpawnCrate(string barcode)
    {
        var head = Player.Head;
        if (head == null) return;
        // The raycast drops from 3 m above the spot and reaches 10 m down, hits every layer and
        // ignores triggers. On a hit the crate goes 0.5 m above the ground; with no hit it stays
        // at head height.
        var face = Flat(head.forward).normalized;
        var at = head.position + face * 6f;
        if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out var hit, 10f, -1,
                            QueryTriggerInteraction.Ignore))
            at = hit.point + Vector3.up * 0.5f;
        Lab.Event("crate: " + barcode + " put 6 m in front of you");
        // The cross of the flat facing and up points to your left, so the crate is turned sideways
        // to you.
        HelperMethods.SpawnCrate(barcode, at, Quaternion.LookRotation(Vector3.Cross(face, Vector3.up)),
                                 Vector3.one, false, null, null);
    }

    /// <summary>
    /// Lists every vehicle within 30 m of you with its seats, and which of
    /// them somebody is sitting in.
    /// </summary>
    public static void LabSeats()
    {
        // Seats are grouped by their pooled parent's pointer, or by their root when there is no
        // such parent. With no head, nothing is collected and the "no vehicles" line is logged.
        var head = Player.Head;
        var cars = new Dictionary<IntPtr, List<Seat>>();
        var names = new Dictionary<IntPtr, string>();
        foreach (var seat in Object.FindObjectsOfType<Seat>())
        {
            if (seat == null || head == null) continue;
            if ((seat.transform.position - head.position).magnitude > 30f) continue;
            var car = seat.GetComponentInParent<Poolee>();
            var key = car != null ? ((Il2CppObjectBase)car).Pointer : seat.transform.root.Pointer;
            if (!cars.ContainsKey(key))
            {
                cars[key] = new List<Seat>();
                names[key] = car != null ? car.name : seat.transform.root.name;
            }
            cars[key].Add(seat);
        }
        foreach (var kv in cars)
        {
            var who = "";
            foreach (var s in kv.Value) who += s.name + (s.rigManager != null ? " (taken)" : "") + "; ";
            Lab.Event("seats: " + names[kv.Key] + " has " + kv.Value.Count + ": " + who);
        }
        if (cars.Count == 0) Lab.Event("seats: no vehicles near you");
    }

    /// <summary>The nearest seat with nobody in it, within reach.</summary>
    private Seat FreeSeat(float within, bool driverToo)
    {
        // Only active, empty seats strictly closer than the given distance count. Without
        // driverToo, any seat whose name contains "driver" in any case is skipped. With no head,
        // the result is null.
        var head = Head;
        Seat best = null;
        var bestD = within;
        foreach (var s in UnityEngine.Object.FindObjectsOfType<Seat>())
        {
            if (s == null || head == null || s.rigManager != null) continue;
            if (!s.gameObject.activeInHierarchy) continue;
            if (!driverToo && s.name.ToLowerInvariant().Contains("driver")) continue;
            var d = (s.transform.position - head.position).magnitude;
            if (d >= bestD) continue;
            bestD = d;
            best = s;
        }
        return best;
    }

    /// <summary>Puts him into the nearest free seat.</summary>
    public void LabRide()
    {
        // Does nothing but log when the game already has him in a seat.
        if (rig.activeSeat != null)
        {
            Lab.Event("ride: sat in " + rig.activeSeat.name + " already");
            return;
        }
        var seat = FreeSeat(Tuning.F("ride.seek", 15f), true);
        if (seat == null)
        {
            Lab.Event("ride: no free seat near");
            return;
        }
        // A distance of -1 is logged when he has no head.
        var from = Head != null ? (seat.transform.position - Head.position).magnitude : -1f;
        try
        {
            StopPlaying();
            nav.Clear();
            var car = seat.GetComponentInParent<Poolee>();
            // Collisions with the car are turned off before IngressRig places his rig, and riding
            // is only set after the game accepted him.
            ridingCar = car != null ? car.transform : seat.transform.root;
            IgnoreCar(ridingCar, true);
            seat.IngressRig(rig);
            riding = seat;
            var owner = seat.GetComponentInParent<Poolee>();
            Lab.Event("ride: into " + seat.name + " of " + (owner != null ? owner.name : "?")
                + " from " + from.ToString("0.0") + " m off");
        }
        catch (Exception e) { Lab.Event("ride: the way in failed: " + e.Message); }
    }

    /// <summary>
    /// Says which seat he is in, what state the game has his body in, and how
    /// far his hips are from the seat he was put in.
    /// </summary>
    public void LabRideSay(string when)
    {
        // The hip distance is given only when riding was set by this code, not merely when the
        // game has him seated.
        var hips = Pelvis();
        var seat = rig.activeSeat;
        Lab.Event("ride (" + when + "): seat " + (seat != null ? seat.name : "none")
            + ", state " + rig.bodyState
            + (riding != null && hips != null
               ? ", hips " + (hips.position - riding.transform.position).magnitude.ToString("0.00") + " m from the seat" : ""));
    }

    /// <summary>Gets him out of whatever seat he is in.</summary>
    public void LabUnride()
    {
        // Collisions are restored after egress, and riding is cleared even when the way out
        // throws.
        try
        {
            if (rig.activeSeat != null) rig.activeSeat.EgressRig(true);
            IgnoreCar(ridingCar, false);
            ridingCar = null;
            Lab.Event("ride: out");
        }
        catch (System.Exception e) { Lab.Event("ride: the way out failed: " + e.Message); }
        riding = null;
    }

    /// <summary>Whether he has been put into a seat.</summary>
    public bool Riding => riding != null;

    // ---- riding along --------------------------------------------------

    /// <summary>The vehicle a seat belongs to.</summary>
    private static Transform CarOf(Seat seat)
    {
        // Uses the same rule as LabRide and LabSeats, a pooled parent or else the root, so a car
        // reached through different seats compares equal.
        if (seat == null) return null;
        var car = seat.GetComponentInParent<Poolee>();
        return car != null ? car.transform : seat.transform.root;
    }

    /// <summary>Whether you, or a bot that drives, sits in this car.</summary>
    private static bool HasDriver(Transform car)
    {
        // Your seat counts whichever seat it is. A bot counts only when it is driving or is
        // labHost.
        if (car == null) return false;
        var yours = Player.RigManager != null ? Player.RigManager.activeSeat : null;
        if (yours != null && CarOf(yours) == car) return true;
        foreach (var b in BotManager.All)
        {
            var seat = b.rig.activeSeat;
            if (seat == null) continue;
            if (!b.DrivingNow && !b.labHost) continue;
            if (CarOf(seat) == car) return true;
        }
        return false;
    }

    /// <summary>How many bots are on their way into this car.</summary>
    private static int BoardingInto(Transform car)
    {
        // Counts only bots that have both this car and a claimed seat.
        var count = 0;
        foreach (var b in BotManager.All)
            if (b.boardingCar == car && b.boardingSeat != null) count++;
        return count;
    }

    private static float CarSpeed(Transform car)
    {
        // Reads the first Rigidbody under the car. A car without one reads 0 and so counts as
        // standing still.
        var body = car != null ? car.GetComponentInChildren<Rigidbody>() : null;
        return body != null ? body.velocity.magnitude : 0f;
    }

    /// <summary>The nearest seat of the car that nobody sits in and no other bot is heading for.</summary>
    private Seat SeatIn(Transform car)
    {
        // Only active seats are searched, and seats claimed by other boarding bots are skipped.
        // With no head, every distance is 0, so the first free seat wins.
        var head = Head;
        Seat best = null;
        var bestD = float.MaxValue;
        foreach (var s in car.GetComponentsInChildren<Seat>(false))
        {
            if (s == null || s.rigManager != null) continue;
            var taken = false;
            foreach (var b in BotManager.All)
                taken |= b != this && b.boardingSeat == s;
            if (taken) continue;
            var d = head != null ? (s.transform.position - head.position).magnitude : 0f;
            if (d < bestD)
            {
                bestD = d;
                best = s;
            }
        }
        return best;
    }

    private bool FreeToBoard()
    {
        // Any fight, rescue, lesson, race line-up or damaged state keeps him from boarding. A
        // ride.along value of 0.5 or less turns ride-along off.
        if (enemy || dead || down || surrendered || Puppet || climbing || InLesson || raceLineUp
            || rescuing != null || target.transform != null || Reloading) return false;
        if (mode != Mode.Brain && mode != Mode.Follow && mode != Mode.Wander) return false;
        return Tuning.F("ride.along", 1f) > 0.5f;
    }

    /// <summary>
    /// The nearest car driven by you or by a friendly bot that is standing
    /// still enough to get into, and a free seat in it.
    /// </summary>
    private bool FindRide(Transform head, out Transform car, out Seat seat)
    {
        // The candidates are your car plus the car of each friendly bot that drives or is labHost.
        // The same car may appear twice, which is harmless because an equal distance never
        // replaces the best.
        car = null;
        seat = null;
        var best = float.MaxValue;
        var cars = new List<Transform>();
        var yours = Player.RigManager != null ? Player.RigManager.activeSeat : null;
        if (yours != null) cars.Add(CarOf(yours));
        foreach (var b in BotManager.All)
        {
            if (b == this) continue;
            if (!b.DrivingNow && !b.labHost) continue;
            if (b.rig.activeSeat != null && !b.enemy) cars.Add(CarOf(b.rig.activeSeat));
        }
        foreach (var c in cars)
        {
            // A car moving faster than ride.board.speed is passed over.
            if (c == null || CarSpeed(c) > Tuning.F("ride.board.speed", 1.5f)) continue;
            var withYou = yours != null && CarOf(yours) == c;
            var across = Flat(c.position - head.position).magnitude;
            // Reach is 30 m to your car and 15 m to a bot's car. A nearer car with no free seat is
            // skipped, so a farther one with a seat can win.
            if (across > (withYou ? Tuning.F("ride.you.range", 30f) : Tuning.F("ride.bot.range", 15f))) continue;
            if (across >= best) continue;
            var free = SeatIn(c);
            if (free == null) continue;
            best = across;
            car = c;
            seat = free;
        }
        return car != null;
    }

    private void GetOut(string why)
    {
        // Egress failure is logged, but collisions, riding state and the no-driver timer are reset
        // either way.
        Lab.Event("ride: getting out (" + why + ")");
        try
        {
            if (rig.activeSeat != null) rig.activeSeat.EgressRig(true);
        }
        catch (Exception e) { Lab.Event("ride: the way out failed: " + e.Message); }
        IgnoreCar(ridingCar, false);
        IgnoreGunCar(ridingCar, false);
        riding = null;
        ridingCar = null;
        noDriverSince = -1f;
        Pull(false);
    }

    /// <summary>
    /// Sits still while riding and gets out once nobody drives; otherwise walks
    /// to a free seat of a car you or a friendly bot is driving and climbs in.
    /// </summary>
    private bool RideStep(Transform head, float dt)
    {
        // Once a lesson is over and he sits nowhere, collisions with the lesson car are turned
        // back on.
        if (lessonCar != null && rig.activeSeat == null && !InLesson)
        {
            IgnoreCar(lessonCar, false);
            lessonCar = null;
        }
        if (head == null || dead || down) return false;

        if (riding != null)
        {
            // If the game has taken him out of the seat by itself, the ride state is cleaned up
            // and the frame is handed back.
            if (rig.activeSeat == null)
            {
                IgnoreCar(ridingCar, false);
                IgnoreGunCar(ridingCar, false);
                riding = null;
                ridingCar = null;
                return false;
            }
            walk = Vector2.zero;
            running = false;
            // Sways his head about ±50°, offset by born so riders do not turn in step.
            headYaw = Mathf.Sin(Time.time * 0.4f + born) * 50f;
            RideShoot(head, dt);
            // He leaves after ride.out.after seconds with nobody at the wheel, but only once the
            // car moves under 2 m/s.
            if (HasDriver(ridingCar)) noDriverSince = -1f;
            else if (noDriverSince < 0f) noDriverSince = Time.time;
            else if (Time.time - noDriverSince > Tuning.F("ride.out.after", 1.2f) && CarSpeed(ridingCar) < 2f)
                GetOut("nobody at the wheel");
            return true;
        }

        if (boardingSeat != null)
        {
            // Staying on the way allows 1 m/s more than starting did, so a car that creeps
            // slightly does not call it off.
            var still = boardingSeat.rigManager == null && HasDriver(boardingCar)
                        && CarSpeed(boardingCar) < Tuning.F("ride.board.speed", 1.5f) + 1f;
            if (!still || !FreeToBoard() || Time.time - boardingSince > Tuning.F("ride.board.most", 20f))
            {
                Lab.Event("ride: not getting in after all ("
                    + (!still ? "the seat or the car went" : !FreeToBoard() ? "something else came up" : "too long") + ")");
                boardingSeat = null;
                boardingCar = null;
                return false;
            }
            var across = Flat(boardingSeat.transform.position - head.position).magnitude;
            // Walks to the seat until within ride.in, running when over 4 m away.
            if (across > Tuning.F("ride.in", 2.5f))
            {
                nav.SetGoal(boardingSeat.transform.position);
                running = across > 4f;
                if (Travel(running ? MotionLibrary.RunPush : MotionLibrary.WalkPush, 1.5f, dt)
                    || nav.StuckCount >= 3) nav.Clear();
                return true;
            }
            nav.Clear();
            walk = Vector2.zero;
            try
            {
                if (gun == null) StopPlaying();
                ridingCar = boardingCar;
                IgnoreCar(ridingCar, true);
                IgnoreGunCar(ridingCar, true);
                // Collisions with the car and his gun are turned off before IngressRig. If entry
                // throws, they are turned back on.
                boardingSeat.IngressRig(rig);
                riding = boardingSeat;
                noDriverSince = -1f;
                Lab.Event("ride: got in (" + boardingSeat.name + ")"
                    + (gun != null ? ", its " + gun.name + " in hand" : ", nothing in hand"));
            }
            catch (Exception e)
            {
                IgnoreCar(ridingCar, false);
                IgnoreGunCar(ridingCar, false);
                ridingCar = null;
                Lab.Event("ride: could not get in: " + e.Message);
            }
            // The boarding claim ends whether he got in or not.
            boardingSeat = null;
            boardingCar = null;
            return true;
        }

        // The search runs at most every 0.5 s. Returning true means RideStep took over this frame.
        if (Time.time < boardLookAt) return false;
        boardLookAt = Time.time + 0.5f;
        if (!FreeToBoard() || !FindRide(head, out var car, out var seat)) return false;
        boardingCar = car;
        boardingSeat = seat;
        boardingSince = Time.time;
        nav.Clear();
        var withYou = Player.RigManager != null && Player.RigManager.activeSeat != null
                      && CarOf(Player.RigManager.activeSeat) == car;
        Lab.Event("ride: going to get in with " + (withYou ? "you" : "a bot driving") + " (" + seat.name + ")");
        return true;
    }

    /// <summary>Whether a driver who just took the wheel should still wait for bots climbing in.</summary>
    private bool WaitForRiders(Seat seat)
    {
        // A driver waits only within ride.wait seconds of taking the wheel, and only while some
        // bot is still heading for this car.
        if (Time.time - driveTookAt > Tuning.F("ride.wait", 8f)) return false;
        return BoardingInto(CarOf(seat)) > 0;
    }
}
