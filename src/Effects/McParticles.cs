/*
 * Pooled particle effects drawn as camera-facing meshes. Each static entry point works out a start
 * position, a per-tick velocity, a colour, a frame-mesh prefix, a lifetime in ticks and a size,
 * most of them scaled by the configured block size, and hands them to Spawn on a singleton that is
 * created on first use. Spawn reuses a dead particle or makes a new child object, up to 400, and
 * resets its state; callers may then set Solid, Gravity, FrameCount or Ascending on the result.
 * LateUpdate ages live particles at 20 ticks per second, moves and damps them, picks the current
 * frame mesh (or a white cube for solid ones) and turns each to face the camera.
 */
using System.Collections.Generic;
using System.Linq;
using MineCompany.World;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MineCompany.Effects;

/// <summary>
/// Minecraft particle sprites as mesh planes: billboarded to the camera, advancing through
/// their frame meshes over the lifetime. One shared pool under a single root.
/// </summary>
internal class McParticles : MonoBehaviour
{
    /// <summary>
    /// A reusable slot in the pool. Spawn resets every per-use field, so values set by one effect
    /// never carry over to the next particle that takes the slot.
    /// </summary>
    private class Particle
    {
        public Transform Transform;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public Vector3 Velocity;
        /// <summary>
        /// Age and Lifetime are counted in ticks, not seconds; Size is in world units.
        /// </summary>
        public float Age, Lifetime, Size;
        public bool Alive;
        public string Frames = "";
        /// <summary>
        /// Frame -1 forces a mesh lookup on the next LateUpdate, and 99 marks a solid particle
        /// whose cube mesh is already set.
        /// </summary>
        public int Frame = -1, FrameCount = 8;
        public float Gravity;
        /// <summary>3D cube instead of a sprite.</summary>
        public bool Solid;
        /// <summary>
        /// When false, the frames play backwards, from FrameCount-1 down to 0.
        /// </summary>
        public bool Ascending;
    }
    /// <summary>
    /// The pool never shrinks: expired particles are only deactivated and later reused.
    /// </summary>
    private readonly List<Particle> _pool = [];
    /// <summary>
    /// One block serves every spawn; it is cleared before use, so colours from an earlier particle
    /// never leak into the next.
    /// </summary>
    private readonly MaterialPropertyBlock _mpb = new();
    private static McParticles _instance;
    /// <summary>
    /// Once the pool holds this many live particles, Spawn returns null, which is why callers
    /// null-check before touching the result.
    /// </summary>
    private const int MaxParticles = 400;
    private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int Emissive = Shader.PropertyToID("_EmissiveColor");
    /// <summary>How strongly particles emit their own light.</summary>
    internal static float Glow = 0.6f;

