// Stand-in for the Unity engine's core (UnityEngine): objects, game objects, components, MonoBehaviour
// with its messages and coroutines, game time, and a frame step that the host part calls. Not Unity:
// only what Poltergeist Plus and its host part call, doing the plain work they rely on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // == compares destroyed objects with null, Equals stays by reference
namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        private static bool Gone(Object o) => o is null || o.destroyed;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal virtual void Kill() => destroyed = true;

        /// <summary>
        /// The object is marked destroyed at once, so it equals null straight away; Unity delays
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) { if (!Gone(obj)) obj.Kill(); }

        public static void DontDestroyOnLoad(Object target) { } // there is one scene, never unloaded

        /// <summary>Every component of the type on an active game object.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(t);
        }

        /// <summary>
        /// No OnEnable or OnDisable message is sent here, unlike Unity, which sends them to the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; a MonoBehaviour gets Awake at once and Start on its first frame.</summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            // Awake runs here even when the game object is inactive, whereas Unity holds it back
            // until the object first becomes active.
            if (component is MonoBehaviour behaviour) EngineLoop.Add(behaviour);
            return component;
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components) c.destroyed = true;
            transform.SetParent(null);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            // Inactive game objects are searched too; Unity's GetComponentInParent skips them
            // unless told to include inactive ones.
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.GetComponent<T>() is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return Array.Empty<T>();
            return GetComponents<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain stored value that does not move
        /// with the parent as Unity's world position does.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    /// <summary>A running coroutine: a stack of iterators (a yielded iterator runs nested) and what it waits on.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal Func<bool> ready = () => true;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs to the next yield that waits.</summary>
        internal void Resume()
        {
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait:
                        float until = Time.time + wait.seconds;
                        ready = () => Time.time >= until;
                        return;
                    case AsyncOperation op: ready = () => op.isDone; return;
                    case Coroutine other: ready = () => other.done; return;
                    default: ready = () => true; return; // null: the next frame
                }
            }
            done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Resume();
            if (!coroutine.done) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            time += dt;
        }
    }

    /// <summary>
    /// The engine's player loop, driven by the host part: each step advances the time, then runs
    /// Start (once), Update, the coroutines that are ready and LateUpdate, in execution order.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        internal static void Add(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Send(behaviour, "Awake");
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[(type, message)] = method;
            }
            // An exception from a message ends the whole step here, so later behaviours miss that
            // frame; Unity logs it and carries on with the rest.
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
        }

        private static int Order(MonoBehaviour b) => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;

        public static void Step(int frames = 1, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.Advance(deltaTime);
                Behaviours.RemoveAll(b => b.destroyed);
                MonoBehaviour[] live = Behaviours.Where(b => b.isActiveAndEnabled).OrderBy(Order).ToArray();
                foreach (MonoBehaviour b in live.Where(b => !b.started))
                {
                    b.started = true;
                    Send(b, "Start");
                }
                foreach (MonoBehaviour b in live) if (!b.destroyed) Send(b, "Update");
                // Coroutines stop only when their owner is destroyed; Unity also stops them when
                // the owner's game object is deactivated.
                Coroutines.RemoveAll(c => c.owner.destroyed);
                foreach (Coroutine c in Coroutines.ToArray()) if (c.ready()) c.Resume();
                Coroutines.RemoveAll(c => c.done);
                foreach (MonoBehaviour b in live) if (!b.destroyed) Send(b, "LateUpdate");
            }
        }
    }
}
