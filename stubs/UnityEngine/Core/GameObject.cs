// Stand-in for the Unity engine (UnityEngine.dll): GameObject, its components, activation and messages.
// Not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public enum PrimitiveType { Sphere, Cube }

    public sealed partial class GameObject : Object
    {
        // Every GameObject not yet destroyed, scene objects and assets alike.
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();
        private readonly Transform _transform;
        private bool _activeSelf = true;
        internal bool IsAsset;
        private int _layer;

        /// <summary>
        /// Any string is accepted as a tag in this stub, while Unity throws when the tag is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            AddUnattached(_transform);
            All.Add(this);
        }

        public Transform transform { get { return _transform; } }

        public int layer
        {
            get { return _layer; }
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                _layer = value;
            }
        }

        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed) return false;
                for (Transform t = _transform; t != null; t = t.parent)
                {
                    GameObject g = t.gameObject;
                    if (!g._activeSelf || g.IsAsset) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            // Turning an object off only clears the flag here, so OnDisable never runs, unlike
            // Unity, which calls it on the enabled behaviours of the object and its active
            // children.
            _activeSelf = value;
            if (value && activeInHierarchy) Engine.Activate(this);
        }

        internal void SetActiveSilently(bool value) { _activeSelf = value; }

        public bool CompareTag(string t) { return tag == t; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            if (_destroyed) throw new InvalidOperationException("The object of type 'GameObject' has been destroyed.");
            if (componentType == typeof(Transform)) return _transform;
            // Components named by RequireComponent come first, as the engine adds them with it.
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type r in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            Component c = (Component)Activator.CreateInstance(componentType, true);
            AddUnattached(c);
            AttachCloned(c);
            if (c is MonoBehaviour mb && activeInHierarchy) Engine.Awaken(mb);
            return c;
        }

        internal void AddUnattached(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }

        internal void AttachCloned(Component c)
        {
            if (c is MonoBehaviour mb) Engine.Behaviours.Add(mb);
            c.OnAttached();
        }

        internal bool IsRequiredByOther(Component target)
        {
            foreach (Component c in Components)
            {
                if (c == target) continue;
                foreach (RequireComponent rc in c.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                    if (rc.m_Type0 == target.GetType() || rc.m_Type1 == target.GetType() || rc.m_Type2 == target.GetType()) return true;
            }
            return false;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component c in Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.Components)
                if (c is T t) found.Add(t);
            Transform tr = go.transform;
            for (int i = 0; i < tr.childCount; i++) Collect(tr.GetChild(i).gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                object c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)c;
            }
            return default(T);
        }

        /// <summary>Calls the named method on this object's enabled behaviours.</summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in Components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (mb == null || !mb.enabled || mb._destroyed) continue;
                MethodInfo m = Engine.FindMethod(mb.GetType(), methodName);
                if (m == null) continue;
                received = true;
                Engine.Invoke(mb, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Console.Error.WriteLine("[Engine] SendMessage " + methodName + " has no receiver on " + name);
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            Transform[] children = new Transform[_transform.childCount];
            for (int i = 0; i < children.Length; i++) children[i] = _transform.GetChild(i);
            foreach (Transform child in children) child.gameObject.DestroyNow();
            foreach (Component c in Components.ToArray())
                if (!(c is Transform)) c.DestroyNow();
            _transform.Detach();
            All.Remove(this);
            _transform.MarkDestroyed();
            base.DestroyNow();
        }
    }
}
