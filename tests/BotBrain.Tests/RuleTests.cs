// The rules the jobs rest on: the practice hill-climb and the skills' scoring, the starter copy, the pop-up switch when
// the preferences fail, and a failed spawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using StandIn;
using Xunit;

[Collection("Mod")]
public class RuleTests
{
    [Fact]
    public void PracticeKeepsOnlyBetterChangesTurnsMuchWorseOnesRoundAndReadsItsFileBackClamped()
    {
        using var run = new ModRun();
        Type type = run.Type("ValvaRel.Practice");
        object New() => Activator.CreateInstance(type, "test", "practice.txt", new[] { "a" }, new[] { 1f }, new[] { 0f }, new[] { 3f }, 0.1f, 0.5f);
        object p = New();
        IntPtr who = new IntPtr(7);
        float Begin(object on, out bool trying)
        {
            var args = new object[] { who, null };
            float value = ((float[])type.GetMethod("Begin").Invoke(on, args))[0];
            trying = (bool)args[1];
            return value;
        }
        void End(object on, bool trying, float score) => type.GetMethod("End").Invoke(on, new object[] { who, trying, score, "a round" });
        string Said(object on) => (string)type.GetMethod("Said").Invoke(on, null);

        Assert.Equal(1f, Begin(p, out bool trying));
        Assert.False(trying);
        End(p, false, 10f);
        // A change is one value moved a sixth of its range; kept after two rounds whose mean beats the usual by a tenth.
        float tried = Begin(p, out trying);
        Assert.True(trying);
        Assert.Equal(0.5f, Math.Abs(tried - 1f), 3);
        End(p, true, 12f);
        Assert.Equal(tried, Begin(p, out trying));
        Assert.True(trying);
        End(p, true, 11.5f);
        Assert.Equal(tried, Begin(p, out trying));
        Assert.False(trying);
        Assert.StartsWith("3 goes scored, 1 changes kept, usual score 11.75", Said(p));
        // Better, but not by a tenth: dropped.
        End(p, false, 11.75f);
        Begin(p, out trying);
        End(p, true, 12f);
        End(p, true, 12f);
        Assert.Equal(tried, Begin(p, out trying));
        Assert.False(trying);
        // Much worse: tried once the other way, and when that is worse too it is dropped.
        End(p, false, 11.75f);
        float worse = Begin(p, out trying);
        End(p, true, 2f);
        End(p, true, 2f);
        Assert.Equal(2f * tried - worse, Begin(p, out trying), 3);
        Assert.True(trying);
        End(p, true, 2f);
        End(p, true, 2f);
        Assert.Equal(tried, Begin(p, out trying));
        Assert.False(trying);

        // The file gives back what was kept; a value past its bounds is clamped, and a damaged line loses only itself.
        Assert.Equal(Said(p), Said(New()));
        string file = Path.Combine(run.Saves, "practice.txt");
        File.WriteAllLines(file, new[] { "a=9", "score=oops", "runs=4", "kept=x=1", "b=2" });
        object q = New();
        Assert.Equal("4 goes scored, 0 changes kept, usual score none yet: a 3.00 (was 1.00)", Said(q));
        // At its bound a change goes the way that is left.
        End(q, false, 10f);
        Assert.Equal(2.5f, Begin(q, out trying), 3);
    }

    [Fact]
    public void ShootingAndDrivingScoreTheirRoundsAndLeaveTooShortOnesOut()
    {
        using var run = new ModRun();
        IntPtr who = new IntPtr(7);
        // 10 hits of 16 shots in 4 s: 2.5 hits a second times the root of 10/16.
        run.Call("ValvaRel.ShootSkill", "End", who, false, 16, 10, 4f);
        run.Call("ValvaRel.ShootSkill", "End", who, false, 4, 4, 4f);
        run.Call("ValvaRel.ShootSkill", "End", who, false, 16, 10, 0.4f);
        Assert.StartsWith("1 goes scored, 0 changes kept, usual score 1.98", (string)run.Call("ValvaRel.ShootSkill", "Said"));
        // 100 m in 20 s, with 4 s for the back out, 2 for the turn round and 15 for giving up.
        run.Call("ValvaRel.DriveSkill", "End", who, false, 100f, 20f, 1, 1, true);
        run.Call("ValvaRel.DriveSkill", "End", who, false, 100f, 2.9f, 0, 0, false);
        Assert.StartsWith("1 goes scored, 0 changes kept, usual score 2.44", (string)run.Call("ValvaRel.DriveSkill", "Said"));
    }

    [Fact]
    public void TheStarterRecordingsAreCopiedOncePerVersionWithoutOverwriting()
    {
        using var run = new ModRun(saves =>
        {
            Directory.CreateDirectory(Path.Combine(saves, "starter", "a"));
            File.WriteAllText(Path.Combine(saves, "starter", "a", "one.txt"), "starter");
            File.WriteAllText(Path.Combine(saves, "starter", "two.txt"), "starter");
            File.WriteAllText(Path.Combine(saves, "two.txt"), "mine");
        });
        string one = Path.Combine(run.Saves, "a", "one.txt"), two = Path.Combine(run.Saves, "two.txt");
        string mark = Path.Combine(run.Saves, "starter_done.txt");
        Assert.Equal("starter", File.ReadAllText(one));
        Assert.Equal("mine", File.ReadAllText(two));
        Assert.StartsWith("[1.4.0]", File.ReadAllText(mark));
        File.Delete(one);
        run.Start();
        Assert.False(File.Exists(one));
        File.WriteAllText(mark, "[1.3.0]");
        run.Start();
        Assert.Equal("starter", File.ReadAllText(one));
        Assert.Equal("mine", File.ReadAllText(two));
    }

    [Fact]
    public void PopUpsCountAsOnWhenThePreferencesCannotBeRead()
    {
        // A build with a game of its own whose preferences were never read, and whose user-data folder cannot be made:
        // pop-ups count as on, and a notice is still logged.
        string file = Path.GetTempFileName();
        var build = new Build("Game", "BotBrain");
        Assembly game = build.Get("Game"), brain = build.Get("BotBrain");
        game.GetType("MelonLoader.Utils.MelonEnvironment").GetProperty("UserDataDirectory").SetValue(null, Path.Combine(file, "UserData"));
        Type spawnables = brain.GetType("ValvaRel.Spawnables");
        PropertyInfo popups = spawnables.GetProperty("Popups");
        Assert.True((bool)popups.GetValue(null));
        spawnables.GetMethod("Notify").Invoke(null, new object[] { "said all the same" });
        Assert.Contains("[Msg] said all the same", (List<string>)game.GetType("MelonLoader.MelonLogger").GetProperty("Lines").GetValue(null));
        File.Delete(file);
    }

    [Fact]
    public void ASpawnThatFailsDoesNotBlockTheNext()
    {
        using var run = new ModRun();
        var settings = MarrowSettings.RuntimeInstance;
        // The rig crate points at something with no rig in it, so the body cannot be made.
        settings.DefaultPlayerRig = new SpawnableCrateReference(new Barcode(StandInCrates.DefaultAvatar));
        try
        {
            StandInMenu.Press("Doppel/Spawn bot");
            run.Frames(5);
        }
        finally { settings.DefaultPlayerRig = new SpawnableCrateReference(new Barcode(StandInCrates.PlayerRig)); }
        Assert.True(run.Said("The bot's body could not be made"));
        Assert.Empty(run.Bots);
        StandInMenu.Press("Doppel/Spawn bot");
        run.Frames(30);
        Assert.Single(run.Bots);
    }
}
