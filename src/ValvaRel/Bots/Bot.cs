using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using LabFusion.Representation;
using LabFusion.Utilities;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.VisualControl;

namespace ValvaRel.Bots
{
    /// <summary>
    /// One AI player. Drives a real Il2Cpp player rig through the game's own input, so it
    /// walks, crouches, jumps and moves its hands exactly like a person, and everything in
    /// the game treats it as one.
    /// </summary>
    public partial class Bot
    {
        /// <summary>
        /// readonly, like controls below it: which rig this bot holds is fixed when it is made and
        /// cannot be pointed at another. The RigManager itself can still change, or be destroyed in
        /// the scene, under that reference.
        /// </summary>
        public readonly RigManager rig;
        public readonly Personality personality;
        private readonly OpenControllerRig controls;

        /// <summary>
        /// Public and writable, like enemy, goal, dead, netId, labHost and surrendered. Other
        /// classes can set these directly, and nothing here checks the value they are given.
        /// </summary>
        public Mode mode;
        private Frame pose;                                  // what the rig is drawn as, every frame
        private float bodyYaw;                               // the way it chose to walk, settles onto the body over moments
        private Vector2 walk;
        private Vector2 stick;
        private bool jump;
        private bool otherA;
        private bool primaryClick, secondaryClick;           // the triggers, when a purpose needs a shot
        private bool running;                                // walking, or running; a state, and it stays
        private float runningSince;                          // when it last changed, so it does not flick each frame
        private bool crouching;
        private float crouch;
        private float feet;                                  // how high it stood on the last step, so it lands the same
        private int jumpsCleared;
        private float jumpAsked;                             // when it last asked to jump, so it asks once
        private bool wasJumping;
        private List<Frame> replay;                          // the path someone walked, for the bot to walk along
        /// <summary>
        /// It has to stay below replay.Count whenever it is used to index the list, or the List
        /// indexer throws.
        /// </summary>
        private int replayAt;
        private float replayStart;                           // the moment the last ask began, so playback keeps time through a hitch
        private float replayYaw;                             // the way the path faced, so the walk runs forwards
        private float idleUntil;
        private float stride;                                // where in its step the run has got to, so the steps never stop
        private float headYaw;                               // the way the head is turned, because the game draws it wherever it stopped
        private bool following;                              // whether the head is on the one it is with, or looking for others
        private Frame[] clip;                                // the animation it is acting out
        private Frame[] fromClip;                            // what it was doing, while that blends away
        private float clipT;
        private float fromT;
        private float clipLeft;
        private bool clipMirror;                             // whether this clip is played back the other way round
        private bool fromMirror;
        private MotionLibrary.Gait gait;                     // what it is playing: walking, or running on the spot
        private MotionLibrary.Gait wantGait;                 // what it would like next, so it does not flip each step
        private float wantSince;
        /// <summary>
        /// readonly too, so it is set once when the bot is made and never moves after that.
        /// </summary>
        private readonly float born;                         // when it was born, so it does not greet everything the moment it stands up
        private bool heard;                                  // whether it has turned its head at a sound yet
        public bool enemy;                                   // whether it came lying, and so goes at your people
        /// <summary>
        /// A const, so its text is copied into each assembly that uses it when that assembly is
        /// built. Change it, and anything built against the old text keeps matching the old tag.
        /// </summary>
        public const string EnemyMark = "BotEnemyMark";      // the tag it carries, so the gun can tell it from its own
        private bool broken;                                 // set when the rig had to be made from nothing
        private int mended;                                  // frames it has been standing again since then
        private Vector2 gameStick;                           // what the game read off the sticks last, so the sprint can be lifted without losing it
        private int driveCalls;                              // times the drive path ran
        private int driveStops;                              // times it had to be switched off again
        private int cloneDrives;                             // times the clone drove the body
        private bool gameSprints;                            // whether the rig sprints on its own, or the sprint is held up
        public int LastDriveFrame;                            // the frame the drive path last ran, so a test can see it is live
        /// <summary>
        /// Static, so this is one count shared by every Bot, not one per bot. As an int it wraps
        /// past int.MaxValue rather than throwing, unless the build checks for overflow.
        /// </summary>
        private static int named;
        private string nameIs;
        private float walkMost;                              // the most it has walked each way, so a stick half-pushed still comes out at full pace
        private float runTraceAt;                            // when it last wrote what these two did, so a test can see them, a second at a time
        private int seatedTries;                             // how many times it has climbed in, while it is riding
        private float waveUntil;
        private float waveStart;
        private Vector3 followSideWas;                       // the side it last faced for, so it only turns when it has to
        private Vector3 steer;                               // the way it decided it wants to go, recalled for a moment when it loses the one it was with
        private float goYawWas;                              // the way it was walking last, so it can see when it is going in circles
        private float goByOthers;                            // how much of its walking is bending round people now
        private float goByWay;                               // and round what is in the way and what the place allows
        private float goByApart;
        private Vector3 goDirWas;

