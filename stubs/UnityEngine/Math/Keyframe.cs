// Stand-in for the Unity engine (UnityEngine.dll): Keyframe (one key of an AnimationCurve). Not the real engine.
namespace UnityEngine
{
    public struct Keyframe
    {
        private float m_Time;
        private float m_Value;

        // Tangents only shape a curve's evaluation, which nothing here does.
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            m_Time = time;
            m_Value = value;
        }

        public float time { get { return m_Time; } set { m_Time = value; } }
        public float value { get { return m_Value; } set { m_Value = value; } }
    }
}
