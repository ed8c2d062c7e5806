using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// A bot's handling of its gun: finding and taking one, holding it with
    /// both hands, and playing a recorded reload.
    /// </summary>
    public partial class Bot
    {
        /// <summary>
        /// Brings the left hand onto the front grip in steps: wait with one hand
        /// until the gun steadies, reach for the grip (switching to a nearer one
        /// when there is one) and take it, let it settle, then keep holding,
        /// reaching again if it slips. Three missed grabs, or three seconds of
        /// reaching, give the front grip up.
        /// </summary>
        private void HoldSupportLearned()
        {
            var den  = LeftHand;
            if (support == null || den == null) return;
            supportHeld = den.m_CurrentAttachedGO != null
                && support.attachedHands != null
                && support.attachedHands.Contains(den);
            // Time spent in the current step; every step change restarts it.
            float age = Time.time - stepAt;
            switch (step)
            {
                // OneHand waits for the gun to steady in the trigger hand, or at
                // most hold.onehand.most seconds, before the reach begins.
                case Step.OneHand:
                    leftOverride = false;
                    // The first 0.6 s are always waited out, even for a gun that is already
                    // steady.
                    if (age > 0.6f)
                    {
                        if (GunSteady() || age > Tuning.F("hold.onehand.most", 1.4f))
                            NextStep(Step.Reach);
                    }
                    break;
                case Step.Reach:
                {
                    if (supportHeld) { NextStep(Step.Settle); break; }
                    // Once the trigger hand is locked and the reach has had its
                    // time, the left hand's target is nudged toward the grip,
                    // never more than 0.35 m.
                    if (lockSet && age > Tuning.F("hold.reach.time", 0.7f)
                        && controls.leftController != null
                        && !supportHeld)
                    {
                        Vector3 toGrip = HandOnGrip(support, den).position - den.transform.position;
                        // The fix grows by at most 6 × deltaTime of the remaining gap per frame
                        // (all of it once deltaTime reaches 1/6 s), and its total length is
                        // clamped to 0.35 m.
                        reachFix = Vector3.ClampMagnitude(
                            reachFix + toGrip * Mathf.Clamp01(Time.deltaTime * 6f), 0.35f);
                    }

                    // the front hand lets go of whatever else it holds first
                    if (den.m_CurrentAttachedGO != null && !Reloading && !supportHeld) FreeHand(den);

                    float gap = (den.transform.position - HandOnGrip(support, den).position).magnitude;
                    // A nearer grip is only looked for after 0.8 s, and only while the hand is not
                    // already within grabbing distance of the current one.
                    if (age > 0.8f && gap >= Tuning.F("learned.grab", 0.12f))
                    {
                        // a different grip may be much nearer than the learned one
                        var near = NearestGripTo(den);
                        if (near != null && near != support)
                        {
                            float ngap = (den.transform.position - HandOnGrip(near, den).position).magnitude;
                            if (ngap < gap)
                            {
                                Lab.Event("front hand: nearer to " + near.name + " (" + ngap.ToString("0.00")
                                    + " m) than " + support.name + " (" + gap.ToString("0.00") + " m)");
                                // The switch does not restart the step, so the reach's age and
                                // tries carry over to the new grip.
                                support = near; gap = ngap;
                            }
                        }
                    }

                    if (age > 0.5f)
                    {
                        // After 1.5 s of reaching the grab distance widens by 0.06 m, to 0.18 m at
                        // the default, and grabs are at least 0.4 s apart.
                        if (gap < (Tuning.F("learned.grab", 0.12f)
                            + (age > 1.5f ? 0.06f : 0f))
                            && Time.time - supportTriedAt > 0.4f)
                        {
                            supportTriedAt = Time.time;
                            supportHeld = Grab(den, support);
                            Lab.Event((supportHeld ? "front hand on " : "front hand missed ")
                                + support.name + " (learned hold, gap " + gap.ToString("0.00") + " m"
                                + (supportHeld ? "" : ", hand holds "
                                    + (den.m_CurrentAttachedGO != null ? den.m_CurrentAttachedGO.name : "nothing")
                                    + ", grip held by " + (support.attachedHands != null ? support.attachedHands.Count : -1) + " hands, "
                                    + support.GetIl2CppType().Name) + ")");
                            if (supportHeld) { NextStep(Step.Settle); }
                            else if (++supportTries >= 3) { support = null; leftOverride = false; NextStep(Step.Ready); }
                            break;
                        }
                    }
                    // This limit counts from the start of the reach, including any time spent in
                    // earlier tries.
                    if (age > 3f)
                    {
                        Lab.Event("front hand gave up (learned hold, gap " + gap.ToString("0.00") + " m)");
                        support = null; leftOverride = false; NextStep(Step.Ready);
                    }
                    break;
                }
                case Step.Settle:   // a moment for the fingers to settle around the grip
                    // If the grip slips while settling, the reach starts again with its timers
                    // reset.
                    if (!supportHeld) { NextStep(Step.Reach); break; }
                    if (age > 0.4f) NextStep(Step.Ready);
                    break;
                // Ready and later: keep the hold, reaching again if the hand lost it.
                default:
                    if (!supportHeld) NextStep(Step.Reach);
                    break;
            }
        }

        private bool StartLearnedReload()
        {
            // A learned.reload setting below 0.5 turns recorded reloads off, and the caller gets
            // false.
            if (gun == null || Tuning.F("learned.reload", 1f) < 0.5f)
            {
                return false;
            }
            learnedReload = GunMoves.ReloadFor(GunKey, LongGun);
            learnedInsertTried = false;
            var den = LeftHand;
            if (learnedReload != null && den != null && den.m_CurrentAttachedGO != null && !supportHeld)
            {
                // A left hand already on the front grip is left alone; any other thing it holds is
                // let go, so it is free for the new magazine.
                FreeHand(den);   // nothing holds a magazine between reloads
            }
            if (learnedReload != null)
            {
                Lab.Event("reload the player's way (" + learnedReload.end.ToString("0.0") + " s)");
            }
            return learnedReload != null;
        }

        private void LearnedReloadStep(Transform head)
        {
            // A reload the player showed, played as one: the hands follow its
            // frames, and the thing itself happens as timing says it should:
            // the mag leaves when eject comes, seats when insert comes, and the
            // reload ends when the file does.
            var rl = learnedReload;
            var socket = gun.ammoSocket;
            var den = LeftHand;
            // Time since the reload began is scaled by learned.reload.speed, so 2 means the
            // recording plays twice as fast; every timing below (eject, grab, insert, rack, end)
            // is compared against this scaled t.
            float t = (Time.time - reloadAt) * Tuning.F("learned.reload.speed", 1f);
            var fr = rl.frames;
            // The index stops at fr.Count - 2 so that B is always the frame after A; with frames
            // at 0, 0.5 and 1.0 s and t = 0.7, A is the 0.5 s frame and B the 1.0 s frame, and seg
            // is 0.4.
            int si = 0;
            while (si < fr.Count - 2 && fr[si + 1].t <= t) si++;
            var A = fr[si];
            var B = fr[Mathf.Min(si + 1, fr.Count - 1)];
            // Two frames with the same time would divide by zero, so seg falls back to 0 and A's
            // pose is used as it stands.
            float seg = B.t > A.t ? Mathf.Clamp01((t - A.t) / (B.t - A.t)) : 0f;
            // Each pose is blended between the two recorded frames either side of now.
            var hp = GunMoves.U(A.head, Pose.identity);
            var hb = GunMoves.U(B.head, Pose.identity);
            var rp = GunMoves.U(A.right, Pose.identity);
            var rb = GunMoves.U(B.right, Pose.identity);
            var lp = GunMoves.U(A.left, Pose.identity);
            var lb = GunMoves.U(B.left, Pose.identity);
            var headRot = Pose.Lerp(hp, hb, seg).rotation;
            var head_ = headRot.eulerAngles;
            playPitch = Mathf.DeltaAngle(0f, head_.x);
            playYaw = Mathf.DeltaAngle(0f, head_.y);
            // The play height sits just under the standing height, and the recorded hand positions
            // are offsets from a pivot at that height, so the hands move with the bot's head
            // rather than with the recording's room.
            playHeight = standingHeight * 0.985f;
            var pivot = new Vector3(0f, playHeight, 0f);   // the recorded hands ride the head
            handOverride = true; handAt = pivot + Pose.Lerp(rp, rb, seg).position; handTurn = Pose.Lerp(rp, rb, seg).rotation;
            leftOverride = true; leftAt = pivot + Pose.Lerp(lp, lb, seg).position; leftTurn = Pose.Lerp(lp, lb, seg).rotation;

            // The hand poses are set before this check, so even the frame that ends the reload
            // here has written its overrides once.
            if (socket == null) // gun gone
            {
                learnedReload = null; FinishReload(true); return;
            }

            // the magazine leaves the gun when the file says so
            if (!ejected && t >= rl.eject)
            {
                // Set before the eject is tried, so a throwing or failed eject is never tried
                // again in this reload.
                ejected = true;
                try
                {
                    if (gun.HasMagazine())
                    {
                        // The old magazine is read before the eject, since the plug no longer
                        // leads to it afterwards; it is put on the dropped list with the time it
                        // left.
                        var oldMag = socket._magazinePlug != null ? socket._magazinePlug.magazine : null;
                        socket.EjectMagazine();
                        if (oldMag != null) dropped.Add((oldMag, Time.time));
                    }
                }
                catch (Exception) { }
            }
            // the new mag is asked for at the left hand and taken hold of
            float gat = rl.grab >= 0f ? rl.grab : Mathf.Max(0.3f, rl.insert - 0.8f);
            // The magazine is spawned 0.25 s before the grab moment, so it has time to appear at
            // the left hand.
            if (!magAsked && t >= gat - 0.25f && den != null)
            { magAsked = true; reload = Reload.Fetch;
                SpawnMag(den.transform.position, den.transform.rotation);
            }
            // The spawned magazine is only looked for after 0.15 s from the request,
            // then again on every step until it is found.
            if (newMag == null && magAsked && Time.time - magAskedAt > 0.15f) newMag = SpawnedMag();
            // The left hand only takes the new magazine while it holds nothing and the gun is
            // empty, so a seated magazine is never grabbed again.
            if (newMag != null && newMag.grip != null && den != null
                && den.m_CurrentAttachedGO == null && !gun.HasMagazine() && t >= gat - 0.1f)
            { Grab(den, newMag.grip); }
            // ... and seated: a plug brought close slides in; if it will not,
            // the fit is forced.
            if (newMag != null && !gun.HasMagazine() && t >= rl.insert && newMag.magazinePlug != null)
            {
                reload = Reload.Insert;
                float d = (newMag.magazinePlug.transform.position
                    - socket.transform.position).magnitude;
                try
                {
                    // InsertPlug once when the plug is close; ForceInSocket once
                    // the insert moment is well past.
                    if (d < 0.15f && !learnedInsertTried)
                    {
                        learnedInsertTried = true;
                        newMag.magazinePlug.InsertPlug(socket);
                    }
                    else if (t > rl.insert + 0.12f) newMag.magazinePlug.ForceInSocket(socket);
                }
                catch (Exception) { }
            }
            // the front hand lets go of the magazine as soon as it is seated
            if (newMag != null && gun.HasMagazine() && den != null)
            {
                LetGoOf(newMag.grip, den);
                newMag = null;
            }
            // the slide is taken just before the rack moment ...
            if (rl.rack >= 0f && gun.HasMagazine()
                && gun.cartridgeState != Gun.CartridgeStates.SPENT && den != null)
            {
                reload = Reload.Rack;
                if (slide == null) slide = SlideGrip(gun);
                // The slide is only taken in the 0.3 s before the rack moment, and only by an
                // empty hand within 0.15 m of it.
                if (slide != null && !slideHeld
                    && t >= rl.rack - 0.3f && t < rl.rack)
                {
                    float d = (den.transform.position - slide.transform.position).magnitude;
                    if (d < 0.15f && den.m_CurrentAttachedGO == null)
                        slideHeld = Grab(den, slide);
                }
            }
            // ... and let go just after it; a gun still not charged is charged.
            if (slideHeld && t >= rl.rack + 0.1f) { LetGoOf(slide, den); slideHeld = false; }
            // A gun still not charged 0.15 s after the rack is charged directly, at
            // most once every 0.6 s.
            if (rl.rack >= 0f && t >= rl.rack + 0.15f && gun.HasMagazine()
                && gun.cartridgeState != Gun.CartridgeStates.SPENT && !slideHeld
                && Time.time - chargedAt > 0.6f)
            {
                chargedAt = Time.time;
                TryCharge();
            }
            if (t >= rl.end)
            {
                // Cleared first, so this step is not played again even if something below throws.
                learnedReload = null;
                // one last forced seat if the magazine is still out
                if (!gun.HasMagazine() && newMag != null && newMag.magazinePlug != null)
                {
                    try { newMag.magazinePlug.ForceInSocket(socket); } catch (Exception) { }
                }
                DropNewMag();
                if (gun.HasMagazine() && gun.cartridgeState != Gun.CartridgeStates.SPENT)
                    TryCharge();
                // The reload counts as failed when the gun still has no magazine at the end of the
                // recording.
                FinishReload(!gun.HasMagazine());
            }
        }

        /// <summary>
        /// The nearest usable free gun within the seek radius, not far below
        /// or above the feet; far comes back as its distance.
        /// </summary>
        private Gun NearestGun(out float far)
        {
            // The seek radius shrinks to each better candidate's distance, so far ends as the
            // nearest gun's distance, or the full radius when none is found.
            far = Tuning.F("gun.seek", 30f);
            Gun best = null;
            Vector3 feet = Feet;
            // A gun has several colliders on one body; each body is looked at once, keyed by its
            // native pointer.
            var tried = new HashSet<IntPtr>();
            foreach (Collider col in Physics.OverlapSphere(feet + Vector3.up * 0.5f, far,
                         -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col != null ? col.attachedRigidbody : null;
                if (rb == null || !tried.Add(rb.Pointer))
                {
                    continue;
                }
                if (rb.GetComponentInParent<RigManager>() != null)
                {
                    continue; // someone is carrying it
                }
                Gun candidate = rb.GetComponentInParent<Gun>();
                if (candidate == null)
                {
                    MarrowEntity marrow = rb.GetComponentInParent<MarrowEntity>();
                    // A collider on a part that has no Gun above it is traced through its entity
                    // to a Gun below that.
                    candidate = marrow != null ? marrow.GetComponentInChildren<Gun>() : null;
                }
                if (!Usable(candidate))
                {
                    continue;
                }
                float rise = rb.worldCenterOfMass.y - feet.y;
                float d = (rb.worldCenterOfMass - feet).magnitude;
                // Guns more than 0.5 m below the feet or higher than 1.6 m above them are passed
                // over.
                if (rise < -0.5f || rise > 1.6f || d >= far)
                {
                    continue;
                }
                if (ClaimedByAnother(candidate))
                {
                    continue; // already the gun of another bot
                }
                far = d;
                best = candidate;
            }
            return best;
        }

        private bool GetAGun()
        {
            // A gun the bot asked to be spawned: taken once it has had a moment
            // to appear.
            if (spawningGun && Time.time - spawnAskedAt > 0.2f && TakeSpawnedGun())
            {
                return true;
            }
            if (spawningGun && Time.time - spawnAskedAt > 4f)
            {
                // gave up waiting, and the player told
                spawningGun = false;
                Spawnables.Notify("The gun the bot asked for never came");
            }
            // While waiting for a spawned gun, true is returned so no other gun is sought.
            if (spawningGun)
            {
                return true;
            }

            if (HasStowed && stowedGun != null)
            {
                return Draw();
            }

            Vector3 feet = Feet;

            // First, the bot's own gun: forgotten once it is no longer usable or
            // someone else holds it, otherwise walked back to within 60 m.
            if (ownGun != null && ownGun.triggerGrip != null
                && ownGun.gameObject.activeInHierarchy)
            {
                Rigidbody ownItem = ownGun.triggerGrip.GetComponentInParent<Rigidbody>();
                // The own gun is forgotten once it is unusable or in someone else's hand; one
                // farther than 60 m is kept but not walked to.
                if (!Usable(ownGun) || OwnGunTaken())
                {
                    ownGun = null;
                }
                else if (ownItem != null
                         && (ownItem.worldCenterOfMass - feet).magnitude < 60f)
                {
                    Take(ownGun);
                    play = Play.GoTo; playAt = Time.time; nav.SetGoal(item.worldCenterOfMass);
                    return true;
                }
            }

            Gun best = null;
            // Otherwise the nearest usable free gun within the seek radius.
            float far = Tuning.F("gun.seek", 30f);
            var tried = new HashSet<IntPtr>();
            foreach (Collider col in Physics.OverlapSphere(feet + Vector3.up * 0.5f, far,
                         -1, QueryTriggerInteraction.Ignore))
            {
                Rigidbody rb = col != null ? col.attachedRigidbody : null;
                if (rb == null || !tried.Add(rb.Pointer))
                {
                    continue;
                }
                if (rb.GetComponentInParent<RigManager>() != null)
                {
                    continue; // someone is carrying it
                }
                // a part such as a magazine is resolved up to its gun
                Gun candidate = rb.GetComponentInParent<Gun>();
                if (candidate == null)
                {
                    MarrowEntity marrow = rb.GetComponentInParent<MarrowEntity>();
                    candidate = marrow != null ? marrow.GetComponentInChildren<Gun>() : null;
                }
                if (!Usable(candidate))
                {
                    continue;
                }
                // a gun far below or above the feet is out of reach
                float rise = rb.worldCenterOfMass.y - feet.y;
                if (rise < -0.5f || rise > 1.6f)
                {
                    continue;
                }
                float d = (rb.worldCenterOfMass - feet).magnitude;
                if (d >= far)
                {
                    continue;
                }
                // Guns that failed to load are skipped for 120 s after the failure.
                if (wontLoad.TryGetValue(candidate.Pointer, out float when) && Time.time - when < 120f)
                {
                    continue; // it failed to load last time
                }
                if (ClaimedByAnother(candidate))
                {
                    continue; // already the gun of another bot
                }
                far = d;
                best = candidate;
            }
            if (best != null)
            {
                Take(best);
                // walk to the gun just taken
                play = Play.GoTo; playAt = Time.time; nav.SetGoal(item.worldCenterOfMass);
                return true;
            }
            // No gun nearby: when this side spawns its own, ask for one, at
            // most once every 20 s.
            if (!BotManager.OwnSpawns
                || Time.time - lastSpawnAt < 20f)
            {
                return false;
            }
            lastSpawnAt = Time.time;
            return SpawnGun(null);
        }

        public void AdoptHeldGun(Gun g)
        {
            Take(g);
            if (Holding()) StartShooting();
            else EndPlay();
        }

        public Gun OwnGun => ownGun;

        /// <summary>
        /// Adopts a gun for this bot. If it is in hand it is taken outright;
        /// if it has been laid down it becomes the bot's own gun, which the bot
        /// walks to and takes when it next looks for a gun.
        /// </summary>
        public void AdoptGun(Gun g, bool inHand)
        {
            if (inHand)
            {
                AdoptHeldGun(g);
                return;
            }
            ownGun = g; // GetAGun walks to it
        }

        /// <summary>
        /// Whether another living bot claimed the gun lately and still has it
        /// as its gun.
        /// </summary>
        private bool ClaimedByAnother(Gun g) =>
            g != null
            && claims.TryGetValue(g.Pointer, out var c)
            && c.bot != this
            && c.bot.Alive
            && !c.bot.dead && c.bot.gun == g
            && Time.time - c.at < Tuning.F("gun.claim", 12f);

        /// <summary>A gun is worth picking up: it has a trigger grip nobody holds,
        /// is not a manual-action gun, has not failed to load lately, is not a
        /// tool, and hangs on a free body.</summary>
        private static bool Usable(Gun g) =>
            g != null && g.triggerGrip != null && !g.triggerGrip.HasAttachedHands()
            && g.fireMode != Gun.FireMode.MANUAL
            && !(wontLoad.TryGetValue(g.Pointer, out float failed) && Time.time - failed < 120f)
            // spawners, the Nimbus and other tools are not guns to fight with
            && !g.name.ToUpperInvariant().Contains("SPAWN") && !g.name.ToUpperInvariant().Contains("NIMBUS") && !g.name.ToUpperInvariant().Contains("TOOL")
            // the trigger grip must ride a body that is not kinematic
            && g.triggerGrip.GetComponentInParent<Rigidbody>() is Rigidbody body
            && body != null && !body.isKinematic;

        /// <summary>
        /// Whether someone other than this bot holds the bot's own gun by any
        /// of its grips.
        /// </summary>
        private bool OwnGunTaken()
        {
            try
            {
                // every grip of the gun's whole entity
                var entity = ownGun.GetComponentInParent<MarrowEntity>();
                // With no entity above it, only the grips under the gun itself are checked.
                Component scope = entity != null ? (Component)entity : ownGun;
                foreach (Grip grip in scope.GetComponentsInChildren<Grip>())
                {
                    if (grip == null || grip.attachedHands == null)
                    {
                        continue;
                    }
                    Il2CppSystem.Collections.Generic.List<Hand>.Enumerator it = grip.attachedHands.GetEnumerator();
                    while (it.MoveNext())
                    {
                        Hand hand = it.Current;
                        // The bot's own hands do not count, so a gun the bot holds is not taken
                        // from itself.
                        if (hand == null || hand == LeftHand
                            || hand == RightHand)
                        {
                            continue;
                        }
                        return true; // the player's hand, or another bot's
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>Takes a gun as this bot's own: claims it, finds its trigger
        /// and front grips, and resets the hold, the hand fixes and the firing
        /// state.</summary>
        private void Take(Gun g)
        {
            loadSettleUntil = 0f;
            loadFails = 0;
            directAsked = false;
            ownGun = g;
            step = Step.OneHand;
            stepAt = Time.time;   // when the current step began
            aimFix = Vector2.zero;
            gun = g;
            // The claim is stamped with the time; other bots honour it for gun.claim seconds while
            // this bot holds the gun.
            claims[g.Pointer] = (this, Time.time);
            grip = g.triggerGrip;
            // item is the body carrying the trigger grip, and is what GetAGun walks to.
            item = grip.GetComponentInParent<Rigidbody>();
            // Two-handed if the gun has a front grip.
            support = SupportGrip(g);
            frontRetry = null;
            if (support == null)
            {
                // no front grip found, but the recorded hold uses a second
                // hand: any free second grip will do
                GunMoves.Hold bandHold = GunMoves.Held(GunMoves.KeyOf(g, false), false, true, 15);
                if (bandHold != null && bandHold.left != null) support = AnySecondGrip(g);
            }
            GunMoves.Hold held = GunMoves.Held(GunMoves.KeyOf(g, false), false, true, 15);
            // A recorded one-handed hold wins over a found front grip.
            if (held != null && held.left == null && support != null)
            {
                Lab.Event("holding " + g.name + " in one hand, as you showed it (a "
                    + GunMoves.KindOf(g) + ")");
                support = null;
            }
            // The gun counts as long whenever a front grip was found, even if hold.twohands then
            // turns two-handed holding off.
            gunIsLong = support != null;
            // hold.twohands defaults to 0, so two-handed holding is off unless it is set to 0.5 or
            // more.
            if (support != null && Tuning.F("hold.twohands", 0f) < 0.5f)
            {
                support = null;
            }
            GunWeight.Lighten(g);
            supportHeld = false;
            supportTries = 0;
            supportTriedAt = -10f;
            triggerWorks = false;
            handMeasured = false;
            dryPulls = 0;
            gunWantSet = false;
            rightFix = Pose.identity;
            leftFix = Pose.identity;
            rightInGunSet = false;
            leftInGunSet = false;
            leftMeasured = false;
            wantedFireSince = -1f;
        }

        /// <summary>
        /// A gun's second grip that nothing holds, that is not on a magazine
        /// and is not a slide, charging handle, bolt or capsule, in the order
        /// this gun lists them.
        /// </summary>
        private static Grip AnySecondGrip(Gun g)
        {
            var entity = g.GetComponentInParent<MarrowEntity>();
            Component scope = entity != null ? (Component)entity : g;
            foreach (var candidate in scope.GetComponentsInChildren<Grip>())
            {
                if (candidate == null || candidate == g.triggerGrip
                    || candidate.HasAttachedHands()
                    || candidate.GetComponentInParent<Magazine>() != null)
                {
                    continue;
                }
                string cs = candidate.name.ToLowerInvariant();
                if (cs.Contains("slide") || cs.Contains("charg") || cs.Contains("bolt")
                    || cs.Contains("mag") || cs.Contains("capsule"))
                {
                    continue;
                }
                return candidate;
            }
            return null;
        }

        private static Grip SupportGrip(Gun g)
        {
            if (g.firePointTransform == null || g.triggerGrip == null)
            {
                return null;
            }
            // the grip the player steadies this gun with, when known, wins
            var steadying = GripBook.Steadying(GripBook.ThingOf(g.triggerGrip), g.triggerGrip);
            // A remembered steadying grip is taken as it is, without the distance or name checks
            // below, as long as it does not work the bolt.
            if (steadying != null && !WorksBolt(g, steadying))
            {
                Lab.Event("gun: front grip " + steadying.name + ", as you hold it");
                return steadying;
            }
            var forward = g.firePointTransform.forward;
            var trigger = g.triggerGrip.transform.position;
            var candidates = new List<Grip>();
            // The gun's listed other grips first ...
            if (g.otherGrips != null)
            {
                foreach (var candidate in g.otherGrips)
                {
                    candidates.Add(candidate);
                }
            }
            // ... then every grip under the gun's entity, or the gun itself.
            var entity = g.GetComponentInParent<MarrowEntity>();
            Component scope = entity != null ? (Component)entity : g;
            foreach (var childGrip in scope.GetComponentsInChildren<Grip>())
            {
                // The contains check keeps a grip that is in both lists from being scored twice.
                if (!candidates.Contains(childGrip))
                {
                    candidates.Add(childGrip);
                }
            }
            // Among grips 0.15 to 0.5 m ahead of the trigger, the one nearest
            // 0.3 m ahead wins, a grip named as a fore grip preferred. The
            // choice is logged, so a gun that mis-picks shows.
            Grip best = null;
            float bestScore = float.MaxValue;
            var ahead = new List<string>();
            foreach (var candidate in candidates)
            {
                if (candidate == null || candidate == g.triggerGrip
                    || !candidate.gameObject.activeInHierarchy
                    || WorksBolt(g, candidate))
                {
                    continue;
                }
                ahead.Add(candidate.name + " ("
                    + Vector3.Dot(candidate.transform.position - trigger, forward).ToString("0.00") + " m ahead)");
                var cn = candidate.name.ToLowerInvariant();
                bool configuredFront = cn.Contains("forwardgrip") || cn.Contains("foregrip")
                    || cn.Contains("forward_grip") || cn.Contains("verticalgrip");
                if (cn.Contains("slide") || cn.Contains("charg") || cn.Contains("bolt")
                    || cn.Contains("mag") || cn.Contains("pump") || cn.Contains("sight")
                    || (cn.Contains("attachment") && !configuredFront) || cn.Contains("scope") || cn.Contains("stock")
                    || cn.Contains("capsule")
                    || candidate.GetComponentInParent<Magazine>() != null)
                {
                    continue;
                }
                // A grip on the magazine socket is not a front grip.
                if (g.ammoSocket != null && candidate.transform.IsChildOf(g.ammoSocket.transform))
                {
                    continue;
                }
                float ahead_ = Vector3.Dot(candidate.transform.position - trigger, forward);
                // Grips nearer than 0.15 m ahead of the trigger or farther than 0.5 m
                // are passed over.
                if (ahead_ < 0.15f || ahead_ > 0.5f)
                {
                    continue;
                }
                // A grip 0.3 m ahead scores 0, and one 0.45 m ahead scores 0.15; a named fore grip
                // at 0.45 m scores -0.15 and beats an unnamed grip at exactly 0.3 m.
                float score = Mathf.Abs(ahead_ - 0.3f)
                    // a named fore grip is favoured strongly, a fore or hand
                    // grip a little
                    - (configuredFront ? 0.3f
                        : cn.Contains("fore") || cn.Contains("hand") ? 0.1f : 0f);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }
            MelonLoader.MelonLogger.Msg("Bot Player: " + g.name + " grips: "
                + (ahead.Count > 0 ? string.Join(", ", ahead) : "none but the handle")
                + "; front hand on " + (best != null ? best.name : "nothing (one-handed)"));
            return best;
        }
    }
}
