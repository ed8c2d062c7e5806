using System;
using System.Collections.Generic;
using System.IO;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots;

/// <summary>Makes the bots, drives each one through the game's own rig hooks, and removes them again. Settings and bots are kept across a
/// rebuild of the mod.</summary>
public static class BotManager
{
    private const string Keep = "ValneLioBotPlayer.";

    public static float FollowDistance = 2f;
    public static bool SpawnGuns = true;
    public static bool StayNear;
    public static bool OwnSpawns;
    public static bool ShowThoughts;

    public static int AmmoFailures;
    public static int PrefixCalls;
    public static int PrefixNoBot;
    public static int Missed;

    private static readonly Dictionary<nint, Bot> bots = new();

    private static Action<Grip, Hand> onGripOn;
    private static Action<Grip, Hand> onGripOff;
    private static Action<Gun> onGunFired;
    private static Action onLevelUnloaded;
    private static bool loopClone;
    private static BoolElement cloneToggle;
    private static BoolElement recordToggle;
    private static BoolElement exactToggle;
    private static bool ammoSaid;

    public static void Initialize(Page page, Harmony harmony)
    {
        Patch(harmony, typeof(OpenControllerRig), "OnRealHeptaEarlyUpdate", "DrivePrefix", "RecordPostfix");
        Patch(harmony, typeof(OpenControllerRig), "OnEarlyUpdate", "EarlyPrefix", "EarlyPostfix");
        Patch(harmony, typeof(OpenControllerRig), "OnBeginCameraRendering", "CameraPrefix", null);
        Patch(harmony, typeof(RemapRig), "ApplyMovement", "MovePrefix", null);

        // One bot going away is reported twice: through its own rig and through BoneLib. The second is dropped when the first came this frame.
        Patch(harmony, typeof(RigManager), "OnDestroy", "DestroyPrefix", null);
        Patch(harmony, typeof(Hooking), "OnRigManagerDestroyed", "BoneLibDestroyedPrefix", null);

        Patch(harmony, typeof(Poolee), "OnSpawn", null, "SpawnPostfix");

        // Damage to a bot is taken by the bot itself instead of the game's health.
        Patch(harmony, typeof(Player_Health), "OnReceivedDamage", "BotHitPrefix", null);
        Patch(harmony, typeof(Player_Health), "TAKEDAMAGE", "BotDamagePrefix", null);

        Patch(harmony, typeof(PlayerDamageReceiver), "OnCollisionEnter", "BotBumpPrefix", null);

        // A bot's hand grabbing a magazine and a bot's ammo pouch are left out of the game's ammo handling.
        Patch(harmony, typeof(Magazine), "OnGrab", "BotMagazinePrefix", null);

        // AddCartridge and GetCartridgeCount are found by their exact argument types, so a
        // different overload is not hooked.
        PatchExact(harmony, typeof(AmmoInventory), "AddCartridge", new[] { typeof(CartridgeData), typeof(int) }, "BotAmmoAddPrefix");
        PatchExact(harmony, typeof(AmmoInventory), "GetCartridgeCount", new[] { typeof(CartridgeData) }, "BotAmmoCountPrefix");

        try
        {
            // RemoveCartridge gets the same pouch check as AddCartridge, plus a finalizer. Any
            // exception it throws is counted, and is swallowed unless the mod is shut down.
            harmony.Patch(
                AccessTools.Method(typeof(AmmoInventory), "RemoveCartridge", new[] { typeof(CartridgeData), typeof(int) }),
                new HarmonyMethod(typeof(BotManager), "BotAmmoAddPrefix", null), null, null,
                new HarmonyMethod(typeof(BotManager), "AmmoFinalizer", null), null);
        }
        catch (Exception bad) { MelonLogger.Warning("Bot Player: could not hook AmmoInventory.RemoveCartridge: " + bad.Message); }

        // Every gun shot, anywhere.
        onGunFired = gun =>
        {
            PlayerWatch.OnGunFired(gun); Clone.OnFired(gun); foreach (Bot earlier in bots.Values) earlier.OnCloneGunFired(gun);
            // Only our own bot's shot is sent to the connection. `break` makes sure it is sent
            // once, even if more than one bot holds the same gun. Network errors are ignored so
            // the handlers below still run.
            foreach (var bot in bots.Values) if (!bot.Puppet && bot.Holds(gun)) { try { NetBots.GunShot(gun); } catch (Exception) { } break; }
            // The shot time is stamped before the bots are told, so their handlers already see
            // this shot.
            Bot.LastShotAt = Time.time;
            foreach (Bot bot in bots.Values) bot.OnAnyGunFired(gun);
            // A bot does not hear its own gun. Without a fire point there is no position to hear
            // from.
            if (gun != null && gun.firePointTransform != null) foreach (Bot bot in bots.Values) if (!bot.Holds(gun)) bot.Heard(gun.firePointTransform.position);
        };
        Hooking.OnPostFireGun += onGunFired;
        Entry.NetStart();

        onGripOn = (grip, hand) => { Lessons.OnGrip(grip, hand, true); Clone.OnGrip(grip, hand, true); ExactGrip(grip, hand, true); ClimbMoves.OnGrip(grip, hand, true); };
        onGripOff = (grip, hand) => { Clone.OnGrip(grip, hand, false); ExactGrip(grip, hand, false); ClimbMoves.OnGrip(grip, hand, false); };
        Hooking.OnGripAttached += onGripOn;
        Hooking.OnGripDetached += onGripOff;

        onLevelUnloaded = () => {
            Lab.ForgetLevel();
            SelfTaught.Save();
            Lessons.ForgetLevel();
            HeadsetGuard.ForgetLevel();

            Knowledge.Save();
            GunMoves.Save();
            Bot.ForgetDropped();
            Targets.ForgetLevel();
            Tactics.ForgetLevel();
            NetBots.Forget();
            Movers.Forget();

            // The bodies are destroyed with the level.
            bots.Clear();
            // A spawn still in flight when the level goes would otherwise leave `spawning` stuck
            // at true and block every later spawn.
            spawning = false;
            Recorder.Stop();
            GunMoves.Teaching = false;
            if (recordToggle != null) recordToggle.Value = false;
        };
        Hooking.OnLevelUnloaded += onLevelUnloaded;

        // A rebuild takes over the settings and bots the last build left.
        Carried();

        page.CreateFunction("Spawn bot", Color.green, () => Spawn(false));
        page.CreateFunction("Spawn enemy bot (fights you)", Color.red, () => Spawn(true));
        page.CreateFunction("Battle: 5 friends vs 5 enemies (random guns)", Color.yellow, Battle);
        page.CreateFunction("Remove bots", Color.red, RemoveAll);
        page.CreateFunction("Bring bots to me", Color.white, BringAll);
        page.CreateFunction("Play on its own (brain)", Color.magenta, () => SetMode(Bot.Mode.Brain));
        page.CreateBool("Practise driving (learns by itself)", Color.magenta, DriveSkill.Practice, v => DriveSkill.Practice = v);
        page.CreateBool("Show what it is thinking", Color.magenta, ShowThoughts, v => ShowThoughts = v);
        page.CreateBool("Pop-up messages", Color.white, Spawnables.Popups, v => Spawnables.Popups = v);
        recordToggle = page.CreateBool("Learn from me (watches everything you do)", Color.green, Recorder.Recording, v => SetLearning(v));
        page.CreateFunction("Forget the last 30 seconds", Color.yellow, ForgetLast);
        page.CreateFunction("Forget what it learned", Color.red, () => { Knowledge.Forget(); SelfTaught.Forget(); Spawnables.Notify("It has forgotten everything it learned"); });
        MoveSlots.BuildMenu(page);
        page.CreateFunction("Stand still", Color.white, () => SetMode(Bot.Mode.Stand));
        page.CreateFunction("Follow me", Color.white, () => SetMode(Bot.Mode.Follow));
        cloneToggle = page.CreateBool("Record clone (exact copy of me)", Color.red, Clone.Recording, v => Clone.Set(v));
        page.CreateFunction("Play clone", Color.green, PlayClone);
        exactToggle = page.CreateBool("Record EXACT clone (new)", Color.red, ExactClone.Recording, v => ExactClone.Set(v));
        page.CreateFunction("Play EXACT clone (new)", Color.green, PlayExact);
        page.CreateBool("Loop clone", Color.white, loopClone, v => loopClone = v);
        page.CreateFunction("Copy my avatar", Color.white, () => { foreach (Bot bot in bots.Values) BotRig.CopyPlayerAvatar(bot.rig, null); });
    }

