/*
 * Wires the mod into MelonLoader: on load it sets the file folder, builds a BoneMenu page and
 * hands it to Entry.Start, then forwards frame, fixed-step and shutdown calls to Entry. Each
 * forwarded call goes through Run, which does nothing until start has succeeded and catches every
 * exception.
 */
using MelonLoader;
using BoneLib.BoneMenu;
using UnityEngine;
using ValvaRel.Bots;

namespace DoppelMod
{
    public class Mod : MelonMod
    {
        static bool started;
        /// <summary>
        /// Starts below zero so that even an error right after launch is logged.
        /// </summary>
        static float errorSaidAt = -10f;

        public override void OnInitializeMelon()
        {
            // Files are kept under  UserData/Bot Player/ .
            ValvaRel.AssetFiles.Root = "Bot Player";
            try
            {
                Entry.Start(Page.Root.CreatePage("Doppel", Color.cyan));
                started = true;
                MelonLogger.Msg("Doppel ready (BoneMenu > Doppel)");
            }
            catch (System.Exception e)
            {
                MelonLogger.Error("Doppel could not start: " + e);
            }
        }

        // Run our work every frame and fixed step, guarded so one fault
        // cannot hurt the game.
        public override void OnUpdate() => Run(Entry.Update);
        public override void OnFixedUpdate() => Run(Entry.FixedUpdate);

        public override void OnDeinitializeMelon()
        {
            if (started) Run(Entry.Stop);
        }

        static void Run(System.Action step)
        {
            if (!started) return;
            try { step(); }
            catch (System.Exception e)
            {
                // Throttles logging: an error at 3s is logged, one at 6s is dropped, and one at
                // 8.5s is logged again.
                if (Time.realtimeSinceStartup - errorSaidAt > 5f)
                {
                    errorSaidAt = Time.realtimeSinceStartup;
                    MelonLogger.Error("Doppel: " + e);
                }
            }
        }
    }
}