        /// <summary>
        /// IntPtr.Zero until it is set, and the same holds for fleshOf, lockGun, aimLockGun,
        /// pickFor and lockedJoint. A native address names an object only while that object lives,
        /// and says nothing about whether it still does.
        /// </summary>
        private IntPtr eyesOf;

        /// <summary>
        /// Static, so every Bot reads and writes this one place, and what one bot sets here is what
        /// all of them see. A zero Vector3 is also a real position, so it cannot mean there is
        /// none; pointHas is the field that can say that.
        /// </summary>
        private static Vector3 pointPlace;
        private static bool pointHas;

        /// <summary>
        /// Static like pointPlace: one value shared by all bots, not one for each.
        /// </summary>
        private static Vector3 youStoodAt;
        private static float youStoodSince;
        private const float ThinkEvery = 0.15f;
        private const float LearnEvery = 3f;
        private const float CloseCallRange = 1.6f;            // within this, reaching for it would matter
        private Targets.Target nearestSeen;                  // the closest thing it can see
        private Targets.Target mostDangerous;                 // the closest of those it is not looking at
        private Vector3 nearestAnyAt;
        private const float CellSize = 5f;                    // how big each piece of a map is
        private Vector3 lastEnemyAt;
        private Vector3 lastEnemyVelocity;
        private bool wasSeen;

        private Vector3 lookAt;
        private float lookUntil;

        public Goal goal;
        private float goalSince;
        private float goalReward;

        private float windowSince;
        private float thinkAt;
        /// <summary>
        /// A zero vector is a real spot in the world, so goalPlace cannot say there is no place by
        /// itself; hasGoalPlace is the field that can.
        /// </summary>
        private Vector3 goalPlace;
        private bool hasGoalPlace;
        private string heldBarcode;
        private float heldSince;
        private Targets.Target engaged;
        private Targets.Target brainTarget;

