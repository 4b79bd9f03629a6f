// Stand-in for the Unity engine (UnityEngine.dll): ParticleSystem and the behaviours the plugin only switches off
// (Light, AudioSource, Projector, ReflectionProbe, Animator). No simulation, sound or lighting. Not the real engine.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public sealed class ParticleSystem : Component
    {
        // Plays on awake: a system plays while its object is active until stopped. Runtime state only.
        [System.NonSerialized] private bool m_Stopped;

        public bool isPlaying
        {
            get { return !m_Stopped && gameObject != null && gameObject.activeInHierarchy; }
        }

        /// <summary>Stops this system and, with <paramref name="withChildren"/>, every system below it.</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_Stopped = true;
            if (!withChildren) return;
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
                ps.m_Stopped = true;
        }
    }

    public sealed class Light : Behaviour
    {
    }

    public sealed class AudioSource : Behaviour
    {
    }

    public sealed class Projector : Behaviour
    {
    }

    public sealed class ReflectionProbe : Behaviour
    {
    }

    public class Animator : Behaviour
    {
    }
}