    /// <summary>One switch for every way it is taught: the motion recorder and the gun moves start and stop together.</summary>
    private static void SetLearning(bool on)
    {
        Recorder.Set(on);
        GunMoves.Teaching = on;
        if (on) Spawnables.Notify("Learning from you: play as you like, it sorts it out (pick up any tool and use it: it learns that too)");
        else
        {
            MotionLibrary.Reload();
            GripBook.Save();
            Spawnables.Notify("Learned: " + MotionLibrary.Summary() + "; " + GripBook.Summary() + "; " + Lessons.Summary() + ". Next: " + MotionLibrary.TeachNext());
        }
    }

    /// <summary>Put away the last half a minute of everything it was taught: what it learned keeps what came before, so a thing just tried and done
    /// wrong can be taken back without losing the rest.</summary>
    private static void ForgetLast()
    {
        int removed = GunMoves.ForgetSince(Time.time - 30f) + ClimbMoves.ForgetSince(Time.time - 30f) + Lessons.ForgetSince(Time.time - 30f);
        bool motions = Recorder.ForgetLast(30);
        MotionLibrary.Reload();
        Spawnables.Notify(motions || removed > 0 ? "Forgot the last 30 seconds" + (removed > 0 ? " (" + removed + " lessons)" : "") : "Nothing to forget");
    }

