// Часть заглушки движка Unity (stand-in for the Unity engine): игровой цикл, время, лог, корутины.
// Host — единственный добавленный класс: им пример и тесты строят сцену, жмут клавиши и шагают кадры.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly HashSet<string> tags = new HashSet<string>();
        internal static readonly string[] layers = new string[32];
        static readonly HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool loading;

        static Host()
        {
            Reset();
        }

        /// <summary>Начать заново: пустая сцена, нулевое время, встроенные теги и слои Unity.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.destroyed && go.transform.parent == null)
                    DestroyNow(go);
            }
            objects.Clear();
            pendingDestroy.Clear();
            coroutines.Clear();
            touching.Clear();
            tags.Clear();
            tags.UnionWith(new[] { "Untagged", "Respawn", "Finish", "EditorOnly", "MainCamera", "Player", "GameController" });
            Array.Clear(layers, 0, layers.Length);
            layers[0] = "Default";
            layers[1] = "TransparentFX";
            layers[2] = "Ignore Raycast";
            layers[4] = "Water";
            layers[5] = "UI";
            Shader.globals.Clear();
            Time.time = Time.deltaTime = Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Keyboard.current = new Keyboard();
            Application.isPlaying = false;
            loading = false;
        }

        /// <summary>Тег и слой из настроек проекта (Tags and Layers).</summary>
        public static void AddTag(string tag) => tags.Add(tag);

        public static void SetLayer(int index, string name) => layers[index] = name;

        /// <summary>Сцена строится: Awake и OnEnable ждут до EndScene, как при загрузке сцены.</summary>
        public static void BeginScene() => loading = true;

        public static void EndScene()
        {
            loading = false;
            Application.isPlaying = true;
            foreach (var go in objects.ToArray())
                Activate(go);
        }

        /// <summary>Объект становится ассетом (префабом): не получает сообщений и не виден поиску.</summary>
        public static void MarkPrefab(GameObject go) => go.asset = true;

        public static void Press(Key key) => Keyboard.current[key].Press(Time.frameCount + 1);

        public static void Release(Key key) => Keyboard.current[key].isPressedField = false;

        /// <summary>Один кадр игрового цикла.</summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;

            foreach (var b in Ordered())
            {
                if (!b.started && IsLive(b))
                {
                    b.started = true;
                    Send(b, "Start");
                }
            }
            RunStarted("Update");
            foreach (var co in coroutines.ToArray())
                co.Tick();
            coroutines.RemoveAll(c => c.done);
            RunStarted("LateUpdate");
            foreach (var go in Scene())
            {
                if (go.activeInHierarchy)
                {
                    foreach (var ps in go.GetComponents<ParticleSystem>())
                        ps.Advance(deltaTime);
                }
            }
            // Triggers are checked after LateUpdate, and the frame has no FixedUpdate or physics
            // step; Unity sends trigger messages from its physics step, before Update.
            UpdateTriggers();
            while (pendingDestroy.Count > 0)
            {
                var list = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in list)
                    DestroyNow(o);
            }
        }

        static void RunStarted(string message)
        {
            foreach (var b in Ordered())
            {
                if (b.started && IsLive(b))
                    Send(b, message);
            }
        }

        static bool IsLive(MonoBehaviour b) => !b.destroyed && b.enabledCalled && b.isActiveAndEnabled;

        static List<MonoBehaviour> Ordered()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in Scene())
            {
                if (!go.activeInHierarchy)
                    continue;
                foreach (var c in go.components)
                {
                    if (c is MonoBehaviour b && IsLive(b))
                        list.Add(b);
                }
            }
            return list.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
        }

        internal static List<GameObject> Scene() => objects.Where(go => go.InScene).ToList();

        internal static void Activate(GameObject root)
        {
            if (loading || !root.InScene)
                return;
            // Как в Unity: встроенные компоненты всей иерархии оживают раньше, чем скрипты получают Awake.
            var all = root.GetComponentsInChildren<Component>();
            foreach (var c in all.Where(c => !(c is MonoBehaviour)).Concat(all))
            {
                if (!c.awoken)
                    Awaken(c);
            }
        }

        internal static void AwakeAdded(Component c)
        {
            if (!loading && c.gameObject.InScene && c.gameObject.activeInHierarchy)
                Awaken(c);
        }

        static void Awaken(Component c)
        {
            c.awoken = true;
            c.OnEngineAwake();
            if (!(c is MonoBehaviour b))
                return;
            Send(b, "Awake");
            if (!b.destroyed && b.isActiveAndEnabled && !b.enabledCalled)
            {
                b.enabledCalled = true;
                Send(b, "OnEnable");
            }
        }

        internal static HashSet<MonoBehaviour> LiveBehaviours(GameObject go)
        {
            return new HashSet<MonoBehaviour>(go.GetComponentsInChildren<MonoBehaviour>().Where(b => b.enabled && b.enabledCalled));
        }

        // После SetActive или enabled: OnEnable тем, кто ожил, OnDisable тем, кто выключился.
        internal static void ApplyActivity(GameObject go, HashSet<MonoBehaviour> before)
        {
            if (loading || !go.InScene)
                return;
            Activate(go);
            var now = new HashSet<MonoBehaviour>(go.GetComponentsInChildren<MonoBehaviour>().Where(b => b.enabled && b.awoken));
            foreach (var b in before)
            {
                if (!now.Contains(b) && b.enabledCalled)
                {
                    b.enabledCalled = false;
                    Send(b, "OnDisable");
                }
            }
            foreach (var b in now)
            {
                if (!b.enabledCalled)
                {
                    b.enabledCalled = true;
                    Send(b, "OnEnable");
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed)
                return;
            if (obj is GameObject go)
            {
                foreach (var c in go.GetComponentsInChildren<Component>(true).Reverse())
                    DestroyNow(c);
                foreach (var t in go.GetComponentsInChildren<Transform>(true))
                {
                    t.destroyed = true;
                    t.gameObject.destroyed = true;
                }
                go.transform.SetParent(null, false);
                objects.RemoveAll(o => o.destroyed);
                return;
            }
            if (obj is Transform)
                return;
            if (obj is MonoBehaviour b)
            {
                if (b.enabledCalled)
                {
                    b.enabledCalled = false;
                    Send(b, "OnDisable");
                }
                if (b.awoken)
                    Send(b, "OnDestroy");
            }
            obj.destroyed = true;
            if (obj is Component comp)
                comp.gameObject.components.Remove(comp);
        }

        internal static void Send(MonoBehaviour target, string message, params object[] args)
        {
            var key = (target.GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = target.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                }
                messages[key] = method;
            }
            if (method == null || target.destroyed)
                return;
            try
            {
                // The return value is dropped, so a Start declared as IEnumerator does not run as
                // a coroutine as it would in Unity; thrown exceptions are logged as Error, since
                // LogType here has no Exception.
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        // Триггеры: сообщения по пересечению границ коллайдеров.
        static void UpdateTriggers()
        {
            var colliders = new List<Collider>();
            foreach (var go in Scene())
            {
                if (go.activeInHierarchy)
                    colliders.AddRange(go.GetComponents<Collider>().Where(c => c.enabled));
            }
            var now = new HashSet<(Collider, Collider)>();
            foreach (var trigger in colliders.Where(c => c.isTrigger))
            {
                var a = trigger.bounds;
                foreach (var other in colliders)
                {
                    if (other.gameObject == trigger.gameObject || (other.isTrigger && now.Contains((other, trigger))))
                        continue;
                    var b = other.bounds;
                    // Overlap is tested on axis-aligned bounds, not collider shapes, and no
                    // Rigidbody is needed; in Unity a trigger pair reports only when one side has
                    // a Rigidbody.
                    if (a.min.x <= b.max.x && b.min.x <= a.max.x && a.min.y <= b.max.y && b.min.y <= a.max.y && a.min.z <= b.max.z && b.min.z <= a.max.z)
                        now.Add((trigger, other));
                }
            }
            foreach (var pair in now.Where(p => !touching.Contains(p) && !touching.Contains((p.Item2, p.Item1))).ToList())
                SendPair(pair, "OnTriggerEnter");
            foreach (var pair in touching.Where(p => !now.Contains(p) && !p.Item1.destroyed && !p.Item2.destroyed).ToList())
            {
                if (colliders.Contains(pair.Item1) && colliders.Contains(pair.Item2))
                    SendPair(pair, "OnTriggerExit");
            }
            touching.Clear();
            touching.UnionWith(now);
        }

        static void SendPair((Collider, Collider) pair, string message)
        {
            // Messages reach only scripts on the two colliders' own objects; Unity also sends them
            // to the object holding the attached Rigidbody.
            foreach (var b in pair.Item1.GetComponents<MonoBehaviour>())
                Send(b, message, pair.Item2);
            foreach (var b in pair.Item2.GetComponents<MonoBehaviour>())
                Send(b, message, pair.Item1);
        }
    }

    /// <summary>
    /// There is no timeScale, fixedDeltaTime or maximumDeltaTime here: time grows by exactly each
    /// Step's argument, so deltaTime and unscaledDeltaTime are always equal.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }

        public static event Action quitting;

        public static event LogCallback logMessageReceived;

        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static void Quit()
        {
            isPlaying = false;
            // This only clears isPlaying and raises quitting; the process keeps running where a
            // Unity player would exit, so the caller must stop its own loop.
            quitting?.Invoke();
        }

        /// <summary>
        /// The stack trace is always empty here, while Unity passes one with errors.
        /// </summary>
        internal static void Log(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    /// <summary>
    /// Unity's LogType also has Assert = 1 and Exception = 4.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3 }

    public static class Debug
    {
        /// <summary>
        /// The context argument is ignored; in Unity it selects the object in the Editor when the
        /// message is clicked.
        /// </summary>
        public static void Log(object message, Object context = null) => Write(message, LogType.Log);

        public static void LogWarning(object message, Object context = null) => Write(message, LogType.Warning);

        public static void LogError(object message, Object context = null) => Write(message, LogType.Error);

        static void Write(object message, LogType type)
        {
            var text = message?.ToString() ?? "Null";
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Log(text, type);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time) => seconds = time;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool done;
        float resumeAt;
        int lastFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Tick()
        {
            if (owner.destroyed || !owner.gameObject.activeInHierarchy)
                done = true;
            if (done || lastFrame == Time.frameCount || Time.time < resumeAt)
                return;
            Step();
        }

        // Идёт до следующего yield; вложенный IEnumerator выполняется до конца первым.
        internal void Step()
        {
            lastFrame = Time.frameCount;
            while (!done)
            {
                if (stack.Count == 0)
                {
                    done = true;
                    return;
                }
                var top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                // Any other yielded value, a Coroutine included, waits one frame, whereas Unity
                // waits for a yielded Coroutine to finish; WaitForSecondsRealtime counts game time
                // here.
                resumeAt = current is WaitForSeconds w ? Time.time + w.seconds
                    : current is WaitForSecondsRealtime r ? Time.time + r.seconds
                    : float.MinValue;
                return;
            }
        }
    }
}
