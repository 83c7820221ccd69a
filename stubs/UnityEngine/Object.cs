// Stand-in for UnityEngine (Unity can't be had here): Object (lifetime, equality, Destroy, Instantiate), ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class Object
    {
        // Every live object, in creation order.
        internal static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private static int _lastId;

        [NonSerialized] private readonly int _id;
        [NonSerialized] private string _name = "";
        [NonSerialized] internal bool dead;

        public Object()
        {
            _id = ++_lastId;
            Live[_id] = this;
        }

        public string name
        {
            get => this is Component c ? c.gameObject?.name : _name;
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else _name = value;
            }
        }

        public int GetInstanceID() => _id;

        public override int GetHashCode() => _id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && dead;

        public override string ToString() => dead ? "null" : name + " (" + GetType().FullName + ")";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.dead, bNull = (object)b == null || b.dead;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => (object)o != null && !o.dead;

        // Within Engine.Frame the object goes at the end of the frame, as in Unity; outside, at once.
        public static void Destroy(Object obj, float t = 0f)
        {
            if ((object)obj == null || obj.dead) return;
            if (t > 0f) Engine.Later.Add((obj, Time.time + t));
            else if (Engine.InFrame) Engine.Doomed.Add(obj);
            else obj.Demolish();
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any live object is demolished at once;
        /// Unity refuses to destroy an asset and logs an error unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if ((object)obj != null && !obj.dead) obj.Demolish();
        }

        /// <summary>
        /// This stub does nothing, because it has no scenes to load; in Unity the object is marked
        /// so that loading a new scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void Demolish() => Kill();

        internal void Kill()
        {
            if (dead) return;
            dead = true;
            Live.Remove(_id);
            Engine.Behaviours.Remove(_id);
            Release();
        }

        internal virtual void Release()
        {
        }

        /// <summary>
        /// sortMode is ignored by both overloads. Results always come in ascending id order, which
        /// here is creation order, because Live is sorted by id. In Unity, None gives no set order.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            Live.Values.OfType<T>().Where(o => findObjectsInactive == FindObjectsInactive.Include || Active(o)).ToArray();

        private static bool Active(Object o) => o is Component c
            ? (object)c.gameObject != null && c.gameObject.activeInHierarchy
            : !(o is GameObject g) || g.activeInHierarchy;

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false, null);

        // Copies the way Unity serialises: see Fields and Value below.
        private static Object Clone(Object original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? place)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Fields(original, copy, map, 0);
                copy.name = original.name + "(Clone)";
                if (copy is ScriptableObject) Engine.Send(copy, "Awake");
                return copy;
            }

            var source = original as GameObject ?? ((Component)original).gameObject;
            var root = Tree(source, map, null);
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component) Fields(pair.Key, pair.Value, map, 0);
            }

            root.name = source.name + "(Clone)";
            root.self = source.self;
            Transform from = source.transform, to = root.transform;
            to.Attach(parent);
            if (place.HasValue)
            {
                to.SetPositionAndRotation(place.Value.Item1, place.Value.Item2);
            }
            else if (worldPositionStays || parent == null)
            {
                to.SetPositionAndRotation(from.position, from.rotation);
                to.localScale = parent == null ? from.lossyScale : Transform.Divide(from.lossyScale, parent.lossyScale);
            }

            GameObject.Wake(root);
            return map[original];
        }

        // The clone's objects and components, built inactive so no Awake runs before the fields are in.
        private static GameObject Tree(GameObject source, Dictionary<Object, Object> map, Transform under)
        {
            var clone = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            clone.self = under != null && source.self;
            if (source.transform is RectTransform) clone.UseRect();
            map[source] = clone;
            map[source.transform] = clone.transform;
            clone.transform.Attach(under);
            foreach (var component in source.comps.Skip(1))
            {
                var copy = Component.Make(component.GetType(), clone);
                clone.comps.Add(copy);
                map[component] = copy;
            }

            foreach (var child in source.transform.kids.ToArray()) Tree(child.gameObject, map, clone.transform);
            return clone;
        }

        // Engine types copy all their fields but the bookkeeping ([NonSerialized]); other types Unity's way:
        // public or [SerializeField], not [NonSerialized], not readonly, of a type Unity serialises.
        private static void Fields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = source.GetType(); type != null && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                var engine = type.Assembly == typeof(Object).Assembly;
                foreach (var field in type.GetFields(all))
                {
                    if ((field.Attributes & FieldAttributes.NotSerialized) != 0) continue;
                    if (!engine && (field.IsInitOnly || !field.IsPublic && !field.IsDefined(typeof(SerializeField), true)
                        || !Serialisable(field.FieldType))) continue;
                    field.SetValue(target, Value(field.GetValue(source), map, depth));
                }
            }
        }

        private static bool Serialisable(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && Serialisable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serialisable(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            var marked = (t.Attributes & TypeAttributes.Serializable) != 0;
            if (t.IsValueType) return marked || t.Assembly == typeof(Object).Assembly;
            return marked && t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t)
                && !(t.Namespace ?? "").StartsWith("System");
        }

        // Objects inside the cloned tree are remapped, outside ones kept; collections and plain classes copied.
        private static object Value(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array when array.Rank == 1:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++) newArray.SetValue(Value(array.GetValue(i), map, depth + 1), i);
                    return newArray;
                case IDictionary dictionary:
                    var newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in dictionary) newDictionary[Value(e.Key, map, depth + 1)] = Value(e.Value, map, depth + 1);
                    return newDictionary;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var e in list) newList.Add(Value(e, map, depth + 1));
                    return newList;
            }

            var type = value.GetType();
            if (type.IsValueType || depth > 10 || !Serialisable(type)) return value;
            var copy = Activator.CreateInstance(type, true);
            Fields(value, copy, map, depth + 1);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var made = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent here. Unity also sends OnEnable to a newly created
            // ScriptableObject after its Awake.
            Engine.Send(made, "Awake");
            return made;
        }

        internal override void Demolish()
        {
            // Only OnDestroy is sent. Unity sends OnDisable to a ScriptableObject before
            // OnDestroy.
            Engine.Send(this, "OnDestroy");
            Kill();
        }
    }
}
