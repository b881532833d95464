/*
 * Shared immediate-mode GUI helpers: a colour palette, an ember colour ramp, lazily found game
 * fonts, a cached screen scale, fade handling and rectangle drawing. Font lookup is throttled and
 * retried until the main fonts turn up, and Heading and Body fall back through whatever was found.
 * Use or UseGlobal sets the static Alpha that A and Fill multiply into every colour, so call one
 * before drawing a window and Done afterwards.
 */
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace DifferentStrokes
{
    internal static class Ui
    {
        private static Font _bold, _norse, _serif, _serifB, _hud;
        private static float _nextFind; private static bool _fontLogged;

        public static readonly Color Gold = new Color(1f, 0.86f, 0.42f);
        public static readonly Color Parchment = new Color(1f, 0.97f, 0.9f);
        public static readonly Color Panel = new Color(0.07f, 0.05f, 0.035f, 0.8f);
        public static readonly Color Edge = new Color(0.62f, 0.45f, 0.17f, 0.95f);
        public static readonly Color Good = new Color(0.6f, 1f, 0.52f);
        public static readonly Color Ok = new Color(1f, 0.92f, 0.45f);
        public static readonly Color Bad = new Color(1f, 0.48f, 0.42f);

        // an ember ramp from dull through red to white-hot, with a brighter
        // companion colour returned in hot
        public static Color EmberRamp(float heat, out Color hot)
        {
            // Heat is split at 0.5 into two lerps; heat 0.75 gives u = 0.5, halfway from mid to
            // top, which is (1, 0.51, 0.155).
            Color low = new Color(0.58f, 0.38f, 0.2f), mid = new Color(1f, 0.16f, 0.07f), top = new Color(1f, 0.86f, 0.24f);
            Color hLow = new Color(0.78f, 0.56f, 0.34f), hMid = new Color(1f, 0.52f, 0.3f), hTop = new Color(1f, 0.97f, 0.66f);
            heat = Mathf.Clamp01(heat);
            if (heat < 0.5f) { float t = heat / 0.5f; hot = Color.Lerp(hLow, hMid, t); return Color.Lerp(low, mid, t); }
            float u = (heat - 0.5f) / 0.5f;
            hot = Color.Lerp(hMid, hTop, u); return Color.Lerp(mid, top, u);
        }
        /// <summary>
        /// A cap of zero or below counts as 1; streak 3 of cap 6 gives heat 0.5, pure mid red, and
        /// a streak past the cap clamps to top.
        /// </summary>
        public static Color EmberColor(int streak, int cap, out Color hot) =>
            EmberRamp((float)streak / Mathf.Max(1, cap), out hot);
        // game UI fonts: heading vs body (the Valheim menus use a medieval
        // display font for titles and serif for prose)
        private static void Find()
        {
            // The && binds first, so the search stops only once bold, norse and serif are all
            // found; until then it runs at most once every 3 unscaled seconds.
            if (_bold != null && _norse != null && _serif != null || Time.unscaledTime < _nextFind) return;
            _nextFind = Time.unscaledTime + 3f;
            // the game's fonts may not be loaded yet; retry every few seconds
            try
            {
                Font[] all = Resources.FindObjectsOfTypeAll<Font>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null) continue;
                    // Names are lowercased, spaces dropped and underscores turned into hyphens, so
                    // "Norse Bold" becomes "norsebold". Norsebold is tested before norse because
                    // it also starts with "norse", and each slot keeps its first match.
                    string n = all[i].name.ToLowerInvariant().Replace(" ", "").Replace("_", "-");
                    if (n == "norsebold" || n.StartsWith("norsebold")) { if (_bold == null) _bold = all[i]; }
                    else if (n == "norse" || n.StartsWith("norse")) { if (_norse == null) _norse = all[i]; }
                    else if (n.Contains("averia") && n.Contains("bold")) { if (_serifB == null) _serifB = all[i]; }    // serif fit for a title
                    else if (n.Contains("averia") && _serif == null) _serif = all[i];
                }
                // The HUD fallback waits until Hud.instance exists; passing true includes inactive
                // children.
                if (_hud == null && Hud.instance != null)
                {
                    // fall back to the font of the game's own HUD text
                    Text label = Hud.instance.GetComponentInChildren<Text>(true);
                    if (label != null) _hud = label.font;
                }
                // Logged once, the first time any font has been found.
                if (!_fontLogged && (_bold != null || _norse != null || _serif != null || _hud != null))
                {
                    _fontLogged = true;
                    DifferentStrokesPlugin.Log.LogInfo("DifferentStrokes: game fonts: heading=" +
                        (Heading != null ? Heading.name : "none") + ", body=" + (Body != null ? Body.name : "none"));
                }
            }
            catch (System.Exception) { }
        }
        /// <summary>
        /// Falls back from bold to norse to serif bold to the HUD font, and is null if none was
        /// found yet.
        /// </summary>
        public static Font Heading { get { Find(); return _bold != null ? _bold : _norse != null ? _norse : _serifB != null ? _serifB : _hud; } }
        /// <summary>
        /// Falls back from serif to norse to bold to the HUD font; the bold serif is not in this
        /// chain.
        /// </summary>
        public static Font Body { get { Find(); return _serif != null ? _serif : _norse != null ? _norse : _bold != null ? _bold : _hud; } }

        private static float _sVal = 1f, _sAt;
        public static float S
        {
            get
            {
                // Recomputed at most every half second, or whenever the cached value is not
                // positive.
                if (Time.unscaledTime - _sAt > 0.5f || _sVal <= 0f)
                {
                    _sAt = Time.unscaledTime;
                    float guiScale = 1f; try { guiScale = Mathf.Clamp(PlayerPrefs.GetFloat("GuiScale", 1f), 0.5f, 1.15f); } catch (System.Exception) { }
                    // A 1440-pixel-tall screen with GuiScale 1 gives 1440 / 1080 = 1.333; a
                    // 480-tall one clamps to 0.6.
                    _sVal = Mathf.Clamp(Screen.height / 1080f, 0.6f, 4f) * guiScale;
                }
                return _sVal;
            }
        }

        // fade alpha for the current immediate-mode draw, applied through GUI.color
        public static float Alpha = 1f;
        /// <summary>
        /// Under Use with Alpha 0.5, the Panel colour's alpha 0.8 draws at 0.4.
        /// </summary>
        public static Color A(Color c) { c.a *= Alpha; return c; }

        /// <summary>
        /// The cached screen scale times the global UI scale times the window's own scale.
        /// </summary>
        public static float ScaleOf(ConfigEntry<float> window) => S * Cfg.UiScale.Value * window.Value;

        // per-window opacity, multiplied by the global UI opacity
        public static void Use(ConfigEntry<float> windowOpacity) { Alpha = Mathf.Clamp01(Cfg.UiOpacity.Value * windowOpacity.Value); GUI.color = new Color(1, 1, 1, Alpha); }
        /// <summary>
        /// Ignores any per-window opacity.
        /// </summary>
        public static void UseGlobal() { Alpha = Mathf.Clamp01(Cfg.UiOpacity.Value); GUI.color = new Color(1, 1, 1, Alpha); }
        /// <summary>
        /// Restores full opacity so later GUI drawing is not faded.
        /// </summary>
        public static void Done() { Alpha = 1f; GUI.color = Color.white; }

        public static Vector2 MinigameCentre()
        {
            float fx, fy;
            // Each case picks fractions of the screen size; Centre on 1920 by 1080 gives (960,
            // 691.2). Custom uses the X and Y entries unclamped, and any unknown value takes the
            // default.
            switch (Cfg.MinigamePosition.Value)
            {
                case "BottomCentre": fx = 0.5f; fy = 0.8f; break;
                case "Centre": fx = 0.5f; fy = 0.64f; break;
                case "MiddleLeft": fx = 0.22f; fy = 0.5f; break;
                case "MiddleRight": fx = 0.78f; fy = 0.5f; break;
                case "Custom": fx = Cfg.MinigameX.Value; fy = Cfg.MinigameY.Value; break;
                default: fx = 0.8f; fy = 0.84f; break;
            }
            return new Vector2(Screen.width * fx, Screen.height * fy);
        }

        public static void Fill(Rect r, Color c)
        {
            // The previous GUI.color is saved and restored so the tint does not leak into later
            // draws.
            Color was = GUI.color; GUI.color = A(c);
            GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = was;
        }

        public static void Frame(Rect r, Color c, float t)
        {
            // Four strips of thickness t lie inside r; the corners are filled twice, so
            // translucent colours show stronger corners.
            Fill(new Rect(r.x, r.y, r.width, t), c);
            Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
            Fill(new Rect(r.x, r.y, t, r.height), c);
            Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        // a window: stone plate (optionally see-through via Plate)
        public static void PanelBox(Rect r, float s, float opacity = -1f, float fade = 1f) =>
            Carve.Plate(r, s, opacity < 0 ? Cfg.BoxOpacity.Value : opacity, fade);
    }
}
