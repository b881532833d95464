/*
 * Drives short-lived water particles and splash sounds, all created lazily on first use. GetMat
 * builds one shared material with a soft round texture, and both the wake system and the pooled
 * emitters use it. If no suitable shader exists, the material stays null and particles are
 * skipped, though Burst can still play its sound. Wake emits into one persistent system that keeps
 * accumulating puffs. Drips, Glint and Burst each take the next slot from a six-item ring, clear
 * what that slot still shows and emit a fresh batch by hand, since emission modules are disabled.
 */
using System;
using UnityEngine;

namespace DifferentStrokes
{
    // Water effects around a rowed boat: a white wake streaming back along the hull,
    // dripping blades, glints on the dip and spray bursts with their splash sounds.
    internal static class Spray
    {
        static Material _mat;
        static bool _matTried;
        /// <summary>
        /// Six reusable emitters shared by Drips, Glint and Burst; a seventh effect reuses the
        /// first slot and wipes its remaining particles.
        /// </summary>
        static readonly Item[] _pool = new Item[6];
        static int _next;
        static ParticleSystem _wake;

        static Material GetMat()
        {
            // _matTried is set before searching, so the shader search and its warning happen at
            // most once, and a failure keeps returning null.
            if (_matTried) return _mat;
            _matTried = true;
            // Prefer a known particle or unlit shader; otherwise take any supported shader whose
            // name suggests particles, sprites or unlit rendering.
            string[] names = new string[]
            {
                "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Legacy Shaders/Particles/Additive",
                "Particles/Standard Unlit", "Mobile/Particles/Alpha Blended", "Mobile/Particles/Additive",
                "Unlit/Transparent", "UI/Default", "Hidden/Internal-Colored", "Unlit/Color"
            };
            Shader sh = null;
            string got = null;
            for (int i = 0; i < names.Length && sh == null; i++)
            {
                Shader s = Shader.Find(names[i]);
                if (s != null && s.isSupported) { sh = s; got = names[i]; }
            }
            if (sh == null)
            {
                // The fallback scans every loaded shader and takes the first supported one whose
                // name contains Particle, Sprite or Unlit, in whatever order Unity returns them.
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; i < all.Length && sh == null; i++)
                {
                    if (all[i] == null || !all[i].isSupported) continue;
                    string nm = all[i].name ?? "";
                    if (nm.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0
                        || nm.IndexOf("Unlit", StringComparison.OrdinalIgnoreCase) >= 0)
                    { sh = all[i]; got = nm; }
                }
            }
            if (sh == null)
            {
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: no usable shader for water / streak effects; they are disabled.");
                return null;
            }
            _mat = new Material(sh);
            // This shader takes its blend, cull and depth-write state from properties. They are
            // set here for alpha-blended, double-sided puffs that do not write depth.
            if (got == "Hidden/Internal-Colored")
            {
                _mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _mat.SetInt("_Cull", 0);
                _mat.SetInt("_ZWrite", 0);
            }
            _mat.renderQueue = 3000; // transparent queue

