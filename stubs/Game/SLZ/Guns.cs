// Stands in for the game's guns and ammunition (Il2CppSLZ.Marrow, .Data, .Combat): chamber, slide and magazine state, a shot that hits bodies, the ammo pouch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>A gun: a round in the chamber fires, then the action feeds the next one from the magazine (a manual action waits for
    /// <see cref="Charge"/>); after the last round the slide locks back.</summary>
    public class Gun : MonoBehaviour
    {
        public enum CartridgeStates { EMPTY, UNSPENT, SPENT, CHAMBERED }
        public enum FireMode { MANUAL, SEMIAUTOMATIC, AUTOMATIC }
        public enum HammerStates { COCKED }
        public enum SlideStates { RETURNED, LOCKED, HELD_OPEN }

        /// <summary>How far a shot reaches, in metres.</summary>
        public const float Range = 100f;
        /// <summary>What one round takes off a body's health.</summary>
        public const float ShotDamage = 1f;

        public AmmoSocket ammoSocket;
        public Transform firePointTransform;
        public Grip triggerGrip;
        public Il2CppReferenceArray<Grip> otherGrips;
        public CartridgeData defaultCartridge;
        public MagazineData defaultMagazine;
        public CartridgeData chamberedCartridge;
        public CartridgeStates cartridgeState;
        public SlideStates slideState;
        public HammerStates hammerState;
        public FireMode fireMode;
        public float roundsPerSecond;
        public bool isCharged;
        public bool hasFiredOnce;
        public bool isTriggerPulled;
        /// <summary>The state of the magazine seated in the gun's socket, or null with none in.</summary>
        public MagazineState _magState
            => ammoSocket != null && ammoSocket._magazinePlug != null && ammoSocket._magazinePlug.magazine != null
                ? ammoSocket._magazinePlug.magazine.magazineState : null;

        public MagazineState MagazineState => _magState;

        public bool HasMagazine() => _magState != null;

        /// <summary>The rounds left in the magazine (the chamber not counted).</summary>
        public int AmmoCount() => _magState != null ? _magState.AmmoCount : 0;

        /// <summary>Works the action by hand: whatever is in the chamber is thrown out and the next round goes in.</summary>
        public void Charge()
        {
            Feed();
            slideState = SlideStates.RETURNED;
        }

        /// <summary>Lets a slide held or locked back go forward, chambering a round if there is none.</summary>
        public void SlideRelease()
        {
            if (slideState == SlideStates.RETURNED) return;
            slideState = SlideStates.RETURNED;
            if (cartridgeState != CartridgeStates.UNSPENT) Feed();
        }

        /// <summary>Fires the chambered round, if it is live: the shot hits the first body in line, BoneLib hears of it, and the action
        /// cycles. Without a live round nothing happens.</summary>
        public void Fire()
        {
            if (cartridgeState != CartridgeStates.UNSPENT) return;
            cartridgeState = CartridgeStates.SPENT;
            isCharged = false;
            hasFiredOnce = true;
            Shoot();
            if (fireMode != FireMode.MANUAL)
            {
                Feed();
                if (cartridgeState == CartridgeStates.EMPTY) slideState = SlideStates.LOCKED;
            }
            BoneLib.Hooking.PostFireGun(this);
        }

        /// <summary>Loads the gun with no magazine in: its default magazine is spawned full and seated in the socket.</summary>
        public void InstantLoadAsync()
        {
            if (HasMagazine() || ammoSocket == null || defaultMagazine == null || defaultMagazine.spawnable == null) return;
            Warehouse.SpawnableCrate crate = defaultMagazine.spawnable.crateRef != null ? defaultMagazine.spawnable.crateRef.Crate : null;
            if (crate == null) return;
            Transform socket = ammoSocket.transform;
            Pool.Poolee.Spawn(crate, socket.position, socket.rotation, Vector3.zero, spawned =>
            {
                Magazine magazine = spawned.GetComponentInChildren<Magazine>();
                if (magazine == null || magazine.magazinePlug == null) return;
                magazine.Initialize(defaultCartridge, defaultMagazine.rounds);
                magazine.magazinePlug.ForceInSocket(ammoSocket);
            }, null);
        }

        private void Feed()
        {
            if (_magState != null && _magState.Take())
            {
                chamberedCartridge = _magState.cartridge != null ? _magState.cartridge : defaultCartridge;
                cartridgeState = CartridgeStates.UNSPENT;
                isCharged = true;
            }
            else
            {
                chamberedCartridge = null;
                cartridgeState = CartridgeStates.EMPTY;
                isCharged = false;
            }
        }

        /// <summary>The round flies from the fire point along it; the nearest solid thing that is not this gun or its holder stops it,
        /// and a player body it stops in takes the hit.</summary>
        private void Shoot()
        {
            if (firePointTransform == null) return;
            Vector3 origin = firePointTransform.position, direction = firePointTransform.forward;
            Hand holder = triggerGrip != null && triggerGrip.attachedHands.Count > 0 ? triggerGrip.attachedHands[0] : null;
            RigManager shooter = holder != null ? holder.manager : null;
            RaycastHit best = default;
            float nearest = float.PositiveInfinity;
            foreach (RaycastHit hit in Physics.RaycastAll(origin, direction, Range, ~0, QueryTriggerInteraction.Ignore))
            {
                Collider c = hit.collider;
                if (c == null || c.transform.IsChildOf(transform) || (shooter != null && c.transform.IsChildOf(shooter.transform))) continue;
                if (hit.distance < nearest) { nearest = hit.distance; best = hit; }
            }
            if (float.IsPositiveInfinity(nearest)) return;
            PlayerDamageReceiver receiver = best.collider.GetComponentInParent<PlayerDamageReceiver>();
            RigManager struck = receiver != null ? receiver.GetComponentInParent<RigManager>() : null;
            Player_Health health = struck != null && struck.health != null ? struck.health.TryCast<Player_Health>() : null;
            if (health == null) return;
            var attack = new Attack
            {
                attackType = AttackType.Piercing,
                damage = ShotDamage,
                origin = origin,
                direction = direction,
                collider = best.collider,
                proxy = shooter != null ? shooter.GetComponentInChildren<TriggerRefProxy>(true) : null,
            };
            health.OnReceivedDamage(attack, receiver.bodyPart);
        }
    }

    /// <summary>How many rounds a magazine holds and of what; copied with the magazine.</summary>
    public class MagazineState : Il2CppSystem.Object, IRemapCopy
    {
        private int count;

        internal CartridgeData cartridge;
        private int capacity;

        public int AmmoCount => count;

        /// <summary>Fills it with <paramref name="rounds"/> of <paramref name="cartridgeData"/>, which is then its capacity.</summary>
        public void Initialize(CartridgeData cartridgeData, int rounds)
        {
            cartridge = cartridgeData;
            capacity = rounds;
            count = rounds;
        }

        public void Refill() => count = capacity;

        /// <summary>Takes one round out; false when there is none.</summary>
        internal bool Take()
        {
            if (count <= 0) return false;
            count--;
            return true;
        }

        object IRemapCopy.CopyRemapped(Func<object, object> map)
        {
            var copy = (MagazineState)MemberwiseClone();
            copy.NewPointer();
            return copy;
        }
    }

    public class Magazine : MonoBehaviour
    {
        public Grip grip;
        public MagazinePlug magazinePlug;
        public bool isMagazineInserted;
        public MagazineState magazineState = new MagazineState();

        public void Initialize(CartridgeData cartridge, int count) => magazineState.Initialize(cartridge, count);

        /// <summary>The game's handling of a hand taking this magazine by its grip; called from <see cref="Grip.OnGrabConfirm"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGrab(Hand hand) { }
    }

    /// <summary>The end of a magazine that goes into a gun's socket.</summary>
    public class MagazinePlug : MonoBehaviour
    {
        /// <summary>How close the plug must be to the socket to slide in.</summary>
        public const float InsertReach = 0.1f;

        public Magazine magazine;

        /// <summary>Slides into the socket if the plug is within <see cref="InsertReach"/> of it.</summary>
        public void InsertPlug(AmmoSocket socket)
        {
            if (socket != null && (transform.position - socket.transform.position).magnitude <= InsertReach) ForceInSocket(socket);
        }

        /// <summary>Seats the magazine in an empty socket wherever it is: it then rides with the gun, which feeds from it.</summary>
        public void ForceInSocket(AmmoSocket socket)
        {
            if (socket == null || magazine == null || magazine.isMagazineInserted || socket._magazinePlug != null) return;
            socket._magazinePlug = this;
            magazine.isMagazineInserted = true;
            Transform body = magazine.transform;
            body.SetParent(socket.transform, true);
            body.position += socket.transform.position - transform.position;
            Rigidbody rb = magazine.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = true;
        }
    }

    /// <summary>Where a gun takes its magazine.</summary>
    public class AmmoSocket : MonoBehaviour
    {
        public MagazinePlug _magazinePlug;
        public Transform endTransform;

        /// <summary>The magazine comes out and falls free.</summary>
        public void EjectMagazine()
        {
            MagazinePlug plug = _magazinePlug;
            if (plug == null) return;
            _magazinePlug = null;
            Magazine magazine = plug.magazine;
            if (magazine == null) return;
            magazine.isMagazineInserted = false;
            magazine.transform.SetParent(null, true);
            Rigidbody rb = magazine.GetComponent<Rigidbody>();
            if (rb != null) rb.isKinematic = false;
        }
    }

    /// <summary>The player's ammo pouch: rounds counted by cartridge.</summary>
    public class AmmoInventory : MonoBehaviour
    {
        private List<CartridgeData> cartridges = new List<CartridgeData>();
        private List<int> counts = new List<int>();

        public static AmmoInventory Instance { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCartridge(CartridgeData cartridge, int count)
        {
            int i = cartridges.IndexOf(cartridge);
            if (i < 0) { cartridges.Add(cartridge); counts.Add(count); }
            else counts[i] += count;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetCartridgeCount(CartridgeData cartridge)
        {
            int i = cartridges.IndexOf(cartridge);
            return i < 0 ? 0 : counts[i];
        }

        /// <summary>Takes rounds out, at most as many as there are.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveCartridge(CartridgeData cartridge, int count)
        {
            int i = cartridges.IndexOf(cartridge);
            if (i >= 0) counts[i] = Math.Max(0, counts[i] - count);
        }
    }

    /// <summary>Marks the body an attack came from.</summary>
    public class TriggerRefProxy : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class CartridgeData : ScriptableObject { }

    public class MagazineData : ScriptableObject
    {
        public int rounds;
        public Spawnable spawnable;
    }

    public class Spawnable : Il2CppSystem.Object
    {
        public Warehouse.SpawnableCrateReference crateRef;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { Piercing }

    public class Attack : Il2CppSystem.Object
    {
        public AttackType attackType;
        public float damage;
        public Vector3 origin;
        public Vector3 direction;
        public Collider collider;
        public TriggerRefProxy proxy;
    }
}
