/*
 * While the owner's TemporalController reports erasing, and the owner is a living local player
 * with the cosmic world option on and low VFX off, the component replaces the surrounding world
 * with a void, but only in cameras that follow that player. Scenery renderers are gathered once by
 * a coroutine spread over several frames. Begin then builds a sky sphere, an optional ground
 * hologram and rising rock fragments. Each pre-cull hides scenery and terrain and records their
 * prior state, and the matching post-render puts it back, so other cameras still see the world.
 * End, called when the conditions lapse or on disable, destroys what was built and re-enables
 * post-processing.
 */
using RoR2;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;

namespace Diavolo {
    public sealed class CosmicErasure : MonoBehaviour {
        private CharacterBody owner;
        private TemporalController time;
        private Renderer[] scenery = new Renderer[0];
        private Terrain[] terrains = new Terrain[0];
        /// <summary>
        /// Prior render states, keyed by object. Keys exist only between a camera's pre-cull and
        /// Restore, which writes the values back and clears the dictionaries.
        /// </summary>
        private readonly Dictionary<Renderer, bool> restore = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Terrain, bool> restoreTerrain = new Dictionary<Terrain, bool>();
        private readonly Dictionary<Terrain, bool> restoreFoliage = new Dictionary<Terrain, bool>();
        private readonly List<GameObject> rocks = new List<GameObject>();
        private GroundHologram ground;
        private PostProcessLayer cameraPostProcess;
        private bool postProcessWasEnabled;
        private GameObject sky;
        private Material skyMaterial;
        private Material rockMaterial;
        private float began;
        private float nextFloorProbe;
        private Vector3 groundCenter;
        /// <summary>
        /// cached is never reset once the coroutine completes, so the scenery found on the first
        /// activation is reused for later ones.
        /// </summary>
        private bool active, caching, cached;
        private Camera alteredCamera;
        private CameraClearFlags originalClear;
        private Color originalBackground;
        public bool Active => active;

        private void Awake() {
            owner = GetComponent<CharacterBody>();
            time = GetComponent<TemporalController>();
        }

        /// <summary>
        /// Keeps every renderer except particle renderers, objects tagged ErasureVisible (this
        /// component's own sky and rocks) and anything under a character. If LowVfx is switched on
        /// mid-scan, the scan stops with cached still false, so a later Update can start it again.
        /// </summary>
        private IEnumerator CacheScenery() {
            caching = true;
            yield return null;
            Renderer[] all = FindObjectsOfType<Renderer>();
            List<Renderer> world = new List<Renderer>(all.Length);
            for (int i = 0; i < all.Length; i++) {
                if (Plugin.LowVfx.Value) { caching = false; yield break; }
                Renderer r = all[i];
                if (r && !(r is ParticleSystemRenderer) && !r.GetComponentInParent<ErasureVisible>() && !r.GetComponentInParent<CharacterBody>() && !r.GetComponentInParent<CharacterModel>()) world.Add(r);
                // Yields after every 128 renderers (i = 127, 255, …), so a 1000-renderer scene is
                // filtered over about 8 frames.
                if ((i & 127) == 127) yield return null;
            }
            scenery = world.ToArray();
            terrains = FindObjectsOfType<Terrain>();
            cached = true; caching = false;
        }

        private void OnEnable() {
            // OnDisable removes both handlers.
            SceneCamera.onSceneCameraPreCull += BeforeCamera;
            SceneCamera.onSceneCameraPostRender += AfterCamera;
        }

        private bool IsLocal() {
            foreach (LocalUser player in LocalUserManager.readOnlyLocalUsersList) {
                if (player.cachedBody == owner) return true;
            }
            return false;
        }

        private void Update() {
            // Every condition must hold on every frame. Losing any one, such as death or erasing
            // ending, ends the effect.
            bool hold = !Plugin.LowVfx.Value && Plugin.CosmicWorld.Value && time && time.Erasing && owner && owner.healthComponent && owner.healthComponent.alive && IsLocal();
            if (hold && !cached && !caching) StartCoroutine(CacheScenery());
            // Begin runs only after caching has finished. Begin can return without setting active,
            // in which case the next frame calls it again.
            if (hold && cached && !active) Begin();
            else if (!hold && active) End();
            if (!active) return;
            // Disables post-processing on the owner's scene camera every frame. When that camera's
            // layer changes, the old layer is restored first and the new one's original enabled
            // flag is recorded for RestorePostProcess.
            foreach (LocalUser player in LocalUserManager.readOnlyLocalUsersList) {
                if (player.cachedBody == owner && player.cameraRigController && player.cameraRigController.sceneCam) {
                    PostProcessLayer current = player.cameraRigController.sceneCam.GetComponent<PostProcessLayer>();
                    if (cameraPostProcess != current) { RestorePostProcess(); cameraPostProcess = current; if (current) postProcessWasEnabled = current.enabled; }
                    if (cameraPostProcess) cameraPostProcess.enabled = false;
                }
            }
        }