        private Il2CppTMPro.TextMeshPro thought;
        /// <summary>
        /// Static: one font asset reached by every bot's text, not one for each.
        /// </summary>
        private static Il2CppTMPro.TMP_FontAsset font;
        private float climbAfterAt;                          // the moments either side of tipping a ladder, so the grip is let go and then remade
        private float noGunUntil;                             // when a gun spawn is allowed again, if this one could not be made
        private Vector3 huntedAt;
        private float coverWantAt;                              // when it first came to want cover, so it only goes once it has not been given any
        private float coverRestUntil;                           // and when it settles, after, so it does not go straight back out
        private Bot catchWith;                                    // who it is about to throw something back to
        private int catchThrowsLeft;                              // how many more bots it will throw back and forth, so a game of catch ends
        private float catchWaitSince;                             // when it was waiting for something to be caught, so it gives up on one that never comes
        private Rigidbody catchComing;                            // what it reached for, and the grip it made, so it lets go of both once one comes home
        private Grip catchComingGrip;
        private int catchesMade;                                  // how many it has caught and how many it has come close to missing, since it started
        private int catchesMissed;
        private bool catchNext;                                   // what it flips between, so one throws and the other catches
        private bool climbing;                               // doing the motion
        private int climbPhase;                              // which part of it, so each part is done once
        private Vector3 climbEdge;                           // the far edge, and where the feet go into
        private Vector3 climbIn;
        private float climbHeight;                           // how high to come up, past the feet
        /// <summary>
        /// An unset Quaternion field holds all zeros, which is not the identity rotation, so it
        /// should only be read once it has been written. The same goes for handTurn, stowTurn,
        /// meterRel and meterCtl; leftTurn starts at the identity, as a reload can pose the left
        /// hand before any of its branches has turned it.
        /// </summary>
        private Quaternion climbFacing;
        private ClimbMoves.Climb climbMove;                   // which motion it has been given, and where in it
        private float climbT;
        private float climbReach;                             // how far a limb can reach, measured off the rig being drawn, because none is used in full
        private float climbWait;                               // how long it reaches for something it has not got yet before it lets go
        /// <summary>
        /// A default Pose carries that same all-zero rotation, not Pose.identity. So do climbHead,
        /// gunWant, rightInGun, leftInGun, aimedWant, leftOnGun and the other Pose fields until
        /// they are written.
        /// </summary>
        private Pose climbStartHead, climbStartLeft, climbStartRight;   // what it was wearing when it began, to come back to
        private bool climbLifting;                            // whether a hold has slipped, and it is back on the surface before going up again
        private Vector3 climbLiftFrom;                        // where it was drawn when that slip was noticed, and where it goes back up to from
        private Vector3 climbFeetFrom;                        //  and how far under the surface the feet are, so they end up on it, not in it
        private Vector3 climbGlide;                           // where it started the slide in, and where it is going, when the front cannot be raised
        private bool climbGliding;
        private bool climbLegsUp;                             // whether its legs are going up on their own, while its hands stay on the surface
        private float climbGlideSince;
        private Vector3 climbLastEdge;                        // the edge it was measuring against last, and whether it has changed since,
        private float climbLiftSaidAt;                        //  and when, so a slip it has seen is not announced twice in one second
        private int climbTries;                               // how many attempts it has taken at the one place, and when it started
        private float climbSince;                             //  so it is not the same one that did not work, going at it again
        private float climbLookAt;                            // until when its head is on where the surface is

        // An attempt that could not be finished, kept long enough to say where it went wrong,
        // with where the game put it back to at the moment it stopped.
        private Frame climbFrom;
        private Pose climbHead, climbLeft, climbRight;
        private bool climbWantLeft, climbWantRight;
        private bool climbHang;                               // whether the body is left hanging where its grips took it, rather than put back
        private Vector3 climbHangFeet;

        // It copies a recording, start to finish. Which recording, how far along it is, when
        // it started, and which events have already been acted on.
        private Clone.Take cloneTake;
        private float cloneStart;
        private int cloneEvent;
        private bool cloneLoop;
        private int cloneFrame;
        // What it was given, so it can put those hands on again if its own bring back other ones.
        private bool cloneDressing;
        private float cloneDressedBy;
        private Vector3 heldOffset;                             // where the thing sits in its own hand, so something throws the way it was held
        private float playerHeldSince;

        // Cover. It runs from one patch of it to the next and peeks out, but which part of
        // that it is doing right now is this.
        private CoverPhase coverPhase;
        private Vector3 coverAt, peekAt;              // where it is standing now, and where above it or aside from it it looks from
        private bool coverLow;                        // whether that is the stooped one it opens fire over, or the full one it stands under
        private float coverPhaseUntil;
        private float coverLeaveAt;
        private float coverLookAt;                    // until when its head is on the place itself, so looking past a corner never gets cut short
        /// <summary>
        /// A separate field from coverRestUntil above. Writing one leaves the other as it was, so
        /// each check has to name the one it means.
        /// </summary>
        private float coverRestUntil2;
        private float coverCheckAt;
        private float coverStepAt;
        private float coverInAt;
        private int coverStrikes;
        private Rigidbody coverThing;

