// Stand-in for Unity's audio, particles, animation and rendering (AudioClip, AudioSource, ParticleSystem, Animator, Camera, Material): records what plays and is emitted.
namespace UnityEngine
{
    public class AudioClip : Object { } public class AudioSource : Behaviour { } public static class AudioSettings { } public enum AudioRolloffMode { }
    public class Camera : Behaviour { } public class ParticleSystem : Component { } public class ParticleSystemRenderer : Renderer { } public class Renderer : Component { } public class Material : Object { } public class Shader : Object { }
    public class Animator : Behaviour { } public class Cloth : Component { } public class Gradient { } public struct GradientColorKey { } public struct GradientAlphaKey { } public class AnimationCurve { } public struct Keyframe { }
    public enum HumanBodyBones { } public enum ParticleSystemSimulationSpace { } public enum ParticleSystemStopBehavior { }
}
namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } public class AudioMixer : Object { } }
namespace UnityEngine.Rendering { public enum BlendMode { } }
