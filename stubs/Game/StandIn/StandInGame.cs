// Stand-in: the game's world around a mod: the level (ground and a few things to stand on), the local player's rig, the
// warehouse and settings, the mod loader's user-data folder, the frame loop with the game's own per-rig calls, and a level unload.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader.Utils;
using UnityEngine;

namespace StandIn
{
    public static class StandInGame
    {
        /// <summary>The length of one rendered frame (the game runs at 60 frames a second here).</summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>The local player's rig, as BoneLib.Player reports it.</summary>
        public static RigManager Player { get; private set; }

        static readonly List<GameObject> assets = new List<GameObject>();
        static BoneTagReference playerTag;
        static Vector3? walkTo;

        /// <summary>Starts the game: user data under <paramref name="userData"/>, the settings and warehouse, then the level.</summary>
        public static void Start(string userData)
        {
            MelonEnvironment.UserDataDirectory = Path.GetFullPath(userData);
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            playerTag = new BoneTagReference(new Barcode(StandInCrates.PlayerTag));
            var settings = ScriptableObject.CreateInstance<MarrowSettings>();
            settings.PlayerTag = playerTag;
            settings.DefaultPlayerRig = new SpawnableCrateReference(new Barcode(StandInCrates.PlayerRig));
            MarrowSettings.RuntimeInstance = settings;
            StandInCrates.Register(playerTag);
            LoadLevel();
        }

        /// <summary>Keeps an object out of the level as a loaded asset: switched off and left alone by a level unload.</summary>
        public static GameObject Asset(GameObject go)
        {
            go.SetActive(false);
            assets.Add(go);
            return go;
        }

        /// <summary>Open ground with a low box and a ledge to climb, and the player standing at the origin facing +z.</summary>
        public static void LoadLevel()
        {
            Block("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
            Block("Box", new Vector3(-5f, 0.25f, 8f), new Vector3(1f, 0.5f, 1f));
            Block("Ledge", new Vector3(6f, 0.6f, 12f), new Vector3(4f, 1.2f, 2f));
            Player = StandInRig.Build("[RigManager (Blank)]", playerTag, StandInCrates.DefaultAvatar);
            BoneLib.Player.RigManager = Player;
            AmmoInventory.Instance = Player.GetComponentInChildren<AmmoInventory>();
            walkTo = null;
            StandInRig.Follow(Player);
        }

        static void Block(string name, Vector3 at, Vector3 size)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>The level goes: every object in the scene (every rig with it, the player's too; BoneLib hears of it through
        /// the rig going), then the next level is loaded. Loaded assets stay.</summary>
        public static void UnloadLevel()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.transform.parent == null && !assets.Contains(go)) UnityEngine.Object.DestroyImmediate(go);
            Player = null;
            LoadLevel();
        }

        /// <summary>The player walks (stick forward, facing the place) until within half a metre of it.</summary>
        public static void WalkPlayerTo(Vector3 place) => walkTo = place;

        public static bool PlayerWalking => walkTo.HasValue;

        /// <summary>One frame: time moves on, the fixed steps due, the game's early update of every rig (input, the controller
        /// rig's drive, the walk), the loader's update, then the bodies follow their controller rigs.</summary>
        public static void Frame(Action onUpdate, Action onFixedUpdate)
        {
            Time.Advance(FrameTime);
            while (Time.AdvanceFixed()) onFixedUpdate?.Invoke();
            PlayerInput();
            foreach (RigManager rig in UnityEngine.Object.FindObjectsOfType<RigManager>())
            {
                var controls = rig.ControllerRig != null ? rig.ControllerRig.TryCast<OpenControllerRig>() : null;
                if (controls == null) continue;
                controls.OnEarlyUpdate();
                controls.OnRealHeptaEarlyUpdate();
                if (rig.remapHeptaRig != null) rig.remapHeptaRig.ApplyMovement(controls._axisPrimary, controls._axisPrimary.sqrMagnitude > 0.0004f);
            }
            onUpdate?.Invoke();
            foreach (RigManager rig in UnityEngine.Object.FindObjectsOfType<RigManager>()) StandInRig.Follow(rig);
        }

        /// <summary>What the player's hands do on the controllers: the walk stick toward the place asked, nothing otherwise.</summary>
        static void PlayerInput()
        {
            if (Player == null) return;
            var controls = Player.ControllerRig.TryCast<OpenControllerRig>();
            Vector2 stick = Vector2.zero;
            if (walkTo.HasValue)
            {
                Vector3 to = walkTo.Value - Player.physicsRig.centerOfPressure.position;
                to.y = 0f;
                if (to.magnitude < 0.5f) walkTo = null;
                else
                {
                    controls.vrRoot.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
                    stick = new Vector2(0f, Mathf.Clamp01(to.magnitude));
                }
            }
            controls.leftController._thumbstickAxis = stick;
            controls._axisPrimary = stick;
        }

        /// <summary>The ground under a point: the highest solid, non-moving surface below it that is not part of any rig.</summary>
        public static Vector3 GroundUnder(Vector3 above, RigManager rig)
        {
            Vector3 best = new Vector3(above.x, float.NegativeInfinity, above.z);
            foreach (RaycastHit hit in Physics.RaycastAll(above + Vector3.up * 0.5f, Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null || hit.collider.attachedRigidbody != null || hit.collider.GetComponentInParent<RigManager>() != null) continue;
                if (hit.point.y > best.y) best = hit.point;
            }
            return float.IsNegativeInfinity(best.y) ? new Vector3(above.x, 0f, above.z) : best;
        }
    }
}