        private bool tinkering;
        private int trialN;
        private int trialsWanted;
        private int trialPhase;
        private float trialAt;
        private int trialParts;
        private bool trialSound;
        private Vector3 trialHead;
        private int trialPortals;
        private float trialBegan;
        private bool pressA;
        private bool pressB;
        private bool pressMenu;
        private bool pressClick;
        private string tinkerWant;
        private float newsSeen;                              // the moment an attempt was made at a barcode, so it is only counted once

        private string pendingCode;
        private Vector3 pendingAt;
        private float pendingUntil;
        private bool menuWas;                         // whether its menu was open last frame, so learning can be met without a pointer
        private Rigidbody heldForLesson;              // what it took off a surface to examine, with how it lay, so it goes back the way it was
        private bool heldForLessonWasKinematic;
        private float heldForLessonUntil;
        private Mode pointBackTo;

        private float throwFar;
        private Vector3 throwAt;
        private Rigidbody flying;                      // what has been thrown, so its flight is judged as it goes
        private Vector3 flyTarget;
        private float flySpeed;
        private float flyLoft;
        private float flyFar;
        private float flySince;
        private float flyNearest;

        private Driving.Model driveModel;              // whether there is a wheel to take, and which
        private bool driveMeant;
        private bool driving;
        private Vector3 driveGoal;
        private Transform driveAfter;
        private float driveWaitSince;                   // when it has been asking for help, since nothing has come
        private float driveTookAt;
        private float driveStuckFor;
        private float driveBackUntil;                  // still coming back off
        private float driveBackTurn;
        private float driveOverFor;
        private float driveOutAt;

        private bool driveStopping;
        private float driveSaidAt;
        private float driveGrabAt;
        private float driveNextAt;
        private float driveFollowAt;
        private float driveYouOutFor;                  // how long you have been somewhere it could not follow you to
        private float driveStopSince;
        private bool driveOut;
        private float driveGo, driveBack, driveTurn;
        private float driveTurnNow;

        private int driveWayNext;
        private float driveWayAt;
        private float driveFeelAt;
        private UnityEngine.AI.NavMeshPath drivePath;

        private int driveBacks;
        private Vector3 driveBackFrom;

        private bool driveAbout;
        private float driveAboutAt;
        /// <summary>
        /// Has no initializer here, and neither do footLikes, shootSkill, replay or the Frame
        /// arrays. Until one is assigned, each is null, and indexing it throws.
        /// </summary>
        private float[] skill;
        private bool skillTrying;

        private bool skillScored;

        private float skillFar;
        private int skillBacks;
        private int skillAbouts;

        private int skillRouteFrom;

        private float driveClockAt;
        private int posed;

        private bool driveLiveSaid;

        private List<Vector3> driveRoute;
        private List<float> driveRouteSpeed;
        private int driveRouteAt;                       // the next way point it means to reach

        private bool driveTrail;                        // whether this drive is run off a recording
        private Vector3 driveFacing;
        private Vector3 driveAimLeft, driveAimRight;

        private Transform leftVehicle;
        private float driveYawWas;
        private float driveSpin;
        private bool driveYawHas;
        private float kartSeekAt;                        // the next moment a spawned go-kart is looked for
        private Poolee kartSought;                       // that one, so seating it is not retried every second
        private Targets.Target rideTarget;               // what it is shooting at while it is being driven, so it can hit something from a moving seat
        private float rideLookAt;
        private float rideTargetSince;                  // when the one it is on was first picked, so it turns at it before firing, not before that

        public int LabRideShots;

        private ExactClone.Take exactTake;
        private bool exactLoop;
        private bool exactReady;
        private float exactStart;
        private float exactReadyBy;                     // until when getting to the start is allowed, before playback is pushed through
        private float exactBegunAt;                     // when playback actually began
        private int exactCursor;