    /// <summary>Called when the mod shuts down: keeps the settings and each bot's gun and stowed things for the next build, then unhooks.</summary>
    public static void Shutdown()
    {
        Entry.NetStop();
        WallGrab.DropAll();
        // AppDomain data outlives a rebuild of the mod, unlike these static fields. The keys must
        // match the ones read back in Carried.
        AppDomain.CurrentDomain.SetData(Keep + "lab", Lab.On);
        AppDomain.CurrentDomain.SetData(Keep + "safe", Lab.Safe);
        AppDomain.CurrentDomain.SetData(Keep + "thoughts", ShowThoughts);
        AppDomain.CurrentDomain.SetData(Keep + "ownSpawns", OwnSpawns);
        AppDomain.CurrentDomain.SetData(Keep + "stayNear", StayNear);
        AppDomain.CurrentDomain.SetData(Keep + "drivePractice", DriveSkill.Practice);
        AppDomain.CurrentDomain.SetData(Keep + "practice", Targets.Practice);
        AppDomain.CurrentDomain.SetData(Keep + "follow", FollowDistance);
        AppDomain.CurrentDomain.SetData(Keep + "teach", GunMoves.Teaching);
        foreach (Bot bot in bots.Values)
        {
            // Only one mode is kept for all bots. With several bots, the last bot enumerated
            // decides it.
            AppDomain.CurrentDomain.SetData(Keep + "mode", bot.KeptMode.ToString());
            // The gun and stow keys include the rig pointer. Carried finds each bot again by its
            // surviving rig's pointer.
            AppDomain.CurrentDomain.SetData(Keep + "gun." + bot.rig.Pointer, bot.OwnGun);
            AppDomain.CurrentDomain.SetData(Keep + "stow." + bot.rig.Pointer, bot.KeepStowed());
            // Detaching is done one bot at a time and its errors are swallowed, so one bad bot
            // cannot stop the rest from being handed over.
            try { bot.Detach(); } catch (Exception ) { }
        }
        bots.Clear();
        // This is set after the bots are cleared. From here on every patch lets the game do its
        // own handling.
        shutDown = true;
        Hooking.OnPostFireGun -= onGunFired;
        Hooking.OnLevelUnloaded -= onLevelUnloaded;
        Hooking.OnGripAttached -= onGripOn;
        Hooking.OnGripDetached -= onGripOff;
        Clone.Stop();
        ExactClone.Stop();
        MoveSlots.Shutdown();
        GripBook.Shutdown();
        SelfTaught.Save();
        Lessons.Cancel();
        Recorder.Stop();
        Knowledge.Save();
        GunMoves.Save();
        Lab.Shutdown();
    }

    private static bool shutDown;

    private static bool botDestroyed;
    private static int botDestroyedFrame;

    /// <summary>Lets BoneLib's report through unless a bot's own rig said it was destroyed this same frame.</summary>
    private static bool BoneLibDestroyedPrefix()
    {
        // After shutdown, or when no bot's rig reported anything, BoneLib's report always goes
        // through.
        if (shutDown || !botDestroyed) return true;
        // The flag is used up by the first BoneLib report that follows. Only one report is dropped
        // for each rig destroy, and only when both come in the same frame.
        botDestroyed = false;
        return botDestroyedFrame != Time.frameCount;
    }

    /// <summary>Marks a bot going, stamped with the frame.</summary>
    private static void DestroyPrefix(RigManager __instance) { if (!shutDown && BotRig.IsBot(__instance)) { botDestroyed = true; botDestroyedFrame = Time.frameCount; } }

    public static void SpawnBot() => Spawn(false);

    /// <summary>An enemy bot to fight, from outside this file.</summary>
    public static void SpawnEnemyBot() => Spawn(true);

    private static bool spawning;

    public static bool IsEnemy(RigManager rig) { return rig != null && bots.TryGetValue(rig.Pointer, out var bot) && bot.enemy; }

    public static void RemoveAllBots() => RemoveAll();

    public static void BringAllBots() => BringAll();

    public static void SetModeAll(Bot.Mode mode) => SetMode(mode);

    private static void SetMode(Bot.Mode mode)
    {
        if (bots.Count == 0) { Spawnables.Notify("Spawn a bot first"); return; }
        if (mode == Bot.Mode.Replay && Recorder.Recording) { Recorder.Stop(); if (recordToggle != null) recordToggle.Value = false; }
        foreach (Bot bot in bots.Values) if (!bot.Puppet) bot.SetMode(mode);
    }

    /// <summary>Bring the bots in front of me, side by side.</summary>
    private static void BringAll()
    {
        Transform head = Player.Head;
        if (head == null) return;
        Vector3 ahead = head.forward;
        ahead.y = 0;
        // A head looking straight up or down has almost no level forward direction. Plain world
        // forward is used in that case, so normalizing never meets a zero vector.
        ahead = ahead.sqrMagnitude < 0.001f ? Vector3.forward : ahead.normalized;
        int n = 0;
        foreach (Bot bot in bots.Values)
        {
            if (bot.Puppet) continue; // someone else's bot, not ours
            // The bots alternate sides and widen as they go. n = 0, 1, 2, 3 gives offsets of +0.6,
            // -1.2, +1.8 and -2.4 times 1.2 m along the sideways axis, measured from straight
            // ahead.
            Vector3 side = Vector3.Cross(Vector3.up, ahead) * (((n % 2 == 0) ? 1f : -1f) * (n + 1) / 2f * 1.2f);
            Vector3 feet = head.position + ahead * 1.8f + side;
            if (Physics.Raycast(feet, Vector3.down, out RaycastHit ground, 4f, ~0, QueryTriggerInteraction.Ignore)) feet = ground.point;
            // Bots are turned to face back toward the player.
            bot.BringTo(feet, -ahead);
            n++;
        }
    }

    public static IEnumerable<Bot> All => bots.Values;

    public static Bot Of(RigManager rig) => rig != null && bots.TryGetValue(rig.Pointer, out Bot one) ? one : null;

