/*
 * Builds a bot body from the game's default player rig and dresses it in avatars. Create loads the
 * rig crate without waiting, and in the load callback Make clones the rig under an inactive holder
 * and strips it while it is still inert. Strip removes the player tag, trackers, cameras,
 * listeners, inventory hooks and device-driven controllers, and makes health invincible. The clone
 * is then unparented and woken, and Hear makes its sounds fully 3D. UseAvatar and CopyPlayerAvatar
 * load an avatar crate, clone it the same inert way, strip its senses and swap it onto a bot rig.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace ValvaRel.Bots
{
    /// The body of a bot: a copy of the game's own player rig with its senses, controls and player-only parts taken out.
    public static class BotRig
    {
        /// <summary>
        /// Make gives every clone this name, and IsBot depends on it, so renaming a bot's
        /// GameObject makes IsBot report false.
        /// </summary>
        public const string Name = "[RigManager (Bot)]";

        public static bool IsBot(RigManager rig) => rig != null && rig.gameObject.name == Name;

        /// <summary>
        /// made runs later, from the crate load callback, and gets null when the rig crate is
        /// missing or building the body throws, so callers must accept null.
        /// </summary>
        public static void Create(Vector3 feet, Vector3 forward, Action<RigManager> made)
        {
            var settings = MarrowSettings.RuntimeInstance;
            SpawnableCrate crate = settings != null && settings.DefaultPlayerRig != null ? settings.DefaultPlayerRig.Crate : null;
            if (crate == null) { Spawnables.Notify("The game's player rig could not be found"); made(null); return; }

            crate.MainGameObject.LoadAsset((Il2CppSystem.Action<GameObject>)new Action<GameObject>(asset =>
            {
                try { made(Make(asset, feet, forward)); }
                catch (Exception e) { MelonLogger.Error("The bot's body could not be made: " + e); made(null); }
            }));
        }

        static RigManager Make(GameObject asset, Vector3 feet, Vector3 forward)
        {
            // The true argument lets the search reach inactive children of the loaded asset.
            RigManager original = asset != null ? asset.GetComponentInChildren<RigManager>(true) : null;
            if (original == null) throw new InvalidOperationException("the player rig has no RigManager");

            // Copied under an inactive holder so nothing on it wakes up before it is stripped.
            var holder = new GameObject("ValneLioBotHolder");
            holder.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, holder.transform);
            copy.name = Name;
            // The copy is made inactive too, so it stays asleep after leaving the holder and only
            // wakes at SetActive(true) below.
            copy.SetActive(false);
            copy.transform.position = feet;
            copy.transform.rotation = Quaternion.LookRotation(forward, Vector3.up);
            var rig = copy.GetComponent<RigManager>();
            // Stripping here, before activation, keeps the removed parts from ever waking up.
            Strip(rig);
            // The copy is unparented before the holder is destroyed, because destroying a
            // GameObject also destroys its children.
            copy.transform.parent = null;
            UnityEngine.Object.Destroy(holder);
            copy.SetActive(true);
            Hear(rig);
            return rig;
        }

        static void Strip(RigManager rig)
        {
            // If the controller rig is not an OpenControllerRig, controls is null, Strip throws,
            // and Create's catch passes null to made.
            var controls = rig.ControllerRig.TryCast<OpenControllerRig>();
            PhysicsRig physics = rig.physicsRig;
            RemovePlayerTag(physics.marrowEntity);

            // DestroyImmediate removes parts at once, so later lookups in Strip and the activation
            // in Make no longer see them.
            foreach (var body in controls.GetComponentsInChildren<MarrowBody>(true)) UnityEngine.Object.DestroyImmediate(body);
            foreach (var tracker in controls.GetComponentsInChildren<Tracker>(true)) UnityEngine.Object.DestroyImmediate(tracker.gameObject);
            var entity = controls.GetComponent<MarrowEntity>();
            if (entity != null) UnityEngine.Object.DestroyImmediate(entity);

            Player_Health health = rig.health != null ? rig.health.TryCast<Player_Health>() : null;
            if (health != null)
            {
                // These three settings keep the bot from reloading the level, slowing time or
                // dying.
                health.reloadLevelOnDeath = false;
                health.slowMoOnDeath = false;
                health.healthMode = Health.HealthMode.Invincible;
                if (health.Vignetter != null)
                {
                    // The health now points at its own inactive copy of the vignetter with the
                    // skin hidden, not at the original object.
                    GameObject vignetter = UnityEngine.Object.Instantiate(health.Vignetter);
                    var skin = vignetter.GetComponent<SkinnedMeshRenderer>();
                    if (skin != null) skin.enabled = false;
                    vignetter.name = "ValneLioBotVignetter";
                    vignetter.SetActive(false);
                    health.Vignetter = vignetter;
                }
            }

            controls.quickmenuEnabled = false;
            controls._timeInput = false;
            rig.remapHeptaRig.doubleJump = false;

            Transform headset = controls.headset;
            Blind(headset);
            // Blind has already removed the headset cameras, so the controller rig gets an empty
            // array in their place.
            controls.cameras = new Il2CppReferenceArray<Camera>(0L);
            controls.onLastCameraUpdate = null;
            headset.tag = "Untagged";

            var art = rig.GetComponentInChildren<PlayerAvatarArt>(true);
            if (art != null) UnityEngine.Object.DestroyImmediate(art);

            var ammo = rig.GetComponentInChildren<InventoryAmmoReceiver>(true);
            if (ammo != null && ammo.GetComponent<Collider>() != null) ammo.GetComponent<Collider>().enabled = false;

            foreach (Hand hand in new[] { physics.leftHand, physics.rightHand })
            {
                PhysHand phys = hand != null ? hand.GetComponent<PhysHand>() : null;
                if (phys != null && phys.inventoryPlug != null)
                {
                    phys.inventoryPlug.enabled = false;
                    phys.inventoryPlug.gameObject.SetActive(false);
                }
            }

            // The bot's holsters reach less far, so they do not take things out of your hands.
            foreach (var slot in rig.GetComponentsInChildren<InventorySlotReceiver>(true))
                foreach (var box in slot.GetComponentsInChildren<BoxCollider>(true))
                    if (box.isTrigger) box.size *= 0.4f;

            // Detach destroys the old controller, so its return value must be stored back on the
            // controller rig.
            rig.ControllerRig.leftController = Detach(rig.ControllerRig, rig.ControllerRig.leftController, Handedness.LEFT);
            rig.ControllerRig.rightController = Detach(rig.ControllerRig, rig.ControllerRig.rightController, Handedness.RIGHT);

            if (physics.GetComponent<Poolee>() == null) physics.gameObject.AddComponent<Poolee>();
        }

        /// Swaps a controller for a plain one that no device drives.
        static BaseController Detach(ControllerRig controls, BaseController original, Handedness side)
        {
            // The GameObject and haptor are read before the original is destroyed, since they
            // cannot be reached from it afterwards.
            GameObject go = original.gameObject;
            Haptor haptor = original.haptor;
            var ui = go.GetComponent<Il2CppSLZ.Bonelab.UIControllerInput>();
            if (ui != null) UnityEngine.Object.DestroyImmediate(ui);
            UnityEngine.Object.DestroyImmediate(original);

            var controller = go.AddComponent<BaseController>();
            controller.contRig = controls;
            controller.handedness = side;
            if (haptor != null)
            {
                // The haptor is pointed at the new controller and turned off, so it gives no
                // haptics for the bot.
                haptor.device_Controller = controller;
                haptor.hapticsAllowed = false;
                haptor.enabled = false;
            }
            return controller;
        }

        static void RemovePlayerTag(MarrowEntity entity)
        {
            var settings = MarrowSettings.RuntimeInstance;
            if (entity == null || settings == null || settings.PlayerTag == null || settings.PlayerTag.Barcode == null) return;

            string player = settings.PlayerTag.Barcode.ID;
            TagList list = entity.Tags;
            if (list == null || list.Tags == null) return;

            // The loop walks backwards, so RemoveAt never shifts an entry that has not been
            // checked yet.
            for (int i = list.Tags.Count - 1; i >= 0; i--)
            {
                BoneTagReference tag = list.Tags[i];
                if (tag != null && tag.Barcode != null && tag.Barcode.ID == player) list.Tags.RemoveAt(i);
            }
            // The cache is rebuilt after the list changes, so the removed player tag no longer
            // counts.
            list.UpdateCache(false);
        }

        /// Takes cameras and listeners out of everything under root; returns how many parts went.
        static int StripSenses(Transform root)
        {
            // Every other component on a camera's GameObject is removed before the camera itself.
            // For example, a camera with two extra components adds 3 to n.
            int n = 0;
            foreach (var camera in root.GetComponentsInChildren<Camera>(true))
            {
                foreach (var part in camera.GetComponents<Component>())
                {
                    if (part != null && !(part is Transform) && !(part is Camera)) { UnityEngine.Object.DestroyImmediate(part); n++; }
                }
                try { UnityEngine.Object.DestroyImmediate(camera); }
                catch (Exception) { camera.enabled = false; }
                n++;
            }
            foreach (var listener in root.GetComponentsInChildren<AudioListener>(true)) { UnityEngine.Object.DestroyImmediate(listener); n++; }
            return n;
        }

        /// <summary>
        /// Blind does the same removals as StripSenses but keeps no count.
        /// </summary>
        static void Blind(Transform headset)
        {
            foreach (var camera in headset.GetComponentsInChildren<Camera>(true))
            {
                foreach (var part in camera.GetComponents<Component>())
                {
                    if (part != null && !(part is Transform) && !(part is Camera)) UnityEngine.Object.DestroyImmediate(part);
                }
                try { UnityEngine.Object.DestroyImmediate(camera); }
                catch (Exception) { camera.enabled = false; }
            }
            foreach (var listener in headset.GetComponentsInChildren<AudioListener>(true)) UnityEngine.Object.DestroyImmediate(listener);
        }

        /// Every sound the bot makes comes from where it is.
        static void Hear(RigManager rig)
        {
            // A spatialBlend of 1 makes each source fully 3D. The search includes inactive
            // sources, so it reaches ones that wake later.
            foreach (var source in rig.GetComponentsInChildren<AudioSource>(true))
                if (source != null) source.spatialBlend = 1f;
        }

        public static void HearLate(RigManager rig)
        {
            if (rig != null) Hear(rig);
        }

        public static void CopyPlayerAvatar(RigManager rig, Action done)
        {
            RigManager player = BoneLib.Player.RigManager;
            // When any of these checks fails, the method returns and done is never called.
            if (rig == null || player == null || player.AvatarCrate == null || player.AvatarCrate.Barcode == null) return;

            // With no player avatar, the scale falls back to one.
            Vector3 scale = player.avatar != null ? player.avatar.transform.localScale : Vector3.one;
            UseAvatar(rig, player.AvatarCrate.Barcode.ID, scale, done);
        }

        public static string AvatarOf(RigManager rig)
        {
            // Any missing link or exception gives an empty string.
            try { return rig != null && rig._avatarCrate != null && rig._avatarCrate.Barcode != null ? rig._avatarCrate.Barcode.ID : ""; }
            catch (Exception) { return ""; }
        }

        public static void UseAvatar(RigManager rig, string barcode, Vector3 scale, Action done)
        {
            AvatarCrate crate = null;
            var warehouse = AssetWarehouse.Instance;
            if (rig == null || string.IsNullOrEmpty(barcode) || warehouse == null || !warehouse.TryGetCrate<AvatarCrate>(new Barcode(barcode), out crate) || crate == null)
            {
                // When no crate can be found, done runs at once. When a crate is found, done runs
                // only after a successful swap in the callback.
                done?.Invoke();
                return;
            }

            crate.MainGameObject.LoadAsset((Il2CppSystem.Action<GameObject>)new Action<GameObject>(asset =>
            {
                try
                {
                    // This return, the missing-avatar return and the catch all end without calling
                    // done.
                    if (rig == null || asset == null) return;

                    var holder = new GameObject("ValneLioBotAvatarHolder");
                    holder.SetActive(false);
                    GameObject copy = UnityEngine.Object.Instantiate(asset, holder.transform);
                    copy.SetActive(false);
                    copy.name = asset.name;
                    // The avatar's senses are stripped while it is still inert, before it joins
                    // the rig.
                    int stripped = StripSenses(copy.transform);
                    if (stripped > 0) MelonLogger.Msg("Bot Player: took " + stripped + " camera/listener parts out of the avatar " + asset.name);
                    // Assigning parent keeps the world scale, so the scale set here survives
                    // reparenting under the rig. Only the local position and rotation are reset
                    // afterwards.
                    copy.transform.localScale = scale;
                    copy.transform.parent = rig.transform;
                    UnityEngine.Object.Destroy(holder);
                    copy.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

                    // The search also climbs into the rig's hierarchy. If no Avatar is found, the
                    // copy is destroyed.
                    var avatar = copy.GetComponentInParent<Il2CppSLZ.VRMK.Avatar>(true);
                    if (avatar == null) { UnityEngine.Object.Destroy(copy); return; }

                    // The swap time is recorded before SwapAvatar is called.
                    HeadsetGuard.SwappedAt = Time.time;
                    rig.SwapAvatar(avatar);
                    // Storing the crate reference makes AvatarOf report this new barcode.
                    rig._avatarCrate = new AvatarCrateReference(crate.Barcode);
                    // Hear runs again so the new avatar's audio sources also become 3D.
                    Hear(rig);
                    done?.Invoke();
                }
                catch (Exception e) { MelonLogger.Warning("The bot could not take the player's avatar: " + e.Message); }
            }));
        }
    }
}
