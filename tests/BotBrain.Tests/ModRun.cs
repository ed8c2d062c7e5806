// One test's run of the mod on the stand-in game (stubs/Game/StandIn): a user-data folder of its own, and a build of the
// bot brain of its own, loaded as a rebuild of the mod is (a load context of its own, found by the mod's MelonInfo
// attribute), so no static state is carried from one test to the next. A build that was stopped never starts again
// (Entry.Start only hands over from an earlier build), so each test starts a fresh one.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using Xunit;

[CollectionDefinition("Mod", DisableParallelization = true)]
public class ModCollection { }

/// <summary>A build of the brain: the assemblies <paramref name="own"/> names (BotBrain and DoppelMod; Game too for a game of
/// its own) loaded afresh from the test's folder, every other assembly shared with the test.</summary>
sealed class Build(params string[] own) : AssemblyLoadContext("BotBrain build")
{
    protected override Assembly Load(AssemblyName name)
    {
        if (!own.Contains(name.Name)) return null;
        return Assemblies.FirstOrDefault(a => a.GetName().Name == name.Name)
            ?? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll"));
    }

    public Assembly Get(string name) => LoadFromAssemblyName(new AssemblyName(name));
}

sealed class ModRun : IDisposable
{
    static bool gameStarted;
    public readonly string UserData, Saves;
    readonly int logFrom;
    public MelonMod Mod;
    public Assembly Brain;

    /// <param name="before">Puts files in place under UserData/Bot Player before the mod starts.</param>
    public ModRun(Action<string> before = null)
    {
        UserData = Path.Combine(Path.GetTempPath(), "botbrain-tests", Guid.NewGuid().ToString("N"));
        Saves = Path.Combine(UserData, "Bot Player");
        Directory.CreateDirectory(Saves);
        if (!gameStarted) { StandInGame.Start(UserData); gameStarted = true; }
        else MelonEnvironment.UserDataDirectory = UserData;
        UnityEngine.Random.InitState(1);
        logFrom = MelonLogger.Lines.Count;
        before?.Invoke(Saves);
        Start();
    }

    /// <summary>Loads a new build and starts it as the loader does; an earlier build still running is handed over.</summary>
    public void Start()
    {
        // The new build's menu page takes the old one's place, so the menu's paths lead to it.
        Page.Root.RemoveAll();
        var build = new Build("BotBrain", "DoppelMod");
        Brain = build.Get("BotBrain");
        var info = build.Get("DoppelMod").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        int from = MelonLogger.Lines.Count;
        Mod.OnInitializeMelon();
        Fail(from);
    }

    /// <summary>Runs frames; an error the mod logged meanwhile (a fault in its per-frame work) fails the test.</summary>
    public void Frames(int n)
    {
        int from = MelonLogger.Lines.Count;
        for (int i = 0; i < n; i++) StandInGame.Frame(Mod.OnUpdate, Mod.OnFixedUpdate);
        Fail(from);
    }

    static void Fail(int from)
    {
        string error = MelonLogger.Lines.Skip(from).FirstOrDefault(l => l.StartsWith("[Error]", StringComparison.Ordinal));
        if (error != null) throw new InvalidOperationException(error);
    }

    public void Seconds(float s) => Frames(Mathf.CeilToInt(s / StandInGame.FrameTime));

    /// <summary>Writes lines to lab/commands.txt, as a developer does while the game runs.</summary>
    public void Lab(params string[] lines)
    {
        Directory.CreateDirectory(Path.Combine(Saves, "lab"));
        File.AppendAllLines(Path.Combine(Saves, "lab", "commands.txt"), lines);
    }

    /// <summary>What the mod logged and notified since this run began.</summary>
    public List<string> Log => MelonLogger.Lines.Skip(logFrom).ToList();

    public bool Said(string text) => Log.Any(l => l.Contains(text, StringComparison.Ordinal));

    public Type Type(string name) => Brain.GetType(name, true);

    public object Call(string type, string method, params object[] args) => Type(type).GetMethod(method).Invoke(null, args);

    public List<object> Bots => ((IEnumerable)Type("ValvaRel.Bots.BotManager").GetProperty("All").GetValue(null)).Cast<object>().ToList();

    public static string Mode(object bot) => bot.GetType().GetField("mode").GetValue(bot).ToString();

    public static RigManager Rig(object bot) => (RigManager)bot.GetType().GetField("rig").GetValue(bot);

    public static Vector3 Feet(RigManager rig) => rig.physicsRig.centerOfPressure.position;

    public static Vector3 PlayerFeet => Feet(StandInGame.Player);

    public void Dispose()
    {
        // The loader's stop, then the level goes, the bodies with it.
        try { Mod.OnDeinitializeMelon(); }
        finally
        {
            StandInGame.UnloadLevel();
            try { Directory.Delete(UserData, true); } catch (IOException) { }
        }
    }
}
