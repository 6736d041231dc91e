// Stand-in for the Unity engine (UnityEngine), which no machine here has and no registry serves.
// Only the members that EvvaRel, its example and its tests call. One scene, nothing is drawn;
// Host.Step runs one frame of the player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        private static bool IsDead(Object obj) => obj is null || obj.m_destroyed;

        // As in Unity, a destroyed object compares equal to null and tests false.
        public static implicit operator bool(Object obj) => !IsDead(obj);
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (IsDead(a) && IsDead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && IsDead(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Engine.Instantiate(original);

        public static void Destroy(Object obj) => Engine.Destroy(obj);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal readonly bool m_asset;

        public int layer;
        public Transform transform { get; }

        /// <summary>A new GameObject is in the scene and active.</summary>
        public GameObject(string name) : this(name, false)
        {
        }

        /// <summary>An asset (a prefab of a bundle or of the game): AddComponent wakes nothing.</summary>
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_asset = asset;
            transform = new Transform();
            Attach(transform);
        }

        internal void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (!m_asset)
                Engine.Wake(component);
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        /// <summary>
        /// includeInactive is ignored and objects have no inactive state, so every object in the
        /// hierarchy counts; Unity skips inactive objects unless asked to include them.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Engine.Hierarchy(this).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: switching it sends no OnEnable or OnDisable, unlike Unity's property;
        /// Host.Step and Camera.main still check it.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Engine.AddTimer(this, methodName, time, repeatRate);

        public void CancelInvoke(string methodName) => Engine.s_timers.RemoveAll(t => t.Behaviour == this && t.Method == methodName);
    }

    /// <summary>Positions are offsets from the parent; rotation is only a forward direction.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }

        public Vector3 position
        {
            // Children are only offset by the parent's position, never rotated or scaled by it as
            // in Unity.
            get => parent != null ? parent.position + localPosition : localPosition;
            set => localPosition = parent != null ? value - parent.position : value;
        }

        /// <summary>
        /// The local position is kept, so the world position moves with the new parent; Unity's
        /// SetParent keeps the world position by default.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>
        /// Only direct children with that exact name are found; Unity's Find also follows paths
        /// such as "a/b".
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (t == other)
                    return true;
            }
            return false;
        }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        private Material[] m_instances;

        /// <summary>The first use makes this renderer its own copy, which from then on is also its sharedMaterial.</summary>
        public Material[] materials
        {
            get
            {
                if (m_instances == null && sharedMaterial != null)
                {
                    // The copy keeps the source's name, while Unity adds " (Instance)" to the name
                    // of a renderer's own material.
                    m_instances = new[] { new Material(sharedMaterial) };
                    sharedMaterial = m_instances[0];
                }
                return m_instances ?? new Material[0];
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        private const string MainTex = "_MainTex";
        private readonly HashSet<string> m_properties;
        private readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private readonly Dictionary<string, Vector2> m_scales = new Dictionary<string, Vector2>();
        private readonly Dictionary<string, Vector2> m_offsets = new Dictionary<string, Vector2>();

        /// <summary>A material whose shader has the given texture properties.</summary>
        public Material(params string[] textureProperties)
        {
            m_properties = new HashSet<string>(textureProperties);
        }

        public Material(Material source)
        {
            name = source.name;
            m_properties = new HashSet<string>(source.m_properties);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_scales = new Dictionary<string, Vector2>(source.m_scales);
            m_offsets = new Dictionary<string, Vector2>(source.m_offsets);
        }

        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }

        public bool HasProperty(string propertyName) => m_properties.Contains(propertyName);
        public Texture GetTexture(string propertyName) => m_textures.TryGetValue(propertyName, out var t) ? t : null;
        public void SetTexture(string propertyName, Texture value) => m_textures[propertyName] = value;
        public Vector2 GetTextureScale(string propertyName) => m_scales.TryGetValue(propertyName, out var v) ? v : Vector2.one;
        public void SetTextureScale(string propertyName, Vector2 value) => m_scales[propertyName] = value;
        public Vector2 GetTextureOffset(string propertyName) => m_offsets.TryGetValue(propertyName, out var v) ? v : Vector2.zero;
        public void SetTextureOffset(string propertyName, Vector2 value) => m_offsets[propertyName] = value;
    }

    public class Texture : Object
    {
        public int width;
        public int height;
    }

    /// <summary>Blank: it has a size and no pixels.</summary>
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// rect, pivot and pixelsPerUnit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F3}, {1:F3})", x, y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 1E-05f ? this * (1f / magnitude) : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public enum KeyCode
    {
        None, Escape, R, Equals, Minus, KeypadPlus, KeypadMinus, UpArrow, DownArrow, RightArrow, LeftArrow,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftControl, RightControl
    }

    public static class Input
    {
        // Each held key with the frame it went down in.
        internal static readonly Dictionary<KeyCode, int> s_held = new Dictionary<KeyCode, int>();

        public static bool GetKey(KeyCode key) => s_held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => s_held.TryGetValue(key, out int frame) && frame == Time.frameCount;
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>What the host program does for the engine: its keyboard and its player loop.</summary>
    public static class Host
    {
        /// <summary>A key pressed now goes down in the next frame.</summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (!held)
                Input.s_held.Remove(key);
            else if (!Input.s_held.ContainsKey(key))
                Input.s_held[key] = Time.frameCount + 1;
        }

        /// <summary>One frame: Update of every enabled behaviour, then the Invoke timers that fall due.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            // Only Update is sent each frame: no Start before a behaviour's first Update, and no
            // FixedUpdate or LateUpdate, unlike Unity.
            foreach (var behaviour in Engine.s_live.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour && behaviour.enabled)
                    Engine.Send(behaviour, "Update");
            }

            foreach (var timer in Engine.s_timers.Where(t => t.Due <= Time.time).ToList())
            {
                if (!Engine.s_timers.Contains(timer))
                    continue;
                if (timer.Repeat > 0f)
                    timer.Due += timer.Repeat;
                else
                    Engine.s_timers.Remove(timer);
                Engine.Send(timer.Behaviour, timer.Method);
            }
        }
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The first enabled camera made counts, whatever its tag; Unity takes the enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Engine.s_live.OfType<Camera>().FirstOrDefault(c => c && c.enabled);
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
        public Transform transform => collider != null ? collider.transform : null;
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal, Ignore, Collide
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
    }

    /// <summary>An axis-aligned box around the transform's position.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    public static class Physics
    {
        /// <summary>Every layer but layer 2, Ignore Raycast.</summary>
        public const int DefaultRaycastLayers = ~(1 << 2);

        /// <summary>The nearest box within range whose layer is in the mask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            bool found = false;
            foreach (var box in Engine.s_live.OfType<BoxCollider>())
            {
                if (!box || !box.enabled || (layerMask & (1 << box.gameObject.layer)) == 0)
                    continue;
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore)
                    continue;

                Vector3 centre = box.transform.position + box.center;
                // Because near starts at 0, a ray that starts inside a box hits it at distance 0;
                // Unity's raycast does not report colliders that the ray starts inside.
                float near = 0f, far = maxDistance;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    float min = centre[axis] - box.size[axis] / 2f, max = centre[axis] + box.size[axis] / 2f;
                    float o = ray.origin[axis], d = ray.direction[axis];
                    if (Math.Abs(d) < 1E-08f)
                    {
                        missed = o < min || o > max;
                        continue;
                    }
                    float t1 = (min - o) / d, t2 = (max - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    missed = near > far;
                }
                if (missed || (found && near >= hitInfo.distance))
                    continue;

                hitInfo = new RaycastHit { collider = box, distance = near };
                found = true;
            }
            return found;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class AudioSource : Behaviour
    {
        public Audio.AudioMixerGroup outputAudioMixerGroup;
    }

    /// <summary>
    /// Reads the placeholder bundle (the art is missing), one object a line:
    /// <c>texture PATH WIDTH HEIGHT</c> (blank), <c>prefab NAME COMPONENT...</c> and
    /// <c>child NAME COMPONENT...</c> (a child of the last prefab). Components are found by type
    /// name in the loaded assemblies; each renderer gets a material with <c>_MainTex</c>.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly List<KeyValuePair<string, Object>> m_assets = new List<KeyValuePair<string, Object>>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            GameObject prefab = null;
            using var reader = new StreamReader(stream);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#"))
                    continue;

                if (words[0] == "texture")
                {
                    var texture = new Texture2D(int.Parse(words[2]), int.Parse(words[3])) { name = Path.GetFileNameWithoutExtension(words[1]) };
                    bundle.m_assets.Add(new KeyValuePair<string, Object>(words[1], texture));
                    continue;
                }

                var gameObject = new GameObject(words[1], true);
                if (words[0] == "child")
                    gameObject.transform.SetParent(prefab.transform);
                else
                    bundle.m_assets.Add(new KeyValuePair<string, Object>(words[1], prefab = gameObject));

                foreach (string typeName in words.Skip(2))
                {
                    Type type = AppDomain.CurrentDomain.GetAssemblies()
                        .SelectMany(TypesOf)
                        .First(t => t.Name == typeName && typeof(Component).IsAssignableFrom(t));
                    if (gameObject.AddComponent(type) is Renderer renderer)
                        renderer.sharedMaterial = new Material("_MainTex") { name = words[1] };
                }
            }
            return bundle;
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        public T LoadAsset<T>(string name) where T : Object
            => m_assets.Where(a => a.Value is T && string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase))
                .Select(a => (T)a.Value).FirstOrDefault();

        public T[] LoadAllAssets<T>() where T : Object => m_assets.Select(a => a.Value).OfType<T>().ToArray();
    }

    /// <summary>The scene: live components, Invoke timers, Unity's messages sent by name.</summary>
    internal static class Engine
    {
        internal sealed class Timer
        {
            public MonoBehaviour Behaviour;
            public string Method;
            public float Due;
            public float Repeat;
        }

        internal static readonly List<Component> s_live = new List<Component>();
        internal static readonly List<Timer> s_timers = new List<Timer>();

        internal static void AddTimer(MonoBehaviour behaviour, string method, float time, float repeat)
            => s_timers.Add(new Timer { Behaviour = behaviour, Method = method, Due = Time.time + time, Repeat = repeat });

        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
            => new[] { root }.Concat(root.transform.m_children.ToList().SelectMany(c => Hierarchy(c.gameObject)));

        /// <summary>Calls the message method of that name, of any visibility, if the type has one.</summary>
        internal static void Send(Component component, string message)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError(e.InnerException);
                }
                return;
            }
        }

        internal static void Wake(Component component)
        {
            s_live.Add(component);
            Send(component, "Awake");
            Send(component, "OnEnable");
        }

        /// <summary>
        /// Copies the hierarchy into the scene: new components of the same types, public fields
        /// copied with references into the original pointed at their copies, then woken.
        /// </summary>
        internal static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject root = Copy(source, null, copies);
            root.name = source.name + "(Clone)";

            foreach (var pair in copies.Where(p => p.Key is Component && !(p.Key is Transform)).ToList())
            {
                for (Type type = pair.Key.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    {
                        // Every public writable field is copied, where Unity copies serialized
                        // fields only. Private serialized fields therefore keep whatever the
                        // constructor gives them, and public fields of types Unity would not
                        // serialize end up shared with the original.
                        if (!field.IsInitOnly)
                            field.SetValue(pair.Value, Remap(field.GetValue(pair.Key), copies));
                    }
                }
            }

            foreach (var component in Hierarchy(root).SelectMany(g => g.m_components.Where(c => !(c is Transform))).ToList())
                Wake(component);

            return original is GameObject ? (T)(Object)root : (T)copies[original];
        }

        private static GameObject Copy(GameObject source, Transform parent, Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.transform.SetParent(parent);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.forward = source.transform.forward;
            copies[source] = copy;
            copies[source.transform] = copy.transform;

            foreach (var component in source.m_components.Where(c => !(c is Transform)))
            {
                var created = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(created);
                copies[component] = created;
            }

            foreach (var child in source.transform.m_children)
                Copy(child.gameObject, copy.transform, copies);
            return copy;
        }

        private static object Remap(object value, Dictionary<Object, Object> copies)
        {
            if (value is Object obj)
                return copies.TryGetValue(obj, out var copy) ? copy : obj;
            if (value is Array array)
            {
                var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(Remap(array.GetValue(i), copies), i);
                return result;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var result = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list)
                    result.Add(Remap(item, copies));
                return result;
            }
            return value;
        }

        /// <summary>
        /// Destruction takes effect at once, with OnDisable and OnDestroy sent during the call;
        /// Unity destroys objects at the end of the frame.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                foreach (var g in Hierarchy(gameObject).ToList())
                {
                    foreach (var component in g.m_components.ToList())
                        Destroy(component);
                    g.m_destroyed = true;
                }
                gameObject.transform.SetParent(null);
                return;
            }

            if (obj is Component component2 && s_live.Remove(component2))
            {
                Send(component2, "OnDisable");
                Send(component2, "OnDestroy");
                s_timers.RemoveAll(t => t.Behaviour == component2);
            }
            if (obj != null)
                obj.m_destroyed = true;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> m_groups = new List<AudioMixerGroup>();

        /// <summary>A mixer with a group for each path, such as "Master/SFX".</summary>
        public AudioMixer(string name, params string[] groupPaths)
        {
            this.name = name;
            foreach (string path in groupPaths)
                m_groups.Add(new AudioMixerGroup { name = path.Split('/').Last(), m_path = path });
        }

        /// <summary>The groups whose path holds the given part.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath)
            => m_groups.Where(g => g.m_path.IndexOf(subPath, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        internal string m_path;
    }
}
