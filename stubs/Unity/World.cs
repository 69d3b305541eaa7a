// Stand-in for the Unity engine's physics, animation, audio and rendering components (UnityEngine,
// UnityEngine.Audio, UnityEngine.Rendering). Nothing is drawn: renderers keep the state a frame would use.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore }

    /// <summary>
    /// The layer names come from this fixed list in the stub, so a name's index is its layer
    /// number. Unity reads layer names from the project's layer settings instead.
    /// </summary>
    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "Default_small", "static_solid", "piece", "terrain", "vehicle", "character" };
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
        public static int GetMask(params string[] names) => names.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public struct Bounds
    {
        public Vector3 min, max;
        public Vector3 ClosestPoint(Vector3 p) => new(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
    }

    public struct RaycastHit { public float distance; public Collider collider; }

    public class Collider : Component
    {
        public static readonly List<Collider> Every = new();
        public Collider() => Every.Add(this);
        public virtual Bounds bounds => new() { min = transform.position, max = transform.position };
    }

    /// <summary>An axis-aligned box about the transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new() { min = transform.position - size / 2f, max = transform.position + size / 2f };
    }

    public static class Physics
    {
        private static IEnumerable<Collider> Solid(int mask) => Collider.Every.Where(c => c && c.gameObject && (mask & 1 << c.gameObject.layer) != 0);

        /// <summary>Where a ray enters the box, by the slab method; null when it misses or starts inside.</summary>
        private static float? Enter(Vector3 origin, Vector3 direction, Bounds box)
        {
            float near = 0f, far = float.MaxValue;
            float[] o = { origin.x, origin.y, origin.z }, d = { direction.x, direction.y, direction.z };
            float[] lo = { box.min.x, box.min.y, box.min.z }, hi = { box.max.x, box.max.y, box.max.z };
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                inside &= o[i] > lo[i] && o[i] < hi[i];
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < lo[i] || o[i] > hi[i]) return null; continue; }
                float a = (lo[i] - o[i]) / d[i], b = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
            }
            return inside || near > far ? null : near;
        }

        /// <summary>
        /// The query argument is ignored in this stub, unlike Unity, where Ignore skips trigger
        /// colliders. Every collider is tested only by its bounds box.
        /// </summary>
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query)
        {
            var path = end - start;
            return Solid(layerMask).Any(c => Enter(start, path, c.bounds) is float t && t <= 1f);
        }

        /// <summary>The sphere is swept as its centre against each box grown by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            // Growing the box by the radius on every axis leaves its corners square. Near edges
            // this stub can report hits that Unity's round sweep would miss. Only distance and
            // collider are filled, where Unity also gives a point and a normal.
            hit = new() { distance = float.MaxValue };
            var grow = Vector3.one * radius;
            foreach (var c in Solid(layerMask))
            {
                var b = c.bounds;
                if (Enter(origin, direction.normalized, new Bounds { min = b.min - grow, max = b.max + grow }) is float t && t <= maxDistance && t < hit.distance)
                    hit = new() { distance = t, collider = c };
            }
            return hit.collider;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float aspect => Screen.width / (float)Screen.height;
    }

    public class Light : Behaviour { public Color color { get; set; } = Color.white; }

    public enum HumanBodyBones { RightShoulder }
    public class AnimationClip : Object { }
    public struct AnimatorStateInfo { public bool loop { get; set; } public float normalizedTime { get; set; } }
    public struct AnimatorClipInfo { public AnimationClip clip { get; set; } public float weight { get; set; } }

    /// <summary>One layer playing one clip at a time; the host chooses it.</summary>
    public class Animator : Behaviour
    {
        private AnimationClip playing;
        private bool looping;
        private float started, length = 1f;
        public readonly Dictionary<HumanBodyBones, Transform> Bones = new();
        public bool isHuman => Bones.Count > 0;
        /// <summary>
        /// The layer argument of both state queries is ignored and there is only one layer. In
        /// Unity each layer has its own state.
        /// </summary>
        public int layerCount => 1;
        public Transform GetBoneTransform(HumanBodyBones bone) => Bones.TryGetValue(bone, out var t) ? t : null;
        public void Play(string clip, bool loop, float seconds)
        {
            playing = clip == null ? null : new AnimationClip { name = clip };
            looping = loop; length = seconds; started = Time.time;
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new() { loop = looping, normalizedTime = (Time.time - started) / length };
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            if (playing) clips.Add(new() { clip = playing, weight = 1f });
        }
    }

    public class AudioClip : Object
    {
        public float[] Samples { get; private set; }
        public int frequency { get; private set; }
        public float length => Samples.Length / (float)frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, Samples = new float[lengthSamples * channels], frequency = frequency };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, Samples, offsetSamples, Math.Min(data.Length, Samples.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    /// <summary>Keeps what it plays; the host listens through Played and Stopped.</summary>
    public class AudioSource : Behaviour
    {
        public static event Action<AudioSource, AudioClip, float> Played;
        public static event Action<AudioSource> Stopped;
        private float until = float.NegativeInfinity;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => Time.time < until;
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            until = Math.Max(until, Time.time + clip.length);
            Played?.Invoke(this, clip, volumeScale);
        }
        public void Stop()
        {
            if (isPlaying) Stopped?.Invoke(this);
            until = float.NegativeInfinity;
        }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock into) => into.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock from) => (block = from == null ? null : new())?.CopyFrom(from);
        /// <summary>The colour a property shows: the block's override, else the material's.</summary>
        public Color Shown(int property) => block != null && block.HasColor(property) ? block.GetColor(property) : sharedMaterial.GetColor(property);
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public SpriteRenderer() => sharedMaterial = new Material("Sprites-Default");
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public bool flipX { get; set; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float minVertexDistance { get; set; } = 0.1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// This does nothing here because the stub keeps no trail points, while Unity's Clear
        /// removes them.
        /// </summary>
        public void Clear() { }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SpriteMeshType { FullRect }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new(4, 4, TextureFormat.RGBA32, false) { name = "white" };
    }

    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Takes the size from a PNG's header; anything that is not a PNG is refused.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data, bool markNonReadable)
        {
            // Only PNG is accepted here, and only the header's width and height are read. Unity's
            // LoadImage also takes JPG and fills the texture's pixels.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            texture.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            texture.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// Only the texture and its name are kept. The rect, pivot and pixels per unit are ignored,
        /// unlike in Unity.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) =>
            new() { texture = texture, name = texture.name };
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new();
        public static int PropertyToID(string name) => Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> colours = new();
        public Material(string shader) => name = shader;
        public Material(Material source) { name = source.name; mainTexture = source.mainTexture; foreach (var p in source.colours) colours[p.Key] = p.Value; }
        public Texture mainTexture { get; set; }
        /// <summary>
        /// This is true only after SetColor for that id, unlike Unity, where any property the
        /// shader declares counts.
        /// </summary>
        public bool HasProperty(int id) => colours.ContainsKey(id);
        public Color GetColor(int id) => colours.TryGetValue(id, out var c) ? c : default;
        public void SetColor(int id, Color c) => colours[id] = c;
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colours = new();
        public bool isEmpty => colours.Count == 0;
        public bool HasColor(int id) => colours.ContainsKey(id);
        public Color GetColor(int id) => colours.TryGetValue(id, out var c) ? c : default;
        public void SetColor(int id, Color c) => colours[id] = c;
        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colours.Clear();
            if (other != null) foreach (var p in other.colours) colours[p.Key] = p.Value;
        }
    }

    public enum GradientMode { Blend }
    public enum ColorSpace { Linear }

    public struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] colours = { new(Color.white, 0f), new(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new(1f, 0f), new(1f, 1f) };
        public GradientColorKey[] colorKeys => (GradientColorKey[])colours.Clone();
        public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])alphas.Clone();
        public GradientMode mode { get; set; }
        public ColorSpace colorSpace { get; set; }
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colours = (GradientColorKey[])c.Clone(); alphas = (GradientAlphaKey[])a.Clone(); }
    }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    /// <summary>Particles are kept as their birth times and lifetimes, so the count falls as they age.</summary>
    public class ParticleSystem : Component
    {
        private readonly List<(float Born, float Life)> alive = new();
        private bool playOnAwake = true, emissionOn = true, shapeOn = true, fadeOn;
        private ParticleSystemSimulationSpace space;
        private int max = 1000;
        private float speed = 1f;
        private MinMaxGradient start = new(Color.white), fade = new(Color.white);

        public struct MainModule
        {
            internal ParticleSystem s;
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public int maxParticles { get => s.max; set => s.max = value; }
            public float simulationSpeed { get => s.speed; set => s.speed = value; }
            public MinMaxGradient startColor { get => s.start; set => s.start = value; }
        }

        public struct EmissionModule { internal ParticleSystem s; public bool enabled { get => s.emissionOn; set => s.emissionOn = value; } }
        public struct ShapeModule { internal ParticleSystem s; public bool enabled { get => s.shapeOn; set => s.shapeOn = value; } }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.fadeOn; set => s.fadeOn = value; }
            public MinMaxGradient color { get => s.fade; set => s.fade = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; color = c; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Gradient g) => new(g);
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }

        public MainModule main => new() { s = this };
        public EmissionModule emission => new() { s = this };
        public ShapeModule shape => new() { s = this };
        public ColorOverLifetimeModule colorOverLifetime => new() { s = this };
        public int particleCount { get { alive.RemoveAll(p => Time.time - p.Born >= p.Life); return alive.Count; } }
        /// <summary>
        /// Play does nothing in this stub, so particles appear only through Emit. In Unity, Play
        /// starts emission.
        /// </summary>
        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior behaviour)
        {
            if (behaviour == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear(bool withChildren = true) => alive.Clear();
        public void Emit(EmitParams emit, int count)
        {
            for (int i = 0; i < count && particleCount < max; i++) alive.Add((Time.time, emit.startLifetime));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new();
        public AudioMixerGroup[] FindMatchingGroups(string path) => Groups.Where(g => g.name.Contains(path, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}