        // The way its own stick was being pushed, last frame, so its steps keep going rather
        // than pausing for a moment whenever the stick comes to rest.
        private Vector2 exactMove;
        private bool exactMoving;
        private int exactChecked;                       // the frame up to which the recording has been checked already
        private float exBody;                           // how close the body came to where the clip was up to, each frame
        private float exBodyMost;
        private float exHands;
        private float exHandsMost;
        private float exHeldSame;                       // how often its hands were drawn holding what it was holding at the time

        private float exN;

        private float exAllBody, exAllBodyMost, exAllHands, exAllHandsMost, exAllHeld, exAllN;
        private int exMissed;
        private int exLate;                             // a split that came right about a second after its own moment
        private int exExtra;                            // what was let go of twice, soon after the first time

        private int exOnTime;
        private float exNextReport;
        private Fid fid;
        private Fid lastFid;
        private float fidStart;
        private float fidLong;
        private float fidLevel;
        private Frame[] hitClip;
        private bool punchRight;
        private float nextPunchAt;

        private int comboLeft;                        // punches left in the one it is throwing

        // Melee, and what tells it someone is coming.
        private bool meleeWanted;                     // whether it can see anyone close enough to be reached
        private float meleeSeenAt;                    // until when that is still being answered, after they step out of sight
        private float meleeSenseAt;                   // until when it can still tell where someone close is, without looking at them
        private float chaseSetAt;

        private Vector3 hitRightWas, hitLeftWas;
        private Vector3 hitRightBefore, hitLeftBefore;
        private float hitFast;
        private float hitSpin;
        private float hitBody;

        private bool toolTurnHas;

        private Vector3 gazeAt;
        private Transform gazeFollow;                     // somewhere that moves, checked where it is right now rather than where it was when it was noticed
        private float gazeUntil;
        private float gazeYaw, gazePitch;
        private float gazeYawSpeed, gazePitchSpeed;

        private Vector3 heardAt;
        private Vector2 aimFix;

        private GunMoves.Reload learnedReload;
        private bool learnedInsertTried;               // whether starting the load the recorded way has been tried and failed, so it is not recorded again every time
        private float aimSaidAt;
        private float aimPitchNow, aimYawNow;             // what the eyes were aimed at last, so its looking does not flick between targets

        private float lookPitchNow, lookYawNow;

        private bool lockSet;
        private Vector3 reachFix;
        private Pose gunInController;
        private bool leftOnGunSet;
        private Pose leftOnGun;
        private IntPtr lockGun;                       // which weapon, so what is locked is the one being aimed at rather than whatever was last held
        private float lockSince;

        private const float Range = 50f;              // how far ahead it looks
        private Gun gun;
        private Grip support;                         // the off-hand frame, held under the weapon
        private bool supportHeld;

        // How many times that grip has been found and then lost again, so it is not looked for
        // against a frame the weapon keeps losing.
        private int supportTries;
        private float shootUntil;
        private bool spawningGun;
        private float spawnAskedAt;               // when it was last asked for, so the same one is not asked for again
        private Gun ownGun;
        private Vector3 spawnAt;
        private Targets.Target target;
        private float targetCheckAt;                  // when it last looked for somewhere closer to go
        private float nearerCheckAt;                  // when it last looked whether the one it was heading for had been supplanted
        private float targetSince;
        private float lostTargetAt;                    // when it stopped being visible, so a glimpsed one is not given up on at once
        private int shotsAtTarget;
        private Vector2 sidestep;
        private float sidestepUntil;
        private Vector2 footMove;                     // a step it has chosen to put its feet, which the game walks and animates without hiding the hands
        private float footUntil;
        private float[] footLikes;
        private float duckUntil;                      // a crouch it has chosen for a moment, blended in and out while the aim stays put
        private float duckDepth;
        private float duckNow;

        // How to pull it, as learned rather than assumed: a spring gun will not fire while it
        // is pulled through, so the trigger is taken off again once the shot is heard.
        private float trigger;
        private float triggerSince;
        private bool triggerWorks;
        private Vector3 lastAimPoint;                 // where its own aim last landed, so misses count for it