        private void Begin() {
            Shader shader = DiavoloPresentation.Asset<Shader>("Assets/CosmicVoid.shader");
            // Without the void shader nothing is created and active stays false.
            if (!shader || !shader.isSupported) return;
            // began is the reference time for the radius growth, the terrain delay and the
            // hologram fade.
            active = true; began = Time.time;
            Shader holo = DiavoloPresentation.Asset<Shader>("Assets/GroundHologram.shader");
            if (holo && holo.isSupported) ground = new GroundHologram(holo);
            sky = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sky.name = "Erased-time cosmic void";
            Collider skyCollider = sky.GetComponent<Collider>();
            // The collider is disabled before Destroy because Destroy only takes effect at the end
            // of the frame.
            skyCollider.enabled = false; Object.Destroy(skyCollider); sky.AddComponent<ErasureVisible>();
            skyMaterial = new Material(shader);
            sky.GetComponent<Renderer>().sharedMaterial = skyMaterial;
            // Hidden until a matching camera's pre-cull shows it, and hidden again after that
            // camera renders.
            sky.SetActive(false);
            Shader rock = DiavoloPresentation.Asset<Shader>("Assets/CrimsonModel.shader");
            if (rock) { rockMaterial = new Material(rock); rockMaterial.color = new Color(.18f, .13f, .17f); SpawnFragments(); }
        }

        private void SpawnFragments() {
            for (int i = 0; i < 24; i++) {
                Vector2 circle = Random.insideUnitCircle * 24f;
                Vector3 source = owner.corePosition + new Vector3(circle.x, 12f, circle.y);
                // Tries 24 random points within 24 units horizontally, casting down from 12 units
                // above the core for up to 24 units. Misses, and hits more than 6 units above or
                // below the feet, are skipped, so fewer than 24 rocks can appear.
                if (!Physics.Raycast(source, Vector3.down, out RaycastHit hit, 24f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || Mathf.Abs(hit.point.y - owner.footPosition.y) > 6f) continue;
                GameObject rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rock.name = "Erased world fragment";
                Collider collider = rock.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider); rock.AddComponent<ErasureVisible>();
                rock.transform.position = hit.point - Vector3.up * .15f;
                rock.transform.rotation = Random.rotation;
                rock.transform.localScale = new Vector3(Random.Range(.4f, 1.4f), Random.Range(.3f, .8f), Random.Range(.4f, 1.4f));
                // Each fragment destroys itself after 1.4 s, so this list can hold destroyed
                // objects. End checks each one before destroying it.
                rock.GetComponent<Renderer>().sharedMaterial = rockMaterial; rock.AddComponent<ErasureFragment>(); rocks.Add(rock);
            }
        }

