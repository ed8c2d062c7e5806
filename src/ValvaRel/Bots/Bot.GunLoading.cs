using System.Collections.Generic;
using MelonLoader;

namespace ValvaRel.Bots
{
    /// <summary>
    /// A bot that takes the avatar and holds a gun.
    /// </summary>
    public partial class Bot
    {
        /// <summary>
        /// Spawns one of the known guns at the right hand (or the forced one) and grabs it once the crate reports it.
        /// Guns already near the hand are recorded first so a later search can tell the new one apart.
        /// </summary>
        private bool SpawnGun(string forced = null)
        {
            var hand = RightHand;
            var head = Head;
            if (hand == null || head == null)
            {
                return false;
            }
            var guns = new List<string>();
            var warehouse = Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance;
            foreach (var barcode in SpawnGuns)
            {
                if (warehouse is not null && warehouse.HasCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode)))
                {
                    guns.Add(barcode);
                }
            }
            // A forced gun replaces the whole list, and a forced barcode that is not in the
            // warehouse fails outright instead of falling back to a known gun.
            if (forced is not null)
            {
                if (warehouse is null || !warehouse.HasCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(forced)))
                {
                    return false;
                }
                guns.Clear();
                guns.Add(forced);
            }
            if (guns.Count == 0)
            {
                Spawnables.Notify("None of the guns the bot knows are in this game");
                return false;
            }
            spawningGun = true;
            spawnAskedAt = UnityEngine.Time.time;
            // Kept apart from the hand, which may move before the gun arrives; both sphere
            // searches must use this same centre.
            spawnAt = hand.transform.position;

            // Snapshot of guns within 1.5 units of the hand before the spawn. TakeSpawnedGun
            // searches the same sphere around spawnAt and skips these pointers, so only a newly
            // appeared gun is taken.
            gunsBefore.Clear();
            foreach (var overlapped in UnityEngine.Physics.OverlapSphere(spawnAt, 1.5f, -1, UnityEngine.QueryTriggerInteraction.Ignore))
            {
                var g = overlapped != null ? overlapped.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() : null;
                if (g != null)
                {
                    gunsBefore.Add(g.Pointer);
                }
            }
            // A forced barcode has already been checked against the warehouse above, so it is used
            // as is; otherwise the pick is made only from the guns found in this game.
            var barcode2 = forced ?? Knowledge.PickGun(guns);
            MelonLoader.MelonLogger.Msg("Bot Player: spawning a gun (" + barcode2 + ")");
            Lab.Event("spawning gun " + barcode2);
            // Spawned 0.1 units in front of the hand along the body's facing, so the crate does
            // not appear inside the hand.
            var position = hand.transform.position + UnityEngine.Quaternion.Euler(0f, bodyYaw, 0f) * UnityEngine.Vector3.forward * 0.1f;
            try
            {
                // The spawn callback can arrive after TakeSpawnedGun has already taken a gun near
                // the spawn point; spawningGun is cleared by whichever path gets there first, so
                // the other one backs off and the gun is never grabbed twice.
                Clone.Suppress();
                BoneLib.HelperMethods.SpawnCrate(barcode2, position, UnityEngine.Quaternion.Euler(0f, bodyYaw, 0f), UnityEngine.Vector3.one, false, new System.Action<UnityEngine.GameObject>(spawned =>
                {
                    // A late or repeated callback finds spawningGun already false and does
                    // nothing.
                    if (!spawningGun)
                    {
                        return;
                    }
                    spawningGun = false;
                    var g = spawned != null ? spawned.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>() : null;
                    if (g == null || !Alive || RightHand == null)
                    {
                        MelonLoader.MelonLogger.Warning("Bot Player: the spawned gun could not be used (" + (spawned != null ? spawned.name : "nothing came") + ")");
                        return;
                    }
                    Take(g);
                    if (item != null && Grab(RightHand, grip))
                    {
                        AfterSpawnedGun();
                    }
                    else
                    {
                        EndPlay();
                    }
                }), null);
            }
            catch (System.Exception exception)
            {
                // A failed spawn must clear the flag, or later code would keep waiting for a
                // callback that never comes.
                spawningGun = false;
                Spawnables.Notify("The bot could not spawn a gun: " + exception.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A gun that appeared near the spawn point after the spawn was asked for, taken when no crate callback reported it.
        /// Guns that were already there before the spawn are skipped.
        /// </summary>
        private bool TakeSpawnedGun()
        {
            var hand = RightHand;
            if (hand == null)
            {
                return false;
            }
            var overlapping = UnityEngine.Physics.OverlapSphere(spawnAt, 1.5f, -1, UnityEngine.QueryTriggerInteraction.Ignore);
            foreach (var overlapped in overlapping)
            {
                var g = overlapped != null ? overlapped.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() : null;
                // Guns that were there before the spawn, or that fail Usable, are passed over; the
                // first one left is taken.
                if (g == null || gunsBefore.Contains(g.Pointer) || !Usable(g))
                {
                    continue;
                }
                spawningGun = false;
                Take(g);
                if (item != null && Grab(hand, grip))
                {
                    AfterSpawnedGun();
                }
                else
                {
                    EndPlay();
                }
                return true;
            }
            return false;
        }

        /// <summary>After the spawned gun is grabbed: a spare to toss, or straight to shooting.</summary>
        private void AfterSpawnedGun()
        {
            if (!tossNext)
            {
                StartShooting();
                return;
            }
            // The flag is cleared right away so that only this one gun is tossed; the next spawn
            // goes back to shooting.
            tossNext = false;
            // hand over the spare gun: hold it a moment, then toss it
            gun = null;
            support = null;
            holdFor = 0.8f;
            forceToss = true;
            Next(Play.Hold);
            Lab.Event("tossing " + item!.name + " to the player");
        }

        /// <summary>The gun is in hand: pick a target and start shooting (Shoot). Needs <c>item</c> to be the gun.</summary>
        private void StartShooting()
        {
            play = Play.Shoot;
            playAt = UnityEngine.Time.time;
            target = default; targetCheckAt = 0f;
            // Gunplay shoots with no end, and so does the Brain while it has hostiles; otherwise only for a while.
            shootUntil = (mode == Mode.Gunplay || (mode == Mode.Brain && hostiles.Count > 0))
                ? float.MaxValue : UnityEngine.Time.time + UnityEngine.Random.Range(10f, 20f);
            // chamber straight away
            Load(false);
            // The load is given this long (default 1.5 s, tunable) to settle before the gun is
            // checked again.
            loadSettleUntil = UnityEngine.Time.time + Tuning.F("gun.settle", 1.5f);
            Lab.Event("holding " + gun!.name + (support != null ? ", front grip " + support.name : ", one-handed"));
            NoPushOnItself(gun.transform, false);
        }

        /// <summary>
        /// Put a full magazine of the gun's cartridge into the game's ammo inventory (30 rounds when the gun has no default magazine).
        /// </summary>
        private static void FeedPouch(Il2CppSLZ.Marrow.Gun g)
        {
            try
            {
                var inventory = Il2CppSLZ.Marrow.AmmoInventory.Instance;
                if (g == null || inventory == null || g.defaultCartridge == null)
                {
                    return;
                }
                // A default magazine that reports 0 rounds still adds 1, so the pouch never gets a
                // zero count.
                var rounds = g.defaultMagazine != null ? UnityEngine.Mathf.Max(1, g.defaultMagazine.rounds) : 30;
                inventory.AddCartridge(g.defaultCartridge, rounds);
            }
            catch (System.Exception) { }
        }

        /// <summary>Whether the assist period is still running.</summary>
        private bool Assisting { get => UnityEngine.Time.time < assistUntil; }

        /// <summary>Puts a round in the chamber once the fire-rate cooldown after the last shot has passed, and releases a locked slide.</summary>
        private void Chamber()
        {
            try
            {
                // The chamber is refilled only once the gap set by the fire rate has passed since
                // the last shot. Example: 10 rounds per second gives 0.1 s. Rates below 1 are
                // raised to 1, which caps the wait at 1 s and avoids dividing by zero.
                if (gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT || UnityEngine.Time.time - firedAt < 1f / UnityEngine.Mathf.Max(1f, gun.roundsPerSecond))
                {
                    return;
                }
                gun.chamberedCartridge = gun.defaultCartridge;
                gun.cartridgeState = Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT;
                gun.isCharged = true;
                if (gun.slideState == Il2CppSLZ.Marrow.Gun.SlideStates.LOCKED)
                {
                    gun.SlideRelease();
                }
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Feeds the pouch and asks for a magazine just below the gun's socket; <see cref="SettleLoad"/> plants it.
        /// </summary>
        private void DirectLoad()
        {
            try
            {
                if (gun == null || gun.ammoSocket == null || gun.defaultMagazine == null)
                {
                    return;
                }
                FeedPouch(gun);
                // Set before the spawn so that SettleLoad waits for the magazine; the catch clears
                // it again if the request throws.
                directAsked = true;
                var socket = gun.ammoSocket.transform;
                SpawnMag(socket.position - socket.up * 0.1f, socket.rotation);
            }
            catch (System.Exception)
            {
                directAsked = false;
            }
        }

        /// <summary>
        /// Plants an asked-for magazine in the socket by hand, then refills, releases and charges as needed.
        /// A magazine that still would not go in is left to fall. Returns whether the gun is ready to fire.
        /// </summary>
        private bool SettleLoad()
        {
            try
            {
                if (gun == null)
                {
                    return true;
                }
                if (directAsked && !gun.HasMagazine() && gun.ammoSocket != null && UnityEngine.Time.time - magAskedAt > 0.15f)
                {
                    var mag = SpawnedMag();
                    if (mag != null && mag.magazinePlug != null)
                    {
                        directAsked = false;
                        var socket = gun.ammoSocket.transform;
                        mag.transform.SetPositionAndRotation(socket.position, socket.rotation);
                        try
                        {
                            mag.magazinePlug.InsertPlug(gun.ammoSocket);
                        }
                        catch (System.Exception) { }
                        // If the normal plug insert does not seat the magazine, it is forced into
                        // the socket.
                        if (!gun.HasMagazine())
                        {
                            mag.magazinePlug.ForceInSocket(gun.ammoSocket);
                        }
                        // If even the forced insert fails, the magazine is left to drop, and the
                        // time is recorded with it.
                        if (!gun.HasMagazine())
                        {
                            dropped.Add((mag, UnityEngine.Time.time));
                        }
                    }
                }
                if (gun.HasMagazine())
                {
                    if (gun.MagazineState is not null && gun.MagazineState.AmmoCount <= 0)
                    {
                        gun.MagazineState.Refill();
                    }
                    if (gun.slideState == Il2CppSLZ.Marrow.Gun.SlideStates.LOCKED)
                    {
                        gun.SlideRelease();
                    }
                    if (gun.cartridgeState != Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT)
                    {
                        gun.Charge();
                    }
                }
                // The gun is ready with a live round chambered, or with a magazine that still has
                // rounds, because Charge can feed from it.
                return gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT || (gun.HasMagazine() && gun.AmmoCount() > 0);
            }
            catch (System.Exception)
            {
                // Any error counts as ready, so a broken check does not keep the bot reloading
                // forever.
                return true;
            }
        }

        /// <summary>
        /// Loads the gun: a magazine when it has none (refilled on a reload or when empty), then charged when needed.
        /// </summary>
        private void Load(bool reload = false)
        {
            FeedPouch(gun);
            try
            {
                if (!gun.HasMagazine())
                {
                    gun.InstantLoadAsync();
                }
                else if (gun.MagazineState is not null)
                {
                    if (reload || gun.MagazineState.AmmoCount <= 0)
                    {
                        gun.MagazineState.Refill();
                    }
                }
                // Charging is also forced on every reload, so a round is chambered from the
                // refilled magazine.
                if (reload || !gun.isCharged || gun.cartridgeState != Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT)
                {
                    gun.Charge();
                }
                if (reload)
                {
                    MelonLoader.MelonLogger.Msg("Bot Player: reloaded " + gun.name + " (" + gun.AmmoCount() + " rounds)");
                }
            }
            catch (System.Exception exception)
            {
                MelonLoader.MelonLogger.Warning("Bot Player: could not load " + gun.name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// The chamber stayed empty or spent for a while after the last shot although the magazine still has rounds.
        /// </summary>
        private bool NeedsRacking()
        {
            try
            {
                var sinceShot = UnityEngine.Time.time - firedAt;
                // An empty chamber is flagged after 0.6 s and a spent one only after 1.5 s, which
                // leaves the gun's own cycling time to work. Either case counts only while the
                // magazine still holds rounds.
                bool empty = gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.EMPTY && sinceShot > 0.6f;
                bool spent = gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.SPENT && sinceShot > 1.5f;
                return (empty || spent) && gun.HasMagazine() && gun.AmmoCount() > 0;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>A round in the chamber and the slide home, yet the gun is not firing.</summary>
        private bool LoadedButSilent()
        {
            try
            {
                // Guns in magless are never counted as silent, and neither are guns whose slide is
                // not home.
                return !magless.Contains(gun.Pointer)
                    && gun.cartridgeState == Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT
                    && gun.slideState == Il2CppSLZ.Marrow.Gun.SlideStates.RETURNED;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// One last resort before the gun is written off: resets the hammer and trigger state, charges the gun and
        /// grabs the trigger grip again if the hand is not on it. Returns whether anything was tried.
        /// </summary>
        private bool Unstick()
        {
            // A shot fired since the last unstick means that unstick worked, so the count starts
            // over.
            if (firedAt > unstuckAt)
            {
                unsticks = 0; // the last one worked
            }
            // After two tries in a row with no shot, the count resets and false is returned, so
            // the caller can write the gun off.
            if (unsticks >= 2)
            {
                unsticks = 0;
                return false; // tried twice, give up
            }
            unsticks++;
            unstuckAt = UnityEngine.Time.time;
            triggerWorks = false;
            string diag = "";
            try
            {
                var hand = RightHand;
                // This is worked out before the reset so that the log shows the state the gun was
                // stuck in.
                var grabbed = gun.triggerGrip != null && gun.triggerGrip.attachedHands is not null && hand != null && gun.triggerGrip.attachedHands.Contains(hand);
                diag = "hammer " + gun.hammerState + ", charged " + gun.isCharged + ", fired once " + gun.hasFiredOnce
                    + ", trigger pulled " + gun.isTriggerPulled + ", mode " + gun.fireMode + ", its hand on the handle " + grabbed;
                gun.hasFiredOnce = false;
                gun.isTriggerPulled = false;
                gun.hammerState = Il2CppSLZ.Marrow.Gun.HammerStates.COCKED;
                gun.isCharged = true;
                if (!grabbed && hand != null && gun.triggerGrip != null)
                {
                    Grab(hand, gun.triggerGrip);
                }
            }
            catch (System.Exception exception)
            {
                diag += " (" + exception.Message + ")";
            }
            Lab.Event("gun: loaded but it would not fire (" + diag + "): woken");
            return true;
        }

        private bool Empty()
        {
            try
            {
                // Guns in magless are never reported as empty.
                if (magless.Contains(gun.Pointer))
                {
                    return false;
                }
                return gun.cartridgeState != Il2CppSLZ.Marrow.Gun.CartridgeStates.UNSPENT && gun.AmmoCount() <= 0;
            }
            catch (System.Exception) { return false; }
        }
    }
}
