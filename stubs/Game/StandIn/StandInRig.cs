// Stand-in: the game's player rig (RigManager with its physics, controller and remap rigs, hands, health and avatar), built
// as plain objects, and the game's body step that makes the physics rig follow what the controller rig was told.
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace StandIn
{
    /// <summary>
    /// Build assembles one player rig from bare GameObjects: each part gets a back-reference to the
    /// RigManager, the pelvis sits 1.0 above the root, and the head and headset sit at EyeHeight.
    /// Follow is then called once per rig per step. It copies the controller rig's headset and
    /// controllers onto the physics rig's head, pelvis, feet point and hands, and lowers the pelvis
    /// to 0.6 of the head's height above the ground. The static falling table keeps an airborne
    /// rig's fall speed between calls, and drops it once the rig lands or sits in a seat. A held
    /// item is moved into the palm, but a hand holding a body heavier than 30 is snapped onto that
    /// body's grip instead.
    /// </summary>
    public static class StandInRig
    {
        public const float EyeHeight = 1.65f;

        /// <summary>A whole player rig under one root named <paramref name="name"/>, standing at the origin facing +z.</summary>
        public static RigManager Build(string name, BoneTagReference playerTag, string avatarBarcode)
        {
            var root = new GameObject(name);
            var rig = root.AddComponent<RigManager>();

            // Physics rig: the body the world sees (head, chest, pelvis, hands, the point under the feet).
            var physicsGo = Child(root, "PhysicsRig", Vector3.zero);
            var physics = physicsGo.AddComponent<PhysicsRig>();
            physics.manager = rig;
            var entity = physicsGo.AddComponent<MarrowEntity>();
            if (playerTag != null) entity.Tags.Tags.Add(playerTag);
            physics.marrowEntity = entity;
            var pelvis = Child(physicsGo, "Pelvis", new Vector3(0f, 1.0f, 0f));
            pelvis.AddComponent<Rigidbody>().mass = 12f;
            Part(pelvis, PlayerDamageReceiver.BodyPart.Chest).AddComponent<CapsuleCollider>();
            var chest = Child(pelvis, "Chest", new Vector3(0f, 0.35f, 0f));
            chest.AddComponent<Rigidbody>().mass = 15f;
            Part(chest, PlayerDamageReceiver.BodyPart.Chest);
            var head = Child(chest, "Head", new Vector3(0f, EyeHeight - 1.35f, 0f));
            head.AddComponent<Rigidbody>().mass = 5f;
            Part(head, PlayerDamageReceiver.BodyPart.Head).AddComponent<SphereCollider>().radius = 0.12f;
            var shoulder = Child(chest, "ShoulderLf", new Vector3(-0.18f, 0.15f, 0f));
            physics.m_pelvis = pelvis.transform;
            physics.m_chest = chest.transform;
            physics.m_head = head.transform;
            physics.m_shoulderLf = shoulder.transform;
            physics.centerOfPressure = Child(physicsGo, "Feet", Vector3.zero).transform;
            physics.leftHand = Hand(physicsGo, rig, Handedness.LEFT, new Vector3(-0.25f, 1.0f, 0.1f));
            physics.rightHand = Hand(physicsGo, rig, Handedness.RIGHT, new Vector3(0.25f, 1.0f, 0.1f));
            physics.ballLocoEnabled = true;

            // Controller rig: where the devices say the head and hands are, under the tracking root.
            var controlGo = Child(root, "ControllerRig", Vector3.zero);
            var controls = controlGo.AddComponent<OpenControllerRig>();
            controls.manager = rig;
            controlGo.AddComponent<MarrowEntity>();
            controlGo.AddComponent<MarrowBody>();
            var vrRoot = Child(controlGo, "VRRoot", Vector3.zero);
            var headset = Child(vrRoot, "Headset", new Vector3(0f, EyeHeight, 0f));
            headset.tag = "MainCamera";
            var camera = headset.AddComponent<Camera>();
            headset.AddComponent<AudioListener>();
            controls.vrRoot = vrRoot.transform;
            controls.headset = headset.transform;
            controls.cameras = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Camera>(new[] { camera });
            controls.leftController = Controller(vrRoot, controls, Handedness.LEFT, new Vector3(-0.25f, 1.0f, 0.1f));
            controls.rightController = Controller(vrRoot, controls, Handedness.RIGHT, new Vector3(0.25f, 1.0f, 0.1f));
            controls.quickmenuEnabled = true;

            var remap = Child(root, "RemapRig", Vector3.zero).AddComponent<RemapRig>();
            remap.manager = rig;
            remap.maxVelocity = 2.5f;
            remap.currentMaxVelocity = 2.5f;

            var healthGo = Child(root, "Health", Vector3.zero);
            var health = healthGo.AddComponent<Player_Health>();
            health.max_Health = 10f;
            health.reloadLevelOnDeath = true;
            var vignetter = Child(healthGo, "Vignetter", Vector3.zero);
            vignetter.AddComponent<SkinnedMeshRenderer>();
            health.Vignetter = vignetter;
            healthGo.AddComponent<HeadSFX>();

            var inventory = Child(root, "Inventory", new Vector3(0f, 1.0f, 0f));
            inventory.AddComponent<AmmoInventory>();
            var pouch = Child(inventory, "AmmoPouch", new Vector3(0.2f, 0f, 0f));
            pouch.AddComponent<InventoryAmmoReceiver>();
            pouch.AddComponent<BoxCollider>().isTrigger = true;
            var holster = Child(inventory, "Holster", new Vector3(-0.2f, 0f, 0f));
            holster.AddComponent<InventorySlotReceiver>();
            var holsterBox = holster.AddComponent<BoxCollider>();
            holsterBox.isTrigger = true;
            holsterBox.size = new Vector3(0.3f, 0.3f, 0.3f);

            rig.physicsRig = physics;
            rig.ControllerRig = controls;
            rig.remapHeptaRig = remap;
            rig.health = health;
            rig.bodyState = RigManager.BodyState.CONTROLLED;
            Dress(rig, StandInCrates.BuildAvatar("Avatar", EyeHeight), avatarBarcode);
            return rig;
        }

        /// <summary>Puts an avatar object under the rig and notes its crate, as the rig starts out wearing it.</summary>
        static void Dress(RigManager rig, GameObject avatarObject, string avatarBarcode)
        {
            avatarObject.transform.SetParent(rig.transform, false);
            avatarObject.AddComponent<PlayerAvatarArt>();
            rig.avatar = avatarObject.GetComponent<Il2CppSLZ.VRMK.Avatar>();
            if (avatarBarcode != null) rig._avatarCrate = new AvatarCrateReference(new Barcode(avatarBarcode));
        }

        static GameObject Child(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }

        static GameObject Part(GameObject go, PlayerDamageReceiver.BodyPart part)
        {
            go.AddComponent<PlayerDamageReceiver>().bodyPart = part;
            return go;
        }

        static Hand Hand(GameObject physics, RigManager rig, Handedness side, Vector3 local)
        {
            var go = Child(physics, side == Handedness.LEFT ? "Hand (left)" : "Hand (right)", local);
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = 1f;
            go.AddComponent<SphereCollider>().radius = 0.05f;
            var hand = go.AddComponent<Il2CppSLZ.Marrow.Hand>();
            hand.handedness = side;
            hand.manager = rig;
            hand.rb = rb;
            hand.palmPositionTransform = Child(go, "Palm", new Vector3(0f, 0f, 0.05f)).transform;
            go.AddComponent<InventoryHand>();
            var phys = go.AddComponent<PhysHand>();
            phys.inventoryPlug = Child(go, "InventoryPlug", Vector3.zero).AddComponent<InventoryHand>();
            return hand;
        }

        static BaseController Controller(GameObject vrRoot, ControllerRig controls, Handedness side, Vector3 local)
        {
            var go = Child(vrRoot, side == Handedness.LEFT ? "Controller (left)" : "Controller (right)", local);
            var controller = go.AddComponent<OpenController>();
            controller.contRig = controls;
            controller.handedness = side;
            var haptor = go.AddComponent<Haptor>();
            haptor.device_Controller = controller;
            haptor.hapticsAllowed = true;
            controller.haptor = haptor;
            go.AddComponent<Il2CppSLZ.Bonelab.UIControllerInput>();
            Child(go, "Tracker", Vector3.zero).AddComponent<Tracker>();
            return controller;
        }

        /// <summary>The game's body step for one rig: the physics rig takes the head and hands the controller rig was given, the
        /// feet stand on the ground under the head, and whatever a hand holds comes along with that hand.</summary>
        public static void Follow(RigManager rig)
        {
            PhysicsRig body = rig.physicsRig;
            ControllerRig controls = rig.ControllerRig;
            if (body == null || controls == null || controls.headset == null || !body.gameObject.activeInHierarchy) return;
            Transform headset = controls.headset;
            Vector3 ground = StandInGame.GroundUnder(headset.position);
            Fall(rig, ground.y);
            Quaternion facing = Quaternion.Euler(0f, headset.eulerAngles.y, 0f);
            float crouch = Mathf.Max(0.3f, headset.position.y - ground.y);
            body.m_pelvis.SetPositionAndRotation(new Vector3(headset.position.x, ground.y + crouch * 0.6f, headset.position.z), facing);
            body.m_head.SetPositionAndRotation(headset.position, headset.rotation);
            body.centerOfPressure.SetPositionAndRotation(ground, facing);
            Reach(body.leftHand, controls.leftController);
            Reach(body.rightHand, controls.rightController);
        }

        static readonly System.Collections.Generic.Dictionary<RigManager, float> falling = new System.Collections.Generic.Dictionary<RigManager, float>();

        /// <summary>A rig not seated stands on the ground: one below it falls there, one sunk into it (a step up) stands on it.</summary>
        static void Fall(RigManager rig, float ground)
        {
            Transform root = rig.transform;
            falling.TryGetValue(rig, out float speed);
            if (rig.activeSeat != null || root.position.y <= ground + 0.001f)
            {
                if (rig.activeSeat == null) root.position = new Vector3(root.position.x, ground, root.position.z);
                falling.Remove(rig);
                return;
            }
            speed += -Physics.gravity.y * Time.deltaTime;
            falling[rig] = speed;
            root.position = new Vector3(root.position.x, Mathf.Max(ground, root.position.y - speed * Time.deltaTime), root.position.z);
        }

        static void Reach(Il2CppSLZ.Marrow.Hand hand, BaseController controller)
        {
            if (hand == null || controller == null) return;
            hand.transform.SetPositionAndRotation(controller.transform.position, controller.transform.rotation);
            GameObject held = hand.m_CurrentAttachedGO;
            if (held == null) return;
            // The held thing's body is turned and moved so its grip sits in the palm, turned as the hand is; a thing too
            // heavy to carry (a vehicle) holds the hand on its grip instead.
            Rigidbody item = held.GetComponentInParent<Rigidbody>();
            if (item != null && item.mass > 30f)
            {
                hand.transform.SetPositionAndRotation(held.transform.position, held.transform.rotation);
                return;
            }
            Transform moved = item != null ? item.transform : held.transform;
            Quaternion gripInItem = Quaternion.Inverse(moved.rotation) * held.transform.rotation;
            moved.rotation = hand.transform.rotation * Quaternion.Inverse(gripInItem);
            moved.position += hand.transform.position - held.transform.position;
        }
    }
}