    private static void Spawn(bool enemy)
    {
        Transform head = Player.Head;
        if (head == null || spawning) return;
        Vector3 ahead = head.forward;
        ahead.y = 0;
        ahead = ahead.sqrMagnitude < 0.001f ? Vector3.forward : ahead.normalized;
        Vector3 feet = head.position + ahead * 2.0f;
        if (Physics.Raycast(feet, Vector3.down, out RaycastHit hit, 4f, ~0, QueryTriggerInteraction.Ignore)) feet = hit.point;
        else feet.y -= 1.6f; // no floor in reach: a guess below the head
        SpawnAt(enemy, feet, -ahead, null);
    }

    /// <summary>Two teams facing each other on whatever ground is ahead, each given a random gun and switched on.</summary>
    private static void Battle() { int each = Mathf.Clamp(Mathf.RoundToInt(Tuning.F("battle.each", 5f)), 1, 8); Battle(each, each); }

    /// <summary>A battle with its own numbers, from outside this file: at most eight to a side.</summary>
    public static void LabBattle(int friends, int enemies) => Battle(Mathf.Clamp(friends, 0, 8), Mathf.Clamp(enemies, 1, 8));

    private static void Battle(int friends, int enemies)
    {
        Transform head = Player.Head;
        if (head == null) return;
        Vector3 ahead = head.forward;
        ahead.y = 0;
        ahead = ahead.sqrMagnitude < 0.001f ? Vector3.forward : ahead.normalized;
        Vector3 side = Vector3.Cross(Vector3.up, ahead);
        // Both lines are laid out to the length of the larger team, so places line up across the
        // gap. The smaller team just leaves its outer places unused.
        int each = Mathf.Max(friends, enemies);
        float apart = Tuning.F("battle.apart", 40f), gap = Tuning.F("battle.gap", 2.2f);
        // If that much room is not straight ahead, move the far team closer until there is.
        Vector3 middle = head.position + ahead * 3f;
        // Walks the far team in from the tuned distance, 3 m at a time, and stops at the first
        // distance where every one of the `each` places lands on open ground. With the default 40,
        // the tries are 40, 37, 34 and so on down to 10. Nothing below 8 m is tried.
        float away = apart; for (; away >= 8f; away -= 3f) { int roomy = 0; for (int man = 0; man < each; man++) if (Ground(middle + ahead * away + side * ((man - (each - 1) * 0.5f) * gap), out _)) roomy++; if (roomy == each) break; }
        // After the loop, `away` under 8 means no tried distance had room for the whole line. No
        // one is queued then.
        if (away < 8f) { Spawnables.Notify("No open ground ahead for a battle: face somewhere with room"); return; }
        for (int man = 0; man < each; man++)
        {
            // This centres the line on the middle. With `each` = 5 and a gap of 2.2, the offsets
            // along `side` are -4.4, -2.2, 0, 2.2 and 4.4.
            Vector3 at = side * ((man - (each - 1) * 0.5f) * gap);
            // A place whose ground test fails is skipped instead of moved. That team can then end
            // up smaller than asked, even though the notice below still gives the asked numbers.
            if (man < friends && Ground(middle + at, out Vector3 feet)) toMake.Enqueue((false, feet, ahead));
            if (man < enemies && Ground(middle + ahead * away + at, out Vector3 across)) toMake.Enqueue((true, across, -ahead));
        }
        Spawnables.Notify("Battle: " + friends + " against " + enemies + ", " + away.ToString("0") + " m apart");
        Lab.Event("battle: " + friends + " against " + enemies + ", " + away.ToString("0") + " m apart");
    }

    /// <summary>The floor under a point, level enough and free of anything standing on it: the feet of a line of battlers.</summary>
    private static bool Ground(Vector3 near, out Vector3 feet)
    {
        feet = near;
        if (!Physics.Raycast(near + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 10f, ~0, QueryTriggerInteraction.Ignore)) return false;
        if (hit.normal.y < 0.7f || Physics.CheckSphere(hit.point + Vector3.up * 1.1f, 0.3f, ~0, QueryTriggerInteraction.Ignore)) return false;
        feet = hit.point;
        return true;
    }

    /// <summary>Between frames: one spawn in flight at a time, and each battler is given a random gun a moment and a half after it is made.</summary>
    private static void MakeBattle()
    {
        // Only one BotRig.Create may be in flight at a time. A battle's bots are therefore made
        // one per callback, not all at once.
        if (!spawning && toMake.Count > 0)
        {
            (bool enemy, Vector3 feet, Vector3 facing) = toMake.Dequeue();
            SpawnAt(enemy, feet, facing, bot => { bot.SetMode(Bot.Mode.Brain); toArm.Add((bot, Time.time + 1.5f)); });
        }
        // The loop runs backwards so RemoveAt does not skip an entry.
        for (int go = toArm.Count - 1; go >= 0; go--)
        {
            (Bot bot, float at) = toArm[go];
            // A bot that died before its gun was due is dropped without a gun.
            if (!bot.Alive) { toArm.RemoveAt(go); continue; }
            if (Time.time < at) continue;
            toArm.RemoveAt(go);
            string gun = Bot.RandomGun();
            if (gun != null) bot.LabGive(gun);
        }
    }

    private static readonly Queue<(bool enemy, Vector3 feet, Vector3 facing)> toMake = new Queue<(bool, Vector3, Vector3)>();
    private static readonly List<(Bot who, float at)> toArm = new List<(Bot, float)>();

