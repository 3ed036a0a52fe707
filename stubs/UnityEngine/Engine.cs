// Stand-in for the rest of UnityEngine that the plug-in calls: Time, Debug, Resources, JsonUtility,
// a small Physics over axis-aligned box colliders, Rigidbody, textures and sprites held as pixel
// arrays, Animator, audio. No rendering, no sound output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// This stays at 0.02 seconds and is never measured. In Unity, deltaTime is the length of
        /// the last frame.
        /// </summary>
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
    }

    public static class Debug
    {
        private static void Write(string level, object message) => Console.WriteLine($"[{level}] {message}");
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        /// <summary>Stand-in only: the host game's asset bundle registers what Load finds.</summary>
        public static void Add(string path, Object asset) => Assets[path] = asset;
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object o) ? o as T : null;
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => Load<T>(path) ?? (T)(Assets[path] = new T { name = path });
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Assets.Values.OfType<T>().Concat(GameObject.Live.SelectMany(g => g.Components).OfType<T>())
                .Concat(GameObject.Live.OfType<T>()).Distinct().ToArray();
    }

    public static class JsonUtility
    {
        /// <summary>
        /// With IncludeFields, System.Text.Json writes public fields and also public properties,
        /// and skips private fields. Unity's JsonUtility writes public fields and SerializeField
        /// private fields, but never properties.
        /// </summary>
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Plain);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    /// <summary>An axis-aligned box around its transform's position, offset by center.</summary>
    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public Bounds bounds => new Bounds(transform.position + center, size);
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    public class Collision
    {
        public Collider collider;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private static readonly HashSet<(int, int)> Ignored = new HashSet<(int, int)>();

        private static IEnumerable<Collider> Colliders(QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (q == QueryTriggerInteraction.Collide || !c.isTrigger));

        /// <summary>
        /// The layer mask is ignored and every collider counts as its box bounds. Unity skips
        /// colliders on layers outside the mask.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            foreach (Collider c in Colliders(queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                // As in the engine, a ray that starts inside a collider does not hit it.
                if (b.Contains(origin)) continue;
                float tMin = 0f, tMax = best;
                int axis = -1;
                bool hit = true;
                for (int i = 0; i < 3 && hit; i++)
                {
                    float o = i == 0 ? origin.x : i == 1 ? origin.y : origin.z, v = i == 0 ? d.x : i == 1 ? d.y : d.z;
                    float lo = i == 0 ? b.min.x : i == 1 ? b.min.y : b.min.z, hi = i == 0 ? b.max.x : i == 1 ? b.max.y : b.max.z;
                    if (Mathf.Abs(v) < 1e-8f) { hit = o >= lo && o <= hi; continue; }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tMin) { tMin = t1; axis = i; }
                    tMax = Mathf.Min(tMax, t2);
                    hit = tMin <= tMax;
                }
                if (!hit || tMin >= best) continue;
                best = tMin;
                Vector3 n = axis == 0 ? new Vector3(-Math.Sign(d.x), 0, 0) : axis == 1 ? new Vector3(0, -Math.Sign(d.y), 0) : axis == 2 ? new Vector3(0, 0, -Math.Sign(d.z)) : -d;
                hitInfo = new RaycastHit { point = origin + d * tMin, normal = n, distance = tMin, collider = c };
            }
            return hitInfo.collider != null;
        }

        /// <summary>
        /// Each box is tested against nine evenly spaced spheres along the segment, and the layer
        /// mask is ignored. Unity tests the exact capsule. For example, start (0,0,0) and end
        /// (0,8,0) gives sample points at y = 0, 1, …, 8.
        /// </summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            foreach (Collider c in Colliders(queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                for (int i = 0; i <= 8; i++)
                {
                    Vector3 p = Vector3.Lerp(start, end, i / 8f);
                    if ((b.ClosestPoint(p) - p).sqrMagnitude <= radius * radius) return true;
                }
            }
            return false;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Colliders(queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) results[count++] = c;
            }
            return count;
        }

        /// <summary>
        /// The pair is only recorded, and no code here reads it, because this stub has no contacts
        /// between bodies. In Unity, the two colliders stop colliding.
        /// </summary>
        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            var key = (Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID()));
            if (ignore) Ignored.Add(key); else Ignored.Remove(key);
        }
    }

    /// <summary>Integrates its velocity into its transform each FixedUpdate unless kinematic.</summary>
    public class Rigidbody : MonoBehaviour
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        private Vector3 velocity;
        /// <summary>Stand-in only: a ragdoll part joined to this body moves, and takes forces, as the body.</summary>
        internal Rigidbody jointedTo;
        public Vector3 linearVelocity
        {
            get => jointedTo != null ? jointedTo.linearVelocity : velocity;
            set { if (jointedTo != null) jointedTo.linearVelocity = value; else velocity = value; }
        }
        /// <summary>
        /// Nothing integrates this value, so the body never turns. Unity rotates the body by it at
        /// each physics step.
        /// </summary>
        public Vector3 angularVelocity;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (jointedTo != null) { jointedTo.AddForce(force, mode); return; }
            if (isKinematic) return;
            linearVelocity += mode switch
            {
                ForceMode.Impulse => force / mass,
                ForceMode.VelocityChange => force,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force * Time.fixedDeltaTime / mass,
            };
        }
        private void FixedUpdate()
        {
            if (isKinematic || jointedTo != null) return;
            if (useGravity) linearVelocity += gravity * Time.fixedDeltaTime;
            transform.position += linearVelocity * Time.fixedDeltaTime;
        }
        private static Vector3 gravity => Physics.gravity;
    }

    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        internal Color[] Pixels;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = Enumerable.Repeat(Color.white, width * height).ToArray();
        }
        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) => Pixels = (Color[])colors.Clone();
        public void Apply() { }
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture, Unity reads from the screen. This stub leaves the
            // texture unchanged.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[(destY + y) * width + destX + x] = from.Pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private RenderTexture(int w, int h) { width = w; height = h; Pixels = new Color[w * h]; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => temp.destroyed = true;
    }

    public static class Graphics
    {
        /// <summary>
        /// Pixels are copied in index order with no scaling, so differing sizes misalign rows or
        /// cut the image short. Unity's Blit stretches the source over the whole target.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.Pixels, dest.Pixels, Math.Min(source.Pixels.Length, dest.Pixels.Length));
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name };
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public float normalizedTime;
    }

    /// <summary>Keeps the current state; plays nothing.</summary>
    public class Animator : Behaviour
    {
        public AnimatorControllerParameter[] parameters = Array.Empty<AnimatorControllerParameter>();
        private int currentHash = StringToHash("Idle");
        private float stateStart;

        public static int StringToHash(string name) => name.Aggregate(17, (h, c) => h * 31 + c);
        /// <summary>
        /// This gives seconds since the state began. Unity gives the fraction of the clip played,
        /// where 1 means one full play.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { fullPathHash = currentHash, normalizedTime = Time.time - stateStart };
        public void CrossFade(string stateName, float normalizedTransitionDuration)
        {
            currentHash = StringToHash(stateName);
            stateStart = Time.time;
        }
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset)
        {
            currentHash = stateHashName;
            stateStart = Time.time - normalizedTimeOffset;
        }
        /// <summary>
        /// Both do nothing in this stub. In Unity, they set or clear a trigger parameter that can
        /// start a transition.
        /// </summary>
        public void SetTrigger(string name) { }
        public void ResetTrigger(string name) { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        /// <summary>Stand-in only: a clip with a name and a length.</summary>
        public static AudioClip Create(string name, float length) => new AudioClip { name = name, length = length };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float spatialBlend;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public void Play() { }
    }

    public class CanvasRenderer : Component { }
    public class Font : Object { }
}
