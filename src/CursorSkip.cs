/*
 * Finds where a body can teleport along its aim line, up to 80 units away. The scaled collider
 * radius and height, or fallback sizes from the body, describe a capsule. SkipPlacementGeometry
 * places that capsule by its bottom centre, and the stored offset turns the result back into a
 * transform position.
 */
using RoR2;
using UnityEngine;
namespace Diavolo;

public static class CursorSkip
{
    public const float Range=80;

    public static bool Destination(CharacterBody body,Ray aim,out Vector3 destination)
    {
        // If no placement is found, destination stays at the current position.
        destination=body.transform.position;
        var cc=body.characterMotor&&body.characterMotor.Motor?body.characterMotor.Motor.Capsule:body.GetComponent<CapsuleCollider>();
        float radius=cc?cc.radius*Mathf.Max(Mathf.Abs(cc.transform.lossyScale.x),Mathf.Abs(cc.transform.lossyScale.z)):Mathf.Max(.3f,body.radius);
        float height=cc?Mathf.Max(radius*2,cc.height*Mathf.Abs(cc.transform.lossyScale.y)):radius*2+1;
        var oldCore=cc?cc.transform.TransformPoint(cc.center):body.corePosition;
        var oldCenter=oldCore-Vector3.up*(height*.5f);
        var offset=oldCenter-body.transform.position;
        if(!SkipPlacementGeometry.Find(body.transform.position+offset,aim,Range,radius,height,LayerIndex.world.mask,LayerIndex.entityPrecise.mask,out var centre))return false;
        destination=centre-offset;return true;
    }
}
