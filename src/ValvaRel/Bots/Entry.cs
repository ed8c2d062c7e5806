using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;

namespace ValvaRel.Bots
{
    // The whole of the brain. The loader mod calls these and knows nothing else about it.
    //
    // The brain is one assembly per build (BotBrain, BotBrain NNNN). Each new build looks through every assembly loaded
    // before it for an earlier build that has not been shut down, shuts it down, and only then starts itself.
    public static class Entry
    {
        /// <summary>
        /// Written into the marker file between brackets; changing it makes the starter recordings
        /// get copied again once, still without overwriting any file already there.
        /// </summary>
        const string StarterVersion = "1.4.0";

        static bool netOn;

        // Kept apart, and never inlined, so that the Fusion side is only touched once Fusion is known to be loaded.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void NetLink(bool on)
        {
            // Only reached through NetStart after the LabFusion assembly was found, so
            // FusionLink's types are never loaded without it.
            if (on) FusionLink.Start(); else FusionLink.Stop();
        }

        public static void Start(Page page)
        {
            AssetFiles.Root = "Bot Player";
            Starter();
            // A fresh id per start, so this build's patches never share an owner with an earlier
            // build's patches still in memory.
            string id = "JalnoRex.BotBrain." + Guid.NewGuid().ToString("N");
            var harmony = new Harmony(id);

            int found = 0;
            try
            {
                Assembly self = typeof(Entry).Assembly;

                // Every assembly that is around, including the ones on other load contexts, which
                // AppDomain.CurrentDomain.GetAssemblies does not list.
                var mains = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
                // Each assembly is added once even when it shows up both in the domain list and on
                // a load context.
                foreach (AssemblyLoadContext ctx in AssemblyLoadContext.All)
                    foreach (Assembly a in ctx.Assemblies) if (!mains.Contains(a)) mains.Add(a);

                foreach (Assembly a in mains)
                {
                    string name;
                    // An assembly whose name cannot be read is skipped rather than ending the
                    // whole search.
                    try { name = a.GetName().Name; }
                    catch (Exception) { continue; }
                    // Only assemblies whose name begins with "BotBrain" count, and never this one,
                    // so a build never shuts itself down.
                    if (a == self || !name.StartsWith("BotBrain", StringComparison.Ordinal)) continue;
                    // Looked up by this build's full type name, so an earlier build only matches
                    // if it keeps the same namespace and class name.
                    Type other = a.GetType(typeof(BotManager).FullName);
                    if (other == null) continue;
                    found++;
                    // A build that has already been shut down is left alone; any other is shut down.
                    FieldInfo shut = other?.GetField("shutDown", BindingFlags.Static | BindingFlags.NonPublic);
                    // Reads the earlier build's private static "shutDown" flag; if the field is
                    // gone it is treated as not found and that build is left running.
                    if (shut != null && !(bool)shut.GetValue(null))
                    {
                        try
                        {
                            // Invoked with no arguments, so the earlier build's Shutdown must stay
                            // public, static and parameterless.
                            other.GetMethod("Shutdown").Invoke(null, null);
                            MelonLogger.Msg("Bot brain: an earlier build that had not been stopped was stopped");
                        }
                        catch (Exception e)
                        {
                            // Invoke wraps the real failure, so the inner exception's message is
                            // logged when there is one.
                            MelonLogger.Msg("Bot brain: an earlier build could not be stopped: " + (e.InnerException ?? e).Message);
                            // At least let its Lab shut down.
                            try { a.GetType(typeof(Lab).FullName).GetMethod("Shutdown").Invoke(null, null); } catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MelonLogger.Msg("Bot brain: looking for earlier builds failed: " + e.Message);
            }
            // Counts every earlier build with a BotManager type, whether it was shut down here or
            // already had been.
            MelonLogger.Msg("Bot brain: " + found + " earlier builds in memory");

            // Runs only after every earlier build was asked to shut down, so the two never run
            // side by side.
            try { BotManager.Initialize(page, harmony); }
            catch (Exception)
            {
                // Partway in: take back what went in, and leave the game as it was.
                try { BotManager.Shutdown(); } catch (Exception) { }
                // Rethrown after the cleanup so the caller still sees the start fail.
                throw;
            }
            MelonLogger.Msg("Bot brain started");
        }

        public static void Update() => BotManager.Update();

        public static void FixedUpdate() => BotManager.FixedUpdate();

        public static void Stop() => BotManager.Shutdown();

        // Sharing with other players, only when the assembly called "LabFusion" is loaded.
        public static void NetStart()
        {
            try
            {
                bool fusion = false;
                // Any number of matching assemblies just sets the flag; the names are compared
                // exactly.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) if (a.GetName().Name == "LabFusion") fusion = true;
                if (!fusion) return;
                NetLink(true);
                // Set only after NetLink succeeded, so NetStop calls FusionLink.Stop only when
                // Start went through.
                netOn = true;
                MelonLogger.Msg("Bot Player: Fusion is here: bots are shown to the other players");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bot Player: could not join up with Fusion (bots stay your own): " + (e.InnerException ?? e).Message);
            }
        }

        public static void NetStop()
        {
            try
            {
                // Forgotten even when Fusion never linked; any failure here is swallowed so
                // stopping never throws.
                NetBots.Forget();
                if (netOn) NetLink(false);
                netOn = false;
            }
            catch (Exception) { }
        }

        // Copies the recordings the mod comes with (the "starter" folder in the save folder) into place, file by file,
        // leaving any file that is already there untouched. A marker file records the version this was done for, so it
        // runs once per version. Anything that cannot be done is logged, but does not stop the mode from starting.
        static void Starter()
        {
            try
            {
                string saves = AssetFiles.SaveFolder("");
                string src = Path.Combine(saves, "starter");
                string mark = Path.Combine(saves, "starter_done.txt");
                // Does nothing when there is no starter folder, or when the marker already names
                // this version.
                if (!Directory.Exists(src) || (File.Exists(mark) && File.ReadAllText(mark).Contains("[" + StarterVersion + "]"))) return;
                int put = 0;
                foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
                {
                    // Keeps the subfolder layout: a file in "starter/a/b.bin" goes to "a/b.bin" in
                    // the save folder.
                    string rel = file.Substring(src.Length).TrimStart('\\', '/');
                    string to = Path.Combine(saves, rel);
                    // An existing file is never overwritten, so recordings the player changed or
                    // replaced survive.
                    if (File.Exists(to)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                    put++;
                }
                // Written even when nothing was copied, so the copy is not tried again for this
                // version.
                File.WriteAllText(mark, "[" + StarterVersion + "] The recordings the mod came with were put in place (" + put + " files). Delete this file to have any that are missing put back.");
                MelonLogger.Msg("Bot Player: the recordings it came with were put in place (" + put + " files)");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("Bot Player: could not put its starter recordings in place: " + e.Message);
            }
        }
    }
}