        // Noticing an empty shell, by the rounds it owns going the same way bullets do, since
        // the newer guns have no ammo counter it can be asked.
        private float noMagSince;
        private int burstRoundsLeft;                  // what is still to be pulled, and when the next one is due

        private float nextPullAt;
        private float burstUntil;
        private int dryPulls;                         // how many pulls have gone by nothing, since the last one that did
        private float judgeAt;
        private bool freeRightSet;
        private bool handMeasured;                          // whether both sides have been measured at their own size yet, from where each stood

        // How the hands are carried once the weapon is in them, learned the same way the draw
        // is: the pose the shooting grip is held at, and where each hand is in that frame,
        // all measured once and held, so the barrel is brought to where it does not cover anything.
        private Pose gunWant;
        private bool gunWantSet;
        private Pose rightInGun;
        private bool rightInGunSet;
        private Pose leftInGun;
        private bool leftInGunSet;
        private float twoHandSince;                        // when a second hand was wanted, so letting go to cure a mistake is not what is waited out
        private Vector2 wobble;
        private bool directAsked;
        private float forcedAt;                            // when nothing has been pulled for too long, trying whether it is actually loaded
        private int forcedDry;                             // how many shots find no round, in a row, so a gun that does not eject an empty shell is told from one with more to come
        private float forcedSeen;                             // when the round actually sent through the barrel was first noticed
        private float loadSettleUntil;
        private int loadFails;
        private int unsticks;
        private bool crouchPlan;                              // whether it is crouched that way only because the path needs to go under something, rather than because the aim asked
        private float crouchPlanUntil;                        // and since when, so it is not given up on the first time it is looked down
        private float crouchLookAt;
        /// <summary>
        /// Static and shared by all bots. A null zombieHit by itself cannot tell a lookup not yet
        /// made from one that found nothing; zombieLooked is the field that can hold that
        /// difference.
        /// </summary>
        private static System.Reflection.MethodInfo zombieHit;
        private static bool zombieLooked;
        private float[] shootSkill;                       // one for each, so the two are kept apart
        private bool shootTrying;                         // whether this pull of the trigger is part of an aiming trial, so its result is put back where it belongs
        private int skillShots, skillHits;
        private float skillShooting;
        private Vector2 aimSpot;
        private Pose aimedWant;                    // the pose the weapon is carried in once it is aimed, as it is now
        private IntPtr aimLockGun;
        private bool aimedWantSet;
        private bool freeLeftSet;

        private float stepAt;
        private Pose leftStart;
        private float frontClosing;
        private float frontGap;
        private float frontOff;
        private float frontJolt;
        private bool frontForced;
        private float frontBefore;
        private float frontLeftOff;
        private float frontRightOff;
        /// <summary>
        /// Static, so this is one count across all bots, not one per bot.
        /// </summary>
        private static int frontHolds;
        private bool frontKept;
        private bool frontCounted;
        private float steadyMost;                      // how unsteady it has been, worst, across everything that has gone to the target
        private float steadySum;
        private Grip frontRetry;
        private int steadyN;
        private float frontRetryAt;
        private Quaternion meterRel;
        private Quaternion meterCtl;
        private bool meterSet;
        private float meterRelSum;
        private float meterRelMost;
        private float meterCtlSum;
        private float meterShotSum;
        private int meterN;
        private int meterShotN;

        private Pose leftOnHeld;
        private bool leftOnHeldSet;

        private const float SeekRadius = 10f;

        private const float MaxMass = 15f;
        private Play play;
        private Then then;
        private Rigidbody item;
        private Grip grip;
        private float playAt;
        private float holdFor;
        private Vector3 throwDir;
        private bool released;

        private bool fists;
        private bool tossNext;

        private bool forceToss;

        private bool handOverride;
        private Vector3 handAt;
        private Quaternion handTurn;

        private float playHeight;
        private float playPitch, playYaw;

        private bool leftOverride;
        private Vector3 leftAt;
        private Quaternion leftTurn = Quaternion.identity;

        private Frame[] pickClip;
        private IntPtr pickFor;
        private bool pickMirror;
        private float pickTakeAt;
        private float pickLow;

