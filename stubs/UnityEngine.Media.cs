// Stand-in for Unity's audio, particles, animation and rendering (AudioClip, AudioSource, ParticleSystem, Animator, Camera, Material): records what plays and is emitted.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);
        float[] _data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => Create(name, lengthSamples, channels, frequency, stream, null, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback) => Create(name, lengthSamples, channels, frequency, stream, pcmreadercallback, null);
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream, PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: bad length, channels or frequency");
            var c = new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
            if (pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                int chunk = 4096 * channels;
                for (int p = 0; p < c._data.Length; p += chunk)
                {
                    var buf = new float[Math.Min(chunk, c._data.Length - p)];
                    pcmreadercallback(buf);
                    Array.Copy(buf, 0, c._data, p, buf.Length);
                }
            }
            return c;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            for (int i = 0; i < data.Length; i++) data[i] = _data.Length == 0 ? 0f : _data[(offsetSamples * channels + i) % _data.Length];
            return true;
        }
    }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        bool _on;
        double _start, _end = double.MaxValue;
        float _offset;
        public float time
        {
            get => isPlaying && Time.timeAsDouble > _start ? _offset + (float)((Time.timeAsDouble - _start) * Math.Abs(pitch)) : _offset;
            set { _offset = value; if (isPlaying) Begin(Math.Max(_start, Time.timeAsDouble), false); }
        }
        public bool isPlaying => _on && clip != null && (loop || Time.timeAsDouble < _end);
        void Begin(double at, bool record)
        {
            if (clip == null) { _on = false; return; }
            _on = true; _start = at;
            float p = Math.Abs(pitch);
            _end = p > 0f ? at + Math.Max(0f, clip.length - _offset) / p : double.MaxValue;
            if (record) Rec(clip, volume, at);
        }
        void Rec(AudioClip c, float vol, double at)
        {
            Vector3 p = transform.position;
            Stubs.Record.Sounds.Add(string.Format(CultureInfo.InvariantCulture, "{0} vol={1:0.00} pitch={2:0.00} at={3:0.00} pos=({4:0.00}, {5:0.00}, {6:0.00})", c.name, vol, pitch, at, p.x, p.y, p.z));
        }
        public void Play() => Begin(AudioSettings.dspTime, true);
        public void PlayScheduled(double time) => Begin(Math.Max(time, AudioSettings.dspTime), true);
        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);
        public void PlayOneShot(AudioClip clip, float volumeScale) { if (clip != null) Rec(clip, volume * volumeScale, AudioSettings.dspTime); }
        public void Stop() { _on = false; _offset = 0f; }
    }

    public static class AudioSettings
    {
        /// <summary>
        /// Here dspTime is the game clock (Time.timeAsDouble), so Play and PlayScheduled start on
        /// game time. In Unity, dspTime is the audio system's own clock, counted from the samples
        /// it has processed.
        /// </summary>
        public static double dspTime => Time.timeAsDouble;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        float _aspect = -1f;
        public float aspect { get => _aspect > 0f ? _aspect : Screen.width / (float)Math.Max(1, Screen.height); set => _aspect = value; }
        /// <summary>
        /// A camera counts as main if it has the "MainCamera" tag or if its object is named "Main
        /// Camera". With neither, the first enabled and active camera is returned. Unity's
        /// Camera.main looks only at the tag and gives null when no tagged camera is enabled.
        /// </summary>
        public static Camera main
        {
            get
            {
                Camera first = null;
                foreach (Camera c in FindObjectsOfType<Camera>())
                {
                    if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    if (c.gameObject.name == "Main Camera" || c.gameObject.CompareTag("MainCamera")) return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }
        float TanHalf => (float)Math.Tan(fieldOfView * 0.5 * Math.PI / 180.0);
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = TanHalf, z = l.z == 0f ? 1e-6f : l.z;
            return new Vector3(0.5f + 0.5f * l.x / (z * t * aspect), 0.5f + 0.5f * l.y / (z * t), l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; curveMultiplier = multiplier; this.curve = curve; }
            public float Evaluate(float time) => curve != null ? curveMultiplier * curve.Evaluate(time) : constant;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color; public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = new Color(1f, 1f, 1f, 1f); this.gradient = gradient; }
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = new Color(1f, 1f, 1f, 1f);
            public int maxParticles { get; set; } = 1000;
        }
        public class EmissionModule { public bool enabled { get; set; } = true; }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = new Color(1f, 1f, 1f, 1f); }
        public class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } = 1f; }
        public struct EmitParams
        {
            public Vector3 position, velocity; public float startSize, startLifetime; public Color startColor;
        }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        readonly List<float> _dies = new List<float>();
        bool _playing;
        public bool isPlaying => _playing;
        public int particleCount { get { _dies.RemoveAll(d => d <= Time.time); return _dies.Count; } }
        public void Emit(int count) => Add(count, main.startLifetime.constant);
        public void Emit(EmitParams emitParams, int count) => Add(count, emitParams.startLifetime > 0f ? emitParams.startLifetime : main.startLifetime.constant);
        void Add(int count, float life)
        {
            if (count <= 0) return;
            string k = gameObject.name;
            Stubs.Record.Particles[k] = (Stubs.Record.Particles.TryGetValue(k, out int n) ? n : 0) + count;
            int room = Math.Max(0, main.maxParticles - particleCount);
            for (int i = 0; i < Math.Min(count, room); i++) _dies.Add(Time.time + life);
        }
        /// <summary>
        /// Play and Stop only flip isPlaying, and nothing is emitted over time, unlike Unity, which
        /// emits at the emission rate while playing. Particles exist here only through Emit, and
        /// each is counted until its lifetime ends.
        /// </summary>
        public void Play() => _playing = true;
        public void Play(bool withChildren) => _playing = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { _playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) _dies.Clear(); }
        public void Clear() => _dies.Clear();
        public void Clear(bool withChildren) => _dies.Clear();
    }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// This hands back the shared material itself, unlike Unity, where reading
        /// Renderer.material makes and assigns a copy for this renderer. So changes made here reach
        /// every user of that material.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }
    public class ParticleSystemRenderer : Renderer { public ParticleSystemRenderMode renderMode { get; set; } }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> _all = new Dictionary<string, Shader>();
        public bool isSupported => true;
        /// <summary>
        /// Any non-empty name yields a shader, made and cached on first request, and isSupported is
        /// always true. Unity's Shader.Find gives null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!_all.TryGetValue(name, out Shader s) || s == null) _all[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _p = new Dictionary<string, object>();
        int _queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source) { shader = source.shader; name = source.name; _queue = source._queue; foreach (var kv in source._p) _p[kv.Key] = kv.Value; }
        public int renderQueue { get => _queue >= 0 ? _queue : 2000; set => _queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetColor(string name, Color value) => _p[name] = value;
        public Color GetColor(string name) => _p.TryGetValue(name, out object v) && v is Color c ? c : new Color(1f, 1f, 1f, 1f);
        public void SetFloat(string name, float value) => _p[name] = value;
        public float GetFloat(string name) => _p.TryGetValue(name, out object v) ? Convert.ToSingle(v) : 0f;
        public void SetInt(string name, int value) => _p[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetTexture(string name, Texture value) => _p[name] = value;
        public Texture GetTexture(string name) => _p.TryGetValue(name, out object v) ? v as Texture : null;
    }

    public class Avatar : Object { public bool isHuman { get; set; } = true; }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null ? avatar.isHuman : GetBoneTransform(HumanBodyBones.Hips) != null;
        public float speed { get; set; } = 1f;
        // No clips here: each frame it writes every bone back to the pose it found on its first update (the model's standing pose).
        Dictionary<Transform, Quaternion> _pose;
        public void Update(float deltaTime)
        {
            if (_pose == null) { _pose = new Dictionary<Transform, Quaternion>(); foreach (Transform t in GetComponentsInChildren<Transform>(true)) if (t != transform) _pose[t] = t.localRotation; }
            foreach (var kv in _pose) if (kv.Key != null) kv.Key.localRotation = kv.Value;
        }
        static string Alias(HumanBodyBones b)
        {
            string s = b.ToString(), side = s.StartsWith("Left") ? "Left" : s.StartsWith("Right") ? "Right" : "", rest = s.Substring(side.Length);
            switch (rest)
            {
                case "Chest": return "Spine1";
                case "UpperChest": return "Spine2";
                case "UpperArm": return side + "Arm";
                case "LowerArm": return side + "ForeArm";
                case "UpperLeg": return side + "UpLeg";
                case "LowerLeg": return side + "Leg";
                case "Toes": return side + "ToeBase";
            }
            foreach (string f in new[] { "Thumb", "Index", "Middle", "Ring", "Little" })
                if (rest.StartsWith(f))
                {
                    string part = rest.Substring(f.Length);
                    return side + "Hand" + (f == "Little" ? "Pinky" : f) + (part == "Proximal" ? "1" : part == "Intermediate" ? "2" : "3");
                }
            return null;
        }
        /// <summary>
        /// Bones are found by transform name, ignoring case, not through the avatar's human mapping
        /// that Unity uses. The name can be the enum name or an alias from Alias, optionally after
        /// a ':' prefix, so LeftUpperArm also matches "LeftArm" or "rig:LeftArm". The avatar here
        /// only decides isHuman.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId");
            Transform[] all = transform.GetComponentsInChildren<Transform>(true);
            foreach (string n in new[] { humanBoneId.ToString(), Alias(humanBoneId) })
            {
                if (n == null) continue;
                for (int i = 0; i < all.Length; i++)
                {
                    string t = all[i].name;
                    if (string.Equals(t, n, StringComparison.OrdinalIgnoreCase) || t.EndsWith(":" + n, StringComparison.OrdinalIgnoreCase)) return all[i];
                }
            }
            return null;
        }
    }
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder,
        LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public float damping { get; set; }
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public Vector3 randomAcceleration { get; set; }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(new Color(1f, 1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f, 1f), 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        static float Lerp(float t, int n, Func<int, float> at, Func<int, float> val)
        {
            if (n == 0) return 1f;
            if (t <= at(0)) return val(0);
            for (int i = 1; i < n; i++)
                if (t <= at(i)) { float d = at(i) - at(i - 1); float u = d > 0f ? (t - at(i - 1)) / d : 1f; return val(i - 1) + (val(i) - val(i - 1)) * u; }
            return val(n - 1);
        }
        public Color Evaluate(float time)
        {
            var c = colorKeys ?? new GradientColorKey[0]; var a = alphaKeys ?? new GradientAlphaKey[0];
            return new Color(Lerp(time, c.Length, i => c[i].time, i => c[i].color.r), Lerp(time, c.Length, i => c[i].time, i => c[i].color.g),
                Lerp(time, c.Length, i => c[i].time, i => c[i].color.b), Lerp(time, a.Length, i => a[i].time, i => a[i].alpha));
        }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }
    public class AnimationCurve
    {
        readonly List<Keyframe> _k = new List<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public Keyframe[] keys { get => _k.ToArray(); set { _k.Clear(); if (value != null) _k.AddRange(value); _k.Sort((a, b) => a.time.CompareTo(b.time)); } }
        public int length => _k.Count;
        /// <summary>
        /// Between keys, values are joined by straight lines and the key tangents are ignored.
        /// Unity instead interpolates with curves shaped by inTangent and outTangent.
        /// </summary>
        public float Evaluate(float time)
        {
            if (_k.Count == 0) return 0f;
            if (time <= _k[0].time) return _k[0].value;
            for (int i = 1; i < _k.Count; i++)
                if (time <= _k[i].time) { float d = _k[i].time - _k[i - 1].time; return d > 0f ? _k[i - 1].value + (_k[i].value - _k[i - 1].value) * (time - _k[i - 1].time) / d : _k[i].value; }
            return _k[_k.Count - 1].value;
        }
    }
}
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object
    {
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
}
namespace UnityEngine.Rendering { public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha } }
