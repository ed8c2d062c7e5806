// The mod's host on the stand-ins: the loader's part and no more. It sets up the stand-in game, finds the mod through its
// MelonInfo attribute, starts it, runs frames, presses and sets menu elements, and stops it again.
//   ModHost [--userdata DIR] [--fusion] [--seed N] steps...
//   steps, in order: --frames N | --press "Page/Element" | --set "Page/Element=value" | --player x,y,z (walk, or drive, there)
//                    | --seat (get in the nearest vehicle, or out) | --avatar barcode (the player changes avatar)
//                    | --lab "command" (a line for lab/commands.txt)
//                    | --hold Button+Button (the player holds these controller buttons, named as MoveSlots.Button names them,
//                      until the next --hold; --hold none lets go)
//                    | --unload (the level unloads) | --menu
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using MelonLoader;
using MelonLoader.Utils;
using StandIn;
using UnityEngine;
using ValvaRel.Bots;

static class Program
{
    static int Main(string[] args)
    {
        string userData = "UserData";
        bool fusion = false;
        var steps = new List<(string verb, string value)>();
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            if (a == "--userdata") userData = args[++i];
            else if (a == "--fusion") fusion = Assembly.Load("LabFusion") != null;
            else if (a == "--seed") UnityEngine.Random.InitState(int.Parse(args[++i], CultureInfo.InvariantCulture));
            else if (a == "--unload" || a == "--menu" || a == "--seat") steps.Add((a, null));
            else if (a.StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length) steps.Add((a, args[++i]));
            else { Console.Error.WriteLine("unknown argument: " + a); return 2; }
        }

        StandInGame.Start(userData);

        // The loader's part: the mod assembly names its mod type in the MelonInfo attribute.
        Assembly assembly = Assembly.Load("DoppelMod");
        var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Console.WriteLine("loading " + info.Name + " " + info.Version + " (" + info.SystemType.FullName + ")");
        mod.OnInitializeMelon();
        if (fusion) FusionHandlers();
        StandInMenu.Print(Console.Out);

        foreach ((string verb, string value) in steps)
        {
            Console.WriteLine("> " + verb + (value != null ? " " + value : ""));
            switch (verb)
            {
                case "--frames":
                    int frames = int.Parse(value, CultureInfo.InvariantCulture);
                    for (int f = 0; f < frames; f++) StandInGame.Frame(mod.OnUpdate, mod.OnFixedUpdate);
                    break;
                case "--press":
                case "--set":
                    try
                    {
                        int eq = value.LastIndexOf('=');
                        if (verb == "--press") StandInMenu.Press(value);
                        else StandInMenu.Set(value.Substring(0, eq), value.Substring(eq + 1));
                    }
                    catch (Exception e) when (e is ArgumentException || e is FormatException) { Console.Error.WriteLine(e.Message); return 2; }
                    break;
                case "--player":
                    string[] xyz = value.Split(',');
                    StandInGame.WalkPlayerTo(new Vector3(F(xyz[0]), F(xyz[1]), F(xyz[2])));
                    break;
                case "--lab":
                    string lab = Path.Combine(MelonEnvironment.UserDataDirectory, "Bot Player", "lab");
                    Directory.CreateDirectory(lab);
                    File.AppendAllText(Path.Combine(lab, "commands.txt"), value + Environment.NewLine);
                    break;
                case "--hold":
                    var controls = StandInGame.Player.ControllerRig;
                    foreach (MoveSlots.Button button in Enum.GetValues<MoveSlots.Button>()) Hold(controls, button, false);
                    if (value != "none")
                        try { foreach (string name in value.Split('+')) Hold(controls, Enum.Parse<MoveSlots.Button>(name), true); }
                        catch (ArgumentException e) { Console.Error.WriteLine(e.Message); return 2; }
                    break;
                case "--seat": StandInGame.SeatPlayer(); break;
                case "--avatar": StandInGame.PlayerWears(value); break;
                case "--unload": StandInGame.UnloadLevel(); break;
                case "--menu": StandInMenu.Print(Console.Out); break;
                default: Console.Error.WriteLine("unknown step: " + verb); return 2;
            }
        }

        Console.WriteLine("player at " + StandInGame.Player.physicsRig.centerOfPressure.position + ", wears " + ValvaRel.Bots.BotRig.AvatarOf(StandInGame.Player));
        foreach (ValvaRel.Bots.Bot bot in ValvaRel.Bots.BotManager.All)
            Console.WriteLine("bot " + bot.Name + ": " + bot.mode + " at " + bot.rig.physicsRig.centerOfPressure.position
                + ", holds " + Held(bot.rig.physicsRig.leftHand) + " / " + Held(bot.rig.physicsRig.rightHand)
                + ", wears " + ValvaRel.Bots.BotRig.AvatarOf(bot.rig));
        foreach (Il2CppTMPro.TextMeshPro text in UnityEngine.Object.FindObjectsOfType<Il2CppTMPro.TextMeshPro>())
            Console.WriteLine("shown at " + text.transform.position + ": " + text.text.Replace("\n", " | "));
        mod.OnDeinitializeMelon();
        if (fusion) FusionHandlers();
        foreach (string file in Directory.GetFiles(MelonEnvironment.UserDataDirectory, "*", SearchOption.AllDirectories))
            Console.WriteLine("file " + Path.GetRelativePath(MelonEnvironment.UserDataDirectory, file) + " (" + new FileInfo(file).Length + " bytes)");
        return 0;
    }

    // Kept apart so the LabFusion assembly is only touched when it was loaded.
    static void FusionHandlers() => Console.WriteLine("fusion: " + LabFusion.SDK.Modules.ModuleMessageManager.Handlers.Count + " module message handler(s)");

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>Holds down, or lets go of, a button of the player's controllers, as MoveSlots reads them.</summary>
    static void Hold(Il2CppSLZ.Marrow.ControllerRig controls, MoveSlots.Button button, bool down)
    {
        var left = controls.leftController;
        var right = controls.rightController;
        switch (button)
        {
            case MoveSlots.Button.LeftStickClick: left._thumbstick = down; break;
            case MoveSlots.Button.RightStickClick: right._thumbstick = down; break;
            case MoveSlots.Button.LeftX: left._aButton = down; break;
            case MoveSlots.Button.LeftY: left._bButton = down; break;
            case MoveSlots.Button.RightA: right._aButton = down; break;
            case MoveSlots.Button.RightB: right._bButton = down; break;
            case MoveSlots.Button.LeftTrigger: left._primaryInteractionButton = down; break;
            case MoveSlots.Button.RightTrigger: right._primaryInteractionButton = down; break;
            case MoveSlots.Button.LeftGrip: left._secondaryInteractionButton = down; break;
            case MoveSlots.Button.RightGrip: right._secondaryInteractionButton = down; break;
        }
    }

    static string Held(Il2CppSLZ.Marrow.Hand hand)
    {
        GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
        if (held == null) return "nothing";
        var body = held.GetComponentInParent<Rigidbody>();
        return body != null ? body.name : held.name;
    }
}
