// Stands in for the game's player rig (Il2CppSLZ.Marrow): RigManager and its physics, controller and remap rigs, and the controllers.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    /// <summary>The root of a player body. The frame loop drives it; destroying it tells BoneLib through <see cref="OnDestroy"/>.</summary>
    public class RigManager : MonoBehaviour
    {
        public enum BodyState { CONTROLLED, SEATED }

        public PhysicsRig physicsRig;
        public RemapRig remapHeptaRig;
        public Health health;
        public Seat activeSeat;
        public Il2CppSLZ.VRMK.Avatar avatar;
        public AvatarCrateReference _avatarCrate;
        public BodyState bodyState;
        public WorldGrip worldGrip;

        public ControllerRig ControllerRig { get; set; }

        public AvatarCrateReference AvatarCrate => _avatarCrate;

        /// <summary>Wears another avatar; the one worn before goes.</summary>
        public void SwapAvatar(Il2CppSLZ.VRMK.Avatar newAvatar)
        {
            Il2CppSLZ.VRMK.Avatar old = avatar;
            avatar = newAvatar;
            if (old != null && old != newAvatar && old.gameObject != gameObject) Destroy(old.gameObject);
        }

        public void SwitchBodyState(BodyState state) => bodyState = state;

        /// <summary>Moves the whole rig so its feet stand at <paramref name="worldPos"/>; with <paramref name="zeroVelocity"/> its bodies stop.</summary>
        public void Teleport(Vector3 worldPos, bool zeroVelocity = false)
        {
            Transform feet = physicsRig != null ? physicsRig.centerOfPressure : null;
            transform.position += worldPos - (feet != null ? feet.position : transform.position);
            if (!zeroVelocity) return;
            foreach (Rigidbody body in GetComponentsInChildren<Rigidbody>(true))
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>The engine calls this as the rig is destroyed; BoneLib hears of it here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() => BoneLib.Hooking.RigManagerDestroyed();
    }

    public class Rig : MonoBehaviour
    {
        public RigManager manager;
        public Transform m_chest;
    }

    /// <summary>The body the world sees: head, pelvis, hands and the point under the feet.</summary>
    public class PhysicsRig : Rig
    {
        public Transform m_head;
        public Transform m_pelvis;
        public Transform m_shoulderLf;
        public Transform centerOfPressure;
        public Hand leftHand;
        public Hand rightHand;
        public MarrowEntity marrowEntity;
        public bool ballLocoEnabled = true;
        public bool shutdown;

        public void RagdollRig() => ballLocoEnabled = false;

        public void UnRagdollRig() => ballLocoEnabled = true;

        public void ShutdownRig() => shutdown = true;

        public void TurnOnRig() => shutdown = false;
    }

    /// <summary>Where the devices say the head and hands are, under the tracking root.</summary>
    public class ControllerRig : Rig
    {
        public Transform vrRoot;
        public Transform headset;
        public BaseController leftController;
        public BaseController rightController;
    }

    public class OpenControllerRig : ControllerRig
    {
        /// <summary>Told when the game is paused or goes on (a controller's menu tap pauses).</summary>
        public static Il2CppSystem.Action<bool> OnPauseStateChange;

        public Vector2 _axisPrimary;
        public bool _axisPrimaryDirty;
        public bool _primaryAButton, _primaryAButtonDown, _primaryAButtonUp;
        public bool _primaryStick, _primaryStickDown, _primaryStickUp;
        public bool _secondaryAButton, _secondaryAButtonDown, _secondaryAButtonUp;
        public bool _secondaryStick, _secondaryStickDown, _secondaryStickUp;
        public bool _timeInput = true;
        public bool quickmenuEnabled = true;
        public Il2CppReferenceArray<Camera> cameras;
        public Il2CppSystem.Action onLastCameraUpdate;

        /// <summary>The game's early update of the rig, once a frame before its drive: a menu tap on either controller pauses.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEarlyUpdate()
        {
            bool menu = (leftController != null && leftController._menuTap) || (rightController != null && rightController._menuTap);
            if (menu && OnPauseStateChange != null) OnPauseStateChange.Invoke(true);
        }

        /// <summary>The game's drive of the rig from its input, once a frame after the early update; the walk itself is
        /// <see cref="RemapRig.ApplyMovement"/>, which the frame loop calls with this rig's <see cref="_axisPrimary"/> afterwards.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRealHeptaEarlyUpdate() { }

        /// <summary>Called before the rig's cameras render; nothing is drawn here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBeginCameraRendering() { }
    }

    /// <summary>The legs: walks the rig by the stick, relative to where its head faces.</summary>
    public class RemapRig : Rig
    {
        public enum TraversalState { NORMAL, LOCOMOTING, LANDING }

        /// <summary>How long a jump keeps the rig in the air, in seconds.</summary>
        public const float JumpFlight = 0.5f;

        public float maxVelocity;
        public float currentMaxVelocity;
        public Vector3 _currentVelocity;
        public float _crouchTarget;
        public float _feetOffset;
        public bool _jumping;
        public float _jumpCycle;
        public float _timeOfFlight;
        public bool doubleJump;
        public float inWeight = 1f;
        public TraversalState travState;

        /// <summary>Moves the rig this frame by the stick (x right, y forward, length up to 1) times <see cref="maxVelocity"/>,
        /// turned to the head's heading; without input, seated, ragdolled or shut down, the rig stands. A jump under way lands after
        /// <see cref="JumpFlight"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyMovement(Vector2 axis, bool inputPressed)
        {
            if (manager == null) return;
            PhysicsRig body = manager.physicsRig;
            bool walks = manager.activeSeat == null && (body == null || body.ballLocoEnabled && !body.shutdown);
            Vector2 stick = inputPressed && walks ? Vector2.ClampMagnitude(axis, 1f) : Vector2.zero;
            ControllerRig controls = manager.ControllerRig;
            Transform heading = controls != null && controls.headset != null ? controls.headset : manager.transform;
            Vector3 velocity = Quaternion.Euler(0f, heading.eulerAngles.y, 0f) * new Vector3(stick.x, 0f, stick.y) * maxVelocity;
            _currentVelocity = velocity;
            manager.transform.position += velocity * Time.deltaTime;
            if (_jumping)
            {
                _timeOfFlight += Time.deltaTime;
                if (_timeOfFlight < JumpFlight) return;
                _jumping = false;
                travState = TraversalState.LANDING;
            }
            else travState = velocity.sqrMagnitude > 0f ? TraversalState.LOCOMOTING : TraversalState.NORMAL;
        }

        public void Jump()
        {
            _jumping = true;
            _jumpCycle = 0f;
            _timeOfFlight = 0f;
        }
    }

    public enum Handedness { LEFT, RIGHT }

    /// <summary>A hand controller's state. Its inputs are properties declared here, as the game's fields look to a mod.</summary>
    public class BaseController : MonoBehaviour
    {
        public ControllerRig contRig;
        public Handedness handedness;
        public Haptor haptor;

        public bool _aButton { get; set; }
        public bool _aButtonDown { get; set; }
        public bool _aButtonUp { get; set; }
        public bool _bButton { get; set; }
        public bool _bButtonDown { get; set; }
        public bool _bButtonUp { get; set; }
        public bool _menuTap { get; set; }
        public float _primaryAxis { get; set; }
        public bool _primaryInteractionButton { get; set; }
        public bool _primaryInteractionButtonDown { get; set; }
        public bool _primaryInteractionButtonUp { get; set; }
        public float _processedIndex { get; set; }
        public float _processedMiddle { get; set; }
        public float _processedPinky { get; set; }
        public float _processedRing { get; set; }
        public float _processedThumb { get; set; }
        public bool _secondaryInteractionButton { get; set; }
        public bool _secondaryInteractionButtonDown { get; set; }
        public bool _secondaryInteractionButtonUp { get; set; }
        public float _solvedGrip { get; set; }
        public bool _thumbstick { get; set; }
        public Vector2 _thumbstickAxis { get; set; }
        public bool _thumbstickDown { get; set; }
        public bool _thumbstickUp { get; set; }
        public bool _touchPad { get; set; }
        public Vector2 _touchPadAxis { get; set; }
        public bool _touchPadDown { get; set; }
        public bool _touchPadUp { get; set; }

        public bool GetThumbStick() => _thumbstick;

        public Vector2 GetThumbStickAxis() => _thumbstickAxis;
    }

    public class OpenController : BaseController
    {
        /// <summary>How far the grip must close before a hand takes hold.</summary>
        public static float grabThreshold = 0.5f;
    }

    public class Haptor : MonoBehaviour
    {
        public BaseController device_Controller;
        public bool hapticsAllowed = true;
    }
}
