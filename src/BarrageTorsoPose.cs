using System.Collections.Generic;
using UnityEngine;

namespace Diavolo {
// Release only Barrage's authored upper-torso whoop pose primarily through bones.
// Keep root/model locomotion intact so Brace, movement, attacks, and facing are unchanged.
public sealed class BarrageTorsoPose
{
    readonly Transform[] bones;
    readonly Quaternion[] neutral;
    public BarrageTorsoPose(GameObject model)
    {
        var found = new List<Transform>();
        foreach (var t in model.GetComponentsInChildren<Transform>())
            if (t.name.EndsWith(" body") || t.name.EndsWith(" spine") || t.name.EndsWith(" spine1") ||
                t.name.EndsWith(" spine2") || t.name.EndsWith(" neck") || t.name.EndsWith(" head"))
                found.Add(t);
        bones = found.ToArray();
        neutral = new Quaternion[bones.Length];
    }
    public void Capture() { for (int i = 0; i < bones.Length; i++) neutral[i] = bones[i].localRotation; }
    public void Apply()
    {
        for (int i = 0; i < bones.Length; i++)
            bones[i].localRotation = Quaternion.Slerp(neutral[i], bones[i].localRotation, 0.15f);
    }
}
}
