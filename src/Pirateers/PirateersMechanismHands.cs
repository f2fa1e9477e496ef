/*
 * Poses the character's arms onto the grip points of whatever station the interaction controller
 * currently occupies, working after animation has run. Awake finds the upper-arm, forearm and hand
 * bones for each side (index 0 left, 1 right) and the right-hand RigHandIK once. LateUpdate eases
 * a shared weight toward 1 while a hand-control or repair station is held, picks a target for each
 * side by station type, and passes it to RigHandIKMath.Solve.
 */
using UnityEngine;
using Interaction;
using Player;

namespace Pirateers
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after lower-ordered behaviours, so the IK
    /// overwrites poses they set that frame.
    /// </summary>
    [DefaultExecutionOrder(10100)]
    public sealed class PirateersMechanismHands : MonoBehaviour
    {
        /// <summary>
        /// A side whose bones were not all found keeps null entries, and LateUpdate skips that
        /// side.
        /// </summary>
        private readonly Transform[] upper = new Transform[2], lower = new Transform[2], hand = new Transform[2];
        private InteractionController controller; private float weight; private RigHandIK rightGrip;
        /// <summary>
        /// A Transform tests true only when the bone was found and still exists.
        /// </summary>
        public bool HasRightHand => hand[1];
        public Vector3 RightHandPosition => hand[1] ? hand[1].position : transform.position;
        private void Awake()
        {
            controller = GetComponent<InteractionController>();
            // If several right-hand IK components exist, the last one enumerated is kept.
            foreach (var ik in GetComponentsInChildren<RigHandIK>(true)) if(!ik.IsLeftHand) rightGrip=ik;
            var bones=GetComponentsInChildren<Transform>(true);
            // Names must match exactly, e.g. "mixamorig:LeftForeArm". A later bone with the same
            // name overwrites an earlier one.
            for(int side=0;side<2;side++){string sideName=side==0?"Left":"Right";for(int i=0;i<bones.Length;i++){var bone=bones[i];if(bone.name=="mixamorig:"+sideName+"Arm")upper[side]=bone;if(bone.name=="mixamorig:"+sideName+"ForeArm")lower[side]=bone;if(bone.name=="mixamorig:"+sideName+"Hand")hand[side]=bone;}}
        }
        private void LateUpdate()
        {
            var wheel=controller?controller.CurrentStation as PirateersHandControl:null;
            var repair=controller?controller.CurrentStation as PirateersRepairStation:null;
            // Each frame the weight moves by deltaTime divided by the blend time: gripBlendSeconds
            // for a steering wheel, 0.15 s otherwise. At 60 fps with 0.15 s, each step is about
            // 0.11, so the weight reaches 1 in 9 frames.
            weight=Mathf.MoveTowards(weight,wheel||repair?1:0,Time.deltaTime/((wheel as PirateersWheel)?.gripBlendSeconds??0.15f));
            // IK is applied only while a station is held and the weight is above zero.
            if(!((!wheel&&!repair)||weight<=0))
            {
                for(int side=0;side<2;side++)
                {
                    if(!upper[side]||!lower[side]||!hand[side])continue;
                    // The capstan places the hands 0.16 m apart along its local x axis. The ladder
                    // shifts each hand's height by a sine of the climb value, offset by π between
                    // sides, so the hands move in opposite phase. Station types that match no case
                    // leave the arm untouched.
                    Vector3 target;
                    // On a repair station, the left hand uses leftGrip when one is assigned.
                    // Otherwise both hands go to the hammer grip.
                    if(repair)
                        target=side==0&&repair.leftGrip?repair.leftGrip.position:repair.HammerGrip;
                    else if(wheel is PirateersWheel steeringWheel)
                    {
                        // On the steering wheel only the right hand is placed.
                        if(side==0||!steeringWheel.HandGrip)continue;
                        target=steeringWheel.HandGrip.position;
                    }
                    else if(wheel is PirateersCapstanHandle capstan) target=capstan.transform.TransformPoint(new Vector3(0.8f+side*0.16f,0.025f,0));
                    else if(wheel is PirateersSwingRope swing) target=swing.transform.TransformPoint(swing.offset.value)+transform.right*(side==0?-0.08f:0.08f);
                    else if(wheel is PirateersRopeControl rope&&rope.leftHand&&rope.rightHand)target=side==0?rope.leftHand.position:rope.rightHand.position;
                    else if(wheel is PirateersCannon cannon&&cannon.leftHand&&cannon.rightHand)target=side==0?cannon.leftHand.position:cannon.rightHand.position;
                    else if(wheel is PirateersHarpoon harpoon&&harpoon.leftHand&&harpoon.rightHand)target=side==0?harpoon.leftHand.position:harpoon.rightHand.position;
                    else if(wheel is PirateersHarpoonReel reel&&reel.leftHand&&reel.rightHand)target=side==0?reel.leftHand.position:reel.rightHand.position;
                    else if(wheel is PirateersLookoutLadder ladder)target=ladder.transform.TransformPoint(new Vector3(side==0?-0.3f:0.3f,ladder.climbed.value+1.1f+Mathf.Sin(ladder.climbed.value*10+side*Mathf.PI)*0.15f,0.45f));
                    else continue;
                    // The bend hint sits 0.4 m out to the side and 0.4 m below the shoulder, so
                    // the elbows point outward and down.
                    RigHandIKMath.Solve(upper[side],lower[side],hand[side],target,upper[side].position+transform.right*(side==0?-0.4f:0.4f)+Vector3.down*0.4f,weight);
                }
                // After the arm solve, the right grip is aligned to the helm wheel's up and
                // reversed forward axes, scaled by the same weight.
                if(wheel is PirateersWheel helm&&helm.wheel&&rightGrip)rightGrip.PoseExternalGrip(helm.wheel.up,-helm.wheel.forward,weight);
            }
        }
    }
}