        public bool dead;
        private float diedAt;

        private Rigidbody stowed;
        private Gun stowedGun;
        private Grip stowedGrip;
        private Transform stowOn;
        private Vector3 stowAt;
        private Quaternion stowTurn;
        private bool stowedKinematic;
        private float stowedSince;

        private MarrowEntity[] ownEntities;

        private float awakeAt;
        private int wakings;
        private string recKey;
        private List<HoldLibrary.Frame> recFrames;
        private float recCursor;
        private bool recWasAimed;
        private float risingFor, liftedFor;
        private float noPushAgainAt;                  // until when nothing may be knocked down again, because this last one has not worked itself out yet

        private IntPtr fleshOf;

        /// <summary>
        /// The same shape as zombieHit: shared by all bots, with bloodAsked as the field that can
        /// tell "not asked yet" from an answer that came back null.
        /// </summary>
        private static Il2CppSLZ.Data.SurfaceData bloodData;
        private static bool bloodAsked;

        private Vector3 labGunUp;
        private Vector3 labWantUp;

        private Lessons.Lesson cloneLesson;
        private Mode lessonReturn;
        private float cloneYaw;
        private Vector3 cloneFrom;
        private Vector3 cloneTo;

        private bool lessonRootSet;
        private float lessonRootYaw;
        private Vector3 lessonPelvisWas;
        private bool lessonPelvisHas;
        private int lessonTurnsSeen;
        private float lessonSenseAt;
        private string lastLessonItem;

        private Lessons.Lesson lessonNext;
        private bool lessonAtSpot;
        private int lessonLoops;

        private Pose seamHead;
        private Pose seamLeft;
        private Pose seamRight;

        private Pose lastHeadPose;
        private Pose lastLeftPose;
        private Pose lastRightPose;

        private bool lessonPurposeful, lessonGliding;

        private float regrabAt;

        private Vector3 lessonWallFoot, lessonWallIn;

        private Vector3 lessonLandAt;
        private bool lessonLanding;
        private float lessonLandSince;

        private int lessonLoopsDone;

        private Vector3 placeAhead;
        /// <summary>
        /// Like goalPlace, a zero value here is still a position. placeAtSet, not the value of
        /// placeAt, is what can say whether one has been given.
        /// </summary>
        private Vector3 placeAt;

        private bool placeAtSet;
        private Clone.Event seatWaiting;
        private float seatWaitUntil;
        private float seatSitAt;

        private float seatAskedAt;
        private int seatMoves;
        private int seatRetries;
        private Seat seatAsked;

        private Clone.Event seatAskedOf;
        private float glidedAt;
        private Act act;
        private Act lastAct;
        private float actUntil;
        public int netId;
        private float netOffset;
        private bool netOffsetSet;

        private bool netDown;
        private int netAt;
        private float netOwnAt;
        private string netWearing;

        private Targets.Target ordered;

        private int shoveStage;
        private float shoveStageAt;
        private bool shoved;
        private bool bringNext;

        private bool portalGoing;
        private PortalWays.Way portalWay;
        private float portalSince;

        private int portalPhase;
        private float portalPhaseAt;
        private float portalNotBefore;
        private float portalTookSeen;
        private Vector3 portalHeadWas;

        /// <summary>
        /// Like fallHas, this is the field that can say whether portalHeadWas holds anything, since
        /// its zero value is also a place.
        /// </summary>
        private bool portalHeadHas;
        private float droveYaw;
        private bool droveHas;
        private Vector3 droveHead;
        private bool droveHeadHas;
        private float droveTurn;
        private bool labPortal;
        private float strikePace;

        private Strike lastStrike;
        private float defendUntil;
        private bool defendBlock;
        public int LabBlocks;
        public int LabSteps;
        public int LabTaken;

        private float purposeAt;
        /// <summary>
        /// A value tuple: assigning it copies all three parts together, and its default is two zero
        /// vectors and a zero height.
        /// </summary>
        private (Vector3 edge, Vector3 foot, float height) planWall;
        private bool raceLineUp;
        private bool raceReady;
        private Vector3 raceSpot;
        private float flinchSize, flinchSide;