    /// <summary>White 1x1 texture for the solid cubes (tinted via _BaseColor).</summary>
    private static Material _white;
    /// <summary>
    /// Built on first access and then cached for all solid particles.
    /// </summary>
    private static Material White
    {
        get
        {
            if (_white != null) return _white;
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "mc_white" };
            t.SetPixel(0, 0, Color.white);
            t.Apply();
            return _white = McModels.MaterialForTexture(t, "white");
        }
    }

    /// <summary>
    /// Counts live particles without creating the singleton, so it reads 0 before any effect has
    /// spawned.
    /// </summary>
    internal static int Alive => _instance == null ? 0 : _instance._pool.Count(p => p.Alive);
    /// <summary>
    /// Every particle object is parented under this one GameObject, which is created lazily on the
    /// first spawn.
    /// </summary>
    private static McParticles Instance
    {
        get
        {
            if (_instance != null) return _instance;
            _instance = new GameObject("McParticles").AddComponent<McParticles>();
            return _instance;
        }
    }

    /// <summary>Slowly rising swirl of effect particles, no gravity.</summary>
    internal static void Swirl(Vector3 pos, Color color)
    {
        var s = McConfig.BlockSize.Value;
        Vector3 vel = new Vector3(Random.Range(-0.01f, 0.01f), Random.Range(0.005f, 0.03f),
            Random.Range(-0.01f, 0.01f)) * s;
        // Lifetime is 8/(0.2..1.0), so 8 to 40 ticks; the size of 0.15 to 0.30 is not scaled by
        // the block size.
        Instance.Spawn(pos, vel, color, "particle/effect_",
            8f / (Random.value * 0.8f + 0.2f), 0.15f + 0.15f * Random.value);
    }

    /// <summary>A ring of particles bursting up at <paramref name="pos"/>.</summary>
    internal static void Burst(Vector3 pos, Color color, bool instant)
    {
        var s = McConfig.BlockSize.Value;
        // Spawns 100 particles at once, up to a quarter of the pool.
        for (int i = 0; i < 100; i++)
        {
            var d = Random.value * 4f;
            var azimuth = Random.value * Mathf.PI * 2f;
            // Horizontal direction of length 0.5 at a random angle, with an upward part of 0.01 to
            // 0.51.
            Vector3 vel = new Vector3(Mathf.Cos(azimuth) * 0.5f, 0.01f + Random.value * 0.5f,
                Mathf.Sin(azimuth) * 0.5f);
            Vector3 start = pos + vel * 0.1f * s;
            // The random factor d (0 to 4) spreads speeds from 0 to 0.2 times the direction, in
            // block units.
            Vector3 velocity = vel * (d * 0.05f) * s;
            // Brightness varies from 75 to 100 percent; alpha is set back to 1 because multiplying
            // a Color also scales its alpha.
            Color c = color * (0.75f + Random.value * 0.25f);
            c.a = 1f;
            Instance.Spawn(start, velocity, c,
                instant ? "particle/spell_" : "particle/effect_",
                8f / (Random.value * 0.8f + 0.2f), 0.2f + 0.2f * Random.value);
        }
    }

    /// <summary>Block-break debris: 4x4x4 = 64 textured cube chunks
    /// scattered along the block's rotated basis, falling under gravity.</summary>
    internal static void BlockBreak(Vector3 center, float size, Quaternion rotation, string texture)
    {
        var s = McConfig.BlockSize.Value;
        for (int x = 0; x < 4; x++)
            for (int y = 0; y < 4; y++)
                for (int z = 0; z < 4; z++)
                {
                    // Centre of one cell of a 4x4x4 grid inside a unit cube, e.g. x=0 gives
                    // 0.5/4-0.5 = -0.375, so each axis runs from -0.375 to 0.375.
                    Vector3 local = new Vector3((x + 0.5f) / 4f - 0.5f, (y + 0.5f) / 4f - 0.5f,
                        (z + 0.5f) / 4f - 0.5f);
                    Vector3 start = center + rotation * local * size;           // rotated basis * block size
                    // Chunks fly outward from the block centre in proportion to their offset, plus
                    // a random jitter with a small upward bias of 0.1.
                    Vector3 velocity = (rotation * local * 2f +                 // rotated basis * 2
                        new Vector3(Random.Range(-0.4f, 0.4f), Random.Range(-0.4f, 0.4f) + 0.1f,
                            Random.Range(-0.4f, 0.4f))) * 0.15f * s;
                    // The colour is one random pixel of the block texture; the frame prefix stays
                    // empty because solid particles draw a cube.
                    var p = Instance.Spawn(start, velocity, McBlocks.RandomPixel(texture),
                        "", 4f / (Random.value * 0.9f + 0.1f),
                        0.1f * (Random.value * 0.5f + 0.5f) * s);
                    // Null when the pool is full, in which case that chunk is simply skipped.
                    if (p != null)
                    {
                        p.Solid = true;
                        p.Gravity = 0.04f * s;
                    }
                }
    }

    /// <summary>One puff of smoke for a flying fireball's trail.</summary>
    internal static void Poof(Vector3 pos, Vector3 velocity)
    {
        var s = McConfig.BlockSize.Value;
        Vector3 drift = velocity + new Vector3(Random.Range(-0.05f, 0.05f),
            Random.Range(-0.05f, 0.05f), Random.Range(-0.05f, 0.05f)) * s;
        float shade = Random.value * 0.3f + 0.7f;
        // Multiplying two random values favours small puffs: the factor runs from 1 to 7, giving
        // sizes of 0.1 to 0.7 blocks.
        float size = 0.1f * (Random.value * Random.value * 6f + 1f) * s;   // up to ~0.7 in MC blocks
        Instance.Spawn(pos, drift, new Color(shade, shade, shade, 1f),
            "particle/generic_", 16f / (Random.value * 0.8f + 0.2f) + 2f, size);
    }

    /// <summary>A brief fireball burst: 8 ticks of explosion frames at random offsets.</summary>
    internal static void Explosion(Vector3 center)
    {
        // The coroutine runs on the singleton, so the burst goes on whatever happens to the
        // caller.
        Instance.StartCoroutine(Instance.ExplosionRoutine(center));
    }

    private System.Collections.IEnumerator ExplosionRoutine(Vector3 center)
    {
        var s = McConfig.BlockSize.Value;
        // 8 waves of 6 particles, each wave 0.05 s apart, which is one tick at 20 ticks per
        // second: 48 particles in all.
        for (int tick = 0; tick < 8; tick++)
        {
            for (int i = 0; i < 6; i++)
            {
                // The difference of two uniform values gives a triangular spread from -1 to 1 on
                // each axis, clustered near the centre, then widened to 4 blocks.
                Vector3 pos = center + new Vector3(Random.value - Random.value,
                    Random.value - Random.value, Random.value - Random.value) * 4f * s;
                float shade = Random.value * 0.6f + 0.4f;
                var p = Spawn(pos, Vector3.zero, new Color(shade, shade, shade, 1f),
                    "particle/explosion_", 6f + Random.Range(0, 4), 2f * (1f - Random.value * 0.5f) * s);
                if (p != null)
                {
                    p.FrameCount = 16;
                    p.Ascending = true;
                }
            }
            yield return new WaitForSeconds(0.05f);
        }
    }

    /// <summary>A line of sonic-boom particles.</summary>
    internal static void SonicBoom(Vector3 from, Vector3 to)
    {
        var s = McConfig.BlockSize.Value;
        Vector3 delta = to - from;
        // Particles sit one block apart at i = 1..steps-1. For a 10-block span, steps is 17, so 16
        // particles land at 1 to 16 blocks from the start along the direction.
        int steps = Mathf.FloorToInt(delta.magnitude / s) + 7;
        Vector3 dir = delta.normalized;
        for (int i = 1; i < steps; i++)
        {
            var p = Instance.Spawn(from + dir * (i * s), Vector3.zero, Color.white,
                "particle/sonic_boom_", 16f, 1.5f * s);
            if (p != null)
            {
                p.FrameCount = 16;
                p.Ascending = true;
            }
        }
    }

    private Particle Spawn(Vector3 pos, Vector3 velocity, Color color, string frames, float lifetimeTicks, float size)
    {
        // Linear search for the first dead slot; new objects are made only when every pooled
        // particle is alive.
        Particle p = null;
        foreach (var q in _pool)
            if (!q.Alive)
            {
                p = q;
                break;
            }
        if (p == null)
        {
            if (_pool.Count >= MaxParticles) return null;
            var obj = new GameObject("mc_particle");
            // Kept under the singleton so the whole pool shares one root.
            obj.transform.SetParent(transform, false);
            p = new Particle { Transform = obj.transform, Filter = obj.AddComponent<MeshFilter>(), Renderer = obj.AddComponent<MeshRenderer>() };
            p.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            p.Renderer.receiveShadows = false;
            _pool.Add(p);
        }

        // Every field is reset here because the slot may last have been a solid, gravity-bound or
        // ascending particle.
        p.Alive = true;
        p.Transform.gameObject.SetActive(true);
        p.Transform.position = pos;
        p.Velocity = velocity;
        p.Age = 0f;
        p.Lifetime = lifetimeTicks;
        p.Size = size;
        p.Frames = frames;
        p.Frame = -1;
        p.Solid = false;
        p.Gravity = 0f;
        p.FrameCount = 8;
        p.Ascending = false;
        // The emissive colour is the base colour scaled by Glow, so particles stay visible in the
        // dark.
        _mpb.Clear();
        _mpb.SetColor(BaseColor, color);
        _mpb.SetColor(Emissive, color * Glow);
        p.Renderer.SetPropertyBlock(_mpb);
        return p;
    }

    private void LateUpdate()
    {
        // The local player's gameplay camera wins whenever it is active; otherwise Camera.main is
        // used, and a null camera only skips the billboard rotation.
        Camera cam = Camera.main;   // fallback when the local gameplay camera is disabled
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player != null && player.gameplayCamera != null && player.gameplayCamera.isActiveAndEnabled)
            cam = player.gameplayCamera;
        // Frame time converted to ticks, e.g. at 60 fps dt is about 0.33 ticks.
        float dt = Time.deltaTime * 20f;   // 20 Minecraft ticks per second
        foreach (var p in _pool)
        {
            if (!p.Alive) continue;
            p.Age += dt;
            // A particle dies once its age reaches its lifetime; its object is hidden and the slot
            // is free for Spawn.
            if (p.Age >= p.Lifetime)
            {
                p.Alive = false;
                p.Transform.gameObject.SetActive(false);
                continue;
            }

            // per-tick decay
            p.Transform.position += p.Velocity * dt;
            // Raising the per-tick damping (0.98 for cubes, 0.96 for sprites) to the power dt
            // keeps the slowdown independent of frame rate.
            p.Velocity *= Mathf.Pow(p.Solid ? 0.98f : 0.96f, dt);
            // Gravity is zero except for block-break chunks, which set it after spawning.
            p.Velocity.y -= p.Gravity * dt;

            if (p.Solid)
            {
                // cube: tinted white material, facing the camera
                if (p.Frame != 99)
                {
                    p.Frame = 99;
                    p.Filter.sharedMesh = McBlocks.Cube;
                    p.Renderer.sharedMaterial = White;
                }
                p.Transform.localScale = Vector3.one * p.Size;
                if (cam != null) p.Transform.rotation = cam.transform.rotation;
            }
            else
            {
                // The frame comes from the fraction of life used, e.g. Age 10 of Lifetime 40 with
                // 8 frames gives floor(2.0) = 2, clamped to 0..FrameCount-1.
                int frame = Mathf.Clamp(Mathf.FloorToInt(p.Age / p.Lifetime * p.FrameCount), 0, p.FrameCount - 1);
                // For a non-ascending particle frame 2 of 8 becomes model 5, so those sprites run
                // backwards.
                int model = p.Ascending ? frame : p.FrameCount - 1 - frame;
                if (model != p.Frame)
                {
                    p.Frame = model;
                    // The mesh key is the prefix plus the index, e.g. "particle/effect_5"; mesh
                    // and material are looked up only when the index changes.
                    var key = p.Frames + model;
                    p.Filter.sharedMesh = McModels.MeshFor(key);
                    p.Renderer.sharedMaterial = McModels.MaterialFor(key);
                }
                if (cam != null) p.Transform.rotation = cam.transform.rotation;      // billboard, full xyz
                // Sprites are scaled by Size/0.32, so a Size of 0.32 leaves the frame mesh at unit
                // scale.
                p.Transform.localScale = Vector3.one * (p.Size / 0.32f);
            }
        }
    }
}
