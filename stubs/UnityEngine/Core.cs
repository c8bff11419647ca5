// Stand-in for UnityEngine's scene objects (Unity is not rebuilt): Object, GameObject, Component, MonoBehaviour,
// Transform, RectTransform, the serialization attributes, and the player loop that the host (example, tests) runs a frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    /// <summary>
    /// This stub drops the min and max it is given, unlike Unity's RangeAttribute, which keeps them
    /// as public fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type type) { m_Type0 = type; }
    }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;

        /// <summary>
        /// Destruction happens at once here and calls no OnDisable or OnDestroy, unlike Unity,
        /// which delays it until after the current frame's update and sends those messages.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) { c.gameObject.components.Remove(c); c.destroyed = true; }
            else obj.destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var clone = source.CloneTree(parent);
            clone.name = source.name + "(Clone)";
            if (parent == null)
            {
                clone.transform.localPosition = source.transform.position;
                clone.transform.localRotation = source.transform.rotation;
            }
            clone.NotifyActive(true);
            if (original is GameObject) return (T)(Object)clone;
            return (T)(Object)clone.components[source.components.IndexOf((Component)(Object)original)];
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool inScene;

        public string tag { get; set; } = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => inScene && !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public bool active { get => activeInHierarchy; set => SetActive(value); }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            components.Add(new Transform { gameObject = this });
            if (inScene) scene.Add(this);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool was = activeInHierarchy;
            activeSelf = value;
            if (was != activeInHierarchy) NotifyActive(value);
        }

        internal void NotifyActive(bool enabled)
        {
            if (!activeInHierarchy && enabled) return;
            foreach (var b in components.OfType<Behaviour>().ToList())
                if (b.enabled) PlayerLoop.Call(b, enabled ? "OnEnable" : "OnDisable");
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf) child.gameObject.NotifyActive(enabled);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if (c is Transform t)
            {
                t.CopyFrom(transform);
                components[0] = t;
            }
            else components.Add(c);
            // Awake is never called in this stub; Unity calls it before OnEnable when a component
            // is added to an active object.
            if (c is Behaviour && activeInHierarchy) PlayerLoop.Call(c, "OnEnable");
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                list.AddRange(components.OfType<T>());
                foreach (Transform child in transform) list.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return list.ToArray();
        }

        /// <summary>Finds an active object by name, or by a path of names "A/B" that ends at it.</summary>
        public static GameObject Find(string path)
        {
            var names = path.Trim('/').Split('/');
            foreach (var go in scene.ToList())
            {
                if (!go.activeInHierarchy) continue;
                Transform t = go.transform;
                int i = names.Length - 1;
                while (i >= 0 && t != null && t.name == names[i]) { t = t.parent; i--; }
                if (i < 0) return go;
            }
            return null;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var go = new GameObject(name) { tag = tag, activeSelf = activeSelf };
            go.components.Clear();
            foreach (var c in components) go.components.Add(c.CloneFor(go));
            go.transform.SetParent(parent, false);
            foreach (Transform child in transform) child.gameObject.CloneTree(go.transform);
            return go;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            destroyed = true;
            scene.Remove(this);
        }
    }

    public class Component : Object
    {
        internal static int count;
        internal int order = ++count;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component CloneFor(GameObject go)
        {
            var c = (Component)MemberwiseClone();
            c.gameObject = go;
            c.order = ++count;
            c.OnCloned();
            return c;
        }

        /// <summary>Run on a copy made by Instantiate: what is added at run time to the original is not copied.</summary>
        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        internal bool started;
        public bool enabled { get; set; } = true;
        internal override void OnCloned() => started = false;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = this };
            // The routine's yielded values are never read, so each yield, WaitForSeconds included,
            // waits exactly one frame here, unlike Unity, which honours those instructions.
            if (routine.MoveNext()) PlayerLoop.coroutines.Add(co);
            return co;
        }
    }

    public class Transform : Component, IEnumerable
    {
        Transform _parent;
        List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var pos = position;
            var rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => _parent ? _parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = _parent ? _parent.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return _parent ? _parent.TransformPoint(v) : v;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent) p = _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }

        public void Translate(float x, float y, float z, Space relativeTo)
        {
            var v = new Vector3(x, y, z);
            position += relativeTo == Space.World ? v : rotation * v;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal void CopyFrom(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            var p = old._parent;
            old.SetParent(null, false);
            SetParent(p, false);
            foreach (var child in old.children.ToList()) child.SetParent(this, false);
        }

        internal override Component CloneFor(GameObject go)
        {
            var t = (Transform)base.CloneFor(go);
            t._parent = null;
            t.children = new List<Transform>();
            return t;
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

    /// <summary>
    /// The host's side of Unity's player loop: one Frame() a frame. Start runs once for each enabled behaviour on an
    /// active object, in the order they were added; then Update, LateUpdate, coroutines and OnGUI. An exception in
    /// one callback is logged and the frame goes on.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            // A Start or other method declared as IEnumerator is just invoked and its result
            // dropped, so its body never runs here, whereas Unity runs it as a coroutine.
            try { m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogError(e); }
        }

        static List<Behaviour> Live() => GameObject.scene.ToList().Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Behaviour>()).Where(b => b.enabled && !b.destroyed).OrderBy(b => b.order).ToList();

        public static void Frame()
        {
            for (var pending = Live().Where(b => !b.started).ToList(); pending.Count > 0; pending = Live().Where(b => !b.started).ToList())
                foreach (var b in pending)
                {
                    b.started = true;
                    Call(b, "Start");
                }
            foreach (var b in Live().Where(b => b.started)) Call(b, "Update");
            foreach (var b in Live().Where(b => b.started)) Call(b, "LateUpdate");
            foreach (var co in coroutines.ToList())
            {
                try
                {
                    if (!co.owner || !co.owner.gameObject.activeInHierarchy || !co.routine.MoveNext()) coroutines.Remove(co);
                }
                catch (Exception e) { coroutines.Remove(co); Debug.LogError(e); }
            }
            // OnGUI runs once a frame here, while Unity calls it several times a frame, once for
            // each GUI event such as layout and repaint.
            GUI.labels.Clear();
            foreach (var b in Live().Where(b => b.started)) Call(b, "OnGUI");
            // Keys and buttons last one frame here: a held key must be held again by the host each
            // frame, while in Unity GetKey stays true as long as the key is down.
            Input.Clear();
        }

        /// <summary>Empties the scene and the engine's state, as a new run of the player would start.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.scene.ToList()) go.destroyed = true;
            GameObject.scene.Clear();
            coroutines.Clear();
            Input.Clear();
            Input.mousePosition = Vector3.zero;
            Application.quitting = false;
            RenderTexture.active = null;
        }
    }
}