    private static void SpawnAt(bool enemy, Vector3 feet, Vector3 facing, Action<Bot> made)
    {
        // A second spawn while one is in flight is silently ignored.
        if (spawning) return;
        // The yaw is worked out before the rig exists and is handed to the bot when it is made.
        float yaw = Recorder.Yaw(facing);
        spawning = true;
        BotRig.Create(feet, facing, rig =>
        {
            // This is cleared before any early return, so shutdown or a later failure cannot leave
            // spawning blocked.
            spawning = false;
            if (shutDown || rig == null) return;
            // The enemy mark is a child object on the rig, which is how other code can see that it
            // is an enemy.
            if (enemy) new GameObject("BotEnemyMark").transform.SetParent(rig.transform, false);
            Bot bot = new Bot(rig, yaw);
            bots[rig.Pointer] = bot;
            BotRig.CopyPlayerAvatar(rig, null);
            if (enemy)
            {
                bot.SetMode(Bot.Mode.Brain);
                // A caller with its own `made` callback, such as a battle, does its own notices.
                // The single-spawn messages are held back then.
                if (made == null) Spawnables.Notify("Enemy bot spawned (" + bot.personality.Describe() + "): it is coming for you");
            }
            else if (made == null) Spawnables.Notify("Bot spawned: " + bot.personality.Describe());
            made?.Invoke(bot);
        });
    }

    private static void RemoveAll()
    {
        toMake.Clear();
        toArm.Clear();
        List<nint> gone = new List<nint>();
        // Puppets belong to another player and stay. Keys are gathered first because the
        // dictionary cannot be changed while it is enumerated.
        foreach (var kv in bots) if (!kv.Value.Puppet) { kv.Value.Remove(); gone.Add(kv.Key); }
        foreach (nint pointer in gone) bots.Remove(pointer);
    }

    /// <summary>A bot made for the connection: false when one cannot be made now.</summary>
    public static bool NetSpawn(bool enemy, string avatar, Vector3 scale, Vector3 feet, float yaw, Action<Bot> made)
    {
        // Returns false without touching `spawning`, so the caller can try again on a later frame.
        if (spawning || shutDown || Player.Head == null) return false;
        spawning = true;
        BotRig.Create(feet, Quaternion.Euler(0f, yaw, 0f) * Vector3.forward, rig =>
        {
            spawning = false;
            // Here `made` is always called, with null on failure, so the network side always hears
            // back.
            if (shutDown || rig == null) { made(null); return; }
            if (enemy) new GameObject("BotEnemyMark").transform.SetParent(rig.transform, false);
            Bot bot = new Bot(rig, yaw);
            bots[rig.Pointer] = bot;
            made(bot);
            bot.NetWear(avatar, scale);
        });
        return true;
    }

    public static void NetRemove(Bot bot)
    {
        if (bot == null) return;
        nint key = IntPtr.Zero;
        bool found = false;
        // The bot is looked up by reference, because the caller has no rig pointer. Remove is
        // still called even when the bot is not in the table.
        foreach (var kv in bots) if (ReferenceEquals(kv.Value, bot)) { key = kv.Key; found = true; break; }
        try { bot.Remove(); } catch (Exception) { }
        if (found) bots.Remove(key);
    }

    /// <summary>Settings and bots kept by a build that was put away are taken over by this one.</summary>
    private static void Carried()
    {
        AppDomain domain = AppDomain.CurrentDomain;
        if (domain.GetData(Keep + "lab") is bool wasLab) Lab.On = wasLab;
        if (domain.GetData(Keep + "safe") is bool wasSafe) Lab.Safe = wasSafe;
        if (domain.GetData(Keep + "thoughts") is bool wasThoughts) ShowThoughts = wasThoughts;
        // OwnSpawns is always reset after a rebuild, even though Shutdown stores it.
        OwnSpawns = false;
        if (domain.GetData(Keep + "stayNear") is bool wasNear) StayNear = wasNear;
        if (domain.GetData(Keep + "drivePractice") is bool wasDrive) DriveSkill.Practice = wasDrive;
        if (domain.GetData(Keep + "practice") is bool wasPractice) Targets.Practice = wasPractice;
        if (domain.GetData(Keep + "follow") is float wasFollow) FollowDistance = wasFollow;
        if (domain.GetData(Keep + "teach") is bool wasGunTeach) GunMoves.Teaching = wasGunTeach;
        // A missing or unreadable mode stays at Stand.
        var kept = Bot.Mode.Stand; if (domain.GetData(Keep + "mode") is string name) Enum.TryParse(name, out kept);
        try
        {
            foreach (RigManager rig in UnityEngine.Object.FindObjectsOfType<RigManager>())
            {
                // Rigs already known to this build are skipped, as are rigs that are not bots, so
                // a bot is never wrapped twice.
                if (!BotRig.IsBot(rig) || bots.ContainsKey(rig.Pointer)) continue;
                // A puppet of another player's bot is not carried over.
                if (rig.transform.Find("ValneLioNetPuppet") != null) { UnityEngine.Object.Destroy(rig.gameObject); continue; }
                var ownRig = rig.ControllerRig.TryCast<OpenControllerRig>();
                float facing = ownRig != null && ownRig.vrRoot != null ? ownRig.vrRoot.eulerAngles.y : rig.transform.eulerAngles.y;
                var behaviour = new Bot(rig, facing);
                bots[rig.Pointer] = behaviour;
                behaviour.TakeStowed(domain.GetData(Keep + "stow." + rig.Pointer) as object[]);
                // The stowed items are taken once. The key is cleared so a later rebuild does not
                // hand the same items over again.
                domain.SetData(Keep + "stow." + rig.Pointer, null);
                if (kept != Bot.Mode.Stand) behaviour.SetMode(kept);
                // The gun in its right hand, or failing that the one the old build said it owned.
                var held = rig.physicsRig != null ? Player.GetComponentInHand<Gun>(rig.physicsRig.rightHand) : null;
                // The held gun wins. The second argument tells AdoptGun whether it is already in
                // the hand.
                var gun = held ?? domain.GetData(Keep + "gun." + rig.Pointer) as Gun;
                if (gun != null) behaviour.AdoptGun(gun, held != null);
            }
        }
        catch (Exception bad) { MelonLogger.Warning("Bot Player: the bots about could not be taken over: " + bad.Message); }
        if (bots.Count > 0) Lab.Event("new build took over " + bots.Count + " bot(s), mode " + kept);
    }

