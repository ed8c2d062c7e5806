// Stand-in: the game's warehouse content (the player rig crate, the avatar crate, a gun crate for every gun BoneLib names in
// CommonBarcodes.Guns, and a magazine crate for each gun), built as plain objects and registered in the stand-in AssetWarehouse.
using System.Collections.Generic;
using System.Reflection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace StandIn
{
    public static class StandInCrates
    {
        public const string PlayerRig = "StandIn.Rig.Player";
        public const string DefaultAvatar = "StandIn.Avatar.Default";
        public const string TallAvatar = "StandIn.Avatar.Tall";
        public const string PlayerTag = "StandIn.Tag.Player";
        public const string Kart = "StandIn.Vehicle.Kart";

        /// <summary>Every gun crate registered, by barcode, with the name of its CommonBarcodes field.</summary>
        public static readonly Dictionary<string, string> Guns = new Dictionary<string, string>();

        /// <summary>Fills the warehouse: the rig the game spawns players from, the avatar they wear, and the guns with their magazines.</summary>
        public static void Register(BoneTagReference playerTag)
        {
            Guns.Clear();
            Add(StandInGame.Asset(StandInRig.Build("[RigManager (Blank)]", playerTag, DefaultAvatar).gameObject), PlayerRig, "Player rig", new SpawnableCrate());
            Add(StandInGame.Asset(BuildAvatar("Avatar", StandInRig.EyeHeight)), DefaultAvatar, "Default avatar", new AvatarCrate());
            Add(StandInGame.Asset(BuildAvatar("Tall avatar", 1.85f)), TallAvatar, "Tall avatar", new AvatarCrate());
            Add(StandInGame.Asset(BuildKart("Kart")), Kart, "Kart", new SpawnableCrate());
            foreach (FieldInfo field in typeof(BoneLib.CommonBarcodes.Guns).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(string) || !(field.GetValue(null) is string barcode) || Guns.ContainsKey(barcode)) continue;
                string magazine = barcode + ".magazine";
                Add(StandInGame.Asset(BuildMagazine(field.Name)), magazine, field.Name + " magazine", new SpawnableCrate());
                Add(StandInGame.Asset(BuildGun(field.Name, magazine)), barcode, field.Name, new SpawnableCrate());
                Guns[barcode] = field.Name;
            }
        }

        static void Add(GameObject asset, string barcode, string title, SpawnableCrate crate)
        {
            crate.Barcode = new Barcode(barcode);
            crate.Title = title;
            crate.MainGameObject = new MarrowGameObject(asset);
            AssetWarehouse.Instance.AddCrate(crate);
        }

        public static GameObject BuildAvatar(string name, float eyeHeight)
        {
            var go = new GameObject(name);
            var avatar = go.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            avatar.eyeHeight = eyeHeight;
            var voice = new GameObject("Voice");
            voice.transform.SetParent(go.transform, false);
            voice.transform.localPosition = new Vector3(0f, eyeHeight, 0f);
            voice.AddComponent<AudioSource>();
            return go;
        }

        /// <summary>A one-seat kart: a body, the seat and the steering wheel; the stand-in physics drives it from the seated
        /// rig's controllers (right trigger on, left trigger back, left stick side to side steers).</summary>
        public static GameObject BuildKart(string name)
        {
            var go = new GameObject(name);
            var body = go.AddComponent<Rigidbody>();
            body.mass = 150f;
            go.AddComponent<MarrowEntity>();
            Part(go, "Body", new Vector3(0f, 0.3f, 0f)).AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.4f, 2f);
            var seat = Part(go, "Seat", new Vector3(0f, 0.35f, -0.2f)).AddComponent<Seat>();
            seat.seatRb = body;
            var wheel = Part(go, "Wheel", new Vector3(0f, 0.8f, 0.35f));
            wheel.AddComponent<BoxCollider>().size = new Vector3(0.35f, 0.05f, 0.35f);
            wheel.AddComponent<Grip>();
            return go;
        }

        /// <summary>A pistol-sized gun: a body, the trigger grip, the fire point at the muzzle and the socket its magazine goes in.</summary>
        public static GameObject BuildGun(string name, string magazineBarcode)
        {
            var go = new GameObject(name);
            var body = go.AddComponent<Rigidbody>();
            body.mass = 1.2f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.04f, 0.12f, 0.25f);
            go.AddComponent<MarrowEntity>();
            var gun = go.AddComponent<Gun>();

            var gripGo = Part(go, "TriggerGrip", new Vector3(0f, -0.06f, -0.06f));
            gripGo.AddComponent<BoxCollider>().size = new Vector3(0.03f, 0.1f, 0.05f);
            gun.triggerGrip = gripGo.AddComponent<Grip>();
            gun.firePointTransform = Part(go, "FirePoint", new Vector3(0f, 0.03f, 0.14f)).transform;
            var socketGo = Part(go, "AmmoSocket", new Vector3(0f, -0.09f, -0.06f));
            var socket = socketGo.AddComponent<AmmoSocket>();
            socket.endTransform = Part(socketGo, "End", new Vector3(0f, 0.05f, 0f)).transform;
            gun.ammoSocket = socket;
            gun.otherGrips = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Grip>(0L);

            var cartridge = ScriptableObject.CreateInstance<CartridgeData>();
            cartridge.name = name + " cartridge";
            gun.defaultCartridge = cartridge;
            var magazine = ScriptableObject.CreateInstance<MagazineData>();
            magazine.name = name + " magazine";
            magazine.rounds = 15;
            magazine.spawnable = new Spawnable { crateRef = new SpawnableCrateReference(new Barcode(magazineBarcode)) };
            gun.defaultMagazine = magazine;
            gun.fireMode = Gun.FireMode.MANUAL;
            gun.roundsPerSecond = 6f;
            gun.cartridgeState = Gun.CartridgeStates.EMPTY;
            gun.slideState = Gun.SlideStates.RETURNED;
            return go;
        }

        /// <summary>A magazine: its body, the grip a hand takes it by and the plug that goes into a gun's socket.</summary>
        public static GameObject BuildMagazine(string name)
        {
            var go = new GameObject(name + " magazine");
            go.AddComponent<Rigidbody>().mass = 0.2f;
            go.AddComponent<BoxCollider>().size = new Vector3(0.03f, 0.1f, 0.04f);
            go.AddComponent<MarrowEntity>();
            var magazine = go.AddComponent<Magazine>();
            var gripGo = Part(go, "Grip", Vector3.zero);
            magazine.grip = gripGo.AddComponent<Grip>();
            var plug = Part(go, "Plug", new Vector3(0f, 0.05f, 0f)).AddComponent<MagazinePlug>();
            plug.magazine = magazine;
            magazine.magazinePlug = plug;
            return go;
        }

        static GameObject Part(GameObject parent, string name, Vector3 local)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            return go;
        }
    }
}
