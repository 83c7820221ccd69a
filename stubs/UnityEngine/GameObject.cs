// Stand-in for UnityEngine (Unity can't be had here): GameObject (components, active state, Awake on activation).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        // The Transform first, then the components in the order they were added.
        [NonSerialized] internal readonly List<Component> comps = new List<Component>();
        [NonSerialized] internal bool self = true;
        [NonSerialized] private bool _dying;
        private static Material _defaultMaterial;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            comps.Add(Component.Make(typeof(Transform), this));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)comps[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => self;
        public bool activeInHierarchy => self && ((object)transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Deactivating runs nothing and activating runs only the pending Awakes in this stub;
            // Unity also calls OnDisable and OnEnable.
            if (self == value) return;
            self = value;
            if (value) Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform))
            {
                if (componentType == typeof(RectTransform)) UseRect();
                return transform;
            }

            if (typeof(UI.Graphic).IsAssignableFrom(componentType) || componentType == typeof(Canvas)) UseRect();
            // [RequireComponent] is not honoured in this stub; Unity adds the required components
            // as well.
            var component = Component.Make(componentType, this);
            comps.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in comps)
            {
                if (c is T found) return found;
            }

            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Self first, then depth first; inactive objects (and all below them) only when asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy) Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            found.AddRange(comps.OfType<T>());
            foreach (var child in transform.kids.ToArray())
            {
                if (includeInactive || child.gameObject.self) child.gameObject.Collect(found, includeInactive);
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; (object)t != null; t = t.parentT)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                if (t.gameObject.GetComponent<T>() is T found) return found;
            }

            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            if (!_defaultMaterial) _defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = _defaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<MeshCollider>();
            return go;
        }

        // Runs the pending Awakes of everything active in hierarchy from here down (each runs once ever).
        internal static void Wake(GameObject go)
        {
            if (go.dead || !go.activeInHierarchy) return;
            foreach (var c in go.comps.ToArray())
            {
                if (c is MonoBehaviour b && !b.awoken && go.activeInHierarchy) b.Wake();
            }

            foreach (var child in go.transform.kids.ToArray())
            {
                if (child.gameObject.self) Wake(child.gameObject);
            }
        }

        // A UI graphic or canvas needs a RectTransform: it takes the Transform's place, parent, children and values.
        internal void UseRect()
        {
            var old = transform;
            if (old is RectTransform) return;
            var rect = (RectTransform)Component.Make(typeof(RectTransform), this);
            rect.localPosition = old.localPosition;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            rect.parentT = old.parentT;
            rect.kids = old.kids;
            foreach (var child in rect.kids) child.parentT = rect;
            if ((object)old.parentT != null) old.parentT.kids[old.parentT.kids.IndexOf(old)] = rect;
            comps[0] = rect;
            old.parentT = null;
            old.kids = new List<Transform>();
            old.Kill();
        }

        internal override void Demolish()
        {
            if (dead || _dying) return;
            _dying = true;
            transform.Attach(null);
            foreach (var c in comps.ToArray())
            {
                if (c is MonoBehaviour b && b.awoken && !b.dead) Engine.Send(b, "OnDestroy");
            }

            foreach (var child in transform.kids.ToArray()) child.gameObject.Demolish();
            foreach (var c in comps) c.Kill();
            Kill();
        }
    }
}
