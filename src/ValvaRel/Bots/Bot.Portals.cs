/*
 * Runs several short bot behaviours, and the checks that start them: shoving a loose body,
 * carrying a held item to the player, walking through portals, cutting and picking recorded
 * punches, defending against incoming punches, and climbing tall walls with a lesson. The Step
 * methods take the frame's dt and return true while they still own the bot; they hand control back
 * through EndPlay, Next or a false return. Staged steps keep a stage number and the time it began
 * (shoveStage/shoveStageAt, portalPhase/portalPhaseAt), so each stage is timed from its own start.
 * NotePortalTurn stores the root's yaw and position, and PortalTurn later measures against them to
 * spot a portal's turn. The Lab methods are test hooks that stop play and start one behaviour
 * directly.
 */
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppTMPro;
using MelonLoader;
using Portals.MonoBehaviours;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValvaRel.Bots {
    public partial class Bot {
        // Picks something near enough to shove.
        private bool FindSomethingToShove(){
            Vector3 feet=Feet;
            Rigidbody best=null;
            float bestCost=float.MaxValue;
            // Keyed by the native pointer, so a body with several colliders inside the sphere is
            // weighed only once.
            var done=new System.Collections.Generic.HashSet<nint>();
            // The sphere is centred half a metre above the feet, covers all layers and ignores
            // triggers.
            foreach(var found in Physics.OverlapSphere(feet+Vector3.up*0.5f,Tuning.F("play.shove.seek",12),~0,QueryTriggerInteraction.Ignore)){
                var body=found!=null?found.attachedRigidbody:null;
                if(body==null||body.isKinematic||!done.Add(body.Pointer))continue;
                // Bodies under 1 kg, or heavier than the 'play.shove.most' figure, are skipped.
                if(body.mass<1f||body.mass>Tuning.F("play.shove.most",80))continue;
                // Nothing that is part of a rig, nothing anyone holds, and nothing already moving
                // faster than 0.5 m/s.
                if(body.GetComponentInParent<RigManager>()!=null)continue;
                if(NotForBots(body)||HeldByAnyone(body.transform))continue;
                if(body.velocity.magnitude>0.5f)continue;
                // Only bodies under a Poolee count, and none with a Seat anywhere below that
                // Poolee, inactive ones included.
                var p=body.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
                if(p==null)continue;
                if(p.GetComponentInChildren<Seat>(true)!=null)continue;
                // The centre of mass must lie between 0.3 m below and 1.4 m above the feet.
                float rise=body.worldCenterOfMass.y-feet.y;
                if(rise<-0.3f||rise>1.4f)continue;
                // Cost is flat distance plus up to 4 of random noise, so a nearer body can lose.
                // For example, 2 m plus 3.5 gives 5.5, which loses to 5 m plus 0.2, which gives
                // 5.2.
                float cost=Flat(body.worldCenterOfMass-feet).magnitude+UnityEngine.Random.value*4f;
                if(cost>=bestCost)continue;
                bestCost=cost;
                best=body;
            }
            if(best==null)return false;
            // Clearing grip and gun leaves item as the only target. Stage 0 is the approach, and
            // shoved guards the single impulse.
            item=best;grip=null;gun=null;
            shoveStage=0;shoveStageAt=Time.time;shoved=false;
            play=Play.Shove;playAt=Time.time;
            nav.SetGoal(best.worldCenterOfMass);
            Lab.Event("play: going to shove the "+best.name+" ("+best.mass.ToString("0.0")+" kg)");
            return true;
        }

        // The shove: get up to it, draw the fist back, then push it away along the ground.
        private bool ShoveStep(Transform head,float dt){
            // If the target body or the head is gone, play ends. Otherwise the step returns true
            // on every path, so play keeps control.
            if(item==null||head==null)return EndPlay();
            // t is the time within the current stage, because every stage change resets
            // shoveStageAt.
            float t=Time.time-shoveStageAt;
            var at=item.worldCenterOfMass;
            float far=Flat(at-head.position).magnitude;
            var root=controls.vrRoot;
            if(shoveStage==0){
                // The approach gives up 20 s after playAt, or once nav has counted 3 stucks.
                if(Time.time-playAt>20f||nav.StuckCount>=3)return EndPlay();
                // The goal is set again each frame because the body may drift. Distance is
                // measured flat from the head, not the feet.
                if(far>Tuning.F("play.shove.reach",1f)){nav.SetGoal(at);Travel(MotionLibrary.WalkPush,0.6f,dt);}
                else {nav.Clear();shoveStage=1;shoveStageAt=Time.time;}
                return true;
            }
            if(shoveStage==1){
                walk=Vector2.zero;
                Face(at,dt,240);
                handOverride=true;
                // Stage 1 eases the fist back over 0.4 s in vrRoot space, from 0.25 m ahead to
                // 0.05 m behind, and moves on after 0.5 s.
                float k=Mathf.SmoothStep(0,1,t/0.4f);
                handAt=Vector3.Lerp(new Vector3(0.20f,standingHeight-0.50f,0.25f),new Vector3(0.22f,standingHeight-0.45f,-0.05f),k);
                handTurn=Quaternion.Euler(0,0,-90);
                playHeight=standingHeight;playPitch=25;
                if(t>0.5f){shoveStage=2;shoveStageAt=Time.time;}
                return true;
            }
            if(shoveStage==2){
                walk=Vector2.zero;
                handOverride=true;
                // Stage 2 swings the fist at the body's centre, taken into vrRoot space, over 0.18
                // s. Without a root it aims at a fixed point 0.6 m ahead.
                var fistAt=root!=null?root.InverseTransformPoint(at):new Vector3(0.2f,standingHeight-0.5f,0.6f);
                float k=Mathf.Clamp01(t/0.18f);
                handAt=Vector3.Lerp(new Vector3(0.22f,standingHeight-0.45f,-0.05f),fistAt,k);
                handTurn=Quaternion.Euler(0,0,-90);
                playHeight=standingHeight;
                // The impulse is applied once, when the swing is 80% through, about 0.144 s into
                // the stage.
                if(!shoved&&k>0.8f){
                    shoved=true;
                    var dir=Flat(at-head.position).normalized;
                    // The push figure is divided by mass and clamped between least and fastest.
                    // With 30, a 10 kg body gets 3, a 2 kg body gets 15 cut to 6, and a 40 kg body
                    // gets 0.75 raised to 1.2.
                    float strength=Mathf.Clamp(Tuning.F("play.shove.push",30f)/Mathf.Max(1,item.mass),Tuning.F("play.shove.least",1.2f),Tuning.F("play.shove.fastest",6f));
                    // Scaling by mass makes the impulse change the body's speed by about
                    // 'strength' whatever it weighs. The quarter-up tilt and the raised point add
                    // some lift and spin.
                    item.AddForceAtPosition((dir+Vector3.up*0.25f)*strength*item.mass,at+Vector3.up*0.25f,ForceMode.Impulse);
                    Lab.Event("play: shoved the "+item.name+" ("+item.mass.ToString("0.0")+" kg) at "+strength.ToString("0.0")+" m/s");
                }
                if(t>0.35f){shoveStage=3;shoveStageAt=Time.time;}
                return true;
            }
            // Stage 3, or any higher value: stand, keep facing the body for the watch time, then
            // end.
            walk=Vector2.zero;
            Face(at,dt,120);
            playPitch=20f;
            if(t>Tuning.F("play.shove.watch",1.6f))return EndPlay();
            return true;
        }

        // Brings something to the player and holds it out before putting it down.
        private bool CarryStep(Transform you,Transform head,float dt){
            // Play ends unless the item is still held and both transforms exist.
            if(!Holding()||you==null||head==null)return EndPlay();
            // If the player takes it off the bot, let go rather than fight over it.
            float carrying=Time.time-playAt;
            if(OthersHoldIt()){
                Release();
                Lab.Event("play: you took the "+item.name+" from it");
                return EndPlay();
            }
            // nav is aimed 1.5 m below the player's position, not at the position itself.
            var hugely=you.position-Vector3.up*1.5f;
            // near is the horizontal distance from the bot's head to the player.
            float near=Flat(you.position-head.position).magnitude;
            // Walking out, not there yet.
            handOverride=true;
            playHeight=standingHeight;
            // It keeps walking while farther than the near distance and still under the time
            // limit. Past the limit it offers the item wherever it stands.
            if(near>Tuning.F("play.bring.near",1.6f)&&carrying<Tuning.F("play.bring.most",25f)) {
                handAt=new Vector3(0.18f,standingHeight-0.50f,0.35f);
                handTurn=Quaternion.Euler(20f,-20,0);
                playPitch=10f;
                nav.SetGoal(hugely);
                // It runs beyond 8 m. Arriving, or 3 stuck counts, clears the goal, but the goal
                // is set again next frame while this branch still applies.
                running=near>8;
                if(Travel(running?MotionLibrary.RunPush:MotionLibrary.WalkPush,1.2f,dt)||nav.StuckCount>=3)nav.Clear();
                // Resetting the offer timer means a player who walks off gets a fresh full offer
                // once the bot catches up.
                offerSince=-1;
                return true;
            }
            // There: stop, face the player, hold the thing out.
            nav.Clear();walk=Vector2.zero;
            Face(you.position,dt,200);
            // offerSince below zero marks a new offer, so the log line appears once per offer.
            if(offerSince<0){offerSince=Time.time;Lab.Event("play: holding the "+item.name+" out to you");}
            handAt=new Vector3(0.12f,standingHeight-0.35f,0.50f);
            handTurn=Quaternion.Euler(10f,-10,0);
            playPitch=LookPitch(you,head);
            // Once the offer time has passed, the bot hands over to Play.Drop through Next.
            if(Time.time-offerSince>Tuning.F("play.bring.offer",2f)){
                Lab.Event("play: put the "+item.name+" down at your feet");
                Next(Play.Drop);
            }
            return true;
        }

        /// <summary>Test hook: shove something near.</summary>
        public void LabShove(){
            // Any running play is stopped first, so the search starts with no item or play state
            // left over.
            StopPlaying();
            if(!FindSomethingToShove())Lab.Event("play: nothing near to shove");
        }

        /// <summary>Test hook: bring something near to the player.</summary>
        public void LabBring(){
            StopPlaying();
            // bringNext is set before the search and undone if nothing is found, so it cannot
            // carry over into a later play.
            bringNext=true;
            if(!FindSomethingToPlayWith()){
                bringNext=false;
                Lab.Event("play: nothing near to bring");
            }
        }

        // Adds a turn a portal gave the body to its heading and its steering.
        private void KeepPortalTurn(Transform root){
            // A turn is added to bodyYaw, and steer is rotated by the same yaw, so after a portal
            // turns the body the bot keeps the same heading relative to itself.
            float pt=PortalTurn(root);
            if(pt==0)return;
            bodyYaw+=pt;
            steer=Quaternion.Euler(0,pt,0)*steer;
        }

        // A turn of the root and a jump of it within half a second of each other is a portal's doing.
        private float PortalTurn(Transform root){
            // A root jump of more than 1 m since the last call stamps droveJumpAt.
            if(droveHeadHas&&(root.position-droveHead).magnitude>1f)droveJumpAt=Time.time;
            droveHead=root.position;
            droveHeadHas=true;
            // While climbing, the stored yaw is dropped, and only NotePortalTurn sets it again, so
            // climbing turns are never counted.
            if(climbing)droveHas=false;
            if(droveHas){
                // The turn is measured from the yaw NotePortalTurn last stored, not from the last
                // call. For example, from 350 to 80 DeltaAngle gives 90. Turns over 3 degrees are
                // stamped.
                float turned=Mathf.DeltaAngle(droveYaw,root.eulerAngles.y);
                if(Mathf.Abs(turned)>3f){droveTurn=turned;droveTurnAt=Time.time;}
            }
            // A turn and a jump both within the last 0.5 s count as a portal. droveTurnAt is then
            // pushed back so the same turn is not reported twice.
            if(Time.time-droveTurnAt<0.5f&&Time.time-droveJumpAt<0.5f){
                Lab.Event("portals: turned "+droveTurn.ToString("0")+" deg by one");
                droveTurnAt=-10f;
                return droveTurn;
            }
            return 0;
        }

        private void NotePortalTurn(Transform root){
            // PortalTurn compares against this yaw and position, so it only sees change since the
            // last call here.
            droveYaw=root.eulerAngles.y;
            droveHas=true;
            droveHead=root.position;
        }

        // Whether the head moved more than 1.5 m since the last check, as being carried through a portal does.
        private bool PortalCarried(){
            var head=Head;
            if(head==null)return false;
            var at=head.position;
            // The first call only seeds the position. Clearing portalHeadHas seeds it again.
            bool moved=portalHeadHas&&(at-portalHeadWas).magnitude>1.5f;
            portalHeadWas=at;
            portalHeadHas=true;
            return moved;
        }

        // Driving at an entry: walk to the point in front of it, then walk into it until carried through.
        private bool PortalStep(Vector3 goal,bool afterPlayer,float dt){
            // This runs before the early exits, so the head position stays current even when the
            // bot is not heading for a portal.
            bool carried=PortalCarried();
            // No portal while climbing, or during the 20 s pause GiveUpPortal sets.
            if(climbing||Time.time<portalNotBefore){portalGoing=false;return false;}
            var feet=Feet;
            if(!portalGoing){
                bool found=false;
                var way=default(PortalWays.Way);
                // A portal the player took in the last 12 s, and not yet seen, is followed only if
                // its entry is within the follow distance and at most 2 m farther than the goal.
                // With the goal 10 m off, an entry at 11.5 m passes and one at 12.5 m fails.
                if(afterPlayer&&PortalWays.PlayerTookAt>portalTookSeen&&Time.time-PortalWays.PlayerTookAt<12f){
                    // Marking the take as seen means one player trip prompts at most one follow.
                    portalTookSeen=PortalWays.PlayerTookAt;
                    way=PortalWays.PlayerTook;
                    float distance=(way.inAt-feet).magnitude;
                    found=distance<Tuning.F("portal.follow",30f)&&distance<(goal-feet).magnitude+2f;
                }
                // Otherwise PortalWays is asked for a shorter way, but not within 4 s of coming
                // through a portal.
                if(!found&&Time.time-portalThroughAt>4f)found=PortalWays.Shorter(feet,goal,out way);
                if(!found)return false;
                portalGoing=true;
                portalWay=way;
                portalSince=Time.time;
                portalPhase=0;
                portalPhaseAt=Time.time;
                nav.Clear();
                Lab.Event("portals: going through one, "+(way.inAt-feet).magnitude.ToString("0")+" m off"+(afterPlayer?" (after you)":""));
            }
            // A head jump counts as being carried through in either phase.
            if(carried){
                portalGoing=false;
                portalThroughAt=Time.time;
                nav.Clear();
                Lab.Event("portals: through");
                return false;
            }
            var open=portalWay.inOpen;
            // An opening pointing mostly up (y above 0.7) lies on the floor, so the bot walks onto
            // its centre. For a wall opening it stands 1.1 m out in front, dropped to the ground
            // if a floor lies within 4 m below.
            bool floor=open.y>0.7f;
            var entry=floor?portalWay.inAt:portalWay.inAt+Flat(open).normalized*1.1f;
            if(!floor&&Physics.Raycast(entry,Vector3.down,out var ground,4f,~0,QueryTriggerInteraction.Ignore))entry=ground.point;
            if(portalPhase==0){
                // The goal is reset only when the entry has moved more than 0.5 m, so nav is not
                // restarted every frame.
                if(!nav.HasGoal||(nav.Goal-entry).magnitude>0.5f)nav.SetGoal(entry);
                running=(entry-feet).magnitude>6f;
                bool there=Travel(running?MotionLibrary.RunPush:MotionLibrary.WalkPush,0.45f,dt)||Flat(entry-feet).magnitude<0.6f;
                // The bot enters phase 1 when nav reports arrival or within 0.6 m flat. It gives
                // up after 20 s or 4 stuck counts.
                if(there||floor&&Flat(entry-feet).magnitude<0.4f){portalPhase=1;portalPhaseAt=Time.time;}
                else if(Time.time-portalSince>20f||nav.StuckCount>=4)GiveUpPortal("could not get to it");
                return portalGoing;
            }
            running=false;
            // side is the offset from the entry. Taking out its part along the opening leaves the
            // sideways miss.
            var side=Flat(feet-portalWay.inAt);
            var across=Flat(open).sqrMagnitude>0.01f?Flat(open).normalized:Vector3.zero;
            // On a wall portal with more than 0.2 m sideways miss, it aims 0.8 m in front to line
            // up again. Otherwise it aims 0.6 m behind the opening, into it.
            var aim=(side-across*Vector3.Dot(side,across)).magnitude>0.2f&&!floor?portalWay.inAt+across*0.8f:portalWay.inAt-open*0.6f;
            var heading=Flat(aim-feet);
            // Standing on the aim point falls back to walking against the opening's direction.
            if(heading.sqrMagnitude<0.01f)heading=-Flat(open);
            Go(heading.normalized,MotionLibrary.WalkPush,dt);
            string state="";
            bool through=false;
            // An exception from PortalPush becomes the state text, so the step goes on and the
            // message appears if it gives up.
            try{
                through=PortalPush(Time.time-portalPhaseAt,out state);
            }
            catch(System.Exception e){
                state=e.Message;
            }
            if(through){
                portalGoing=false;
                portalThroughAt=Time.time;
                // Clearing portalHeadHas stops the teleport's own jump being read as another carry
                // on the next call.
                portalHeadHas=false;
                nav.Clear();
                Lab.Event("portals: through ("+state+")");
                return false;
            }
            // After 7 s of walking at it, the bot gives up.
            if(Time.time-portalPhaseAt>7f)GiveUpPortal("walked at it and did not go through: "+state);
            return portalGoing;
        }

        // Asks the portal to carry the body, and after a while with the head at it, puts the body out of the other one.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool PortalPush(float tried,out string state){
            state="";
            var head=Head;
            // TryCast yields null when the stored object is not a Portal, which is reported as the
            // portal being gone.
            var from=portalWay.portal!=null?portalWay.portal.TryCast<Portal>():null;
            var to=portalWay.other!=null?portalWay.other.TryCast<Portal>():null;
            if(head==null||from==null||to==null){state="the portal is gone";return false;}
            // local is the head in the entry portal's space: x and y across its face, z through
            // it. inside means within half its Size.
            var local=from.transform.InverseTransformPoint(head.position);
            var half=from.Size*0.5f;
            bool inside=Mathf.Abs(local.x)<=half.x&&Mathf.Abs(local.y)<=half.y;
            var body=rig.GetComponent<TeleportableRigManager>();
            state="head "+local.ToString("0.00")+" to it, its half size "+half.ToString("0.00")+(body==null?", its body is not one the portals know":", bodies "+body.Bodies.Count+(body.HasPortals?", in a portal":", in none"));
            // With a rig the portals know, and the head inside the opening and 2 cm past its face,
            // the portal's own Teleport carries it.
            if(body!=null&&inside&&local.z<-0.02f){
                body.Teleport(from,to);
                state+="; carried by the portal on being asked";
                return true;
            }
            // The fallback comes after the patience time. If the head is within the opening grown
            // 0.35 m sideways and 0.9 m up and down, and z is under reach, the rig is moved
            // itself.
            var near=half+new Vector2(0.35f,0.9f);
            bool close=Mathf.Abs(local.x)<=near.x&&Mathf.Abs(local.y)<=near.y;
            if(tried>Tuning.F("portal.patience",3.5f)&&close&&local.z<Tuning.F("portal.reach",0.9f)){
                var exit=portalWay.outOpen;
                Vector3 land;
                // A floor exit lands 0.1 m above the exit and a ceiling exit 2 m out along it. A
                // wall exit lands on the ground under a point 0.9 m in front, or 1 m below that
                // point if no floor lies within 5 m.
                if(exit.y>0.7f)land=portalWay.outAt+Vector3.up*0.1f;
                else if(exit.y<-0.7f)land=portalWay.outAt+exit*2f;
                else{
                    var ahead=portalWay.outAt+Flat(exit).normalized*0.9f;
                    land=Physics.Raycast(ahead,Vector3.down,out var ground,5f,~0,QueryTriggerInteraction.Ignore)?ground.point:ahead-Vector3.up;
                }
                // The body faces out along a wall exit. For floor or ceiling exits it keeps its
                // current yaw.
                var facing=Flat(exit).sqrMagnitude>0.01f?Flat(exit).normalized:Quaternion.Euler(0,bodyYaw,0)*Vector3.forward;
                bodyYaw=Recorder.Yaw(facing);
                steer=facing;
                // Clearing both flags stops PortalTurn from counting this move as a portal's turn.
                droveHas=false;
                droveHeadHas=false;
                rig.Teleport(land,true);
                state+="; put out of the other one";
                return true;
            }
            return false;
        }

        private void GiveUpPortal(string why){
            portalGoing=false;
            // PortalStep will not start another portal for 20 s.
            portalNotBefore=Time.time+20f;
            nav.Clear();
            Lab.Event("portals: gave up ("+why+")");
        }

        /// <summary>Test hook: go through the nearest portal.</summary>
        public void LabPortal(){
            float nearest=float.MaxValue;
            foreach(var way in PortalWays.All){
                float far=(way.inAt-Feet).magnitude;
                // It takes the nearest way whose opening does not point steeply down (y above
                // -0.5).
                if(far<nearest&&way.inOpen.y>-0.5f){nearest=far;portalWay=way;}
            }
            Lab.Event("portals: "+PortalWays.All.Count+" ways about"+(nearest<float.MaxValue?", nearest "+nearest.ToString("0.0")+" m, opens "+portalWay.inOpen.ToString("0.00"):""));
            if(nearest==float.MaxValue)return;
            portalGoing=true;
            portalSince=Time.time;
            portalPhase=0;
            // portalNotBefore at 0 lifts any give-up pause.
            portalNotBefore=0;
            labPortal=true;
            if(mode!=Mode.Follow)SetMode(Mode.Follow);
        }

        private float FistReach=>Tuning.F("fist.reach",0.8f);

        // Picks one punch out of the recorded punches, not the same one twice running where there are more.
        private Frame[] PickStrike(){
            // strikePace is zeroed first, so an early return leaves no pace set.
            strikePace=0;
            var whole=PickHit(MoveSlots.Kind.Punch);
            if(whole==null)return null;
            // Cuts are cached in strikesOf by clip array, so each recording is split once.
            if(!strikesOf.TryGetValue(whole,out var strikes)){
                strikes=Split(whole);
                strikesOf[whole]=strikes;
                string told="";
                foreach(var s in strikes)told+=(s.right?"R ":"L ")+s.clip[s.clip.Length-1].time.ToString("0.00")+" s at "+s.peak.ToString("0.0")+" m/s; ";
                Lab.Event("fists: the recorded punches ("+whole[whole.Length-1].time.ToString("0.0")+" s) cut into "+strikes.Count+": "+told);
            }
            // With no cuts, the whole recording is used.
            if(strikes.Count==0)return whole;
            var strike=strikes[UnityEngine.Random.Range(0,strikes.Count)];
            // If the random pick repeats the last strike, it takes the next one in the list,
            // wrapping round.
            if(ReferenceEquals(strike,lastStrike)&&strikes.Count>1)strike=strikes[(strikes.IndexOf(strike)+1)%strikes.Count];
            lastStrike=strike;
            punchRight=strike.right;
            // Pace is the 'punch.peak' figure over the strike's peak, clamped from 1 to the most.
            // With 6.5, a 3 m/s strike gives 2.17, a 2 m/s one gives 3.25 cut to 2.5, and an 8 m/s
            // one gives 0.81 raised to 1.
            strikePace=Mathf.Clamp(Tuning.F("punch.peak",6.5f)/Mathf.Max(0.5f,strike.peak),1f,Tuning.F("punch.pace.most",2.5f));
            return strike.clip;
        }

        // Cuts a recorded punch into the separate punches it is made of.
        private static List<Strike> Split(Frame[] clip){
            var strikes=new List<Strike>();
            int n=clip.Length;
            // Fewer than 4 frames yields no strikes.
            if(n<4)return strikes;
            var speed=new float[n];
            var rightHand=new bool[n];
            for(int k=1;k<n;k++){
                // A frame's speed is the faster hand's. The step is floored at 1 ms so repeated
                // times do not divide by zero.
                float step=Mathf.Max(0.001f,clip[k].time-clip[k-1].time);
                float left=(clip[k].leftPos-clip[k-1].leftPos).magnitude/step;
                float right=(clip[k].rightPos-clip[k-1].rightPos).magnitude/step;
                speed[k]=Mathf.Max(left,right);
                rightHand[k]=right>left;
            }
            float rise=Tuning.F("punch.cut.rise",1.2f);
            float fall=Tuning.F("punch.cut.fall",0.6f);
            int start=-1;
            float peak=0;
            int rights=0,frames=0;
            // A strike opens when speed rises above rise. It closes when speed is below fall on
            // this frame and the next, or at the last frame.
            for(int q=1;q<n;q++){
                if(start<0){
                    if(!(speed[q]>rise))continue;
                    start=q;
                    peak=0;
                    rights=frames=0;
                }
                peak=Mathf.Max(peak,speed[q]);
                frames++;
                if(rightHand[q])rights++;
                if(speed[q]<fall&&(q+1>=n||speed[q+1]<fall)||q==n-1){
                    float from=clip[start].time-Tuning.F("punch.cut.before",0.1f);
                    float to=clip[q].time+Tuning.F("punch.cut.after",0.12f);
                    // A strike is kept only if its padded span is at least 0.25 s and its peak
                    // exceeds 1.5 times rise, which is 1.8 with 1.2.
                    if(to-from>=0.25f&&peak>rise*1.5f){
                        var cut=new List<Frame>();
                        foreach(var f in clip){
                            if(f.time<from||f.time>to)continue;
                            var moved=f;
                            // Times are shifted so the cut starts at zero. A negative start, from
                            // a strike at the very beginning, shifts nothing.
                            moved.time=f.time-Mathf.Max(0,from);
                            cut.Add(moved);
                        }
                        // A strike needs 3 frames. It counts as right-handed when the right hand
                        // was faster on at least half of them.
                        if(cut.Count>=3)strikes.Add(new Strike{clip=cut.ToArray(),peak=peak,right=rights*2>=frames});
                    }
                    start=-1;
                }
            }
            return strikes;
        }

        // Whether to answer a punch being thrown at it: blocking with both fists up in front, or stepping back.
        private bool Defend(Targets.Target t,Transform head){
            bool coming=false;
            if(t.bot!=null){
                // Another bot's punch is coming if it has a hitClip and punched within the read
                // time.
                coming=t.bot.hitClip!=null&&Time.time-t.bot.punchAt<Tuning.F("fist.read",0.25f);
            }
            else if(t.player){
                foreach(var hand in new Hand[]{BoneLib.Player.LeftHand,BoneLib.Player.RightHand}){
                    var body=hand!=null?hand.rb:null;
                    if(body==null)continue;
                    var toHead=head.position-body.position;
                    // A player's punch is coming when a hand within 1.1 m of the head moves toward
                    // it faster than the read speed.
                    if(toHead.magnitude<1.1f&&Vector3.Dot(body.velocity,toHead.normalized)>Tuning.F("fist.read.speed",2.5f))coming=true;
                }
            }
            // The bot reacts at most once every 0.5 s, and not while a defence is still running.
            if(coming&&Time.time>defendUntil&&Time.time-defendSeenAt>0.5f){
                defendSeenAt=Time.time;
                // The chance is defend times 0.7 to 1.3 by personality.aim. With 0.55, an aim of 0
                // gives 0.385 and an aim of 1 gives 0.715.
                if(UnityEngine.Random.value<Tuning.F("fist.defend",0.55f)*Mathf.Lerp(0.7f,1.3f,personality.aim)){
                    defendBlock=UnityEngine.Random.value<Tuning.F("fist.block",0.6f);
                    defendUntil=Time.time+Tuning.F("fist.defend.time",0.45f);
                    if(defendBlock)LabBlocks++;
                    else LabSteps++;
                    Lab.Event("fists: "+(defendBlock?"guard up":"steps back")+" from a punch");
                }
                else{
                    LabTaken++;
                    Lab.Event("fists: did not see that punch coming");
                }
            }
            // Returns true for the defend time, with the guard pose or the step set below.
            if(Time.time>=defendUntil)return false;
            if(defendBlock){
                handAt=new Vector3(0.11f,playHeight-0.08f,0.2f);
                leftAt=new Vector3(-0.11f,playHeight-0.06f,0.2f);
                handTurn=Quaternion.Euler(-60,-25,0);
                leftTurn=Quaternion.Euler(-60,25,0);
                walk=Vector2.zero;
            }
            else walk=new Vector2(UnityEngine.Random.Range(-0.3f,0.3f),-1f)*MotionLibrary.WalkPush*Tuning.F("fist.step",1.2f);
            return true;
        }

        // Finds a wall taller than a plain climb in the given direction, with a flat top to stand on.
        private bool FindTallWall(Vector3 feet,Vector3 dir,float within,out Vector3 foot,out Vector3 inward,out float height,out Vector3 top){
            foot=inward=top=Vector3.zero;height=0;
            if(!Physics.Raycast(feet+Vector3.up*0.8f,dir,out var hit,within,~0,QueryTriggerInteraction.Ignore))return false;
            // The ray starts at 0.8 m height. It rejects rigs, bodies with a rigidbody, and
            // surfaces more than about 20 degrees off vertical.
            if(hit.collider.GetComponentInParent<RigManager>()!=null||hit.collider.attachedRigidbody!=null||Mathf.Abs(hit.normal.y)>0.35f)return false;
            inward=-Flat(hit.normal);
            if(inward.sqrMagnitude<0.01f)return false;
            inward.Normalize();
            var over=hit.point+inward*0.45f;
            // A ray is dropped from the 'tool.climb.most' height above the feet, 0.45 m past the
            // face, to find the top.
            if(!Physics.Raycast(new Vector3(over.x,feet.y+Tuning.F("tool.climb.most",30f),over.z),Vector3.down,out var down,Tuning.F("tool.climb.most",30f),~0,QueryTriggerInteraction.Ignore))return false;
            height=down.point.y-feet.y;
            // The top must be flat (normal.y at least 0.7), higher than a plain climb, and have no
            // rigidbody.
            if(down.normal.y<0.7f||height<=Tuning.F("climb.max",2.5f)||down.collider.attachedRigidbody!=null)return false;
            // Nothing hanging over where it lands, and wall under the top edge.
            if(Physics.Raycast(down.point+Vector3.up*0.05f,Vector3.up,1.6f,~0,QueryTriggerInteraction.Ignore))return false;
            if(!Physics.Raycast(new Vector3(hit.point.x,down.point.y-0.4f,hit.point.z)-inward*0.6f,inward,1.2f,~0,QueryTriggerInteraction.Ignore))return false;
            top=down.point;
            // foot is at the bot's own height, out from the wall by the stand distance.
            foot=new Vector3(hit.point.x,feet.y,hit.point.z)-inward*Tuning.F("tool.climb.stand",0.45f);
            return true;
        }

        // Looks all round for a tall wall it can climb with the climbing lesson.
        private bool TallWallAbout(Vector3 feet,out Vector3 foot,out Vector3 inward,out float height,out Vector3 top){
            foot=inward=top=Vector3.zero;height=0;
            if(Lessons.For("climb")==null)return false;
            // 12 directions 30 degrees apart, from a random start, cover the full circle. The
            // first wall that passes wins.
            float a0=UnityEngine.Random.Range(0f,360f);
            for(int i=0;i<12;i++){
                var dir=Quaternion.Euler(0,a0+i*30,0)*Vector3.forward;
                if(!FindTallWall(feet,dir,25f,out foot,out inward,out height,out top))continue;
                // It skips tops that have failed twice or more, and walls at or over the roam
                // limit.
                if(SelfTaught.ClimbFails(top)>=2)continue;
                if(height>=Tuning.F("climb.roam.most",5f))continue;
                return true;
            }
            return false;
        }

        // Goes up a wall taller than a plain climb with the climbing lesson.
        private bool ClimbWithTool(Vector3 foot,Vector3 inward,float height){
            var lesson=Lessons.For("climb");if(lesson==null)return false;
            if(InLesson||Time.time-purposeAt<4)return false;
            // Only one goes up a wall at a time.
            if(SomeoneClimbingAt(foot,Tuning.F("climb.apart",1.8f)))return false;
            // purposeAt is stamped before any later refusal, so a refused wall still waits out the
            // 4 s.
            purposeAt=Time.time;
            // The lesson goes up its own rise; for a taller wall its stretch is done again as often as needed.
            float more=height+0.3f-lesson.rise;
            // For example, a 6 m wall and a 2.5 m rise give more = 3.8; with loopRise 1 that makes
            // 4 repeats. A loopRise of 0.2 or less gives none.
            int maxi=more>0&&lesson.loopRise>0.2f?Mathf.CeilToInt(more/lesson.loopRise):0;
            // A wall more than 0.5 m beyond the lesson's reach with no repeatable stretch is
            // refused. Up to 0.5 m short goes ahead with no repeats.
            if(more>0.5f&&maxi==0){Lab.Event("purpose: the wall is "+height.ToString("0.0")+" m and the "+lesson.name+" lesson only goes up "+lesson.rise.ToString("0.0")+" m, with no stretch to do again");return false;}
            bodyYaw=Recorder.Yaw(inward);
            wallTopY=foot.y+height;
            Lab.Event("purpose: a "+height.ToString("0.0")+" m wall, up it with the "+lesson.name+" ("+maxi+" stretches more than you did)");
            // The lesson gets riseAt less 1.2 (not below 0), the repeat count, and the wall's foot
            // and inward direction.
            return UseLesson(lesson,false,Mathf.Max(0,lesson.riseAt-1.2f),maxi,(foot,inward));
        }

        // Uses a lesson it has on its own rather than being asked: with something close, it fights it.
        private bool MaybePurpose(Transform head){
            // Only when idle, meaning no lesson, enemy, climbing or play, and no more often than
            // the 'tool.every' time.
            if(InLesson||enemy||climbing||Playing||head==null)return false;
            if(Time.time-purposeAt<Tuning.F("tool.every",14f)||Lessons.Count==0)return false;
            // With something close and no gun in hand: the fighting lesson.
            if(nearestSeen.transform!=null&&nearestSeenDistance<4f&&gun==null){
                var fight=Lessons.For("fight");
                if(fight!=null){
                    purposeAt=Time.time;
                    Face(nearestSeen.Point,1,720);
                    Lab.Event("purpose: something to fight, with the "+fight.name);
                    // lessonPurposeful is true during the call and afterwards holds UseLesson's
                    // result.
                    lessonPurposeful=true;
                    bool done=UseLesson(fight,false);
                    lessonPurposeful=done;
                    return done;
                }
            }
            return false;
        }
    }
}
