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
        // Nothing plays here, so there is nothing to stop.
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) { }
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