        private float nerves;
        private float nervesAt;

        /// <summary>
        /// fallHas sits beside it, because a zero fallLast on its own cannot tell an unset value
        /// from the world origin.
        /// </summary>
        private Vector3 fallLast;
        private bool fallHas;
        private float fallSpeed;
        private bool falling;
        private float fallTop;
        private float fallSince;

        private float landSize;
        private float noLandUntil;
        private float waveSeen;
        private int waveTimes;

        private bool waveLeft;
        private float lastNearYou;
        private bool nearYou;

        private Reload reload;
        private float reloadAt;
        private Magazine newMag;
        private bool magAsked;
        private float magAskedAt;
        private Vector3 magAt;
        private const float DroppedFor = 20f;

        private bool ejected;

        private Grip slide;
        private bool slideHeld;
        private Vector3 slideFrom;

        private bool leftMeasured;
        private bool downedForRescue;
        private Bot rescuing;
        private Bot rescuedBy;
        private float rescueSince;

        // The seat and the truck it is riding in.
        private Seat riding;
        private Transform ridingCar;
        private Seat boardingSeat;
        private Transform boardingCar;
        private float boardingSince;
        private float boardLookAt;

        private Transform lessonCar;

        public bool labHost;
        private bool driveOnRoad;
        private Sight planSight;
        private Vector3 planPlace;
        private Vector3 planLook;
        private bool planRun;
        private float thinkUntil;
        private bool thinking2;
        private int detours;
        private Vector3 detourFor;
        private bool onDetour;
        private Vector3 viaPlace;
        private bool viaLeft;
        private Vector3 roamHeading;
        private float pauseUntil;
        private float pauseNext;
        private float planSince;
        private bool sitting;
        private float sitSince;
        private bool labSitting;
        private Frame[] waveClip;
        private Frame[] jumpClip;
        private Frame[] crouchClip;
        private float crouchStart;
        private bool crouchReset;
        private Frame[] previewClip;
        private bool previewing;
        private Mode previewBack;
        private Frame smoothOut;
        private bool smoothHas;
        private Eased easeLeft;
        private Eased easeRight;
        private Eased easeHead;
        private float easeHeightFrom;
        private float smoothSkipUntil;
        private int smoothDoing;
        private bool holdAimedNow;
        private int smoothFrame;
        private float peopleAt;
        private Vector3 rushStep;
        private float rushStepUntil;
        private Vector3 runnerPoint;
        private Vector3 runnerFrom;
        private bool runnerAlarm;
        private float squatUntil;
        private float squatDepth;
        private float squatNow;
        private Bot friend;
        private float meetFrom;
        private float meetUntil;
        private bool meetLead;
        private int meetStage;
        private float meetNearAt;
        private float meetLookAt;
        private float meetTryAt;
        private bool meetTalking;
        private float talkK;
        public bool surrendered;
        private bool surrenderRolled;
        private float surrenderedAt;
        /// <summary>
        /// Both ours and theirs are static: one pair of counts for all bots together.
        /// </summary>
        private static int ours;
        private static int theirs;

        /// <summary>
        /// Worked out again on every read, so it follows StandingEyes as that changes rather than
        /// keeping the first value it gave.
        /// </summary>
        private float standingHeight
        {
            get
            {
                float eyes = StandingEyes();

                // A reading of 0.3 or less is not taken as an eye height, and metHeight is used in
                // its place. Above that, the height is set 1.5% under the eyes: eyes at 1.70 give
                // 1.6745, and eyes at 0.31 give about 0.305.
                return eyes > 0.3f ? eyes * 0.985f : metHeight;
            }
        }

        private bool down;
        private float downAt, downFor;

        private bool rising;
        private float riseAt;

        private bool limp;
        private Rigidbody[] bodyParts;

        private bool gunIsLong;

        private IntPtr lockedJoint;
    }
}
