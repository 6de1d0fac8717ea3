// Stand-in for the Unity engine (UnityEngine.dll and its modules), which no registry serves.
// It holds only what the plugin, the example and the tests call: objects and components, a frame
// loop with coroutines, scenes, materials and textures, and the WAV loading of UnityWebRequest.
// Nothing is drawn or played: sounds and animations are printed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Copies a GameObject: a new object of the same name with "(Clone)", the same active
        /// state and new components of the same types, under the given parent.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject;
            GameObject copy = new GameObject(source.name + "(Clone)");
            copy.transform.parent = parent;
            copy.SetActive(source.activeSelf);
            // Only the object itself is copied: each component is added new, with default field
            // values and its Awake run, and children are not copied, while Unity's Instantiate
            // clones the whole hierarchy with its serialized values. Only a GameObject can be
            // copied here; Unity also accepts a component and copies its object.
            foreach (Component c in source.components.Where(c => !(c is Transform)))
                copy.AddComponent(c.GetType());
            return copy as T;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // No root check is made: Unity's DontDestroyOnLoad works only on root objects or
            // components on them, while this stub moves any object it is given to the kept list.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            SceneManager.MoveToDontDestroyOnLoad(go);
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
            SceneManager.AddToActiveScene(this);
        }

        public void SetActive(bool value)
        {
            // Only the flag changes; unlike Unity, no OnEnable or OnDisable is called.
            active = value;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Like Unity, calls the new behaviour's Awake at once.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            // Only Awake is called, and even on an inactive object, while Unity defers Awake until
            // the object is active and also calls OnEnable; the frame loop here never calls Start
            // either.
            if (c is MonoBehaviour mb) mb.Invoke("Awake");
            return c;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            if (!includeInactive && !activeInHierarchy) return found.ToArray();
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override void DestroyNow()
        {
            base.DestroyNow();
            foreach (Component c in components) c.DestroyNow();
            foreach (Transform child in transform.children.ToList()) child.gameObject.DestroyNow();
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// A plain stored value: moving a parent does not move its children, unlike Unity, where
        /// position is world space derived from the hierarchy.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal void Invoke(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, null);
        }

        /// <summary>
        /// Runs the routine to its first yield at once; the frame loop resumes it.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = this, routine = routine };
            c.Step();
            if (!c.done) PlayerLoop.coroutines.Add(c);
            return c;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        private object waitingOn;
        private int yieldFrame;
        private float yieldTime;

        internal bool Ready()
        {
            if (PlayerLoop.frameCount <= yieldFrame) return false;
            switch (waitingOn)
            {
                case WaitForSeconds w: return Time.time >= yieldTime + w.seconds;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Step()
        {
            done = !routine.MoveNext();
            waitingOn = done ? null : routine.Current;
            yieldFrame = PlayerLoop.frameCount;
            yieldTime = Time.time;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>
    /// The engine's frame loop, run by the host: each frame advances the clock, calls Update on
    /// the enabled behaviours of active objects, resumes coroutines, then calls LateUpdate.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frameCount;
        private static double clock;

        public static void RunFrame(float deltaTime)
        {
            frameCount++;
            clock += deltaTime;
            Time.time = (float)clock;
            Time.deltaTime = deltaTime;
            Input.NextFrame();
            ForEachBehaviour("Update");
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.owner && c.owner.gameObject.activeInHierarchy && !c.done && c.Ready()) c.Step();
            }
            coroutines.RemoveAll(c => c.done || !c.owner);
            ForEachBehaviour("LateUpdate");
        }

        private static void ForEachBehaviour(string method)
        {
            foreach (GameObject go in GameObject.all.ToList())
            {
                foreach (MonoBehaviour mb in go.components.OfType<MonoBehaviour>().ToList())
                {
                    if (mb && mb.enabled && go.activeInHierarchy) mb.Invoke(method);
                }
            }
        }

        internal static void Reset()
        {
            coroutines.Clear();
            frameCount = 0;
            clock = 0;
            Time.time = 0f;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Ends the game: every object is destroyed and the clock, the scenes and the scene
        /// callbacks start afresh, so that a host can start another.
        /// </summary>
        public static void Quit()
        {
            foreach (GameObject go in GameObject.all.ToList()) go.DestroyNow();
            PlayerLoop.Reset();
            SceneManager.Reset();
            RenderSettings.skybox = null;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None,
        /// <summary>
        /// Members count up from None = 0, so their numbers differ from Unity's, where A is 97;
        /// only the names match.
        /// </summary>
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        /// <summary>
        /// The host presses a key; GetKeyDown is true for it during the next frame.
        /// </summary>
        public static void PressKey(KeyCode key)
        {
            pressed.Add(key);
        }

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        internal static void NextFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        // Like Unity, vectors closer than 1e-5 count as equal.
        public static bool operator ==(Vector3 a, Vector3 b) => Distance(a, b) < 1e-5f;

        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;

        public override int GetHashCode() => (x, y, z).GetHashCode();

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// An int from min (included) to max (excluded).
        /// </summary>
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0, 0, 0, 1);

        public static Color white => new Color(1, 1, 1, 1);

        public static Color HSVToRGB(float H, float S, float V)
        {
            float h = (H - (float)Math.Floor(H)) * 6f;
            int sector = (int)h % 6;
            float f = h - (float)Math.Floor(h);
            float p = V * (1 - S), q = V * (1 - S * f), t = V * (1 - S * (1 - f));
            switch (sector)
            {
                case 0: return new Color(V, t, p, 1);
                case 1: return new Color(q, V, p, 1);
                case 2: return new Color(p, V, t, 1);
                case 3: return new Color(p, q, V, 1);
                case 4: return new Color(t, p, V, 1);
                default: return new Color(V, p, q, 1);
            }
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            int Byte(float c) => (int)Math.Round(Math.Clamp(c, 0f, 1f) * 255f);
            return $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        /// <summary>
        /// Takes the size from a PNG's header; other bytes are refused and the texture kept.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Unity also decodes JPG data, which is refused here, and fills in the pixels; this
            // stub reads only the size and drops any pixels set before.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            pixels = null;
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            pixels ??= new Color[width * height];
            pixels[y * width + x] = color;
        }

        /// <summary>
        /// Unity's Apply uploads the pixels to the GPU; with nothing drawn here, it does nothing.
        /// </summary>
        public void Apply() { }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        /// <summary>
        /// True for the properties the host gave the material with SetTexture or SetColor.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);

        public Texture GetTexture(string name) => properties.TryGetValue(name, out object t) ? t as Texture : null;

        public void SetTexture(string name, Texture value)
        {
            properties[name] = value;
        }

        public void SetColor(string name, Color value)
        {
            properties[name] = value;
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => shared.ToArray();
            set => shared = value.ToArray();
        }

        /// <summary>
        /// Like Unity, the first read makes per-renderer copies of the shared materials, in the
        /// same order, and keeps them as this renderer's materials.
        /// </summary>
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = shared.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    instanced = true;
                }
                return shared.ToArray();
            }
            set => shared = value.ToArray();
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; }
        public float startWidth { get; set; }
    }

    public static class RenderSettings
    {
        public static Material skybox { get; set; }
    }

    public class Animator : Behaviour
    {
        public void Play(string stateName, int layer, float normalizedTime)
        {
            Console.WriteLine($"[Animation] {gameObject.name} plays {stateName}");
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// No physics runs: velocity is stored but never moves the object, unlike Unity's
        /// Rigidbody.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public class AudioClip : Object { }

    public enum AudioType
    {
        WAV
    }

    public class AudioSource : Behaviour
    {
        /// <summary>
        /// No sound device here: the clip is printed.
        /// </summary>
        public void PlayOneShot(AudioClip clip)
        {
            Console.WriteLine($"[Sound] {clip.name}");
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also writes public properties, while Unity's JsonUtility writes only
        /// serializable fields, so the JSON can differ from Unity's.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal List<GameObject> objects;

        public GameObject[] GetRootGameObjects() => objects.Where(go => go && go.transform.parent == null).ToArray();
    }

    public static class SceneManager
    {
        private static Scene activeScene = NewScene();
        private static readonly Scene dontDestroyOnLoad = NewScene();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// Loads a scene whose objects the host creates in build. A Single load first destroys the
        /// objects of the loaded scenes, except those kept with DontDestroyOnLoad.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode, Action build)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.all.Where(go => !dontDestroyOnLoad.objects.Contains(go)).ToList()) go.DestroyNow();
            }
            activeScene = NewScene();
            // The build runs and sceneLoaded fires before LoadScene returns, while Unity's
            // LoadScene completes on the next frame.
            build();
            sceneLoaded?.Invoke(activeScene, mode);
        }

        private static Scene NewScene() => new Scene { objects = new List<GameObject>() };

        internal static void AddToActiveScene(GameObject go)
        {
            activeScene.objects.Add(go);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject go)
        {
            activeScene.objects.Remove(go);
            dontDestroyOnLoad.objects.Add(go);
        }

        internal static void Reset()
        {
            sceneLoaded = null;
            dontDestroyOnLoad.objects.Clear();
            activeScene = NewScene();
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        internal string uri;
        internal AudioClip clip;

        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        /// <summary>
        /// Reads the file the URI names; only file URIs holding a RIFF/WAVE file give a clip.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            Uri parsed = new Uri(uri);
            if (!parsed.IsFile || !File.Exists(parsed.LocalPath))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
            }
            else
            {
                byte[] data = File.ReadAllBytes(parsed.LocalPath);
                if (data.Length < 12 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                {
                    result = Result.DataProcessingError;
                    error = "Unsupported file or audio format";
                }
                else
                {
                    clip = new AudioClip { name = Path.GetFileNameWithoutExtension(parsed.LocalPath) };
                    result = Result.Success;
                }
            }
            // The file is read and the result set before SendWebRequest returns, so the operation
            // is already done, while Unity's request runs over later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// audioType is ignored: every file is checked as WAV, while Unity decodes by the type
        /// given.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest { uri = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
