using Il2CppSLZ.Marrow;
using UnityEngine;

using MelonLoader;

using System;
using System.Collections.Generic;
using System.Reflection;
namespace ValvaRel.Bots;

public static class HeadsetGuard
{
    /// When the player's body was last swapped.
    public static float SwappedAt = -100;

    /// <summary>
    /// Seconds after a swap during which stray headset cameras are looked for.
    /// </summary>
    const float AfterSwap = 8;

    /// Headset cameras already reported, so each is logged once.
    private static readonly HashSet<IntPtr> said = new HashSet<IntPtr>();

    /// For AfterSwap seconds after a swap, a headset camera on a body that is not the player's own
    /// is switched off with its ears, and that body is taken away unless it is a bot.
    /// A headset camera drawing to a texture is left alone.
    public static void Update()
    {
        // Outside that window nothing is searched, so Camera.allCameras is not walked every frame.
        if (Time.time - SwappedAt > AfterSwap)
        {
            return;
        }
        var own = BoneLib.Player.RigManager;
        // With no active body of the player's own there is nothing to compare against, and every
        // rig would look foreign.
        if (own == null || !own.gameObject.activeInHierarchy)
        {
            return;
        }
        try
        {
            foreach (var cam in Camera.allCameras)
            {
                // A camera drawing to a texture is a screen or mirror rather than a headset view,
                // so it is skipped.
                if (cam == null || !cam.enabled || cam.targetTexture != null)
                {
                    continue;
                }
                // A camera that renders to neither eye is not a headset camera.
                if (cam.stereoTargetEye == StereoTargetEyeMask.None)
                {
                    continue;
                }
                var rig = cam.GetComponentInParent<RigManager>();
                if (rig == null || rig == own)
                {
                    continue;
                }
                cam.enabled = false;
                // Its AudioListener is switched off too, so that body's ears do not compete with
                // the player's.
                var ears = cam.GetComponent<AudioListener>();
                if (ears != null)
                {
                    ears.enabled = false;
                }
                if (said.Add(cam.Pointer))
                {
                    MelonLogger.Warning("Bot Player: a second player body (" + rig.name + ") had a headset camera on: switched off");
                }
                // A bot keeps its body with the camera switched off; only a foreign body is
                // despawned or destroyed.
                if (!BotRig.IsBot(rig))
                {
                    Remove(rig);
                }
            }
        }
        catch (Exception e)
        {
            MelonLogger.Warning("Bot Player headset guard: " + e.Message);
        }
    }

    private static void Remove(RigManager rig)
    {
        try
        {
            // A pooled body goes back to its pool through Despawn; only a body from no pool is
            // destroyed.
            var poolee = rig.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (poolee != null)
            {
                poolee.Despawn();
            }
            else
            {
                UnityEngine.Object.Destroy(rig.gameObject);
            }
            MelonLogger.Msg("Bot Player: the second player body was taken away");

        }
        catch (Exception ex)
        {
            MelonLogger.Warning("Bot Player: the blank body could not be taken away: " + ex.Message);
        }
    }

    /// At the start of each level.
    public static void ForgetLevel()
    {
        SwappedAt = -100;
        said.Clear();
    }

    /// Logs a player body being spawned.
    public static void OnSpawn(Il2CppSLZ.Marrow.Pool.Poolee poolee)
    {
        try
        {
            if (poolee == null || poolee.SpawnableCrate == null)
            {
                return;
            }
            string barcode = poolee.SpawnableCrate.Barcode.ID;
            // Counted as a player body by its barcode or name, or by a RigManager anywhere below
            // it, including inactive children.
            if (!Clone.IsBody(barcode, poolee.gameObject.name) && poolee.GetComponentInChildren<RigManager>(true) == null)
            {
                return;
            }
            MelonLogger.Msg("Bot Player: a player body was spawned (" + barcode + ")");
        }
        catch (Exception)
        {
        }
    }
}
