// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, MonoBehaviour, Time, Input) and its player loop. Plain: no scenes, no rendering;
// one host-side Frame call advances time and runs Update, repeating invokes and LateUpdate.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) =>
            !Alive(a) ? !Alive(b) : Alive(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        private static readonly List<Object> pending = new List<Object>();

        // As in Unity, the object goes at the end of the current frame.
        public static void Destroy(Object o)
        {
            if (Alive(o) && !pending.Contains(o)) pending.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.Kill();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        /// <summary>
        /// Objects on inactive GameObjects are returned too, unlike Unity, whose FindObjectsOfType
        /// skips inactive objects by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            typeof(T) == typeof(GameObject) ? GameObject.all.Cast<T>().ToArray()
                : GameObject.all.SelectMany(g => g.Components).OfType<T>().Where(c => !c.destroyed).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        internal static void FlushDestroyed()
        {
            var now = pending.ToList();
            pending.Clear();
            foreach (var o in now) DestroyImmediate(o);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public GameObject gameObject => this;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            all.Add(this);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        // Components added while inactive wake when the object turns active, as in Unity.
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Deactivating calls no OnDisable and activating calls no OnEnable in this stub,
            // unlike Unity, which sends both messages.
            if (activeInHierarchy) Wake();
        }

        private void Wake()
        {
            foreach (var mb in components.OfType<MonoBehaviour>().ToList()) if (!mb.awoken) mb.Awaken();
            foreach (Transform child in transform.children.ToList()) if (child.gameObject.activeSelf) child.gameObject.Wake();
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
        }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            // Unity calls Awake as the component is added to an active object.
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Awaken();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T[] GetComponents<T>() => components.Where(c => c is T && !c.destroyed).Cast<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            // Inactive children are searched as well, unlike Unity's default
            // GetComponentInChildren, which skips inactive objects.
            T c = GetComponent<T>();
            if (c != null) return c;
            foreach (Transform child in transform.children.ToList())
            {
                c = child.gameObject.GetComponentInChildren<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal IEnumerable<Component> Components => components;

        internal void RemoveComponent(Component c)
        {
            // Only OnDestroy runs here; Unity first calls OnDisable on an enabled behaviour of an
            // active object.
            if (c is MonoBehaviour mb && mb.awoken) mb.Call("OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void Kill()
        {
            foreach (Transform child in transform.children.ToList()) child.gameObject.Kill();
            // As in RemoveComponent, no OnDisable is sent before OnDestroy, unlike Unity.
            foreach (var c in components.ToList()) if (c is MonoBehaviour mb && mb.awoken) mb.Call("OnDestroy");
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            transform.SetParent(null);
            all.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => (object)gameObject != null ? gameObject.name : base.name; set { if ((object)gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        private readonly List<(string method, float next, float every)> invokes = new List<(string, float, float)>();

        private static readonly Dictionary<(Type, string), MethodInfo> found = new Dictionary<(Type, string), MethodInfo>();

        internal void Awaken()
        {
            // Only Awake runs in this stub; Unity follows it with OnEnable, and calls Start before
            // the first Update, and this player loop never sends either.
            awoken = true;
            Call("Awake");
        }

        // Unity finds its messages (Awake, Update, ...) by name, private ones included.
        internal void Call(string method)
        {
            if (!found.TryGetValue((GetType(), method), out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                found[(GetType(), method)] = m;
            }
            try { m?.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            invokes.Add((methodName, Time.time + time, repeatRate));

        // Runs the repeating invokes that are due, as Unity's loop does after Update.
        internal void RunInvokes()
        {
            for (int i = 0; i < invokes.Count && !destroyed; i++)
            {
                var (method, next, every) = invokes[i];
                if (Time.time < next) continue;
                invokes[i] = (method, Time.time + every, every);
                Call(method);
            }
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            // Parent scale is left out of these world values, unlike Unity, where a scaled parent
            // also scales its children's world positions.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        // A name, or a path of names separated by '/', among the children.
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.gameObject.name == part);
                if (at == null) return null;
            }
            return at;
        }

        /// <summary>
        /// Only this transform's own localScale is applied, unlike Unity, which applies the
        /// combined scale of all its ancestors.
        /// </summary>
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(localScale, v);
        public System.Collections.IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    // Keys the host presses: a press counts as "down" in the next frame and "held" until released.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();

        public static void Press(KeyCode key) => held[key] = Time.frameCount + 1;
        public static void Release(KeyCode key) => held.Remove(key);
        public static void SetAxis(string axis, float value) => axes[axis] = value;

        public static bool GetKey(KeyCode key) => held.ContainsKey(key);
        public static bool GetKeyDown(KeyCode key) => held.TryGetValue(key, out int f) && f == Time.frameCount;
        public static float GetAxis(string axis) => axes.TryGetValue(axis, out float v) ? v : 0f;

        public static void Reset() { held.Clear(); axes.Clear(); }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2,
    }

    // The host's side of Unity's player loop.
    public static class PlayerLoop
    {
        // One frame: time moves on, then Update, due repeating invokes and LateUpdate run on
        // every live, enabled MonoBehaviour, and destroyed objects go at the end.
        public static void Frame(float dt = 0.02f)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            foreach (var mb in Live()) if (mb) mb.Call("Update");
            foreach (var mb in Live()) if (mb) mb.RunInvokes();
            foreach (var mb in Live()) if (mb) mb.Call("LateUpdate");
            Object.FlushDestroyed();
        }

        public static void Frames(int n, float dt = 0.02f)
        {
            for (int i = 0; i < n; i++) Frame(dt);
        }

        // Runs frames until the given seconds of game time have passed.
        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds; t += dt) Frame(dt);
        }

        private static List<MonoBehaviour> Live() =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<MonoBehaviour>()
                .Where(m => m.enabled).ToList();
    }
}
