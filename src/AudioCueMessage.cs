using R2API.Networking.Interfaces;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;

namespace Diavolo {
// Transiently find persistent audio on the character who caused it. A NetworkBehaviour
// could allocate persistent network resources; this object deliberately does not.
public sealed class AudioCueMessage : INetMessage, ISerializableObject
{
    GameObject owner;
    string cue;
    byte operation;
    public AudioCueMessage() { }
    public AudioCueMessage(GameObject owner, string cue, byte operation)
    {
        this.owner = owner;
        this.cue = cue;
        this.operation = operation;
    }
    public void Serialize(NetworkWriter w) { w.Write(owner); w.Write(cue); w.Write(operation); }
    public void Deserialize(NetworkReader r) { owner = r.ReadGameObject(); cue = r.ReadString(); operation = r.ReadByte(); }
    public void OnReceived()
    {
        if (!NetworkServer.active && owner && operation <= 5 &&
            cue.Length < 80 && cue.IndexOfAny(new[]{'/','\\',':'}) < 0)
            DiavoloAudio.Receive(owner.GetComponent<CharacterBody>(), cue, operation);
    }
}
}
