// One test a job of the mod's menu (and its lab commands, level unload, rebuild hand-over and Fusion link), each run from
// the loader's start on the stand-in game and checked by what a user would see: the bots, the notices, the files.
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the tests of one collection one after another, not in parallel. These tests share
/// static game, menu and Fusion state, so a test that changes a setting turns it back before it
/// ends.
/// </summary>
[Collection("Mod")]
public class JobTests
{
    /// <summary>
    /// The bot's type is not referenced here, so its OwnGun property is read by reflection. The
    /// battle test takes a non-null value to mean the bot is armed.
    /// </summary>
    static object Gun(object bot) => bot.GetType().GetProperty("OwnGun").GetValue(bot);

    /// <summary>
    /// A bot counts as an enemy when its rig has a direct child named BotEnemyMark. Transform.Find
    /// without a '/' looks only at direct children, not deeper.
    /// </summary>
    static bool Enemy(object bot) => ModRun.Rig(bot).transform.Find("BotEnemyMark") != null;

    [Fact]
    public void SpawnBotsPlayOnTheirOwnCopyMyAvatarAndRemoveThem()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        // Thirty frames pass before the count is checked. Assert.Single both checks that there is
        // exactly one bot and returns it for later use.
        run.Frames(30);
        object bot = Assert.Single(run.Bots);
        Assert.True(run.Said("Bot spawned: "));
        // Two metres ahead of the player (at the origin, facing +z), standing on the ground.
        Assert.InRange(Vector3.Distance(ModRun.Feet(ModRun.Rig(bot)), new Vector3(0f, 0f, 2f)), 0f, 0.5f);
        StandInMenu.Press("Doppel/Spawn enemy bot (fights you)");
        run.Frames(30);
        Assert.True(run.Said("it is coming for you"));
        // The predicate overload requires exactly one enemy among the two bots, so the first,
        // friendly bot must carry no mark.
        object enemy = Assert.Single(run.Bots, Enemy);
        // The enemy is in Brain mode without any menu press. The friendly bot gets Brain only from
        // the next press, and the check comes with no frame in between.
        Assert.Equal("Brain", ModRun.Mode(enemy));
        StandInMenu.Press("Doppel/Play on its own (brain)");
        Assert.Equal("Brain", ModRun.Mode(bot));
        // The bots put on the player's avatar as it is now, size and all.
        StandInGame.Player.avatar.transform.localScale = Vector3.one * 1.2f;
        StandInMenu.Press("Doppel/Copy my avatar");
        run.Frames(2);
        // With precision 2 the values are compared after rounding to two decimals, so the bot's
        // avatar must show the player's 1.2 scale.
        Assert.Equal(1.2f, ModRun.Rig(bot).avatar.transform.localScale.y, 2);
        StandInMenu.Press("Doppel/Remove bots");
        run.Frames(2);
        Assert.Empty(run.Bots);
        // Only one RigManager may remain, the player's. The bots' rigs must be destroyed, not just
        // dropped from the list. Objects given to Object.Destroy go only when Time.Advance starts
        // a frame, hence the two frames first.
        Assert.Single(Object.FindObjectsOfType<Il2CppSLZ.Marrow.RigManager>());
    }

    [Fact]
    public void RemovingABotLetsGoOfTheGunOnItsHip()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        // The lab file arms the bot. Fists mode then makes it stow the gun, and events.log must
        // show this before the bot is removed.
        run.Lab("gun");
        run.Frames(60);
        run.Lab("mode fists");
        run.Frames(30);
        Assert.Contains("put away on its hip", File.ReadAllText(Path.Combine(run.Saves, "lab", "events.log")));
        StandInMenu.Press("Doppel/Remove bots");
        run.Frames(60);
        // The one gun left must be loose again after its bot is gone. Its Rigidbody must be
        // non-kinematic and every collider under it enabled.
        var gun = Assert.Single(Object.FindObjectsOfType<Il2CppSLZ.Marrow.Gun>()).GetComponentInParent<Rigidbody>();
        Assert.False(gun.isKinematic);
        Assert.All(gun.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
    }

    [Fact]
    public void FollowMeStandStillAndBringBotsToMe()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        object bot = Assert.Single(run.Bots);
        StandInMenu.Press("Doppel/Follow me");
        // The mode is read right after the press; no frame runs in between.
        Assert.Equal("Follow", ModRun.Mode(bot));
        StandInGame.WalkPlayerTo(new Vector3(0f, 0f, 12f));
        run.Seconds(10f);
        // It started 10 m from where the player went, and walked after him.
        Assert.InRange(Vector3.Distance(ModRun.Feet(ModRun.Rig(bot)), ModRun.PlayerFeet), 0f, 4f);
        StandInMenu.Press("Doppel/Stand still");
        Vector3 stood = ModRun.Feet(ModRun.Rig(bot));
        StandInGame.WalkPlayerTo(new Vector3(-10f, 0f, 12f));
        run.Seconds(6f);
        // The player goes 10 m off, yet the feet must stay within 1 m of where they were when
        // Stand still was pressed.
        Assert.InRange(Vector3.Distance(ModRun.Feet(ModRun.Rig(bot)), stood), 0f, 1f);
        StandInMenu.Press("Doppel/Bring bots to me");
        run.Frames(5);
        // Within five frames the bot must be near the player but not on him: between 1 and 3 m
        // from his feet.
        Assert.InRange(Vector3.Distance(ModRun.Feet(ModRun.Rig(bot)), ModRun.PlayerFeet), 1f, 3f);
    }

    [Fact]
    public void BattleQueuesBothLinesArmsThemAndTakesItsNumbersFromTheTuningFile()
    {
        using var run = new ModRun(saves =>
        {
            Directory.CreateDirectory(Path.Combine(saves, "lab"));
            // The file mixes forms: a comment, spaced and unspaced "name = value" lines, a value
            // that is no number ("wide") and a line with no name. The good values must still be
            // taken.
            File.WriteAllText(Path.Combine(saves, "lab", "tuning.txt"), "# mine\nbattle.each = 2\nbattle.apart=20\nbattle.gap = wide\n= 3\n");
        });
        run.Seconds(1.2f);
        StandInMenu.Press("Doppel/Battle: 5 friends vs 5 enemies (random guns)");
        // The button's label says 5 against 5, but the notice follows the file: battle.each = 2
        // per side and battle.apart = 20.
        Assert.True(run.Said("Battle: 2 against 2, 20 m apart"));
        run.Frames(10);
        // Two a side gives four bots, two of them marked as enemies.
        Assert.Equal(4, run.Bots.Count);
        Assert.Equal(2, run.Bots.Count(Enemy));
        // The two lines face each other 20 m apart.
        float near = run.Bots.Where(b => !Enemy(b)).Average(b => ModRun.Feet(ModRun.Rig(b)).z);
        float far = run.Bots.Where(Enemy).Average(b => ModRun.Feet(ModRun.Rig(b)).z);
        // The mean z of each line is taken, and the gap must equal battle.apart = 20 within 1 m
        // either way.
        Assert.InRange(far - near, 19f, 21f);
        run.Seconds(2f);
        // Two seconds after the battle starts, every bot must be playing on its own and holding a
        // gun.
        Assert.All(run.Bots, b => { Assert.Equal("Brain", ModRun.Mode(b)); Assert.NotNull(Gun(b)); });
        // Every name asked for is written back to the file; the damaged gap with its default.
        string tuning = File.ReadAllText(Path.Combine(run.Saves, "lab", "tuning.txt"));
        Assert.Contains("battle.each = 2\n", tuning);
        // The value "wide" is dropped, and the file gets 2.2 for battle.gap in its "name = value"
        // form with a '\n' ending.
        Assert.Contains("battle.gap = 2.2\n", tuning);
    }

    [Fact]
    public void LearnFromMeWritesARecordingAndForgettingTheLast30SecondsLeavesTheStartOfIt()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Learn from me (watches everything you do)");
        // One toggle both starts and stops the recording. The second press comes after 36 s of
        // play.
        Assert.True(run.Said("Recording your play"));
        StandInGame.WalkPlayerTo(new Vector3(3f, 0f, 8f));
        run.Seconds(36f);
        StandInMenu.Press("Doppel/Learn from me (watches everything you do)");
        Assert.True(run.Said("Learned: "));
        // Stopping must leave exactly one rec_*.csv file in the recordings folder.
        string rec = Assert.Single(Directory.GetFiles(Path.Combine(run.Saves, "recordings"), "rec_*.csv"));
        // 36 × 25 = 900 and 36 × 31 = 1116, so the recording must hold about 25 to 31 lines per
        // second of play.
        Assert.InRange(File.ReadAllLines(rec).Length, 36 * 25, 36 * 31);
        StandInMenu.Press("Doppel/Forget the last 30 seconds");
        Assert.True(run.Said("Forgot the last 30 seconds"));
        // The file is reloaded through the mod's Recorder.Load by reflection. Each frame's time is
        // read from its public field "time".
        var kept = ((System.Collections.IList)run.Call("ValvaRel.Bots.Recorder", "Load", rec)).Cast<object>().ToList();
        float At(object frame) => (float)frame.GetType().GetField("time").GetValue(frame);
        // 36 s recorded minus the 30 s forgotten leaves about 6 s, so the last kept frame must
        // fall between 5.5 and 6.1 s.
        Assert.InRange(At(kept[^1]), 5.5f, 6.1f);
    }

    [Fact]
    public void ForgetWhatItLearnedEmptiesWhatItKept()
    {
        using var run = new ModRun(saves =>
        {
            // The seed is a brain with 7 kills, plus a self-taught file with one entry under
            // "seen" and one under "never".
            File.WriteAllText(Path.Combine(saves, "brain.json"), "{\"version\":2,\"kills\":7,\"minutes\":12}");
            File.WriteAllText(Path.Combine(saves, "selftaught.json"), "{\"seen\":{\"crate.a\":\"Crate\"},\"never\":[\"crate.b\"]}");
        });
        // The summary must start with the seeded 7 kills. This shows the files were loaded before
        // the forget button is pressed.
        Assert.StartsWith("7 kills", (string)run.Call("ValvaRel.Bots.Knowledge", "Summary"));
        StandInMenu.Press("Doppel/Forget what it learned");
        Assert.True(run.Said("It has forgotten everything it learned"));
        // The file is rewritten, not just edited: the kills come back as "\"kills\": 0", with a
        // space the seed did not have.
        Assert.Contains("\"kills\": 0", File.ReadAllText(Path.Combine(run.Saves, "brain.json")));
        string taught = File.ReadAllText(Path.Combine(run.Saves, "selftaught.json"));
        Assert.DoesNotContain("crate.a", taught);
        // Both the "seen" and the "never" entries must be gone.
        Assert.DoesNotContain("crate.b", taught);
    }

    [Fact]
    public void ClonesAreRecordedSavedAndPlayedOnABot()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        object bot = Assert.Single(run.Bots);
        StandInMenu.Press("Doppel/Record clone (exact copy of me)");
        Assert.True(run.Said("Clone recording: "));
        StandInGame.WalkPlayerTo(new Vector3(4f, 0f, 4f));
        run.Seconds(4f);
        // The same button stops the clone recording after 4 s of walking, and the take is saved as
        // clone_last.bin.
        StandInMenu.Press("Doppel/Record clone (exact copy of me)");
        Assert.True(run.Said("Clone recorded: "));
        Assert.True(File.Exists(Path.Combine(run.Saves, "clones", "clone_last.bin")));
        // Loop is switched on before playing, so the check at 667 can come after the take's 4 s
        // have run out.
        StandInMenu.Press("Doppel/Loop clone");
        StandInMenu.Press("Doppel/Play clone");
        Vector3 from = ModRun.Feet(ModRun.Rig(bot));
        run.Seconds(2f);
        Assert.Equal("Clone", ModRun.Mode(bot));
        // In 2 s of playback the bot must have moved more than 1 m from where it stood.
        Assert.True(Vector3.Distance(ModRun.Feet(ModRun.Rig(bot)), from) > 1f);
        run.Seconds(4f);        // past the end of the take: on a loop it plays again
        Assert.Equal("Clone", ModRun.Mode(bot));

        // The EXACT clone is a separate recorder. It saves to its own file, exact_last.bin, and
        // sets its own mode on the bot.
        StandInMenu.Press("Doppel/Record EXACT clone (new)");
        StandInGame.WalkPlayerTo(Vector3.zero);
        run.Seconds(3f);
        StandInMenu.Press("Doppel/Record EXACT clone (new)");
        Assert.True(run.Said("Exact clone kept: "));
        Assert.True(File.Exists(Path.Combine(run.Saves, "clones", "exact_last.bin")));
        StandInMenu.Press("Doppel/Play EXACT clone (new)");
        run.Frames(10);
        Assert.Equal("Exact", ModRun.Mode(bot));
    }

    [Fact]
    public void MovesPagesPickRecordShowClearAddAndRemoveSlots()
    {
        using var run = new ModRun();
        const string moves = "Doppel/Moves (record in slots)/", idle = moves + "Idle/";
        Page idlePage = ((PageLinkElement)StandInMenu.Find(moves + "Idle")).Page;
        // The local function finds slot 1 again on each call rather than keeping one element. It
        // strips any leading '>' and spaces, then compares the name's start ordinally with "Slot
        // 1:".
        Element Slot1() => idlePage.Elements.First(e => e.Name.TrimStart('>', ' ').StartsWith("Slot 1:", System.StringComparison.Ordinal));
        StandInMenu.Press(moves + "Whose moves are these?");
        Assert.True(run.Said("Each avatar has its own moves."));
        const string keys = moves + "Record shortcut (buttons)/";
        string keysFile = Path.Combine(run.Saves, "moves", "record_keys.txt");
        StandInMenu.Set(keys + "Hold, or press twice", "DoubleTap");
        Assert.True(run.Said("Record shortcut: press both sticks twice"));
        StandInMenu.Set(keys + "Hold for (seconds)", "1.5");
        // Each change rewrites record_keys.txt in full: both stick buttons, the mode and the
        // seconds with two decimals.
        Assert.Equal("LeftStickClick RightStickClick DoubleTap 1.50", File.ReadAllText(keysFile));
        StandInMenu.Press(keys + "Back to both sticks, held");
        // The reset brings the file back to holding both sticks for 0.70 s.
        Assert.Equal("LeftStickClick RightStickClick Hold 0.70", File.ReadAllText(keysFile));

        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        Slot1().Press();
        Assert.True(run.Said("Idle 1 picked."));
        // The shortcut, both sticks held: it counts three, records four seconds, and stops at the next hold.
        var controls = StandInGame.Player.ControllerRig;
        // Both controllers' stick clicks are set together, so one call holds or lets go of both
        // sticks.
        void Hold(bool down) => controls.leftController._thumbstick = controls.rightController._thumbstick = down;
        Hold(true); run.Seconds(1f); Hold(false);
        // Seven seconds covers the count of three plus the four seconds of recording, before the
        // second hold.
        run.Seconds(7f);
        Hold(true); run.Seconds(1f); Hold(false);
        Assert.True(run.Said("Idle 1 saved: "));
        Slot1().Press();
        StandInMenu.Press(idle + "Show the picked slot on a bot");
        // Picking slot 1 again and showing it must put the one bot into Replay mode.
        Assert.Equal("Replay", ModRun.Mode(Assert.Single(run.Bots)));
        StandInMenu.Press(idle + "Clear the picked slot");
        Assert.True(run.Said("Idle 1 cleared"));

        StandInMenu.Press(idle + "Add a slot");
        // After the add the Idle page shows six slot elements, one more than before.
        Assert.Equal(6, idlePage.Elements.Count(e => e.Name.Contains("Slot ")));
        // The search covers every folder under moves, and exactly one slots.txt must be found. Its
        // "Idle=6" line records the new count.
        string slots = Assert.Single(Directory.GetFiles(Path.Combine(run.Saves, "moves"), "slots.txt", SearchOption.AllDirectories));
        Assert.Contains("Idle=6", File.ReadAllLines(slots));
        StandInMenu.Press(idle + "Remove the picked slot");
        // The notice names slot 6 and gives 5 left, back to the count before the add.
        Assert.True(run.Said("Idle slot 6 removed: 5 left"));
    }

    [Fact]
    public void ClearingAReloadSlotKeepsTheGunsReloadsWhileAnotherSlotHasThatGun()
    {
        using var run = new ModRun(saves =>
        {
            string set = Directory.CreateDirectory(Path.Combine(saves, "moves", "mine")).FullName;
            // The seed is a move set for the default avatar with two Reload slots, both on the
            // Pistol. gunmoves.json holds one Pistol reload ending at 1.
            File.WriteAllLines(Path.Combine(set, "set.txt"), ["StandIn.Avatar.Default", "Default"]);
            foreach (int i in new[] { 1, 2 }) File.WriteAllText(Path.Combine(set, $"Reload_{i}.csv"), "#,gun=Pistol;gunName=Pistol;count=1\n");
            File.WriteAllText(Path.Combine(saves, "gunmoves.json"), "{\"guns\":{\"Pistol\":{\"reloads\":[{\"end\":1}]}}}");
        });
        const string reload = "Doppel/Moves (record in slots)/Reload";
        Page page = ((PageLinkElement)StandInMenu.Find(reload)).Page;
        page.Elements.First(e => e.Name.TrimStart('>', ' ').StartsWith("Slot 1:", System.StringComparison.Ordinal)).Press();
        StandInMenu.Press(reload + "/Clear the picked slot");
        Assert.True(run.Said("Reload 1 cleared"));
        // Slot 2 still uses the Pistol, so clearing slot 1 must leave the Pistol's reload entry in
        // gunmoves.json.
        Assert.Contains("\"end\":1", File.ReadAllText(Path.Combine(run.Saves, "gunmoves.json")));
    }

    [Fact]
    public void LabCommandsRunFromTheFileAndEmptyIt()
    {
        using var run = new ModRun();
        // Four commands go in at once, and the third and fourth come only after "wait 1".
        run.Lab("spawn", "wait 1", "mode Wander", "say from the lab");
        run.Seconds(0.5f);
        // Half a second in, commands.txt is already empty, although the wait has not yet run out.
        Assert.Equal("", File.ReadAllText(Path.Combine(run.Saves, "lab", "commands.txt")));
        // Two seconds in all is past the one-second wait. By then the bot must be in Wander mode
        // and the message said.
        run.Seconds(1.5f);
        Assert.Equal("Wander", ModRun.Mode(Assert.Single(run.Bots)));
        Assert.True(run.Said("from the lab"));
    }

    [Fact]
    public void InCopyModeTheBotWalksAfterThePlayer()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        run.Lab("mode copy");
        run.Seconds(0.5f);
        object bot = Assert.Single(run.Bots);
        Assert.Equal("Copy", ModRun.Mode(bot));
        Vector3 from = ModRun.Feet(ModRun.Rig(bot));
        StandInGame.WalkPlayerTo(new Vector3(0f, 0f, 12f));
        // Six hundred frames after the player walks off along +z, the bot must have gone more than
        // 3 m that way.
        run.Frames(600);
        // It takes the player's stick, and so walks the way he went.
        Assert.True(ModRun.Feet(ModRun.Rig(bot)).z - from.z > 3f);
    }

    [Fact]
    public void TrainingFightsEveryRoundAndThenSaysItIsDone()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        run.Lab("train 2");
        run.Seconds(15f);
        // Two rounds must leave three lines in episodes.csv, one more than the rounds.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(run.Saves, "lab", "episodes.csv")).Length);
        Assert.Contains("training done", File.ReadAllText(Path.Combine(run.Saves, "lab", "events.log")));
    }

    [Fact]
    public void PopUpMessagesAreKeptInThePreferences()
    {
        using var run = new ModRun();
        const string popups = "Doppel/Pop-up messages";
        // Pop-ups are on when the mod starts.
        Assert.True(((BoolElement)StandInMenu.Find(popups)).Value);
        StandInMenu.Press(popups);
        StandInMenu.Press("Doppel/Spawn bot");
        Assert.True(run.Said("Bot spawned: "));
        Assert.False(run.Said("Doppel: Bot spawned: "));     // logged, but sent as no notice
        // Starting the mod again must show the toggle still off, so the setting came from the
        // saved preferences.
        run.Start();
        Assert.False(((BoolElement)StandInMenu.Find(popups)).Value);
        StandInMenu.Press(popups);      // on again, so the next test starts with them
    }

    [Fact]
    public void TheLevelGoingTakesTheBotsAndStopsLearning()
    {
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        StandInMenu.Press("Doppel/Learn from me (watches everything you do)");
        run.Frames(30);
        // The level unloads one frame batch after the bot was spawned and learning began.
        StandInGame.UnloadLevel();
        Assert.Empty(run.Bots);
        // The recording in progress is saved, not lost, and the Learn toggle goes back off.
        Assert.True(run.Said("Recording saved: "));
        Assert.False(((BoolElement)StandInMenu.Find("Doppel/Learn from me (watches everything you do)")).Value);
    }

    [Fact]
    public void ANewBuildStopsTheOldOneAndTakesOverItsBotsAndSettings()
    {
        const string thinking = "Doppel/Show what it is thinking", driving = "Doppel/Practise driving (learns by itself)";
        using var run = new ModRun();
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        StandInMenu.Press("Doppel/Play on its own (brain)");
        StandInMenu.Press(thinking);
        StandInMenu.Press(driving);
        var body = ModRun.Rig(Assert.Single(run.Bots));
        // An exact clone still being recorded when the old build stops is kept.
        StandInMenu.Press("Doppel/Record EXACT clone (new)");
        run.Seconds(1f);
        // A second start comes while the first build still runs. Its notice says the earlier build
        // was stopped.
        run.Start();
        Assert.True(run.Said("an earlier build that had not been stopped was stopped"));
        object bot = Assert.Single(run.Bots);
        // Assert.Same requires the very same rig object, so the bot was taken over, not spawned
        // again.
        Assert.Same(body, ModRun.Rig(bot));
        Assert.Equal("Brain", ModRun.Mode(bot));
        // The bot's mode and the driving toggle carry over into the new build.
        Assert.True(((BoolElement)StandInMenu.Find(driving)).Value);
        run.Frames(10);
        // What it is thinking shows over its head.
        var thought = Assert.Single(Object.FindObjectsOfType<Il2CppTMPro.TextMeshPro>());
        Assert.False(string.IsNullOrEmpty(thought.text));
        // The thought text must sit 0.55 m above the bot's head, compared to two decimals.
        Assert.Equal(0.55f, thought.transform.position.y - ModRun.Rig(bot).physicsRig.m_head.position.y, 2);
        // Both off again, so the next test starts without them.
        StandInMenu.Press(thinking);
        StandInMenu.Press(driving);
        // The exact clone recorded before the restart plays, and the bot must go into Exact mode.
        StandInMenu.Press("Doppel/Play EXACT clone (new)");
        run.Frames(2);
        Assert.Equal("Exact", ModRun.Mode(bot));
    }

    [Fact]
    public void WithFusionLoadedTheLinkStartsAndStops()
    {
        // The LabFusion assembly is loaded before the run starts, so the mod finds Fusion when it
        // starts.
        Assembly.Load("LabFusion");
        // The mod's handler must appear under this key in Fusion's tag lookup.
        const long tag = 5929072799880532017L;
        using (var run = new ModRun())
        {
            Assert.True(run.Said("Fusion is here"));
            Assert.True(LabFusion.SDK.Modules.ModuleMessageManager.TagToHandlerLookup.ContainsKey(tag));
            StandInMenu.Press("Doppel/Spawn bot");
            run.Frames(30);
            Assert.Single(run.Bots);
        }
        // Disposing the run at the end of the using block must take the handler's tag out of the
        // lookup again.
        Assert.False(LabFusion.SDK.Modules.ModuleMessageManager.TagToHandlerLookup.ContainsKey(tag));
    }
}
