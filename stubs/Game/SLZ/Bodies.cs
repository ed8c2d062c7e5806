// Stands in for the game's body parts (Il2CppSLZ.Marrow): health and its damage calls, damage receivers, seats, impact surfaces, settings.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>A body's health: damage taken counts down from <see cref="max_Health"/>, unless it is invincible.</summary>
    public class Health : MonoBehaviour
    {
        public enum HealthMode { Invincible, Mortal }

        private float taken;

        public HealthMode healthMode = HealthMode.Mortal;
        public float max_Health;

        public void SetFullHealth() => taken = 0f;

        /// <summary>0 makes it invincible, 1 mortal.</summary>
        public void SetHealthMode(int mode) => healthMode = (HealthMode)mode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TAKEDAMAGE(float damage)
        {
            if (healthMode == HealthMode.Invincible || damage <= 0f) return;
            taken += damage;
        }
    }

    public class Player_Health : Health
    {
        public GameObject Vignetter;
        public bool reloadLevelOnDeath;
        public bool slowMoOnDeath;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void TAKEDAMAGE(float damage) => base.TAKEDAMAGE(damage);

        /// <summary>An attack reached the body at <paramref name="part"/>; its damage is taken.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part)
        {
            if (attack != null) TAKEDAMAGE(attack.damage);
        }
    }

    /// <summary>A part of a player body that takes hits.</summary>
    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head, Chest, LUpperArm, RUpperArm, RUpperLeg, LLeg, RLeg, LFoot, RFoot }

        public BodyPart bodyPart;

        /// <summary>The engine's notice of something striking this part; knocks are not turned into damage here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }
    }

    /// <summary>The voice of a body; sounds are not played here.</summary>
    public class HeadSFX : MonoBehaviour
    {
        public void BigDamageVocal() { }
        public void DeathVocal() { }
        public void JumpEffort() { }
        public void RecoveryVocal() { }
        public void SmallDamageVocal(float damage) { }
    }

    /// <summary>A seat a rig can sit in; the rig's <see cref="RigManager.activeSeat"/> points back at it while it sits.</summary>
    public class Seat : MonoBehaviour
    {
        public RigManager rigManager;
        public Rigidbody seatRb;
        public bool seated;

        /// <summary>The rig sits down here, leaving any other seat; a seat someone else sits in is not taken.</summary>
        public void IngressRig(RigManager rM)
        {
            if (rM == null || (rigManager != null && rigManager != rM)) return;
            if (rM.activeSeat != null && rM.activeSeat != this) rM.activeSeat.EgressRig(true);
            rigManager = rM;
            seated = true;
            rM.activeSeat = this;
            rM.SwitchBodyState(RigManager.BodyState.SEATED);
            rM.Teleport(transform.position, true);
        }

        /// <summary>The rig sitting here gets up.</summary>
        public void EgressRig(bool immediate)
        {
            RigManager rM = rigManager;
            rigManager = null;
            seated = false;
            if (rM is null) return;
            if (rM.activeSeat == this) rM.activeSeat = null;
            rM.SwitchBodyState(RigManager.BodyState.CONTROLLED);
        }
    }

    /// <summary>What a surface is made of, for hits on it.</summary>
    public class ImpactProperties : MonoBehaviour
    {
        public enum DecalType { None }

        public DataCardReference<SurfaceDataCard> SurfaceDataCard;
        public Il2CppSLZ.Data.SurfaceData surfaceData;
        public Il2CppSLZ.Data.SurfaceData _cachedSurfaceData;
        public bool _isSurfaceDataLoaded;
        public DecalType decalType;
    }

    /// <summary>The game's settings: the rig players are spawned from and the tag that marks a player.</summary>
    public class MarrowSettings : ScriptableObject
    {
        public static MarrowSettings RuntimeInstance { get; set; }

        public SpawnableCrateReference DefaultPlayerRig;
        public BoneTagReference PlayerTag;
    }

    public class PlayerAvatarArt : MonoBehaviour { }

    public class StabSlash : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
    }
}

namespace Il2CppSLZ.VRMK
{
    /// <summary>An avatar: its eye height, voice and the surface its body is made of.</summary>
    public class Avatar : MonoBehaviour
    {
        public float eyeHeight;
        public Il2CppSLZ.Data.SurfaceData surfaceData;
        public Il2CppSLZ.Data.AudioVarianceData agro, unAgro, bigEffort, smallEffort, bigPain, smallPain, dying, dead, recovery, spawn;
    }
}

namespace Il2CppSLZ.Data
{
    public class SurfaceData : ScriptableObject
    {
        public float PenetrationResistance;
        public float megaPascal;
        public Il2CppSLZ.Marrow.Data.Spawnable impactEffectSpawnable;
    }

    public class AudioVarianceData : ScriptableObject
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<AudioClip> audioClips;
    }
}

namespace Il2CppSLZ.Bonelab
{
    public class UIControllerInput : MonoBehaviour { }
}