    private static void PatchExact(Harmony harmony, Type type, string method, Type[] takes, string prefix)
    {
        try
        {
            harmony.Patch(
                AccessTools.Method(type, method, takes), prefix != null ? new HarmonyMethod(typeof(BotManager), prefix, null) : null, null, null, null, null);
        }
        catch (Exception bad) { MelonLogger.Warning("Bot Player: could not hook " + type.Name + "." + method + ": " + bad.Message); }
    }

    private static void Patch(Harmony harmony, Type type, string method, string prefix, string postfix)
    {
        try
        {
            harmony.Patch(
                AccessTools.Method(type, method),
                prefix != null ? new HarmonyMethod(typeof(BotManager), prefix, null) : null,
                postfix != null ? new HarmonyMethod(typeof(BotManager), postfix, null) : null,
                null, null, null);
        }
        catch (Exception bad) { MelonLogger.Warning("Bot Player: could not hook " + type.Name + "." + method + ": " + bad.Message); }
    }

    /// <summary>Once a frame: everything the bots share, then each bot's own update. A bot whose rig has not driven it for more than two
    /// frames is driven from here instead.</summary>
    public static void Update()
    {
        if (shutDown) return;
        try {
            GunWeight.Sweep(); Race.Step(); CarDoors.Sweep(); Orders.Step();
        } catch (Exception bad) { MelonLogger.Warning("Bot Player: gun weight: " + bad.Message); }

        // New bots appear only here, between frames.
        try { MakeBattle(); } catch (Exception bad) { MelonLogger.Warning("Bot Player: battle: " + bad.Message); toMake.Clear(); toArm.Clear(); }

        HeadsetGuard.Update();

        Lab.Update();
        Recorder.Watch();
        Recorder.Update();
        Clone.Update();
        MoveSlots.Update();
        Lessons.Update();
        Lab.Switch(); Lab.KeepSafe();
        WallGrab.Update();
        ClimbMoves.Update();
        Knowledge.Tick(Time.deltaTime, bots.Count > 0); SelfTaught.Tick();
        GunMoves.Update();
        GripBook.Update();
        if (bots.Count > 0 || GunMoves.Teaching) PlayerWatch.Update();
        if (bots.Count > 0) { Gestures.Update(); Movers.Update(); PortalWays.Update(); }
        Bot.ClearDropped();
        // Network errors are logged at most once every 10 seconds.
        try { NetBots.Update(bots.Values); } catch (Exception bad) { if (Time.time - netSaidAt > 10) { netSaidAt = Time.time; MelonLogger.Warning("Bot Player: sharing the bots with the other players went wrong: " + bad.Message); } }
        if (bots.Count == 0) return;
        float delta = Time.deltaTime;
        List<nint> gone = null;
        // Dead bots are collected and removed after the loop, because the dictionary cannot change
        // while it is enumerated.
        foreach (var kv in bots) if (!kv.Value.Alive) (gone ??= new ()).Add(kv.Key);
        else
        {
            try
            {
                // Lab.Who names the bot whose work is running, and is always cleared afterwards,
                // even if the update throws.
                Lab.Who = kv.Value.Name;
                kv.Value.Update(delta);
                // Bots are normally driven from DrivePrefix. If that hook has not fired for more
                // than two frames, the bot is driven here and counted in Missed.
                if (Time.frameCount - kv.Value.LastDriveFrame > 2) { kv.Value.Drive(); Missed++; }
            }
            finally { Lab.Who = null; }
        }
        if (gone != null) foreach (nint pointer in gone) if (bots.ContainsKey(pointer)) { try { bots[pointer].Remove(); } catch (Exception) { } bots.Remove(pointer); }
    }

    private static float netSaidAt = -100f;

    private static Bot Find(RigManager rig) => rig != null && bots.TryGetValue(rig.Pointer, out Bot one) ? one : null;

