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

        /// <summary>Starts the game: user data under <paramref name="userData"/>, the settings and warehouse, then the level.
        /// Started again, whatever the last start made goes first.</summary>
        public static void Start(string userData)
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.transform.parent == null) UnityEngine.Object.DestroyImmediate(go);
            assets.Clear();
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

        /// <summary>A walled yard with a low box, a ledge to climb and a kart, and the player standing at the origin facing +z.</summary>
        public static void LoadLevel()
        {
            // A walled yard, 60 m across, from 20 m behind the player's start to 44 m ahead of it.
            Block("Ground", new Vector3(0f, -0.5f, 12f), new Vector3(61f, 1f, 65f));
            Block("Wall (north)", new Vector3(0f, 1.5f, 45f), new Vector3(61f, 3f, 1f));
            Block("Wall (south)", new Vector3(0f, 1.5f, -21f), new Vector3(61f, 3f, 1f));
            Block("Wall (east)", new Vector3(30.5f, 1.5f, 12f), new Vector3(1f, 3f, 67f));
            Block("Wall (west)", new Vector3(-30.5f, 1.5f, 12f), new Vector3(1f, 3f, 67f));
            Block("Box", new Vector3(-5f, 0.25f, 8f), new Vector3(1f, 0.5f, 1f));
            Block("Ledge", new Vector3(6f, 0.6f, 12f), new Vector3(4f, 1.2f, 2f));
            SpawnableCrate kart = new SpawnableCrateReference(new Barcode(StandInCrates.Kart)).Crate;
            Il2CppSLZ.Marrow.Pool.Poolee.Spawn(kart, new Vector3(-4f, 0f, 3f), Quaternion.identity, Vector3.zero, null, null);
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

        /// <summary>One frame: time moves on, the fixed steps due, the game's early update of every rig (input, the controller
        /// rig's drive, the walk), the loader's update, then the bodies follow their controller rigs.</summary>
        public static void Frame(Action onUpdate, Action onFixedUpdate)
        {
            Time.Advance(FrameTime);
            while (Time.AdvanceFixed())
            {
                onFixedUpdate?.Invoke();
                StandInPhysics.Step();
            }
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

        /// <summary>The player changes into the avatar of the crate under <paramref name="barcode"/>, as the game's avatar changer does.</summary>
        public static void PlayerWears(string barcode)
        {
            if (!AssetWarehouse.Instance.TryGetCrate(new Barcode(barcode), out AvatarCrate crate)) throw new ArgumentException("no avatar crate " + barcode);
            GameObject worn = UnityEngine.Object.Instantiate(crate.MainGameObject.Asset, Player.transform);
            worn.SetActive(true);
            Player.SwapAvatar(worn.GetComponent<Il2CppSLZ.VRMK.Avatar>());
            Player._avatarCrate = new AvatarCrateReference(crate.Barcode);
        }

        /// <summary>The player takes the wheel of the nearest free vehicle within 3 m with the left hand and sits in it; when
        /// seated, gets out again and lets go. Seated, <see cref="WalkPlayerTo"/> drives there.</summary>
        public static void SeatPlayer()
        {
            Il2CppSLZ.Marrow.Hand hand = Player.physicsRig.leftHand;
            Seat sat = Player.activeSeat;
            if (sat != null)
            {
                sat.EgressRig(true);
                Grip held = hand.m_CurrentAttachedGO != null ? hand.m_CurrentAttachedGO.GetComponent<Grip>() : null;
                if (held != null) held.ForceDetach(hand);
                Player.Teleport(GroundUnder(sat.transform.position - sat.transform.right * 1.2f), true);
                walkTo = null;
                return;
            }
            Seat best = null;
            Vector3 feet = Player.physicsRig.centerOfPressure.position;
            foreach (Seat seat in UnityEngine.Object.FindObjectsOfType<Seat>())
                if (seat.rigManager == null && (seat.transform.position - feet).magnitude < 3f
                    && (best == null || (seat.transform.position - feet).magnitude < (best.transform.position - feet).magnitude)) best = seat;
            if (best == null) return;
            Rigidbody car = best.GetComponentInParent<Rigidbody>();
            Grip wheel = car != null ? car.GetComponentInChildren<Grip>() : null;
            if (wheel != null) wheel.OnGrabConfirm(hand, false);
            best.IngressRig(Player);
            walkTo = null;
        }

        /// <summary>What the player's hands do on the controllers: on foot the walk stick toward the place asked; seated, the
        /// right trigger and the left stick side to side toward it.</summary>
        static void PlayerInput()
        {
            if (Player == null) return;
            var controls = Player.ControllerRig.TryCast<OpenControllerRig>();
            Vector2 stick = Vector2.zero;
            float go = 0f, steer = 0f;
            Seat seat = Player.activeSeat;
            if (seat != null && walkTo.HasValue)
            {
                Vector3 to = walkTo.Value - seat.transform.position, ahead = seat.transform.forward;
                to.y = ahead.y = 0f;
                if (to.magnitude < 2f) walkTo = null;
                else
                {
                    steer = Mathf.Clamp(Vector3.SignedAngle(ahead, to, Vector3.up) / 30f, -1f, 1f);
                    go = 1f - 0.5f * Mathf.Abs(steer);
                }
            }
            else if (walkTo.HasValue)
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
            controls.leftController._thumbstickAxis = seat != null ? new Vector2(steer, 0f) : stick;
            controls.rightController._primaryAxis = go;
            controls._axisPrimary = stick;
            // A person is never quite still: the hands sway a little (a slow circle), swing with the steps while walking,
            // and the head bobs with the steps.
            float t = Time.time, swing = stick.magnitude * 0.15f * Mathf.Sin(t * 11f);
            Vector3 sway = new Vector3(0f, Mathf.Sin(t * 1.3f), Mathf.Cos(t * 1.3f)) * 0.02f;
            controls.leftController.transform.localPosition = new Vector3(-0.25f, 1.0f, 0.1f + swing) + sway;
            controls.rightController.transform.localPosition = new Vector3(0.25f, 1.0f, 0.1f - swing) + sway;
            controls.headset.localPosition = new Vector3(0f, StandInRig.EyeHeight + stick.magnitude * 0.02f * Mathf.Abs(Mathf.Sin(t * 11f)), 0f);
        }

        /// <summary>The ground under a point: the highest solid, non-moving surface below it that is not part of any rig.</summary>
        public static Vector3 GroundUnder(Vector3 above)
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
