using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace ValvaRel.Bots;

/// <summary>One reading of the controls and the pose.</summary>
public struct Frame
{
    /// <summary>Seconds since the recording began.</summary>
    public float time;
    /// <summary>Facing, degrees.</summary>
    public float yaw;
    /// <summary>Head position, world.</summary>
    public Vector3 headWorld;
    public float height;
    /// <summary>Head rotation, world.</summary>
    public Quaternion head;
    /// <summary>Positions and rotations of the two hands, world.</summary>
    public Vector3 leftPos, rightPos;
    public Quaternion leftRot, rightRot;
    /// <summary>Movement stick.</summary>
    public Vector2 stick;
    /// <summary>Turning stick.</summary>
    public Vector2 turnStick;
    /// <summary>0 to 1.</summary>
    public float leftGrip, rightGrip, leftTrigger, rightTrigger;
    /// <summary>True while each button is held.</summary>
    public bool leftA, leftB, rightA, rightB;
    /// <summary>True while jump is held.</summary>
    public bool jump;
    public bool otherA;
    public float crouch, feet;
    /// <summary>The player jumped this frame.</summary>
    public bool jumped;
    public bool primaryStick;
    public bool secondaryStick;
    public int enemies;
    public float enemyDistance;
    public bool armed;
    /// <summary>What each hand holds, else null.</summary>
    public string leftHeld, rightHeld;
}