        private void BeforeCamera(SceneCamera camera) {
            // Acts only for cameras whose rig targets the owner, so other players' views are
            // untouched.
            if (!active || !camera || !camera.cameraRigController || camera.cameraRigController.targetBody != owner || !sky) return;
            // Clears any state left by an earlier pass first. Otherwise an already-forced true
            // would be recorded as the value to restore.
            Restore();
            alteredCamera = camera.camera; originalClear = alteredCamera.clearFlags; originalBackground = alteredCamera.backgroundColor;
            alteredCamera.clearFlags = CameraClearFlags.SolidColor; alteredCamera.backgroundColor = Color.black;
            sky.transform.position = camera.camera.transform.position;
            // Scale is the smaller of 1600 and 1.5 times the far plane. A 1000-unit far plane
            // gives 1500, and a 2000-unit far plane gives 1600.
            sky.transform.localScale = Vector3.one * Mathf.Min(1600f, camera.camera.farClipPlane * 1.5f);
            sky.SetActive(true);
            // The hiding radius grows linearly from 0 to 3000 over 0.85 s. At 0.425 s it is 1500,
            // so renderers whose bounds lie within 1500 units of the core are hidden.
            float radius = Mathf.Lerp(0f, 3000f, Mathf.Clamp01((Time.time - began) / 0.85f));
            for (int i = 0; i < scenery.Length; i++) {
                Renderer renderer = scenery[i];
                if (!renderer || renderer.bounds.SqrDistance(owner.corePosition) > radius * radius) continue;
                restore[renderer] = renderer.forceRenderingOff; renderer.forceRenderingOff = true;
            }
            // Terrain heightmaps and foliage are hidden only after 0.35 s, once the radius has
            // reached about 1235.
            if (Time.time - began > .35f) for (int i = 0; i < terrains.Length; i++) {
                Terrain terrain = terrains[i];
                if (!terrain) continue;
                restoreTerrain[terrain] = terrain.drawHeightmap; terrain.drawHeightmap = false;
                restoreFoliage[terrain] = terrain.drawTreesAndFoliage; terrain.drawTreesAndFoliage = false;
            }
            // The floor height is re-probed at most every 0.2 s, by casting 1000 units down from 2
            // units above the feet. On a miss the foot height is kept.
            if (Time.time >= nextFloorProbe) {
                nextFloorProbe = Time.time + .2f;
                groundCenter = owner.footPosition;
                if (Physics.Raycast(groundCenter + Vector3.up * 2f, Vector3.down, out RaycastHit hit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) groundCenter.y = hit.point.y;
            }
            // Horizontal position follows the feet every frame, and only the height waits for the
            // probe.
            groundCenter.x = owner.footPosition.x; groundCenter.z = owner.footPosition.z;
            // The hologram's fade is 0 before 0.25 s and reaches 1 at 0.85 s. At 0.55 s it is 0.5.
            if (ground != null) ground.Draw(camera.camera, restore, terrains, groundCenter, Mathf.Clamp01((Time.time - began - .25f) / .6f));
        }
        private void AfterCamera(SceneCamera camera) { Restore(); if (sky) sky.SetActive(false); }
        /// <summary>
        /// Keys are null-checked because hidden objects may have been destroyed since pre-cull.
        /// </summary>
        private void Restore() {
            if (ground != null) ground.Detach();
            if (alteredCamera) { alteredCamera.clearFlags = originalClear; alteredCamera.backgroundColor = originalBackground; alteredCamera = null; }
            foreach (var pair in restore) if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
            restore.Clear();
            foreach (var pair in restoreTerrain) if (pair.Key) pair.Key.drawHeightmap = pair.Value;
            restoreTerrain.Clear();
            foreach (var pair in restoreFoliage) if (pair.Key) pair.Key.drawTreesAndFoliage = pair.Value;
            restoreFoliage.Clear();
        }
        private void RestorePostProcess() {
            if (cameraPostProcess) cameraPostProcess.enabled = postProcessWasEnabled;
            cameraPostProcess = null;
        }
        private void End() {
            // Post-processing is restored before active is cleared. Update stops touching the
            // layer once active is false.
            RestorePostProcess();
            active = false;
            Restore();
            if (ground != null) { ground.Dispose(); ground = null; }
            if (sky) Object.Destroy(sky);
            if (skyMaterial) Object.Destroy(skyMaterial);
            foreach (GameObject rock in rocks) if (rock) Object.Destroy(rock);
            rocks.Clear(); if (rockMaterial) Object.Destroy(rockMaterial);
        }
        private void OnDisable() {
            SceneCamera.onSceneCameraPreCull -= BeforeCamera;
            SceneCamera.onSceneCameraPostRender -= AfterCamera;
            // Ends the effect even if it never began. Every step is guarded against missing
            // objects.
            End();
        }
    }

    /// <summary>
    /// Rises at 2–5 units per second and spins at up to 120 degrees per second about a random axis.
    /// It keeps full size until 0.75 s, then shrinks linearly to zero at 1.4 s and destroys itself.
    /// At 1.075 s it is half size.
    /// </summary>
    public sealed class ErasureFragment : MonoBehaviour {
        private float born;
        private Vector3 size, spin;
        private float speed;
        private void Awake() { born = Time.time; size = transform.localScale; spin = Random.onUnitSphere * 120f; speed = Random.Range(2f, 5f); }
        private void Update() {
            float age = Time.time - born;
            transform.position += Vector3.up * speed * Time.deltaTime;
            transform.Rotate(spin * Time.deltaTime);
            transform.localScale = size * Mathf.Clamp01((1.4f - age) / .65f);
            if (age >= 1.4f) Object.Destroy(gameObject);
        }
    }
}