            // Round, soft-edged puff instead of square particles.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            // Alpha falls from the centre to zero at a radius of 15.5 pixels, and a smoothstep
            // softens both ends. A pixel beside the centre gets about 0.99, and the corners lie
            // past radius 1 after normalising, so they stay fully transparent.
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    float dx = x - 15.5f, dy = y - 15.5f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy) / 15.5f;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * (3f - 2f * a); // smoothstep falloff
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            tex.Apply();
            _mat.mainTexture = tex;
            DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes: effect shader = " + got);
            return _mat;
        }

        internal static Material EffectMat() { return GetMat(); }

        static Item Take()
        {
            Item it = _pool[_next];
            _next = (_next + 1) % _pool.Length;
            // A destroyed GameObject compares equal to null in Unity, so an empty slot, or one
            // whose object is gone, is rebuilt.
            if (it == null || it.Go == null)
            {
                it = new Item();
                it.Go = new GameObject("DifferentStrokes_Spray");
                Material m = GetMat();
                if (m != null)
                {
                    ParticleSystem ps = it.Go.AddComponent<ParticleSystem>();
                    // Stopped and cleared at once so the new system shows nothing until an effect
                    // emits into it.
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    ParticleSystem.MainModule main = ps.main;
                    main.loop = false;
                    main.playOnAwake = false;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    main.gravityModifier = 0.9f;
                    main.maxParticles = 200;
                    ParticleSystem.EmissionModule em = ps.emission;
                    // With emission off, particles come only from explicit Emit calls, each set up
                    // through EmitParams.
                    em.enabled = false;
                    ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                    col.enabled = true;
                    Gradient g = new Gradient();
                    // Particles fade from near-opaque to 0.7 alpha at 60% of their life and vanish
                    // at the end, while their tint shifts slightly blue.
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.8f, 0.9f, 1f), 1f) },
                        new[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
                    col.color = new ParticleSystem.MinMaxGradient(g);
                    it.Go.GetComponent<ParticleSystemRenderer>().material = m;
                    it.Ps = ps;
                }
                // The audio source is added even without a material, so Burst can still play
                // splash sounds when particles are unavailable.
                AudioSource snd = it.Go.AddComponent<AudioSource>();
                snd.playOnAwake = false;
                snd.spatialBlend = 1f;
                snd.rolloffMode = AudioRolloffMode.Linear;
                snd.dopplerLevel = 0f;
                snd.minDistance = 6f;
                snd.maxDistance = 55f;
                it.Snd = snd;
                // Store the fresh one in the slot it was taken from.
                _pool[(_next + _pool.Length - 1) % _pool.Length] = it;
            }
            return it;
        }

        // Wake emitter: nearly weightless puffs that fade in, grow and fade out.
        static ParticleSystem WakeSystem()
        {
            // Built once and reused; like the pool items, a destroyed system reads as null and is
            // rebuilt.
            if (_wake != null) return _wake;
            Material m = GetMat();
            if (m == null) return null;
            GameObject go = new GameObject("DifferentStrokes_Wake");
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.02f;
            main.maxParticles = 500;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Puffs fade in to 0.5 alpha over the first 12% of their life and then fade out, while
            // the size curve grows them from half to 1.8 times their start size.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.85f, 0.93f, 1f), 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.5f, 0.12f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.5f), new Keyframe(1f, 1.8f)));
            go.GetComponent<ParticleSystemRenderer>().material = m;
            _wake = ps;
            return ps;
        }

        // Long, soft, slow-to-dissolve trail seeded with the boat's own velocity, so it reads
        // as a stream of water running back along the hull.
        public static void Wake(Vector3 pos, Vector3 vel, float strength)
        {
            if (!Cfg.WaterFx.Value) return;
            try
            {
                ParticleSystem ps = WakeSystem();
                if (ps == null) return;
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                // Two puffs per call, or three when strength exceeds 0.5.
                int n = strength > 0.5f ? 3 : 2;
                for (int i = 0; i < n; i++)
                {
                    ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.14f;
                    // Each puff starts from the passed velocity plus a small random drift that is
                    // always upward, so it travels with the hull before the low gravity and the
                    // fade take over.
                    ep.velocity = vel + new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.05f, 0.25f), UnityEngine.Random.Range(-0.25f, 0.25f));
                    // Start size scales with strength. At 0 the factor is 0.6, giving 0.21 to
                    // 0.36; at 1 it is 1.2, giving 0.42 to 0.72.
                    ep.startSize = UnityEngine.Random.Range(0.35f, 0.6f) * (0.6f + 0.6f * strength);
                    ep.startLifetime = UnityEngine.Random.Range(1.1f, 1.7f);
                    ep.startColor = new Color(0.95f, 1f, 1f, 0.55f);
                    ps.Emit(ep, 1);
                }
                // Wake never clears the system, so puffs from successive calls accumulate up to
                // its 500-particle cap; Play is needed only when the system has stopped.
                if (!ps.isPlaying) ps.Play();
            }
            catch (Exception)
            {
            }
        }

        // Drops running back off a blade and falling away.
        // Gravity does the pulling; the start velocity is only the throw-off.
        public static void Drips(Vector3 pos, Vector3 outward)
        {
            if (!Cfg.WaterFx.Value) return;
            try
            {
                Item it = Take();
                // Take returns an item without a particle system when no material exists, and then
                // no drops are drawn.
                if (it == null || it.Ps == null) return;
                it.Go.transform.position = pos;
                ParticleSystem ps = it.Ps;
                ps.Clear();
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                for (int i = 0; i < 16; i++)
                {
                    // Drops spread up to 0.7 units back from pos, against the outward direction. A
                    // zero outward normalises to zero, which leaves them all clustered at pos.
                    ep.position = pos - outward.normalized * UnityEngine.Random.Range(0f, 0.7f) + UnityEngine.Random.insideUnitSphere * 0.08f;
                    ep.velocity = new Vector3(UnityEngine.Random.Range(-0.4f, 0.4f), UnityEngine.Random.Range(0.2f, 1.1f), UnityEngine.Random.Range(-0.4f, 0.4f));
                    ep.startSize = UnityEngine.Random.Range(0.04f, 0.09f);
                    ep.startLifetime = UnityEngine.Random.Range(0.5f, 0.9f);
                    ep.startColor = new Color(0.9f, 0.96f, 1f, 0.9f);
                    ps.Emit(ep, 1);
                }
                ps.Play();
            }
            catch (Exception)
            {
            }
        }

        // One flash as a blade goes in — a simple reward for the dip.
        public static void Glint(Vector3 pos, int streak)
        {
            if (!Cfg.DipSplash.Value || Cfg.CalmMode.Value) return;
            try
            {
                Item it = Take();
                if (it.Ps == null) return;
                // A streak of 10 or more switches the glint from gold to blue.
                Color c = (streak >= 10) ? new Color(0.5f, 0.82f, 1f, 1f) : new Color(1f, 0.82f, 0.35f, 1f);
                it.Go.transform.position = pos;
                ParticleSystem ps = it.Ps;
                ps.Clear();
                ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                // The count grows by two per streak step: streak 0 gives 8, streak 5 gives 18, and
                // streak 9 or more hits the cap of 26.
                int n = Mathf.Clamp(8 + streak * 2, 8, 26);
                for (int i = 0; i < n; i++)
                {
                    Vector3 dir = Vector3.up * UnityEngine.Random.Range(1.2f, 2.2f) + UnityEngine.Random.insideUnitSphere * 0.7f;
                    ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.12f;
                    ep.velocity = dir.normalized * UnityEngine.Random.Range(1.5f, 3.6f);
                    ep.startSize = UnityEngine.Random.Range(0.05f, 0.11f);
                    ep.startLifetime = UnityEngine.Random.Range(0.5f, 0.9f);
                    ep.startColor = c;
                    ps.Emit(ep, 1);
                }
                ps.Play();
            }
            catch (Exception)
            {
            }
        }

        public static void Burst(Vector3 pos, Vector3 outward, float strength, bool dip)
        {
            if ((dip && !Cfg.DipSplash.Value) || (!dip && !Cfg.SprayEnabled.Value)) return;
            try
            {
                Item it = Take();
                it.Go.transform.position = pos;
                // Flattening outward keeps the throw horizontal. A near-zero result, such as from
                // a vector pointing straight up, falls back to world forward.
                outward.y = 0f;
                if (outward.sqrMagnitude < 0.0001f) outward = Vector3.forward;
                outward.Normalize();
                if (it.Ps != null)
                {
                    ParticleSystem ps = it.Ps;
                    ps.Clear();
                    ParticleSystem.EmitParams ep = new ParticleSystem.EmitParams();
                    // Dip splashes emit 10 particles. Other bursts scale with strength, so
                    // strength 0.4 gives 40, and Lerp clamps any strength outside 0 to 1.
                    int count = dip ? 10 : Mathf.RoundToInt(Mathf.Lerp(30f, 55f, strength));
                    float spd = dip ? 0.45f : 1f;
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 dir = (Vector3.up * UnityEngine.Random.Range(0.9f, 1.7f) + outward * UnityEngine.Random.Range(-0.2f, 0.9f) + UnityEngine.Random.insideUnitSphere * 0.55f).normalized;
                        ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.18f;
                        // Speed is 2.5 to 6.5, scaled by 0.8 to 1.2 with strength. Dips are slowed
                        // to 45% and drawn smaller and shorter-lived.
                        ep.velocity = dir * UnityEngine.Random.Range(2.5f, 6.5f) * Mathf.Lerp(0.8f, 1.2f, strength) * spd;
                        ep.startSize = UnityEngine.Random.Range(0.07f, 0.2f) * (dip ? 0.6f : 1f);
                        ep.startLifetime = UnityEngine.Random.Range(0.6f, 1.2f) * (dip ? 0.7f : 1f);
                        ep.startColor = new Color(0.9f, 0.96f, 1f, 0.95f);
                        ps.Emit(ep, 1);
                    }
                    if (!dip)
                    {
                        // Non-dip bursts add eight large, slow, faint puffs as mist over the
                        // droplets.
                        for (int i = 0; i < 8; i++)
                        {
                            ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.25f;
                            ep.velocity = Vector3.up * 0.8f + outward * UnityEngine.Random.Range(0f, 0.8f) + UnityEngine.Random.insideUnitSphere * 0.5f;
                            ep.startSize = UnityEngine.Random.Range(0.35f, 0.6f);
                            ep.startLifetime = UnityEngine.Random.Range(1.0f, 1.6f);
                            ep.startColor = new Color(1f, 1f, 1f, 0.45f);
                            ps.Emit(ep, 1);
                        }
                    }
                    ps.Play();
                }
                // Synth clips are built here only when music is enabled. If Dip or Crab is still
                // null, or band sounds are off, the burst stays silent.
                if (Cfg.MusicEnabled.Value) Synth.Build();
                AudioClip ac = !Cfg.BandSounds.Value ? null : (dip ? Synth.Dip : Synth.Crab);
                if (ac != null && it.Snd != null)
                {
                    AudioSource snd = it.Snd;
                    snd.Stop();
                    snd.outputAudioMixerGroup = Mix.Group;
                    snd.clip = ac;
                    // Dip sounds play at 45% of the splash volume, with wider pitch variation than
                    // other bursts.
                    snd.volume = Mathf.Clamp01(Cfg.Volume.Value * Cfg.SplashVolume.Value * (dip ? 0.45f : 1f));
                    snd.pitch = dip ? UnityEngine.Random.Range(0.9f, 1.1f) : UnityEngine.Random.Range(0.92f, 1.05f);
                    snd.Play();
                }
            }
            catch (Exception ex)
            {
                // Unlike the other effects in this class, a failed burst is logged.
                DifferentStrokesPlugin.Log.LogWarning("DifferentStrokes: spray failed: " + ex.Message);
            }
        }

        /// <summary>
        /// One pooled emitter. Its GameObject carries the particle system, which is null when no
        /// material was available, and the positional audio source.
        /// </summary>
        sealed class Item
        {
            public GameObject Go;
            public ParticleSystem Ps;
            public AudioSource Snd;
        }
    }
}