    /// <summary>Each bot's physics step: puppets follow the connection, exact clones are left alone, the rest replay, climb, keep their
    /// stowed things with them and fire their guns.</summary>
    public static void FixedUpdate()
    {
        if (shutDown) return;
        foreach (Bot bot in bots.Values)
        {
            try
            {
                float delta = Time.fixedDeltaTime;
                // Puppets only follow the connection, and exact clones get no physics step from
                // here.
                if (bot.Puppet) { bot.NetFixed(delta); continue; }
                if (bot.Exact) continue;
                Lab.Who = bot.Name;
                bot.CloneFixed(delta);
                bot.ClimbFixed(delta);
                bot.StowFollow();
                bot.SpeedGuard();
                bot.GunFixed(delta);
                Lab.Who = null;
            }
            catch (Exception bad) { MelonLogger.Error("Bot Player clone: " + bad.Message); }
        }
    }

    /// <summary>While an exact clone is recorded, the player's own rig is noted every frame.</summary>
    private static void RecordPostfix(OpenControllerRig __instance)
    {
        if (!shutDown && ExactClone.Recording && __instance != null && __instance.manager == Player.RigManager) ExactClone.NoteFrame(__instance);
    }

    private static void ExactGrip(Grip grip, Hand hand, bool on)
    {
        ExactClone.OnGrip(grip, hand, on);
        Bot bot = hand != null ? Find(hand.manager) : null;
        if (bot == null) return;
        bot.ExactGrip(grip, hand, on);
    }

    public static void PlayExact()
    {
        if (ExactClone.Recording) { ExactClone.Stop(); if (exactToggle != null) exactToggle.Value = false; }
        if (bots.Count == 0) { Spawnables.Notify("Spawn a bot first"); return; }
        // Only the first bot plays the exact clone. The loop returns after one.
        foreach (Bot bot in bots.Values) { bot.PlayExact(ExactClone.Latest(), loopClone); return; }
    }

    public static void PlayClone()
    {
        if (Clone.Recording) { Clone.Stop(); if (cloneToggle != null) cloneToggle.Value = false; }
        if (bots.Count == 0) { Spawnables.Notify("Spawn a bot first"); return; }
        // Only the first bot plays the clone.
        foreach (Bot bot in bots.Values) { bot.PlayClone(Clone.Last, loopClone); return; }
    }

    public static void UseLessons(string named)
    {
        if (bots.Count == 0) { Spawnables.Notify("Spawn a bot first"); return; }
        if (Lessons.Count == 0) { Spawnables.Notify("Nothing learned yet: turn on Learn from me, pick a tool up and use it"); return; }
        foreach (Bot bot in bots.Values)
        {
            // A lesson is picked for each bot in turn, so different bots may get different
            // lessons.
            Lessons.Lesson lesson = Lessons.Pick(null, named);
            if (lesson == null) Spawnables.Notify("No lesson for that");
            else if (bot.UseLesson(lesson, false)) Spawnables.Notify("Using the " + lesson.name + " as you did");
        }
    }

    /// <summary>Shows a clip on the standing bot nearest the player.</summary>
    public static void Preview(Frame[] clip)
    {
        Transform head = Player.Head;
        Bot nearest = null;
        float best = float.MaxValue;
        foreach (Bot bot in bots.Values)
        {
            // Bots without a head, dead or down are passed over. If nothing is left, nothing is
            // shown.
            if (bot.Head == null || bot.dead || bot.Down || head == null) continue;
            float distance = (bot.Head.position - head.position).magnitude;
            if (distance < best) { best = distance; nearest = bot; }
        }
        if (nearest != null) nearest.Preview(clip);
    }

