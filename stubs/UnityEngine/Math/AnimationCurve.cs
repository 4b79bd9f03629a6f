// Stand-in for the Unity engine (UnityEngine.dll): AnimationCurve (its keys, sorted by time). Not the real engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationCurve
    {
        // Always sorted by time.
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            SetKeys(keys);
        }

        public Keyframe[] keys
        {
            get { return m_Keys.ToArray(); }
            set { SetKeys(value); }
        }

        private void SetKeys(Keyframe[] keys)
        {
            m_Keys.Clear();
            if (keys == null) return;
            for (int i = 0; i < keys.Length; i++) Insert(keys[i]);
        }

        private int Insert(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }
    }
}
