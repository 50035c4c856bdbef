// Stand-in for the engine's player loop, time, screen, logging, randomness and scenes; Engine itself is stand-in-only, the host's way to run frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Not part of the engine's API: the host runs the engine through it.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<Object> pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        private static double fixedBacklog;
        internal static int sceneHandle = 1;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static IEnumerable<GameObject> Live() => objects.ToArray().Where(go => !go.destroyed && go.activeInHierarchy);

        private static MonoBehaviour[] Running() =>
            Live().SelectMany(go => go.components.OfType<MonoBehaviour>()).Where(b => b.live && !b.destroyed).ToArray();

        /// <summary>
        /// The message method of that name and parameters on the class or its bases, cached per
        /// class and name.
        /// </summary>
        private static MethodInfo Find(Type target, string message, Type[] parameters)
        {
            var key = (target, message);
            if (!messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = target; method == null && type != null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, parameters, null);
                messages[key] = method;
            }
            return method;
        }

        /// <summary>
        /// Calls a message by name, private or public, on the behaviour's class or its bases. An
        /// exception is logged and the frame goes on, as in the engine.
        /// </summary>
        internal static void Send(Behaviour target, string message, params object[] args)
        {
            MethodInfo method = Find(target.GetType(), message, args.Select(a => a.GetType()).ToArray());
            if (method == null) return;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static bool Handles(Behaviour target, string message) =>
            Find(target.GetType(), message, Type.EmptyTypes) != null;

        internal static void Added(Component component)
        {
            if (component is Collider collider) Physics.colliders.Add(collider);
            if (component is Rigidbody body) Physics.bodies.Add(body);
            if (component is Behaviour behaviour) Refresh(behaviour);
        }

        /// <summary>
        /// Awake runs on the first activation, OnEnable and OnDisable on each change of
        /// isActiveAndEnabled.
        /// </summary>
        internal static void Refresh(Behaviour b)
        {
            if (b.destroyed || !b.gameObject.activeInHierarchy)
            {
                if (b.live) { b.live = false; Send(b, "OnDisable"); }
                return;
            }
            if (!b.awoken) { b.awoken = true; Send(b, "Awake"); }
            if (b.enabled && !b.live && !b.destroyed) { b.live = true; Send(b, "OnEnable"); }
            else if (!b.enabled && b.live) { b.live = false; Send(b, "OnDisable"); }
        }

        internal static void Refresh(GameObject root)
        {
            foreach (GameObject go in root.Subtree().ToArray())
                foreach (Behaviour b in go.components.OfType<Behaviour>().ToArray())
                    Refresh(b);
        }

        internal static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed && !pending.Contains(obj)) pending.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (GameObject part in go.Subtree().Reverse().ToArray())
                {
                    foreach (Component c in part.components.ToArray()) DestroyNow(c);
                    part.destroyed = true;
                    objects.Remove(part);
                }
                go.transform.parent?.children.Remove(go.transform);
                return;
            }
            if (obj is Behaviour b)
            {
                if (b.live) { b.live = false; Send(b, "OnDisable"); }
                if (b.awoken) Send(b, "OnDestroy");
            }
            obj.destroyed = true;
            if (obj is Component component && !(obj is Transform)) component.gameObject.components.Remove(component);
            if (obj is Collider collider) Physics.colliders.Remove(collider);
            if (obj is Rigidbody body) Physics.bodies.Remove(body);
        }

        private static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                Object next = pending[0];
                pending.RemoveAt(0);
                DestroyNow(next);
            }
        }

        /// <summary>
        /// One frame: time, the fixed steps due (FixedUpdate, then the physics step), Update, OnGUI
        /// for each event, the end-of-frame destroys, and then this frame's input edges are cleared.
        /// </summary>
        public static void RunFrame(float seconds = 0.02f)
        {
            Time.Advance(seconds);
            fixedBacklog += Time.deltaTime;
            while (fixedBacklog >= Time.fixedDeltaTime * 0.999)
            {
                fixedBacklog -= Time.fixedDeltaTime;
                foreach (MonoBehaviour b in Running()) { Start(b); if (b.live) Send(b, "FixedUpdate"); }
                Physics.Step(Time.fixedDeltaTime);
            }
            foreach (MonoBehaviour b in Running()) { Start(b); if (b.live) Send(b, "Update"); }
            GUI.RunEvents(Running().Where(b => Handles(b, "OnGUI")).ToArray());
            FlushDestroys();
            Input.EndFrame();
        }

        private static void Start(MonoBehaviour b)
        {
            if (b.started) return;
            b.started = true;
            Send(b, "Start");
        }

        /// <summary>
        /// Loads a new scene: every object not kept with DontDestroyOnLoad goes, and the active
        /// scene gets a new handle.
        /// </summary>
        public static void LoadScene()
        {
            foreach (GameObject go in objects.Where(o => o.transform.parent is null && !o.keepOnLoad).ToArray())
                DestroyNow(go);
            FlushDestroys();
            sceneHandle++;
        }

        /// <summary>
        /// Quits the player: every object goes, kept ones too, and time, input and the screen start
        /// over, so a host can start a fresh session in the same process.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.Where(o => o.transform.parent is null).ToArray())
                DestroyNow(go);
            FlushDestroys();
            objects.Clear();
            sceneHandle++;
            fixedBacklog = 0;
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Screen.width = 1920;
            Screen.height = 1080;
            EventSystem.current = null;
        }
    }

    public static class Time
    {
        private static double scaled, unscaled;
        public static float time => (float)scaled;
        public static float unscaledTime => (float)unscaled;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaled += seconds;
            scaled += deltaTime;
        }

        internal static void Reset()
        {
            scaled = unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random(20261215);
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max > min ? source.Next(min, max) : min;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { handle = Engine.sceneHandle };
    }
}
