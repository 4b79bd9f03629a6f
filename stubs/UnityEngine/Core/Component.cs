// Stand-in for the Unity engine (UnityEngine.dll): Component, Behaviour and MonoBehaviour.
// Not the real engine.
using System;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }

        public Transform transform { get { return Owner != null ? Owner.transform : null; } }

        public override string name
        {
            get { return Owner != null ? Owner.name : base.name; }
            set { if (Owner != null) Owner.name = value; else base.name = value; }
        }

        public T GetComponent<T>() { return Owner.GetComponent<T>(); }

        public Component GetComponent(Type type) { return Owner.GetComponent(type); }

        public T GetComponentInChildren<T>(bool includeInactive = false) { return Owner.GetComponentInChildren<T>(includeInactive); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Owner.GetComponentsInChildren<T>(includeInactive); }

        public T GetComponentInParent<T>() { return Owner.GetComponentInParent<T>(); }

        /// <summary>Called right after the component joins its GameObject (AddComponent or Instantiate).</summary>
        internal virtual void OnAttached() { }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is MonoBehaviour mb && mb.Awoken) Engine.Call(mb, "OnDestroy");
            if (Owner != null) Owner.Components.Remove(this);
            if (this is MonoBehaviour b) Engine.Behaviours.Remove(b);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            // The setter only stores the flag here, while Unity also runs OnEnable or OnDisable
            // when the behaviour sits on an active GameObject.
            set { _enabled = value; }
        }

        public bool isActiveAndEnabled { get { return _enabled && !_destroyed && Owner != null && Owner.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool Awoken;
        [NonSerialized] internal bool Started;
    }
}
