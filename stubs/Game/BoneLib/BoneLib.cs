// Stands in for BoneLib, the game's modding library: the local player's rig, the game's hooks as events, crate spawning.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace BoneLib
{
    /// <summary>The local player. The game sets <see cref="RigManager"/> when the player's rig is made; the rest is read from it.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }

        public static PhysicsRig PhysicsRig => RigManager != null ? RigManager.physicsRig : null;

        public static OpenControllerRig ControllerRig
            => RigManager != null && RigManager.ControllerRig != null ? RigManager.ControllerRig.TryCast<OpenControllerRig>() : null;

        public static RemapRig RemapRig => RigManager != null ? RigManager.remapHeptaRig : null;

        /// <summary>The head of the player's body.</summary>
        public static Transform Head => PhysicsRig != null ? PhysicsRig.m_head : null;

        public static Hand LeftHand => PhysicsRig != null ? PhysicsRig.leftHand : null;

        public static Hand RightHand => PhysicsRig != null ? PhysicsRig.rightHand : null;

        /// <summary>What the hand holds, or null.</summary>
        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.m_CurrentAttachedGO : null;

        /// <summary>The <typeparamref name="T"/> on or above what the hand holds, or null.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            GameObject held = GetObjectInHand(hand);
            return held != null ? held.GetComponentInParent<T>() : null;
        }
    }

    /// <summary>The game's moments, as events. The stand-in game reports them through the internal methods.</summary>
    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        public static event Action<Grip, Hand> OnGripAttached;
        public static event Action<Grip, Hand> OnGripDetached;
        public static event Action OnLevelUnloaded;

        internal static void PostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);

        internal static void GripAttached(Grip grip, Hand hand) => OnGripAttached?.Invoke(grip, hand);

        internal static void GripDetached(Grip grip, Hand hand) => OnGripDetached?.Invoke(grip, hand);

        internal static void RigManagerDestroyed() => OnRigManagerDestroyed();

        /// <summary>A rig going means the level is going: BoneLib reports a level unload.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OnRigManagerDestroyed() => OnLevelUnloaded?.Invoke();
    }

    public static class HelperMethods
    {
        /// <summary>Spawns the crate under <paramref name="barcode"/> at the place and hands the object to <paramref name="spawnAction"/>;
        /// a barcode the warehouse does not hold is logged and nothing is spawned.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation = default(Quaternion), Vector3 scale = default(Vector3),
            bool ignorePolicy = false, Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
            => SpawnCrate(new SpawnableCrateReference(new Barcode(barcode)), position, rotation, scale, ignorePolicy, spawnAction, despawnAction);

        public static void SpawnCrate(SpawnableCrateReference crateReference, Vector3 position, Quaternion rotation = default(Quaternion), Vector3 scale = default(Vector3),
            bool ignorePolicy = false, Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
        {
            SpawnableCrate crate = crateReference != null ? crateReference.Crate : null;
            if (crate == null)
            {
                MelonLogger.Warning("[BoneLib] no spawnable crate " + (crateReference != null && crateReference.Barcode != null ? crateReference.Barcode.ID : "(none)"));
                return;
            }
            Poolee.Spawn(crate, position, rotation, scale, spawnAction, despawnAction);
        }
    }
}
