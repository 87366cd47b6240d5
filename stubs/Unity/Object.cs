// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, RectTransform, Resources): a plain hierarchy with Unity's null
// semantics and Instantiate, and RectTransform geometry on an overlay canvas that covers the
// screen. Not Unity: only what DeepTip and the host example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Live objects in creation order (inactive ones too), for the Find calls and the frame loop.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId;
        readonly int id = --nextId;
        internal bool destroyed;
        string objectName = "";

        public Object() => Live.Add(this);

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o)
        {
            // Destruction here is immediate: OnDisable runs at once, the object reads as null
            // right away, and OnDestroy is never called. Unity defers Destroy to the end of the
            // current frame and calls OnDestroy.
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.Kill();
        }

        internal void Kill()
        {
            destroyed = true;
            Live.Remove(this);
        }

        /// <summary>
        /// This does nothing here because there are no scenes to unload. Unity moves the object to
        /// a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindFirstObjectByType<T>() where T : Object =>
            Live.OfType<T>().FirstOrDefault(o => !(o is Component c) || c.gameObject.activeInHierarchy);

        /// <summary>Copies a hierarchy with its components' fields; references into the copied
        /// hierarchy point at the copies, listeners added at run time are not copied.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = Clone(source, map);
            foreach (var pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.transform.SetParent(parent, false);
            // Awake runs on every copied MonoBehaviour, inactive ones included, and OnEnable never
            // runs. Unity calls Awake and OnEnable only for objects that are active in the
            // hierarchy and defers them until activation.
            foreach (var c in copy.GetComponentsInChildren<MonoBehaviour>(true)) Behaviour.Call(c, "Awake");
            return (T)map[original];
        }

        static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var c in source.components)
                if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var child in source.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            copy.active = source.active;
            return copy;
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private and non-serialized ones too. Unity's
            // Instantiate copies only serialized fields and leaves the others at their defaults.
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var mapped)) v = mapped;
                    else if (v is UnityEventBase) v = Activator.CreateInstance(v.GetType());
                    f.SetValue(to, v);
                }
        }

        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => id;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        /// <summary>Every object here carries a RectTransform, so UI casts hold.</summary>
        public GameObject(string name = "New Game Object", params Type[] types)
        {
            this.name = name;
            // Every GameObject gets a RectTransform here. Unity gives a new GameObject a plain
            // Transform unless a RectTransform is asked for.
            Attach(new RectTransform());
            foreach (var t in types)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)components[0];
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // Awake runs at once, even on an inactive GameObject, and OnEnable never runs. Unity
            // waits until the object is active in the hierarchy before calling Awake, and then
            // calls OnEnable.
            Behaviour.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                found.AddRange(g.components.OfType<T>());
                foreach (var child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components)
                    if (c is T found) return found;
            return default;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            var enabled = Enabled();
            active = value;
            // Deactivating calls OnDisable, but activating calls no OnEnable here. Unity calls
            // OnEnable on each enabled behaviour that becomes active.
            if (!value) foreach (var b in enabled) Behaviour.Call(b, "OnDisable");
        }

        /// <summary>The behaviours that are active and enabled now, in this hierarchy.</summary>
        List<Behaviour> Enabled() => GetComponentsInChildren<Behaviour>().Where(b => b.enabled).ToList();

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.isActiveAndEnabled) Behaviour.Call(b, "OnDisable");
            components.Remove(c);
            c.Kill();
        }

        internal void DestroyTree()
        {
            if (activeInHierarchy) foreach (var b in Enabled()) Behaviour.Call(b, "OnDisable");
            transform.SetParent(null, false);
            void Kill(GameObject g)
            {
                foreach (var c in g.components) c.Kill();
                foreach (var child in g.transform.children) Kill(child.gameObject);
                g.Kill();
            }
            Kill(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field here, so setting it calls neither OnEnable nor OnDisable. Unity's
        /// enabled property calls them when the change takes effect on an active object.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => !destroyed && enabled && gameObject.activeInHierarchy;

        /// <summary>Calls a message method such as Awake or Update, public or private, if the type has one.</summary>
        internal static void Call(Component target, string message)
        {
            for (var t = target.GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Debug
    {
        public static void LogException(Exception ex) => Console.WriteLine("[Unity] " + ex);
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t?.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public virtual Vector3 position { get; set; }
        public virtual Vector3 TransformPoint(Vector3 local) => position + local;
    }

    /// <summary>Geometry as in Unity, simply: world units are screen pixels, origin bottom-left; a
    /// root covers the screen, scaled by its CanvasScaler; a child's rect follows from its parent's
    /// by anchors, pivot, anchoredPosition and sizeDelta.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }

        /// <summary>The rect in screen pixels and the scale of its units.</summary>
        internal void World(out Vector2 min, out Vector2 size, out float scale)
        {
            if (!(parent is RectTransform p))
            {
                var scaler = GetComponent<CanvasScaler>();
                scale = scaler != null ? scaler.scaleFactor : 1f;
                min = Vector2.zero;
                size = new Vector2(Screen.width, Screen.height);
                return;
            }
            p.World(out var pMin, out var pSize, out scale);
            var local = pSize / scale;
            var lo = Vector2.Scale(anchorMin, local) + offsetMin;
            var hi = Vector2.Scale(anchorMax, local) + offsetMax;
            min = pMin + lo * scale;
            size = (hi - lo) * scale;
        }

        /// <summary>The rect's size in its own units.</summary>
        internal Vector2 LocalSize
        {
            get { World(out _, out var size, out var scale); return size / scale; }
        }

        internal float Scale
        {
            get { World(out _, out _, out var scale); return scale; }
        }

        public override Vector3 position
        {
            get { World(out var min, out var size, out _); return min + Vector2.Scale(size, pivot); }
            set
            {
                if (parent == null) return;
                anchoredPosition += ((Vector2)value - (Vector2)position) / Scale;
            }
        }

        public override Vector3 TransformPoint(Vector3 local) => position + local * Scale;

        public void GetWorldCorners(Vector3[] corners)
        {
            World(out var min, out var size, out _);
            corners[0] = min;
            corners[1] = new Vector3(min.x, min.y + size.y);
            corners[2] = min + size;
            corners[3] = new Vector3(min.x + size.x, min.y);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => worldPoint;

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            rect.World(out var min, out var size, out _);
            return screenPoint.x >= min.x && screenPoint.x <= min.x + size.x && screenPoint.y >= min.y && screenPoint.y <= min.y + size.y;
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = screenPoint;
            return true;
        }
    }
}
