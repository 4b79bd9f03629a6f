// Stand-in for the Unity engine (UnityEngine.dll): PhysicsMaterial and PhysicsMaterialCombine. Not the real engine.
namespace UnityEngine
{
    public enum PhysicsMaterialCombine
    {
        Average = 0,
        Multiply = 1,
        Minimum = 2,
        Maximum = 3
    }

    /// <summary>
    /// Unlike Unity, which also has a constructor taking a name, this stub has only the
    /// parameterless one.
    /// </summary>
    public class PhysicsMaterial : Object
    {
        private float m_Bounciness;
        private float m_DynamicFriction = 0.6f;
        private float m_StaticFriction = 0.6f;
        private PhysicsMaterialCombine m_BounceCombine;
        private PhysicsMaterialCombine m_FrictionCombine;

        public float bounciness { get { return m_Bounciness; } set { m_Bounciness = value; } }
        public float dynamicFriction { get { return m_DynamicFriction; } set { m_DynamicFriction = value; } }
        public float staticFriction { get { return m_StaticFriction; } set { m_StaticFriction = value; } }
        public PhysicsMaterialCombine bounceCombine { get { return m_BounceCombine; } set { m_BounceCombine = value; } }
        public PhysicsMaterialCombine frictionCombine { get { return m_FrictionCombine; } set { m_FrictionCombine = value; } }
    }
}
