/*
 * Spawns blood-droplet particle bursts. Impact runs on the server: a host also sprays locally, and
 * a BloodFxMessage makes every remote client spray with the same count. Spray builds one shared
 * material on first use, reuses inactive pooled objects, and sets up a single world-space burst.
 * BloodLifetime returns each object to the bounded pool after 1.2 s. The pool, the material and
 * the per-frame counter are static and shared by all callers.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using R2API.Networking.Interfaces;

namespace Diavolo {
public static class BloodFx
{
    /// <summary>
    /// Holds up to 24 inactive droplet objects. Recycle destroys any extra objects instead of
    /// queueing them.
    /// </summary>
    static readonly Queue<GameObject> pool = new Queue<GameObject>();
    static Material material;
    internal static void Recycle(GameObject obj) { obj.SetActive(false); if (pool.Count < 24) pool.Enqueue(obj); else Object.Destroy(obj); }
    /// <summary>
    /// Counts non-thrown Spray calls in the current frame.
    /// </summary>
    static int emissionFrame, emissions;
    public static void Impact(Vector3 position, Vector3 direction, bool heavy)
    {
        if (!NetworkServer.active) return;
        // The host sprays here because the message handler skips the server.
        if (NetworkClient.active) Spray(position, direction, heavy ? 230 : 12, false, heavy);
        new BloodFxMessage(position, direction, heavy).Send(R2API.Networking.NetworkDestination.Clients);
    }

    /// <summary>
    /// Throw is local only and sends no message. The burst starts 0.7 units along the aim.
    /// </summary>
    public static void Throw(Ray aim) { Spray(aim.origin + aim.direction * 0.7f, aim.direction, 85, true, false); }

    public static void Spray(Vector3 position, Vector3 direction, int count, bool thrown, bool heavy)
    {
        if (emissionFrame != Time.frameCount) { emissionFrame = Time.frameCount; emissions = 0; }
        // Cue echoes, hit confirmation and self damage call the helper directly in the same
        // frame. Bound melee bursts without suppressing deliberate additional thrown clouds.
        if (!thrown && emissions++ >= 12) return;
        if (!material)
        {
            var shader = DiavoloPresentation.Asset<Shader>("Assets/CrimsonFX.shader");
            // If the shader is missing, nothing is drawn and the next call tries again.
            if (!shader) return;
            var ball = new Texture2D(32,32,TextureFormat.RGBA32,false);
            for (int y=0;y<32;y++) for (int x=0;x<32;x++)
            { float d=new Vector2((x-15.5f)/15f,(y-15.5f)/15f).magnitude;
              ball.SetPixel(x,y,new Color(1,1,1,Mathf.Clamp01((1f-d)*6f))); }
            ball.Apply();
            material = new Material(shader) { mainTexture = ball };
            material.SetColor("_Color", new Color(0.32f,0.008f,0.016f,0.92f));
        }
        // A pooled system may still own queued runtime particles until its lifetime ends.
        GameObject go = null;
        while (pool.Count > 0 && !go) go = pool.Dequeue();
        if (!go)
        {
            go = new GameObject("Crimson blood droplets"); go.AddComponent<ParticleSystem>(); go.AddComponent<BloodLifetime>();
        }
        go.SetActive(true);
        // A near-zero direction falls back to up, because LookRotation needs a usable vector.
        go.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction.sqrMagnitude > .001f ? direction.normalized : Vector3.up));
        var ps = go.GetComponent<ParticleSystem>();
        // Clears particles left from the object's previous use before it is reconfigured.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop = false; main.duration = .12f; main.maxParticles = count;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(thrown ? .78f : .20f, thrown ? .85f : (heavy ? .65f : .40f));
        main.startSpeed = new ParticleSystem.MinMaxCurve(thrown ? 60 : 3, thrown ? 62 : (heavy ? 18 : 6));
        main.startSize = new ParticleSystem.MinMaxCurve(thrown ? .055f : .04f, heavy ? .26f : .11f);
        main.gravityModifier = thrown ? .08f : 1.20f;
        // The whole count is emitted at time 0 as one burst. Callers pass 230, 85 or 12, which all
        // fit the short cast.
        var emission = ps.emission; emission.rateOverTime = 0; emission.SetBursts(new[]{new ParticleSystem.Burst(0, (short)count)});
        var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = thrown ? 6 : (heavy ? 48 : 30);
        shape.radius = thrown ? .06f : .12f;
        var size = ps.sizeOverLifetime; size.enabled = true;
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0,1,1,0));
        // Droplets die where they meet the world.
        var collision = ps.collision; collision.enabled = true; collision.type = ParticleSystemCollisionType.World;
        // A lifetime loss of 1 kills a droplet on its first world hit.
        collision.collidesWith = RoR2.LayerIndex.world.mask; collision.lifetimeLoss = 1f;
        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        // 1.2 s covers the longest start lifetime of 0.85 s plus the 0.12 s duration.
        ps.Play(); go.GetComponent<BloodLifetime>().Expires = Time.time + 1.2f;
    }
}

// Runtime billboards return to a bounded pool after their last droplet expires.
public sealed class BloodLifetime : MonoBehaviour
{
    public float Expires;
    /// <summary>
    /// A recycled object is inactive, so Update stops until Spray reactivates it.
    /// </summary>
    void Update() { if (Time.time >= Expires) BloodFx.Recycle(gameObject); }
}

public sealed class ErasureVisible : MonoBehaviour {}

public sealed class BloodFxMessage : INetMessage, ISerializableObject
{
    Vector3 position, direction; bool heavy;
    public BloodFxMessage() { }
    public BloodFxMessage(Vector3 position, Vector3 direction, bool heavy) { this.position = position; this.direction = direction; this.heavy = heavy; }
    /// <summary>
    /// The write order must match the read order in Deserialize.
    /// </summary>
    public void Serialize(NetworkWriter writer) { writer.Write(position); writer.Write(direction); writer.Write(heavy); }
    public void Deserialize(NetworkReader reader) { position = reader.ReadVector3(); direction = reader.ReadVector3(); heavy = reader.ReadBoolean(); }
    /// <summary>
    /// The server skips this because Impact already sprayed there.
    /// </summary>
    public void OnReceived() { if (!NetworkServer.active) BloodFx.Spray(position, direction, heavy ? 230 : 12, false, heavy); }
}
}
