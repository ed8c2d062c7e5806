// Stands in for the game's hands and grips (Il2CppSLZ.Marrow): a hand holds one grip; attaching and letting go are told to BoneLib's hooks.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class Hand : MonoBehaviour
    {
        public Handedness handedness;
        public RigManager manager;
        public Rigidbody rb;
        public Transform palmPositionTransform;
        /// <summary>The object of the grip this hand holds, or null.</summary>
        public GameObject m_CurrentAttachedGO;
        public bool GrabLock;
        public Grip _mHoveringReceiver;

        /// <summary>The grip this hand holds, or null.</summary>
        public Object AttachedReceiver { get; internal set; }

        /// <summary>Lets go of whatever the hand holds.</summary>
        public void DetachObject()
        {
            if (AttachedReceiver is Grip grip && grip != null) grip.ForceDetach(this);
            m_CurrentAttachedGO = null;
            AttachedReceiver = null;
        }

        /// <summary>Keeps the hand on the receiver it hovers over; hovering is not modelled.</summary>
        public void HoverLock() { }
    }

    /// <summary>A place a hand can take hold of; it keeps the hands on it.</summary>
    public class Grip : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<Hand> attachedHands = new Il2CppSystem.Collections.Generic.List<Hand>();

        public bool IsInteractionDisabled { get; set; }

        public bool HasAttachedHands() => attachedHands.Count > 0;

        /// <summary>A hand comes near; hovering is not modelled.</summary>
        public void OnHandHoverBegin(Hand hand, bool isForced) { }

        public void OnHandHoverUpdate(Hand hand) { }

        /// <summary>How well a hand at <paramref name="handTransform"/> fits this grip: 1 on it, falling off with distance.</summary>
        public float ValidateGripScore(Hand hand, SimpleTransform handTransform)
            => 1f / (1f + (handTransform.position - transform.position).magnitude);

        /// <summary>Where the hand goes when it holds this grip: the grip's own place and turn.</summary>
        public SimpleTransform SolveHandTarget(Hand hand) => SimpleTransform.Create(transform);

        /// <summary>The hand takes hold, unless it holds something already or the grip is disabled.</summary>
        public void OnGrabConfirm(Hand hand, bool isInstant)
        {
            if (hand == null || IsInteractionDisabled || hand.m_CurrentAttachedGO != null) return;
            attachedHands.Add(hand);
            hand.m_CurrentAttachedGO = gameObject;
            hand.AttachedReceiver = this;
            Magazine magazine = GetComponentInParent<Magazine>();
            if (magazine != null && magazine.grip == this) magazine.OnGrab(hand);
            BoneLib.Hooking.GripAttached(this, hand);
        }

        /// <summary>The hand lets go of this grip.</summary>
        public void ForceDetach(Hand hand)
        {
            if (hand is null || !attachedHands.Remove(hand)) return;
            if (hand.AttachedReceiver == this)
            {
                hand.m_CurrentAttachedGO = null;
                hand.AttachedReceiver = null;
            }
            BoneLib.Hooking.GripDetached(this, hand);
        }

        /// <summary>Every hand lets go.</summary>
        public void ForceDetach()
        {
            while (attachedHands.Count > 0) ForceDetach(attachedHands[attachedHands.Count - 1]);
        }
    }

    /// <summary>The grip a rig takes the world itself by (walls, ledges).</summary>
    public class WorldGrip : Grip { }

    public class PhysHand : MonoBehaviour
    {
        public Behaviour inventoryPlug;
    }

    public class InventoryHand : MonoBehaviour
    {
        /// <summary>Lets the hand take things out of the inventory again; the lock is not modelled.</summary>
        public void IgnoreUnlock() { }
    }

    public class InventoryAmmoReceiver : MonoBehaviour { }

    public class InventorySlotReceiver : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Utilities
{
    public struct SimpleTransform
    {
        public Vector3 position;
        public Quaternion rotation;

        public static SimpleTransform Create(Transform t) => new SimpleTransform { position = t.position, rotation = t.rotation };
    }
}