    /// <summary>Moves everything learned into a dated backup folder and starts over; returns that folder.</summary>
    public static string FreshStart()
    {
        Recorder.Stop();
        if (recordToggle != null) recordToggle.Value = false;
        GunMoves.Save();
        string folder = AssetFiles.SaveFolder("");
        string backup = Path.Combine(folder, "backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        Directory.CreateDirectory(backup);
        int moved = 0;
        foreach (string sub in new[] { "recordings", "lessons", "moves" })
        {
            string from = Path.Combine(folder, sub);
            // Empty folders are left where they are. Only the moved folders and files are counted.
            if (Directory.Exists(from) && Directory.GetFileSystemEntries(from).Length != 0) { Directory.Move(from, Path.Combine(backup, sub)); moved++; }
        }
        foreach (string file in new[] { "gunmoves.json", "climbs.json" })
        {
            string from = Path.Combine(folder, file);
            if (File.Exists(from)) { File.Move(from, Path.Combine(backup, file)); moved++; }
        }
        GunMoves.Reset();
        ClimbMoves.Reset();
        Lessons.Reset();
        MoveSlots.Reload();
        MotionLibrary.Reload();
        Lab.Event("fresh start: " + moved + " things put away in " + backup);
        return backup;
    }

    public static void SetCloneLoop(bool on) => loopClone = on;

    private static Bot BotOf(Player_Health health)
    {
        RigManager rig = health != null ? health.GetComponentInParent<RigManager>() : null;
        return rig != null && BotRig.IsBot(rig) && bots.TryGetValue(rig.Pointer, out Bot bot) ? bot : null;
    }

    /// <summary>A bot's hand grabbing a magazine is kept from the game's own handling.</summary>
    private static bool BotMagazinePrefix(Hand hand)
    {
        // Returning false skips the game's grab handling for bot hands. On any error the game
        // handles it as usual.
        try { return shutDown || hand == null || !BotRig.IsBot(hand.GetComponentInParent<RigManager>()); }
        catch (Exception) { return true; }
    }

    /// <summary>Whether the game may use this pouch: not when there is none, nor when it is a bot's.</summary>
    private static bool AmmoWorks(AmmoInventory pouch)
    {
        if (shutDown) return true;
        try
        {
            bool botPouch = pouch != null && BotRig.IsBot(pouch.GetComponentInParent<RigManager>());
            if ((pouch == null || botPouch) && !ammoSaid)
            {
                ammoSaid = true;
                Lab.Event("ammo: a call to " + (pouch == null ? "no pouch at all" : "a bot's pouch") + " left out");
            }
            // False when there is no pouch or it is a bot's. Only the first such call is logged,
            // through ammoSaid.
            return pouch != null && !botPouch;
        }
        catch (Exception) { return true; }
    }

    private static bool BotAmmoAddPrefix(AmmoInventory __instance) => AmmoWorks(__instance);

    private static Exception AmmoFinalizer(Exception __exception)
    {
        if (__exception != null) AmmoFailures++;
        // Exceptions are swallowed while the mod runs, and passed on again once it is shut down.
        return shutDown ? __exception : null;
    }

    /// <summary>A bot's pouch always counts as full.</summary>
    private static bool BotAmmoCountPrefix(AmmoInventory __instance, ref int __result)
    {
        if (AmmoWorks(__instance)) return true;
        // Returning false skips the original method, so 999 becomes the answer.
        __result = 999;
        return false;
    }

    /// <summary>A hard enough knock against a bot's body is passed on to that bot.</summary>
    private static void BotBumpPrefix(PlayerDamageReceiver __instance, Collision collision)
    {
        if (shutDown || bots.Count == 0 || __instance == null || collision == null) return;
        try
        {
            // Impulses under 5 (25 is 5 squared) are ignored.
            if (collision.impulse.sqrMagnitude < 25f) return;
            Bot bot = Find(__instance.GetComponentInParent<RigManager>());
            if (bot != null) bot.Bumped(__instance.bodyPart, collision);
        }
        catch (Exception) { }
    }

    /// <summary>Fires before the game's own drive through <see cref="OpenControllerRig.OnRealHeptaEarlyUpdate"/>: a bot drives its own rig here.</summary>
    private static void DrivePrefix(OpenControllerRig __instance)
    {
        if (shutDown) return;
        PrefixCalls++;
        Bot bot = Find(__instance.manager);
        if (bot == null) { PrefixNoBot++; return; }        // the player: the game does everything
        try { Lab.Who = bot.Name; bot.Drive(); } finally { Lab.Who = null; }
    }

    /// <summary>A bot's early update runs without the pause callback; it is put back afterwards.</summary>
    private static void EarlyPrefix(OpenControllerRig __instance, ref Il2CppSystem.Action<bool> __state)
    {
        // The pause callback is saved for every rig, because the postfix restores it whether or
        // not it was cleared.
        __state = OpenControllerRig.OnPauseStateChange;
        if (!shutDown && BotRig.IsBot(__instance.manager)) OpenControllerRig.OnPauseStateChange = null;
    }

    private static void EarlyPostfix(ref Il2CppSystem.Action<bool> __state) => OpenControllerRig.OnPauseStateChange = __state;

    /// <summary>A bot's rig does not take part in camera rendering.</summary>
    private static bool CameraPrefix(OpenControllerRig __instance) => shutDown || !BotRig.IsBot(__instance.manager);

    /// <summary>A bot's walk stick comes from the bot; the player's is noted while an exact clone is recorded.</summary>
    private static void MovePrefix(RemapRig __instance, ref Vector2 axis, ref bool inputPressed)
    {
        if (shutDown) return;
        Bot bot = Find(__instance.manager);
        if (bot == null)
        {
            if (ExactClone.Recording && __instance.manager == Player.RigManager) ExactClone.NoteMove(axis, inputPressed);
            return;
        }
        if (bot.ExactMove(ref axis, ref inputPressed)) return;
        axis = bot.Walk;
        // Stick input counts as pressed above a length of 0.02 (0.0004 is 0.02 squared).
        inputPressed = axis.sqrMagnitude > 0.0004f;
    }

    /// <summary>A hit on a bot is taken by the bot instead of the game's health.</summary>
    private static bool BotHitPrefix(Player_Health __instance, Attack attack, PlayerDamageReceiver.BodyPart part)
    {
        if (shutDown) return true;
        Bot bot = BotOf(__instance); if (bot == null) return true;
        // The hit is always stopped from reaching the game's health, even if the bot's own
        // handling throws.
        try { bot.TakeHit(attack != null ? attack.damage : 0, attack, part); } catch (Exception) { }
        return false;
    }

    /// <summary>Plain damage to a bot is taken as a knock by the bot instead of the game's health.</summary>
    private static bool BotDamagePrefix(Player_Health __instance, float damage)
    {
        if (shutDown) return true;
        Bot bot = BotOf(__instance); if (bot == null) return true;
        bot.TakeKnock(damage);
        // Returning false means the game's health takes no damage for a bot.
        return false;
    }

    /// <summary>Fires after every <see cref="Poolee.OnSpawn"/>, for anything any pool spawns.</summary>
    private static void SpawnPostfix(Poolee __instance)
    {
        if (shutDown) return;
        HeadsetGuard.OnSpawn(__instance);
        Bot.NoteSpawn(__instance);
        Clone.OnSpawn(__instance);
        ExactClone.OnSpawn(__instance);
    }
}
