// Stand-in for the Unity engine (UnityEngine.dll): Object identity, Unity's null rules, Destroy and Instantiate.
// Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public Type m_Type1;
        public Type m_Type2;

        /// <summary>
        /// Only the one-type constructor exists in this stub, so m_Type1 and m_Type2 always stay
        /// null, while Unity's RequireComponent also has constructors taking two or three types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private string _name = string.Empty;
        internal bool _destroyed;

        public HideFlags hideFlags { get; set; }

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? string.Empty; }
        }

        public int GetInstanceID() { return _id; }

        // A destroyed object compares equal to null, as in Unity.
        private static bool IsNull(Object o) { return (object)o == null || o._destroyed; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other)
        {
            if (other == null) return IsNull(this);
            Object o = other as Object;
            return o != null && this == o;
        }

        public override int GetHashCode() { return _id; }

        /// <summary>
        /// The short type name is used here, whereas Unity's ToString shows the full type name,
        /// such as UnityEngine.Transform.
        /// </summary>
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        /// <summary>Called once when the object is really destroyed.</summary>
        internal virtual void OnDestroyed() { }

        /// <summary>Destroys now: for GameObjects and components this also runs OnDestroy and detaches.</summary>
        internal virtual void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true;
            OnDestroyed();
        }

        // Takes effect at the end of the current (or next) Engine.RunFrame.
        public static void Destroy(Object obj)
        {
            if (IsNull(obj)) return;
            Engine.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            Component c = obj as Component;
            if (c != null && !(c is Transform) && c.gameObject != null && c.gameObject.IsRequiredByOther(c))
            {
                Console.Error.WriteLine("[Engine] Can't remove " + c.GetType().Name + " because another component depends on it");
                return;
            }
            obj.DestroyNow();
        }

        // Scenes are never unloaded here, so there is nothing to keep alive.
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (Component c in go.Components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)CloneRoot(original, null, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)CloneRoot(original, parent, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)CloneRoot(original, parent, true, position, rotation);
        }

        private static Object CloneRoot(Object original, Transform parent, bool placed, Vector3 position, Quaternion rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            // Anything other than a GameObject or a component throws here, while Unity's
            // Instantiate also clones other objects such as ScriptableObjects.
            if (source == null) throw new ArgumentException("Only GameObjects and components can be instantiated here.");

            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject clone = CloneTree(source, map, pairs);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (placed) clone.transform.SetPositionAndRotation(position, rotation);

            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            foreach (var pair in pairs) pair.Value.gameObject.AttachCloned(pair.Value);
            if (clone.activeInHierarchy) Engine.Activate(clone);
            return original is GameObject ? clone : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            GameObject dst = new GameObject(src.name);
            dst.SetActiveSilently(src.activeSelf);
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            map[src.transform] = dst.transform;
            Transform st = src.transform, dt = dst.transform;
            dt.localPosition = st.localPosition;
            dt.localRotation = st.localRotation;
            dt.localScale = st.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.hideFlags = c.hideFlags;
                map[c] = copy;
                dst.AddUnattached(copy);
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            for (int i = 0; i < st.childCount; i++)
            {
                GameObject child = CloneTree(st.GetChild(i).gameObject, map, pairs);
                child.transform.SetParent(dt, false);
            }
            return dst;
        }

        // Engine components keep every field not marked [NonSerialized]; game scripts keep their public and
        // [SerializeField] fields, as Unity's serializer does.
        private static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            bool engine = src.GetType().Assembly == typeof(Object).Assembly;
            for (Type t = src.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                // A game script's engine base classes carry only the enabled flag, copied below.
                if (!engine && engineType) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (!engineType && ((!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) || f.IsInitOnly)) continue;
                    object value;
                    if (TryCopyValue(f.FieldType, f.GetValue(src), map, 0, out value)) f.SetValue(dst, value);
                }
            }
            if (!engine && src is Behaviour sb) ((Behaviour)dst).enabled = sb.enabled;
        }

        private static bool TryCopyValue(Type type, object value, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            // A null reference stays null in the copy here, while Unity's serializer gives a null
            // field of a plain [Serializable] class a new default instance.
            if (value == null) return !type.IsValueType;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (value is Object o)
            {
                result = map.TryGetValue(o, out Object m) ? m : o;
                return true;
            }
            if (type.IsValueType) return true;
            if (depth > 8) return false;
            if (type.IsArray)
            {
                Array a = (Array)value;
                Type et = type.GetElementType();
                Array copy = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++)
                {
                    if (!TryCopyValue(et, a.GetValue(i), map, depth + 1, out object e)) return false;
                    copy.SetValue(e, i);
                }
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = type.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value)
                {
                    if (!TryCopyValue(et, item, map, depth + 1, out object e)) return false;
                    list.Add(e);
                }
                result = list;
                return true;
            }
            if (type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && !(value is IEnumerable))
            {
                object copy = Activator.CreateInstance(value.GetType(), true);
                // Private fields without [SerializeField], and readonly fields, are copied here
                // too, while Unity's serializer applies the same public-or-[SerializeField] rule
                // inside nested classes as on the script itself.
                foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsNotSerialized) continue;
                    if (TryCopyValue(f.FieldType, f.GetValue(value), map, depth + 1, out object e)) f.SetValue(copy, e);
                }
                result = copy;
                return true;
            }
            return false;
        }
    }
}
