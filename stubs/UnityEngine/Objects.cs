// Stand-in for Unity's object model: Object, GameObject, components, behaviours and transforms.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { Live.Add(this); }

        public static void Destroy(Object o)
        {
            // Unity only marks an object for destruction and removes it at the end of the frame.
            // Here OnDestroy runs and the object is removed from every list at once.
            if (o == null) return;
            if (o is GameObject g) { foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject); foreach (var c in g.components.ToArray()) Destroy(c); GameObject.All.Remove(g); }
            if (o is Component comp) { if (comp is Behaviour b) Frames.Send(b, "OnDestroy"); comp.gameObject.components.Remove(comp); Frames.StopCoroutines(comp); }
            o.destroyed = true;
            Live.Remove(o);
        }

        /// <summary>
        /// Empty here, since nothing loads scenes. Unity marks the object to survive a scene load.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        /// <summary>Components of type T on active game objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();

        // A destroyed object compares equal to null, as the plug-ins' null checks expect.
        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            // Unity gives a new GameObject a plain Transform. This stub always gives it a
            // RectTransform.
            transform = new RectTransform();
            Attach(transform);
            All.Add(this);
        }

        /// <summary>
        /// Only the flag changes. Unity would also call OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t);
            Attach(c);
            if (c is Behaviour b && activeInHierarchy) Frames.Send(b, "Awake");
            return c;
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal IEnumerable<T> InChildren<T>()
            => gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.InChildren<T>()));
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored and position is never adjusted, whereas Unity keeps the
        /// world position when it is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.children.Remove(this);
            parent = p;
            if (p != null) p.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);
    }

    public sealed class Coroutine
    {
        internal Component owner;
        internal IEnumerator routine;
        internal int from;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}
