/*
 * Runs a file-driven test bench for the bots while the game is running. Update polls commands.txt,
 * queues its lines, and feeds them one by one to Run, which calls into the bot manager, the bots
 * and other helpers. A "wait" line holds back the rest of the queue. The same Update also writes
 * telemetry while On is set and steps the training rounds in Train. Those rounds spawn enemies
 * through the Zombies mod, which is found by reflection, and log each round to episodes.csv. All
 * output goes to files in Folder, and failures are caught and logged instead of being thrown into
 * the game loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// <summary>
    /// A way to test the mod while it is running, without building it. Lines written to
    /// commands.txt in the lab folder are run as commands, like "spawn", "wave 3",
    /// "remove", "mode listen", "gun raycarbine", "snap front" or "wait 5". While a file
    /// named enable.txt is in that folder, the state of the bots is written to
    /// telemetry.jsonl every fifth of a second, and "snap" writes a picture of a bot to
    /// the same folder.
    /// </summary>
    public static class Lab
    {
        /// <summary>
        /// Gates telemetry writing in Update. It is set by Switch from enable.txt, by the "lab"
        /// command and by "train", so whichever of these ran last wins.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Earliest time Switch may check the folder again, so the file check costs at most one
        /// call every 5 s.
        /// </summary>
        static float switchAt;
        /// <summary>
        /// Earliest time of the next Poll, 0.4 s after the last one.
        /// </summary>
        static float pollAt;
        /// <summary>
        /// Commands read from the file but not yet run, in file order. Update drains it from the
        /// front.
        /// </summary>
        static Queue<string> queue = new Queue<string>();
        /// <summary>
        /// Time a "wait" line holds the queue until. At 0 nothing is held.
        /// </summary>
        static float waitUntil;
        /// <summary>
        /// Earliest time of the next telemetry write, 0.2 s after the last one.
        /// </summary>
        static float telemetryAt;
        /// <summary>
        /// Opened on the first write in WriteTelemetry and in Event, and closed only in Shutdown.
        /// </summary>
        static StreamWriter telemetry;
        static StreamWriter events;
        /// <summary>
        /// Created lazily by Snap and kept for later snaps. ForgetLevel drops the reference so the
        /// next snap builds a new one.
        /// </summary>
        static Camera camera;
        /// <summary>
        /// The 800 by 600 target the camera renders into. Snap reads its pixels back to make the
        /// PNG.
        /// </summary>
        static RenderTexture picture;
        /// <summary>
        /// Counts pictures for the file names. It is never reset, so names keep rising for the
        /// whole session.
        /// </summary>
        static int snaps;
        /// <summary>
        /// Training state. If roundsLeft &lt;= 0 and roundEndAt &lt; 0, training is off. If
        /// roundEndAt &lt; 0 with rounds left, a round is running. If roundEndAt &gt;= 0, the bench
        /// is in the pause after a round, or before the first round.
        /// </summary>
        static int roundsLeft;
        static float roundEndAt = -1f;
        /// <summary>
        /// Round number written to episodes.csv. It is not reset by "train", so numbering continues
        /// across training runs.
        /// </summary>
        static int round;
        static float roundStart;
        /// <summary>
        /// Counters copied when a round starts. Train subtracts them from the current values to get
        /// the figures for that round alone.
        /// </summary>
        static int killsAtStart, closeCallsAtStart, shotsAtStart, reloadsAtStart;
        /// <summary>
        /// The Zombies mod's static LabSpawn and LabRemoveAll, cached by FindZombies. labRemoveAll
        /// may stay null even when labSpawn is found.
        /// </summary>
        static MethodInfo labSpawn, labRemoveAll;
        /// <summary>
        /// When set, Event puts this in brackets in front of every logged line.
        /// </summary>
        public static string Who;

        /// <summary>
        /// The folder the lab reads its commands from and writes its files to.
        /// </summary>
        public static string Folder { get { return AssetFiles.SaveFolder("lab"); } }
        /// <summary>
        /// The file Poll reads and then empties.
        /// </summary>
        static string Commands { get { return Path.Combine(Folder, "commands.txt"); } }

        /// <summary>
        /// Sets On to whether enable.txt exists, at most once every 5 s. An exception from the file
        /// check leaves On as it was.
        /// </summary>
        public static void Switch()
        {
            if (Time.time < switchAt) return;
            switchAt = Time.time + 5f;
            try { On = File.Exists(Path.Combine(Folder, "enable.txt")); }
            catch (Exception) { }
        }

        /// <summary>
        /// Drives the lab once per frame. It updates tuning, polls the file every 0.4 s, runs every
        /// queued command whose wait is over, writes telemetry every 0.2 s while On is set, and
        /// steps training.
        /// </summary>
        public static void Update()
        {
            Tuning.Update();
            if (Time.time >= pollAt)
            {
                pollAt = Time.time + 0.4f;
                Poll();
            }
            // A "wait 60" line pauses the reading of the command file, so a test can do
            // something now, and the thing after it a number of seconds later.
            while (queue.Count > 0 && Time.time >= waitUntil)
            {
                // Several commands can run in one frame. For example, "spawn", "wait 5", "snap"
                // runs spawn and wait in the same frame, then holds the loop until snap runs 5 s
                // later.
                string next = queue.Dequeue();
                float gap;
                // Only "wait " followed by a number that parses with invariant culture counts as a
                // wait. "wait x" or a bare "wait" goes to Run and is logged as an unknown command.
                if (next.StartsWith("wait ", StringComparison.OrdinalIgnoreCase)
                    && float.TryParse(next.Substring(5).Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out gap))
                {
                    // Setting waitUntil ends the while loop in this frame, because Time.time is
                    // now below it. A gap of 0 or less does not hold anything.
                    waitUntil = Time.time + gap;
                    Event("> " + next);
                }
                else Run(next);
            }
            // Telemetry is only written while On is set, and Train runs every frame whatever On
            // is.
            if (On && Time.time >= telemetryAt)
            {
                telemetryAt = Time.time + 0.2f;
                WriteTelemetry();
            }
            Train();
        }

        /// <summary>
        /// Closes the files this has open, when the mod is shut down, because this is a
        /// static class and is not destroyed with anything else.
        /// </summary>
        public static void Shutdown()
        {
            // Dispose errors are ignored so the fields below are always cleared, and the queue and
            // any training are dropped too.
            try { if (telemetry != null) telemetry.Dispose(); if (events != null) events.Dispose(); }
            catch (Exception) { }
            telemetry = null;
            events = null;
            if (camera != null) UnityEngine.Object.Destroy(camera.gameObject);
            if (picture != null) UnityEngine.Object.Destroy(picture);
            camera = null;
            picture = null;
            queue.Clear();
            roundsLeft = 0;
            roundEndAt = -1f;
        }

        /// <summary>
        /// Drops what was waiting to be run and any training, when a level is left.
        /// </summary>
        public static void ForgetLevel()
        {
            // Unlike Shutdown, this keeps the writers and the picture open. It also resets
            // waitUntil so a new level starts with no pending wait.
            queue.Clear();
            waitUntil = 0f;
            roundsLeft = 0;
            roundEndAt = -1f;
            camera = null;
        }

        /// <summary>
        /// Moves the lines in commands.txt into the queue. The lines are queued only after the file
        /// has been emptied, so a failing read or write queues nothing and the same lines are read
        /// again on a later poll. An IOException is ignored quietly, and any other exception is
        /// logged.
        /// </summary>
        static void Poll()
        {
            try
            {
                if (!File.Exists(Commands)) return;
                string[] lines = File.ReadAllLines(Commands);
                // Emptying the file right after reading keeps each command from running again on
                // the next poll.
                File.WriteAllText(Commands, "");
                foreach (string line in lines)
                {
                    string command = line.Trim();
                    // Lines are trimmed first, so blank lines and lines starting with "#" after
                    // indentation are skipped as well.
                    if (command.Length > 0 && !command.StartsWith("#", StringComparison.Ordinal))
                        queue.Enqueue(command);
                }
            }
            catch (IOException) { }
            catch (Exception e) { Event("commands failed: " + e.Message); }
        }

        /// <summary>
        /// Splits a command into a lowercased first word (the verb) and the rest, logs it, and
        /// dispatches on the verb. words[0] is read before the try, so the command must hold at
        /// least one non-space character. Poll makes sure of this for file lines. Parse errors in
        /// the arguments, such as "wave abc", are caught below and logged as "command failed".
        /// </summary>
        public static void Run(string command)
        {
            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            // The rest keeps its case and inner spaces. For "ride host off" it is "host off", and
            // for "spawn" it is empty.
            string rest = command.Length > words[0].Length ? command.Substring(words[0].Length).Trim() : "";
            Event("> " + command);
            try
            {
                switch (verb)
                {
                    case "lab":
                        // Any argument other than "off", including none, turns the lab on.
                        On = rest != "off";
                        Event("lab " + (On ? "on" : "off"));
                        break;
                    case "spawn": BotManager.SpawnBot(); break;
                    case "remove": BotManager.RemoveAllBots(); break;
                    case "bring": BotManager.BringAllBots(); break;
                    case "mode":
                        Bot.Mode mode;
                        // Parsing ignores case, so "mode listen" and "mode LISTEN" both work. An
                        // unknown name is logged, and the mode is left unchanged.
                        if (Enum.TryParse(rest, true, out mode)) BotManager.SetModeAll(mode);
                        else Event("no such mode: " + rest);
                        break;
                    case "gun":
                        foreach (var b in BotManager.All) b.LabGive(rest);
                        break;
                    case "wave":
                        // A missing count defaults to 3, and a count that is not a number throws
                        // and is logged as a failed command.
                        int wave = words.Length > 1 ? int.Parse(words[1],
                            System.Globalization.CultureInfo.InvariantCulture) : 3;
                        foreach (var b in BotManager.All) b.LabWave(wave);
                        break;
                    case "lesson":
                        Event("lessons: " + Lessons.Summary() + " (" + Lessons.Names() + ")");
                        Event("lessons are for: " + Lessons.Purposes());
                        // Both summary lines are always logged. "lesson list" only logs them, a
                        // bare "lesson" passes null, and any other argument is passed as it
                        // stands.
                        if (rest != "list") BotManager.UseLessons(rest.Length > 0 ? rest : null);
                        break;
                    case "hurt":
                        // Passes the amount given, or 0.1 when there is none, to every bot.
                        foreach (var b in BotManager.All)
                            b.LabHurt(words.Length > 1 ? float.Parse(words[1],
                                System.Globalization.CultureInfo.InvariantCulture) : 0.1f);
                        break;
                    case "portal":
                        foreach (var b in BotManager.All) b.LabPortal();
                        break;
                    case "trip":
                        foreach (var b in BotManager.All)
                            b.LabTrip(words.Length > 1 ? float.Parse(words[1],
                                System.Globalization.CultureInfo.InvariantCulture) : 0.4f);
                        break;
                    case "curious":
                        Event("self-taught: " + SelfTaught.Summary());
                        foreach (var b in BotManager.All)
                            b.LabCurious(rest.Length > 0 ? rest : null);
                        break;
                    case "fresh":
                        Event("fresh start: " + BotManager.FreshStart());
                        break;
                    case "moves":
                        MoveSlots.LabArm(words.Length > 1 ? words[1] : "",
                            words.Length > 2 ? int.Parse(words[2],
                                System.Globalization.CultureInfo.InvariantCulture) : 1);
                        break;
                    case "addslot":
                        MoveSlots.LabAddRemove(rest, true);
                        break;
                    case "removeslot":
                        MoveSlots.LabAddRemove(rest, false);
                        break;
                    case "signal":
                        MoveSlots.LabSignal();
                        break;
                    case "climb":
                        foreach (var b in BotManager.All) b.LabClimb();
                        break;
                    case "ragdoll":
                        foreach (var b in BotManager.All)
                        {
                            // Logs the rig's loco and shutdown flags before and after RagdollRig,
                            // so the effect of that one call can be read from the log.
                            PhysicsRig rig = b.rig.physicsRig;
                            string before = "loco " + rig.ballLocoEnabled + ", shutdown " + rig.shutdown;
                            rig.RagdollRig();
                            Event("ragdoll lab: " + b.Name + " before " + before
                                + "; after RagdollRig: loco " + rig.ballLocoEnabled + ", shutdown " + rig.shutdown);
                        }
                        break;
                    case "down":
                        // The break inside the loop means only the first bot in BotManager.All is
                        // hurt, with a fixed amount of 5. The same pattern limits "catch" and
                        // "drive1" to one bot.
                        foreach (var b in BotManager.All) { b.LabHurt(5f); break; }
                        break;
                    case "order":
                        Bot.LabOrder();
                        break;
                    case "crate":
                        Bot.LabSpawnCrate(rest);
                        break;
                    case "seats":
                        Bot.LabSeats();
                        break;
                    case "ride":
                        foreach (var b in BotManager.All)
                        {
                            // "host" marks only the first bot and rides it. "host off" unrides
                            // only bots that were marked, "off" unrides every bot, a rest starting
                            // with "say" is passed whole, and anything else makes every bot ride.
                            if (rest == "host") { b.labHost = true; b.LabRide(); break; }
                            if (rest == "host off")
                            {
                                if (b.labHost) { b.labHost = false; b.LabUnride(); }
                            }
                            else if (rest == "off") b.LabUnride();
                            else if (rest.StartsWith("say")) b.LabRideSay(rest);
                            else b.LabRide();
                        }
                        break;
                    case "catch":
                        foreach (var b in BotManager.All) { b.LabCatch(); break; }
                        break;
                    case "shove":
                        foreach (var b in BotManager.All) b.LabShove();
                        break;
                    case "bringme":
                        foreach (var b in BotManager.All) b.LabBring();
                        break;
                    case "battle":
                        BotManager.LabBattle(words.Length > 1 ? int.Parse(words[1],
                                System.Globalization.CultureInfo.InvariantCulture) : 5,
                            words.Length > 2 ? int.Parse(words[2],
                                System.Globalization.CultureInfo.InvariantCulture) : 5);
                        break;
                    case "race":
                        if (rest == "off") Race.Stop("asked to");
                        else Race.Start();
                        break;
                    case "surrender":
                        foreach (var b in BotManager.All) b.LabSurrender();
                        break;
                    case "enemy":
                        BotManager.SpawnEnemyBot();
                        break;
                    case "sit":
                        foreach (var b in BotManager.All) b.LabSit(rest != "off");
                        break;
                    case "sitsay":
                        foreach (var b in BotManager.All) b.LabSitSay(rest);
                        break;
                    case "joints":
                        foreach (var b in BotManager.All) b.LabJoints();
                        break;
                    case "sprint":
                        foreach (var b in BotManager.All) b.LabSprint();
                        break;
                    case "legs":
                        Event("legs, you: " + Bot.LegsOf(BoneLib.Player.RigManager)
                            + ", last jump " + (Time.time - Recorder.PlayerJumpedAt).ToString("0.0")
                            + " s ago, time x" + Time.timeScale.ToString("0.00")
                            + ", gravity " + Physics.gravity.y.ToString("0.0")
                            + ", avatar " + (BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.avatar != null
                                ? BoneLib.Player.RigManager.avatar.name : "?")
                            + ", speed " + (BoneLib.Player.PhysicsRig != null && BoneLib.Player.PhysicsRig.m_pelvis != null
                                ? BoneLib.Player.PhysicsRig.m_pelvis.GetComponent<Rigidbody>().velocity.ToString("0.0") : "?")
                            + ", moves " + MoveSlots.State());
                        // For each bot, logs how many frames ago it was last driven and whether
                        // its remapHeptaRig is the player's. That check compares the native Il2Cpp
                        // pointers, so two managed wrappers of the same native object count as the
                        // same.
                        foreach (var b in BotManager.All)
                            Event("legs, bot " + b.Name + ": game last asked for its hands "
                                + (UnityEngine.Time.frameCount - b.LastDriveFrame) + " frame(s) ago, "
                                + Bot.LegsOf(b.rig) + ", same legs as yours: "
                                + (BoneLib.Player.RigManager != null
                                    ? ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)b.rig.remapHeptaRig).Pointer
                                        == ((Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)BoneLib.Player.RigManager.remapHeptaRig).Pointer
                                    : false));
                        break;
                    case "voice":
                        foreach (var b in BotManager.All) b.LabVoice(rest);
                        break;
                    case "shoot":
                        if (rest == "reset") ShootSkill.Reset();
                        Event("shoot skill: " + ShootSkill.Said());
                        break;
                    case "drive1":
                        foreach (var b in BotManager.All) { b.LabDrive(rest); break; }
                        break;
                    case "drive":
                        if (rest == "learn")
                        {
                            Driving.Forget();
                            Event("driving: " + Lessons.DriveSaid());
                        }
                        else foreach (var b in BotManager.All) b.LabDrive(rest);
                        break;
                    case "purpose":
                        foreach (var b in BotManager.All) b.LabPurpose();
                        break;
                    case "fidget":
                        foreach (var b in BotManager.All) b.LabFidget();
                        break;
                    case "startle":
                        foreach (var b in BotManager.All) b.LabStartle();
                        break;
                    case "wavehello":
                        foreach (var b in BotManager.All) b.LabWaveBack();
                        break;
                    case "toss":
                        // With no argument, or with a name GunBarcode does not know, the fixed
                        // default barcode is tossed.
                        string guntoss = words.Length > 1 ? GunBarcode(words[1])
                            : "c1534c5a-fcfc-4f43-8fb0-d29531393131";
                        foreach (var b in BotManager.All) b.LabToss(guntoss);
                        break;
                    case "safe":
                        // Any argument other than "off" turns it on. ApplySafe runs at once
                        // instead of waiting for the next KeepSafe tick.
                        Safe = rest != "off";
                        ApplySafe();
                        Event("safe: the player " + (Safe ? "cannot be killed (for a test)" : "can be hurt again"));
                        break;
                    case "count":
                        Event("count: " + Targets.Hostiles().Count + " hostile(s) alive, "
                            + BotManager.All.Count() + " bot(s), ammo failures let pass " + BotManager.AmmoFailures);
                        foreach (var b in BotManager.All)
                            Event("status: " + b.LabStatus());
                        break;
                    case "holster":
                        foreach (var b in BotManager.All) b.LabHolster();
                        break;
                    case "arm":
                        foreach (var b in BotManager.All) b.LabArm();
                        break;
                    case "lay":
                        foreach (var b in BotManager.All) b.LabLay(rest);
                        break;
                    case "drop":
                        foreach (var b in BotManager.All) b.StopPlaying();
                        break;
                    case "zombies":
                        // Arguments are count, distance and kind, defaulting to 1, 10 m and
                        // "zombie". The kind is lowercased before it is passed to the Zombies mod.
                        int kindCount = words.Length > 1 ? int.Parse(words[1],
                            System.Globalization.CultureInfo.InvariantCulture) : 1;
                        float kindFar = words.Length > 2 ? float.Parse(words[2],
                            System.Globalization.CultureInfo.InvariantCulture) : 10f;
                        SpawnEnemies(kindCount, kindFar, words.Length > 3 ? words[3].ToLowerInvariant() : "zombie");
                        break;
                    case "clear":
                        ClearEnemies();
                        ClearFords();
                        break;
                    case "ford":
                        int fan = words.Length > 1 ? int.Parse(words[1],
                            System.Globalization.CultureInfo.InvariantCulture) : 1;
                        float fanFar = words.Length > 2 ? float.Parse(words[2],
                            System.Globalization.CultureInfo.InvariantCulture) : 20f;
                        SpawnFords(fan, fanFar);
                        break;
                    case "snap":
                        foreach (var b in BotManager.All)
                            Snap(b, rest.Length > 0 ? rest.ToLowerInvariant() : "front");
                        break;
                    case "train":
                        // A missing count defaults to 10. On is forced on so telemetry is written
                        // during training.
                        roundsLeft = words.Length > 1 ? int.Parse(words[1],
                            System.Globalization.CultureInfo.InvariantCulture) : 10;
                        On = true;
                        // Starting in the pause state means Train waits its 3 s and then starts
                        // round one. For example, "train 2" runs rounds 1 and 2 and then saves
                        // knowledge.
                        roundEndAt = Time.time;
                        Event("training " + roundsLeft + " rounds");
                        break;
                    case "stop":
                        // With both values back at their idle state, the first check in Train
                        // returns, even mid-round. Spawned enemies are left in place.
                        roundsLeft = 0;
                        roundEndAt = -1f;
                        Event("training stopped");
                        break;
                    case "say":
                        Spawnables.Notify(rest);
                        break;
                    case "avatarcheck":
                        Event("avatar check: you " + AvatarSize(BoneLib.Player.RigManager));
                        foreach (var b in BotManager.All)
                            Event("avatar check: " + b.Name + " " + AvatarSize(b.rig));
                        break;
                    case "avatar":
                        foreach (var b in BotManager.All)
                            BotRig.CopyPlayerAvatar(b.rig, null);
                        break;
                    case "exact":
                        // "record" and "stop" control the recorder, and any other argument plays
                        // back. The "clone" command below follows the same pattern.
                        if (rest == "record") { ExactClone.Start(); break; }
                        if (rest == "stop") { ExactClone.Stop(); break; }
                        BotManager.PlayExact();
                        break;
                    case "clone":
                        if (rest == "record") { Clone.Start(); break; }
                        if (rest == "stop") { Clone.Stop(); break; }
                        // "loop" makes the clone playback repeat, and any other argument plays it
                        // once.
                        if (rest == "loop")
                        {
                            BotManager.SetCloneLoop(true);
                            BotManager.PlayClone();
                        }
                        else
                        {
                            BotManager.SetCloneLoop(false);
                            BotManager.PlayClone();
                        }
                        break;
                    case "teach":
                        GunMoves.Teaching = rest != "off";
                        Event("teaching " + (GunMoves.Teaching ? "on" : "off") + ": " + GunMoves.Summary());
                        break;
                    case "gunmoves":
                        Event("gun moves: " + GunMoves.Summary());
                        break;
                    case "learned":
                        Event("learned: " + Knowledge.Summary());
                        Event("moves: " + MotionLibrary.Summary() + "; to teach next: " + MotionLibrary.TeachNext());
                        break;
                    case "forget":
                        Knowledge.Forget();
                        break;
                    default:
                        Event("unknown command: " + verb);
                        break;
                }
            }
            catch (Exception e)
            {
                // One bad command is logged and skipped, and the rest of the queue goes on.
                Event("command failed: " + e.Message);
            }
        }

        /// <summary>
        /// Turns a gun's name into its barcode, so a test can say "toss pistol".
        /// A barcode is used as it is written.
        /// </summary>
        public static string GunBarcode(string which)
        {
            // A name with a dot in it is passed through unchanged as a barcode. Otherwise the name
            // is matched, ignoring case, against the public static string fields of BoneLib's
            // CommonBarcodes.Guns.
            if (which.Contains(".")) return which;
            foreach (FieldInfo field in typeof(BoneLib.CommonBarcodes.Guns)
                .GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                // Only string fields count, so any other field with a matching name is passed
                // over.
                if (field.FieldType == typeof(string)
                    && string.Equals(field.Name, which, StringComparison.OrdinalIgnoreCase))
                    return field.GetValue(null) as string;
            }
            // The default for an unknown name is the same barcode "toss" uses when given none.
            return "c1534c5a-fcfc-4f43-8fb0-d29531393131";
        }

        /// <summary>
        /// Finds the Zombies mod, if it is installed and running, and keeps hold of its
        /// two test entry points, so this mod does not need the Zombies mod at all to
        /// compile or to run, only for this test command to use it when it is there.
        /// </summary>
        static bool FindZombies()
        {
            // Once labSpawn is found, the cached result is used, so the assembly scan runs only
            // until the mod is found.
            if (labSpawn != null) return true;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Looks up the type by full name without throwing. The first loaded assembly that
                // has it decides the result.
                var type = assembly.GetType("ValvaRel.Zombies.ZombieManager", false);
                if (type == null) continue;
                labSpawn = type.GetMethod("LabSpawn", BindingFlags.Public | BindingFlags.Static);
                labRemoveAll = type.GetMethod("LabRemoveAll", BindingFlags.Public | BindingFlags.Static);
                // If the type exists but has no public static LabSpawn, the result is false and
                // the scan is done again on the next call.
                return labSpawn != null;
            }
            return false;
        }

        /// <summary>
        /// Puts some of the Zombies mod's enemies around the first bot, or the player
        /// when there is none, at about the given distance each and not right on top of
        /// the player, through the entry the Zombies mod has for spawning one in a test.
        /// </summary>
        static void SpawnEnemies(int count, float far, string kind)
        {
            if (!FindZombies())
            {
                Event("the Zombies mod is not there");
                return;
            }
            // The first bot in BotManager.All is the centre. Without one, the player's head is
            // used, and with neither the method returns without spawning.
            Bot near = null;
            foreach (var b in BotManager.All) { near = b; break; }
            Transform eyes = near != null && near.Head != null ? near.Head : BoneLib.Player.Head;
            if (eyes == null) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 where;
                // Asks Navigator for a place 0.75 to 1.25 times the distance from a point 1.4 m
                // below the eyes. For a distance of 10, that asks for 7.5 to 12.5 m. If none is
                // found, it falls back to a point the full distance away at eye height, in a
                // random horizontal direction.
                if (!Navigator.RandomPlace(eyes.position - Vector3.up * 1.4f, far * 0.75f, far * 1.25f, out where))
                    where = eyes.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * far;
                // A point within 3 m of the player's head is pushed 3 m further out along the same
                // line. For example, 1 m away becomes 4 m away. A point exactly at the head stays,
                // since the normalized zero vector is zero.
                if (BoneLib.Player.Head != null && (where - BoneLib.Player.Head.position).magnitude < 3f)
                    where += (where - BoneLib.Player.Head.position).normalized * 3f;
                labSpawn.Invoke(null, new object[] { kind, where });
            }
            Event("spawned " + count + " " + kind + " about " + far.ToString("0") + " m out");
        }

        /// <summary>
        /// Spawns the Ford crate around the first bot, or the player when there is none,
        /// at about the given distance each and not too close to the player, and keeps
        /// what was made so that "clear" can take it away again.
        /// </summary>
        static readonly List<GameObject> fords = new List<GameObject>();

        /// <summary>
        /// Places crates the way SpawnEnemies places enemies, with a tighter band of 0.85 to 1.15
        /// times the distance. The fallback point is lowered 1.4 m, and the keep-away distance from
        /// the player is 6 m.
        /// </summary>
        static void SpawnFords(int count, float far)
        {
            Bot near = null;
            foreach (var b in BotManager.All) { near = b; break; }
            Transform eyes = near != null && near.Head != null ? near.Head : BoneLib.Player.Head;
            if (eyes == null) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 where;
                // For a distance of 20, the band is 17 to 23 m.
                if (!Navigator.RandomPlace(eyes.position - Vector3.up * 1.4f, far * 0.85f, far * 1.15f, out where))
                    where = eyes.position - Vector3.up * 1.4f + Quaternion.Euler(0f,
                        UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * far;
                if (BoneLib.Player.Head != null && (where - BoneLib.Player.Head.position).magnitude < 6f)
                    where += (where - BoneLib.Player.Head.position).normalized * 6f;
                // The crate arrives through a callback, and only objects that were actually made
                // are kept in fords.
                HelperMethods.SpawnCrate("c1534c5a-3fd8-4d50-9eaf-0695466f7264", where,
                    Quaternion.identity, Vector3.one, false,
                    new Action<GameObject>(made => { if (made != null) fords.Add(made); }), null);
            }
            Event("spawned " + count + " Ford about " + far.ToString("0") + " m out");
        }

        static void ClearFords()
        {
            foreach (GameObject made in fords)
            {
                if (made == null) continue;
                // A pooled object is sent back to its pool through the Poolee in its parents, and
                // anything else is destroyed. Entries already destroyed compare equal to null and
                // are skipped.
                var pool = made.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if (pool != null) pool.Despawn();
                else UnityEngine.Object.Destroy(made);
            }
            fords.Clear();
        }

        static void ClearEnemies()
        {
            // Does nothing when the Zombies mod or its LabRemoveAll method is missing.
            if (FindZombies() && labRemoveAll != null) labRemoveAll.Invoke(null, null);
        }

        /// <summary>
        /// Runs training rounds: once a round is over (no hostiles left, or a minute
        /// gone), writes what happened in it to a small file, clears the enemies, and
        /// after a short pause starts the next one, for as many as were asked.
        /// </summary>
        static void Train()
        {
            // Nothing happens while training is idle. Without a bot, the state is held as it is,
            // but the 60 s round limit keeps counting.
            if (roundsLeft <= 0 && roundEndAt < 0f) return;
            Bot a = null;
            foreach (var b in BotManager.All) { a = b; break; }
            if (a == null) return;

            // The state of a running round is checked every frame. The round ends when no hostile
            // is left, or once more than 60 s have passed since it began.
            int living = Targets.Hostiles().Count;
            if (roundEndAt < 0f)
            {
                if (living == 0 || Time.time - roundStart > 60f)
                {
                    float spell = Time.time - roundStart;
                    int killed = Knowledge.Data.kills - killsAtStart;
                    int close = Knowledge.Data.closeCalls - closeCallsAtStart;
                    int shot = a.LabShots - shotsAtStart;
                    int reloaded = a.LabReloads - reloadsAtStart;
                    string line = round + "," + spell.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        + "," + killed + "," + living + "," + close + "," + shot + "," + reloaded;
                    // A header line is written only when the file does not exist yet, so rows from
                    // several training runs build up under one header.
                    string file = Path.Combine(Folder, "episodes.csv");
                    if (!File.Exists(file)) File.WriteAllText(file, "round,seconds,kills,left,closecalls,shots,reloads\n");
                    File.AppendAllText(file, line + "\n");
                    Event("round " + round + " done: " + spell.ToString("0") + " s, " + killed + " kills, "
                        + living + " left, " + close + " close calls, " + shot + " shots, " + reloaded + " reloads");
                    ClearEnemies();
                    // roundsLeft drops when a round ends, and setting roundEndAt starts the 3 s
                    // pause before the next decision.
                    roundsLeft--;
                    roundEndAt = Time.time;
                }
                return;
            }
            if (Time.time - roundEndAt < 3f) return; // a moment to get up and settle
            // After the last round's pause, training goes idle and the knowledge gathered is saved
            // once.
            if (roundsLeft <= 0)
            {
                roundEndAt = -1f;
                Event("training done: " + Knowledge.Summary());
                Knowledge.Save();
                return;
            }
            // Starts a new round. Every bot is put in Brain mode if the first bot is not in it.
            // Then 1 to 4 enemies are spawned, since the integer Random.Range excludes its top, at
            // 6 to 18 m. Each spawn call has a one in four chance of using the "fast" kind.
            round++;
            if (a.mode != Bot.Mode.Brain) BotManager.SetModeAll(Bot.Mode.Brain);
            SpawnEnemies(UnityEngine.Random.Range(1, 5), UnityEngine.Random.Range(6f, 18f),
                UnityEngine.Random.value < 0.25f ? "fast" : "zombie");
            roundStart = Time.time;
            roundEndAt = -1f;
            // Counters are copied after spawning, so every kill, close call, shot and reload in
            // this round is measured from here.
            killsAtStart = Knowledge.Data.kills;
            closeCallsAtStart = Knowledge.Data.closeCalls;
            shotsAtStart = a.LabShots;
            reloadsAtStart = a.LabReloads;
        }

        /// <summary>
        /// While on, the player cannot be killed, for tests. Switched with safe on/off
        /// in the lab, and applied again every couple of seconds while it is wanted,
        /// since the game can change its own health mode.
        /// </summary>
        public static bool Safe;
        /// <summary>
        /// Time of the last ApplySafe that KeepSafe made, which limits it to one call every 2 s.
        /// </summary>
        static float safeAt;

        /// <summary>
        /// Brings the player's health mode in line with Safe, and refills the player's health
        /// whenever Safe is on. It does nothing without a player rig, and any exception is ignored.
        /// </summary>
        public static void ApplySafe()
        {
            try
            {
                Health health = BoneLib.Player.RigManager != null ? BoneLib.Player.RigManager.health : null;
                if (health == null) return;
                // The mode is only changed when it differs from the wanted one, so repeated calls
                // from KeepSafe do not reset it each time.
                if (Safe && health.healthMode != Health.HealthMode.Invincible)
                    health.SetHealthMode(0);
                else if (!Safe && health.healthMode == Health.HealthMode.Invincible)
                    health.SetHealthMode(1);
                if (Safe)
                    health.SetFullHealth();
            }
            catch (Exception) { }
        }

        // The player's body state as last written, when the player's speed was last
        // written, and whether a stick was last clicked.
        static string youWas = "";
        /// <summary>
        /// Time the player's speed line was last logged, which keeps that line to at most twice a
        /// second.
        /// </summary>
        static float youSpeedAt;
        /// <summary>
        /// Whether either thumbstick click was down at the last state line, so a change in the
        /// click alone also logs a line.
        /// </summary>
        static bool youClickWas;

        /// <summary>
        /// Writes the player's own body state whenever it changes, and how fast the
        /// player is going while the stick is pushed, so a test can be checked against
        /// what the game actually did.
        /// </summary>
        static void WatchYou()
        {
            // Reads the player's rig and controllers and logs in two ways: a speed line while the
            // stick is pushed, and a state line when the state text or the click changes. Any
            // exception is ignored, so a missing rig part only skips this call.
            try
            {
                Il2CppSLZ.Marrow.RigManager r = BoneLib.Player.RigManager;
                if (r == null || r.remapHeptaRig == null) return;
                var controls = r.ControllerRig != null
                    ? r.ControllerRig.TryCast<OpenControllerRig>() : null;
                // Clicks are read two ways, from the rig's own flags and from each controller's
                // thumbstick. Either one counts as clicked.
                bool clicked = controls != null && (controls._primaryStick || controls._secondaryStick);
                // The thumb buttons through the rig's own two controllers as well.
                bool clickedToo = false;
                string sticks = "";
                if (controls != null)
                    foreach (BaseController pad in new BaseController[] { controls.leftController, controls.rightController })
                    {
                        if (pad == null) continue;
                        bool held = pad.GetThumbStick();
                        clickedToo |= held;
                        sticks += (pad == controls.leftController ? " left " : " right ")
                            + (held ? "DOWN" : "up");
                    }
                string now = r.remapHeptaRig.travState + ", rig click "
                    + (controls != null ? controls._primaryStick + "/" + controls._secondaryStick : "?")
                    + ", sticks" + sticks
                    + ", body " + r.bodyState;
                Rigidbody body = BoneLib.Player.PhysicsRig != null && BoneLib.Player.PhysicsRig.m_pelvis != null
                    ? BoneLib.Player.PhysicsRig.m_pelvis.GetComponent<Rigidbody>() : null;
                // Only horizontal speed counts: the pelvis velocity's x and z. A fall alone shows
                // as 0.
                float spread = body != null ? new Vector2(body.velocity.x, body.velocity.z).magnitude : 0f;
                // Whenever the stick says go, at most twice a second, whatever the state did.
                if (controls != null && controls._axisPrimary.magnitude > 0.5f && Time.time - youSpeedAt > 0.5f)
                {
                    youSpeedAt = Time.time;
                    Event("you: going " + spread.ToString("0.0") + " m/s, " + r.remapHeptaRig.travState
                        + ", legs' own " + r.remapHeptaRig._currentVelocity.magnitude.ToString("0.0")
                        + ", most now " + r.remapHeptaRig.currentMaxVelocity.ToString("0.0")
                        + " of " + r.remapHeptaRig.maxVelocity.ToString("0.00")
                        + ", crouch " + r.remapHeptaRig._crouchTarget.ToString("0.00"));
                }
                // Only a change logs a line, so a player standing still adds nothing to the log.
                if (now != youWas || (clicked | clickedToo) != youClickWas)
                {
                    youWas = now;
                    youClickWas = clicked | clickedToo;
                    Event("you: " + now + ", top speed " + r.remapHeptaRig.maxVelocity.ToString("0.00")
                        + ", stick " + (controls != null ? controls._axisPrimary.ToString("0.0") : "?"));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Watches the player on every call, and reapplies Safe at most once every 2 s while it is
        /// on.
        /// </summary>
        public static void KeepSafe()
        {
            WatchYou();
            if (!Safe || Time.time - safeAt < 2f) return;
            safeAt = Time.time;
            ApplySafe();
        }

        /// <summary>
        /// Writes one line, with the time, to the lab's event log.
        /// </summary>
        public static void Event(string what)
        {
            // Lines that come often on their own are left out, unless the tuning
            // value lab.chatty is turned on.
            if (what != null && Tuning.F("lab.chatty", 0f) < 0.5f)
                foreach (string line in chatter)
                    if (what.StartsWith(line, StringComparison.Ordinal)) return;
            // The chatter filter above runs on the text before this prefix is added.
            if (Who != null) what = "[" + Who + "] " + what;
            try
            {
                // The log is opened on first use in append mode, UTF-8 without a byte order mark,
                // and flushed on every line, so the file can be read while the game runs.
                if (events == null)
                {
                    Directory.CreateDirectory(Folder);
                    events = new StreamWriter(Path.Combine(Folder, "events.log"), true,
                        new UTF8Encoding(false)) { AutoFlush = true };
                }
                // The time is local and accurate to a tenth of a second. A failing write is
                // ignored, so logging never stops the caller.
                events.WriteLine(DateTime.Now.ToString("HH:mm:ss.f",
                    System.Globalization.CultureInfo.InvariantCulture) + " " + what);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes one line per bot the mod is running. The file is started over when it
        /// is opened and has grown past about 20 MB.
        /// </summary>
        static void WriteTelemetry()
        {
            try
            {
                if (telemetry == null)
                {
                    Directory.CreateDirectory(Folder);
                    string file = Path.Combine(Folder, "telemetry.jsonl");
                    // A file over 20,000,000 bytes is opened with append off, which truncates it.
                    // A smaller file is appended to, and only once per opening.
                    bool carryOn = File.Exists(file) && new FileInfo(file).Length > 20000000;
                    telemetry = new StreamWriter(file, !carryOn, new UTF8Encoding(false)) { AutoFlush = true };
                }
                // Each bot supplies its own line through LabState, so with no bots nothing is
                // written.
                foreach (var b in BotManager.All) telemetry.WriteLine(b.LabState());
            }
            catch (Exception e)
            {
                // The writer is dropped after a failure, so the next tick tries to open the file
                // again.
                MelonLogger.Warning("Bot Player lab: " + e.Message);
                telemetry = null;
            }
        }

        /// <summary>
        /// Writes a picture of a bot. "front" looks at it from ahead, "side" and "back"
        /// from one side and from behind, "top" looks down, "map" from high above, "far"
        /// from far behind, and "hand" and "gun" look at its hands.
        /// </summary>
        public static void Snap(Bot bot, string view)
        {
            // Renders one picture of a bot from a viewpoint chosen by view, reads the pixels back,
            // and saves them as a numbered PNG in Folder. A bot without a head is skipped, and
            // failures are logged.
            Transform head = bot.Head;
            if (head == null) return;
            try
            {
                if (camera == null)
                {
                    camera = new GameObject("ValneLioLabCamera").AddComponent<Camera>();
                    // Disabled, the camera draws only when Render is called below, and not with
                    // the game's own cameras every frame.
                    camera.enabled = false;
                    camera.fieldOfView = 55f;
                    camera.nearClipPlane = 0.03f;
                    // A plain camera, rendering to neither eye.
                    camera.stereoTargetEye = StereoTargetEyeMask.None;
                    // The texture has a 24-bit depth buffer, so the scene draws with correct
                    // overlap.
                    picture = new RenderTexture(800, 600, 24);
                    camera.targetTexture = picture;
                }
                Vector3 ahead = bot.Facing;
                // For a bot facing +z, side is +x, which in Unity's axes is the bot's right.
                // Positive side offsets therefore sit to its right.
                Vector3 side = Vector3.Cross(Vector3.up, ahead);
                Vector3 eyes = head.position - Vector3.up * 0.35f; // about where the eyes are
                Vector3 from; Vector3 lookAt = eyes;
                switch (view)
                {
                    case "side": from = eyes + side * 2.2f + Vector3.up * 0.2f; break;
                    case "back": from = eyes - ahead * 2.2f + Vector3.up * 0.3f; break;
                    case "top": from = eyes + Vector3.up * 2.5f + ahead * 0.5f; break;
                    case "map": from = eyes + Vector3.up * 40f - ahead * 0.5f; break;
                    case "far": from = eyes - ahead * 9f + Vector3.up * 5f; break;
                    case "hand":
                        Transform empty = bot.FrontHandTransform;
                        lookAt = empty != null ? empty.position : eyes;
                        from = lookAt + ahead * 0.45f - side * 0.55f - Vector3.up * 0.12f;
                        break;
                    case "gun":
                        Transform gun = bot.GunHandTransform;
                        lookAt = gun != null ? gun.position : eyes;
                        from = lookAt + ahead * 0.7f + side * 0.6f + Vector3.up * 0.25f;
                        break;
                    // Any view not listed, "front" included, sits 2.4 m ahead, 0.6 m to the right
                    // and 0.15 m up, looking back at the eyes. The given name still goes into the
                    // file name.
                    default: from = eyes + ahead * 2.4f + side * 0.6f + Vector3.up * 0.15f; break;
                }
                camera.transform.SetPositionAndRotation(from, Quaternion.LookRotation(lookAt - from, Vector3.up));
                // Rendering by hand here fills picture at once, so it can be read back in the same
                // call.
                camera.Render();
                // ReadPixels reads from the active render texture, so picture is made active only
                // for the read. The previous target is then restored so other rendering is not
                // left pointed at it.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = picture;
                var shot = new Texture2D(picture.width, picture.height, TextureFormat.RGB24, false);
                shot.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0);
                shot.Apply();
                RenderTexture.active = previous;
                byte[] png = ImageConversion.EncodeToPNG(shot);
                UnityEngine.Object.Destroy(shot);
                snaps++;
                // Names look like snap_001_front.png. Past 999, the number simply grows longer.
                string file = Path.Combine(Folder, "snap_" + snaps.ToString("000") + "_" + view + ".png");
                File.WriteAllBytes(file, png);
                Event("snap " + Path.GetFileName(file) + " | " + bot.LabSummary());
            }
            catch (Exception e)
            {
                Event("snap failed: " + e.Message);
            }
        }

        /// <summary>
        /// Which avatar is under a rig, its root scale, its size in the world, and its
        /// eye height in the world and in the asset.
        /// </summary>
        internal static string AvatarSize(RigManager r)
        {
            // A rig or avatar that is missing gives "none".
            if (r == null || r.avatar == null) return "none";
            // World eye height is the asset eye height times the avatar's world y scale. For
            // example, an eye height of 1.60 at a scale of 1.25 reads "eyes 2.00 m (asset eyes
            // 1.60)".
            return BotRig.AvatarOf(r) + " root " + r.avatar.transform.localScale.ToString("0.000")
                + " world " + r.avatar.transform.lossyScale.y.ToString("0.000")
                + " eyes " + (r.avatar.eyeHeight * r.avatar.transform.lossyScale.y).ToString("0.00")
                + " m (asset eyes " + r.avatar.eyeHeight.ToString("0.00") + ")";
        }

        // The starts of lines that come often on their own, which Event leaves out
        // unless asked for. Matched at the start of the line so the rest still shows.
        static readonly string[] chatter = new[]
        {
            "shot: ", "run: going", "head limit: head was", "fists: that blow",
            "climb lift", "flinch ", "you: going"
        };
    }
}
