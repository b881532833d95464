/*
 * Draws an animated panel around a closed loop path. The caller fills a State and calls Draw once
 * per frame. Draw samples the loop from EmberPath into screen space and fills its inside with
 * moving water, strip by strip. It then marks timing windows at phase 0 and at Drv and adds runes,
 * key hints, a glowing head with a bar, particles, rings, floating text, streak pips and debuff
 * dials. Static fields carry state between calls: eased streak values, particle and bubble pools,
 * rune glow and the last phase used for crossing tests. Sizes are in 700x350 panel units
 * multiplied by the scale s.
 */
using UnityEngine;

namespace DifferentStrokes;

internal static class EmberHud
{
	/// <summary>
	/// Rising bubble kept in screen pixels; life counts down in seconds and max holds the starting
	/// life, so life/max gives the fade.
	/// </summary>
	private struct Bubble
	{
		public Vector2 pos;

		public Vector2 vel;

		public float life;

		public float max;

		public float size;
	}

	/// <summary>
	/// Spark particle. Unlike Bubble, pos and vel are unscaled panel units relative to the panel
	/// origin, and Draw multiplies them by the scale when rendering.
	/// </summary>
	private struct Particle
	{
		public Vector2 pos;

		public Vector2 vel;

		public float life;

		public float max;

		public float size;

		public Color col;
	}

	/// <summary>
	/// Per-frame input filled by the caller; Draw only reads it.
	/// </summary>
	public struct State
	{
		/// <summary>
		/// Cycle position; only its fractional part is used as the phase, so it may grow without
		/// bound.
		/// </summary>
		public float C;

		/// <summary>
		/// Phase where the second end of the loop lies, splitting the cycle into [0,Drv) and
		/// [Drv,1); RevMap and the Rev window scaling divide by both Drv and 1-Drv.
		/// </summary>
		public float Drv;

		/// <summary>
		/// Seconds per cycle; PerfSec and GoodSec are divided by it to turn window half-widths into
		/// phase.
		/// </summary>
		public float Period;

		/// <summary>
		/// Half-width in seconds of the inner window on each side of an end; 0.1 with Period 2
		/// gives 0.05 phase either side.
		/// </summary>
		public float PerfSec;

		public float GoodSec;

		/// <summary>
		/// When false, sg is -1 and Scr mirrors every path point around the panel's horizontal
		/// centre.
		/// </summary>
		public bool Right;

		/// <summary>
		/// Enlarges the head and bar by 25% while true.
		/// </summary>
		public bool Holding;

		/// <summary>
		/// Number of filled pips; reaching Cap turns the display blue and starts the flash once, on
		/// the rising edge.
		/// </summary>
		public int Streak;

		/// <summary>
		/// Used as the divisor of the eased streak fraction.
		/// </summary>
		public int Cap;

		/// <summary>
		/// Shown rounded to a whole percent to the right of the pips while Streak is above zero.
		/// </summary>
		public float BonusPct;

		/// <summary>
		/// On each frame this is true, Draw spawns a burst and restarts the first ring at the catch
		/// point.
		/// </summary>
		public bool CatchEvt;

		/// <summary>
		/// Same for the finish point, which has its own ring.
		/// </summary>
		public bool FinEvt;

		public Color CatchCol;

		public Color FinCol;

		/// <summary>
		/// When true, a marker dot is drawn on the path at CatchTickPhase.
		/// </summary>
		public bool CatchTick;

		public bool FinTick;

		public float CatchTickPhase;

		public float FinTickPhase;

		/// <summary>
		/// Floating label shown while CatchAge is between 0 and 1.15 seconds; only the part after
		/// the first colon is drawn.
		/// </summary>
		public string CatchText;

		public string FinText;

		public float CatchAge;

		public float FinAge;

		/// <summary>
		/// Stack count for the left dial; zero or less hides it, and only three stack pips exist.
		/// </summary>
		public int Blister;

		public int Sore;

		/// <summary>
		/// Share of the dial's 28-dot ring that is filled, counted from the top.
		/// </summary>
		public float BlisterFrac;

		public float SoreFrac;

		/// <summary>
		/// Shown rounded under the left dial as a negative percentage.
		/// </summary>
		public float WinPct;

		public float ThrustPct;

		/// <summary>
		/// Shown to one decimal; the string is rebuilt only when the rounded tenths change.
		/// </summary>
		public float Speed;

		/// <summary>
		/// Index of the key drawn as pressed: 0 up, 1 down, 2 left, 3 right, matching OneKey's dir;
		/// any other value highlights none.
		/// </summary>
		public int Held;

		/// <summary>
		/// Runs the head backward through RevMap, swaps the catch and finish label positions and
		/// stretches the windows to match.
		/// </summary>
		public bool Rev;

		/// <summary>
		/// Suppresses DrawKeyHints.
		/// </summary>
		public bool NoHints;
	}

	/// <summary>
	/// _spdTxt and _bonTxt cache formatted strings keyed by _spdKey and _bonKey, so no string is
	/// built on frames where the rounded value is unchanged.
	/// </summary>
	private static string _spdTxt;

	private static string _bonTxt;

	public const float PanelW = 700f;

	public const float PanelH = 350f;

	private const float WaterY = 200f;

	/// <summary>
	/// Eases between 0 and 1 at 1.6 per second, toward 1 while Streak is at Cap; it tints colors
	/// and, above 0.5, turns on the arcs.
	/// </summary>
	private static float _blue;

	/// <summary>
	/// Streak/Cap eased at 1.8 per second; drives glow sizes and the skin color ramp.
	/// </summary>
	private static float _skSm;

	/// <summary>
	/// Set to 1 when Streak first reaches Cap, then decays to 0 over 1.1 seconds.
	/// </summary>
	private static float _flashT;

	/// <summary>
	/// Last frame's Streak, kept for the rising-edge test.
	/// </summary>
	private static int _prevStreak;

	/// <summary>
	/// Unscaled time of the next arc rebuild.
	/// </summary>
	private static float _arcNext;

	/// <summary>
	/// This ring is shared by catch events and the flash; the F-suffixed fields belong to the
	/// finish ring.
	/// </summary>
	private static Vector2 _ringAt;

	private static Vector2 _ringAtF;

	private static Color _ringCol;

	private static Color _ringColF;

	/// <summary>
	/// Count every particle and bubble spawned; modulo the pool size they pick the slot, so new
	/// ones overwrite the oldest.
	/// </summary>
	private static int _pn;

	private static int _bn;

	/// <summary>
	/// Screen x where the last splash ripple started; its age _ripT starts at 9, where exp(-1.7*9)
	/// makes the splash term negligible.
	/// </summary>
	private static float _ripX;

	/// <summary>
	/// int.MinValue matches no rounded value, so the first call always builds the text.
	/// </summary>
	private static int _spdKey = int.MinValue;

	private static int _bonKey = int.MinValue;

	/// <summary>
	/// _lit holds each rune's eased glow and _rpos its screen position, both indexed group*5+letter
	/// over the 20 runes.
	/// </summary>
	private static readonly float[] _lit = new float[20];

	private static readonly Vector2[] _rpos = new Vector2[20];

	private static readonly float[] _rph = new float[20];

	/// <summary>
	/// -1 marks no previous frame, which Crossed treats as no crossing.
	/// </summary>
	private static float _prevC = -1f;

	/// <summary>
	/// Screen positions of the N loop samples, refilled at the start of each Draw and read by all
	/// later passes.
	/// </summary>
	private static readonly Vector2[] _pts = new Vector2[N];

	/// <summary>
	/// Scratch for one strip's path crossings; at most 8 are collected.
	/// </summary>
	private static readonly float[] _ys = new float[10];

	/// <summary>
	/// Ring ages start above the 0.55 second lifetime, so no ring shows until an event resets them
	/// to 0.
	/// </summary>
	private static float _ringAge = 9f;

	private static float _ringAgeF = 9f;

	/// <summary>
	/// Pool of 220 particles; a slot whose life is at or below zero is idle.
	/// </summary>
	private static readonly Particle[] _ps = new Particle[220];

	private static readonly Bubble[] _bub = new Bubble[40];

	private static float _ripT = 9f;

	/// <summary>
	/// Arc geometry from BuildArcs: head arcs are point offsets from the head in panel units, path
	/// arcs are a start sample index plus sideways jitter; all are empty until the first rebuild.
	/// </summary>
	private static Vector2[][] _arcE = new Vector2[0][];

	private static int[] _arcPathJ = new int[0];

	private static float[][] _arcPathJit = new float[0][];

	/// <summary>
	/// Five-letter words; DrawRunes reads letters 0 to 4 of each, and RuneWord picks one by index.
	/// </summary>
	private static readonly string[] Words = new string[4] { "kriba", "trifa", "liuka", "huila" };

	/// <summary>
	/// Number of loop samples; indices wrap with % N so the loop is closed.
	/// </summary>
	private const int N = 200;

	private const int NR = 20;

	/// <summary>
	/// Screen y of the water surface at screen x. x is normalised across the loop's span [x0,x1],
	/// mirrored when sg is not positive, and the height from EmberPath.Height lifts the surface
	/// above WaterY by 60% of the path's vertical scale.
	/// </summary>
	private static float SurfAt(float x, float x0, float x1, float sg, float cc, Vector2 o, float s)
	{
		float xn = Mathf.Clamp01((x - x0) / (x1 - x0));
		float height = EmberPath.Height(cc, (sg > 0f) ? xn : (1f - xn));
		return o.y + (WaterY - height * EmberPath.Ky * 0.6f) * s;
	}

	/// <summary>
	/// Vertical surface offset in pixels, built from three drifting sines up to 2.8 units together
	/// and a travelling wave near the blade scaled by prox and fading over 60 units. A splash from
	/// ripX fades over 90 units and in time as e^(-1.7*ripT), about 0.18 after one second.
	/// Distances are unscaled units and the sum is multiplied by s.
	/// </summary>
	private static float Ripple(float x, float t, float emx, float prox, float s, float ripX, float ripT)
	{
		float ux = x / s;
		float idle = 1.5f * Mathf.Sin(ux * 0.09f + t * 3.2f) + 0.8f * Mathf.Sin(ux * 0.23f - t * 4.7f) + 0.5f * Mathf.Sin(ux * 0.41f + t * 6.1f);
		float bladeDist = Mathf.Abs(x - emx) / s;
		float wave = idle + prox * 3.4f * Mathf.Sin(bladeDist * 0.3f - t * 10f) * Mathf.Exp(-bladeDist / 60f);
		float splashDist = Mathf.Abs(x - ripX) / s;
		return (wave + 5.5f * Mathf.Sin(splashDist * 0.26f - ripT * 13f) * Mathf.Exp(-splashDist / 90f) * Mathf.Exp(-ripT * 1.7f)) * s;
	}

	/// <summary>
	/// True when the phase moved forward from prev to now and passed at, wrapping at 1. A step of
	/// half a cycle or more, which includes any backward move, counts as none; ending exactly on at
	/// counts, starting on it does not. prev 0.95, now 0.03, at 0 gives toAt 0.05 within step 0.08,
	/// so true.
	/// </summary>
	private static bool Crossed(float prev, float now, float at)
	{
		if (prev < 0f)
		{
			return false;
		}
		float toAt = Mathf.Repeat(at - prev, 1f);
		float step = Mathf.Repeat(now - prev, 1f);
		return step < 0.5f && toAt > 0f && toAt <= step;
	}

	private static float WrapDist(float a, float b)
	{
		return Mathf.Abs(Mathf.Repeat(a - b + 0.5f, 1f) - 0.5f);
	}

	/// <summary>
	/// Launches n particles from at, given in panel-relative unscaled units. Each gets an upward
	/// speed of 120 to 300 and a sideways one up to 100 units/s, both times power, and lives 0.55
	/// to 1 s.
	/// </summary>
	private static void Burst(Vector2 at, Color col, int n, float power)
	{
		for (int i = 0; i < n; i++)
		{
			int slot = _pn++ % _ps.Length;
			_ps[slot].pos = at;
			_ps[slot].vel = new Vector2(UnityEngine.Random.Range(-100f, 100f) * power, -UnityEngine.Random.Range(120f, 300f) * power);
			_ps[slot].max = _ps[slot].life = UnityEngine.Random.Range(0.55f, 1f);
			_ps[slot].size = UnityEngine.Random.Range(2.2f, 4.4f);
			_ps[slot].col = col;
		}
	}

	/// <summary>
	/// Returns a letter's strokes as groups of four numbers (x0, y0, x1, y1) in a unit box with y
	/// pointing up; DrawGlyph flips y and narrows x to 70%. Any other character yields an empty
	/// array and draws nothing.
	/// </summary>
	private static float[] Glyph(char c)
	{
		return c switch
		{
			'k' => new float[8] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.72f, 0.82f, 0.32f }, 
			'r' => new float[16]
			{
				0.2f, 0f, 0.2f, 1f, 0.2f, 1f, 0.8f, 0.74f, 0.8f, 0.74f,
				0.2f, 0.48f, 0.2f, 0.48f, 0.8f, 0f
			}, 
			'i' => new float[4] { 0.5f, 0f, 0.5f, 1f }, 
			'b' => new float[20]
			{
				0.2f, 0f, 0.2f, 1f, 0.2f, 1f, 0.78f, 0.75f, 0.78f, 0.75f,
				0.2f, 0.5f, 0.2f, 0.5f, 0.78f, 0.25f, 0.78f, 0.25f, 0.2f, 0f
			}, 
			'a' => new float[8] { 0.45f, 0f, 0.45f, 1f, 0.45f, 0.62f, 0.88f, 0.22f }, 
			't' => new float[12]
			{
				0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0.12f, 0.62f, 0.5f, 1f,
				0.88f, 0.62f
			}, 
			'f' => new float[12]
			{
				0.35f, 0f, 0.35f, 1f, 0.35f, 0.5f, 0.85f, 0.88f, 0.35f, 0.18f,
				0.85f, 0.56f
			}, 
			'l' => new float[8] { 0.3f, 0f, 0.3f, 1f, 0.3f, 0.4f, 0.82f, 0.88f }, 
			'u' => new float[12]
			{
				0.2f, 0f, 0.2f, 1f, 0.2f, 1f, 0.8f, 0.64f, 0.8f, 0.64f,
				0.8f, 0f
			}, 
			'h' => new float[12]
			{
				0.5f, 0f, 0.5f, 1f, 0.12f, 0.18f, 0.88f, 0.82f, 0.12f, 0.82f,
				0.88f, 0.18f
			}, 
			_ => new float[0], 
		};
	}

	/// <summary>
	/// Draws one of the four words fully lit, centred on center, with phase clamped to 0..3.
	/// Letters are 0.8*size apart: for size 30 and five letters the pitch is 24, so they sit at
	/// -48, -24, 0, 24 and 48 from centre.
	/// </summary>
	public static void RuneWord(int phase, Vector2 center, float size, Color lit, float s)
	{
		Carve.Init();
		string word = Words[Mathf.Clamp(phase, 0, 3)];
		float pitch = size * 0.8f;
		float x0 = center.x - pitch * (word.Length - 1) * 0.5f;
		for (int i = 0; i < word.Length; i++)
		{
			DrawGlyph(word[i], new Vector2(x0 + i * pitch, center.y), size, 1f, lit, lit, 2.6f * s, s, 1f);
		}
	}

	/// <summary>
	/// Draws a glyph in four passes over every segment, each on top of the last: a wide soft glow
	/// in glowCol, a pale line shifted 1.5 units down, a dark groove, and a thin core in litCol. li
	/// is the glow level; at 0.02 or below the glow and core passes are skipped, leaving only the
	/// carved groove. B widens and brightens the glow.
	/// </summary>
	private static void DrawGlyph(char ch, Vector2 center, float size, float li, Color litCol, Color glowCol, float th, float s, float B)
	{
		float[] segs = Glyph(ch);
		for (int i = 0; i < 4; i++)
		{
			if ((i == 0 || i == 3) && li <= 0.02f)
			{
				continue;
			}
			// Stops at the last complete group of four.
			for (int j = 0; j + 3 < segs.Length; j += 4)
			{
				Vector2 from = center + new Vector2((segs[j] - 0.5f) * 0.7f * size, (0.5f - segs[j + 1]) * size);
				Vector2 to = center + new Vector2((segs[j + 2] - 0.5f) * 0.7f * size, (0.5f - segs[j + 3]) * size);
				switch (i)
				{
				case 0:
					Carve.Line(from, to, th * (3.6f + 1.4f * B), new Color(glowCol.r, glowCol.g, glowCol.b, Mathf.Clamp01(0.22f * li * B)));
					break;
				case 1:
					Carve.Line(from + new Vector2(0f, 1.5f * s), to + new Vector2(0f, 1.5f * s), th * 1.2f, new Color(0.85f, 0.8f, 0.7f, 0.2f));
					break;
				case 2:
					Carve.Line(from, to, th * 1.25f, new Color(0.04f, 0.03f, 0.025f, 0.92f));
					break;
				default:
					Carve.Line(from, to, th * 0.7f, new Color(litCol.r, litCol.g, litCol.b, Mathf.Clamp01(li * (0.8f + 0.2f * B))));
					break;
				}
			}
		}
	}

	/// <summary>
	/// Maps a path point to screen. x is measured from EmberPath.XMid, scaled by Kx, mirrored by sg
	/// and centred on panel x 350, half of PanelW. y is measured down from WaterY, so larger model
	/// y sits higher. Both are scaled by s and offset by o.
	/// </summary>
	private static Vector2 Scr(Vector2 m, Vector2 o, float s, float sg)
	{
		return new Vector2(o.x + (350f + sg * (m.x - EmberPath.XMid) * EmberPath.Kx) * s, o.y + (WaterY - m.y * EmberPath.Ky) * s);
	}

	/// <summary>
	/// Renders the panel for one frame and advances all animation state by the frame's unscaled
	/// time. The order of passes is the draw order: slab, water, bubbles, path groove, trail glow,
	/// windows, runes, hints, head, markers, particles, rings, text, pips, dials, arcs.
	/// </summary>
	public static void Draw(Rect panel, float s, ref State st, GUIStyle label, float stoneAlpha)
	{
		Carve.Init();
		// Capping the step at 0.05 s keeps a stalled frame from throwing particles and eased
		// values far ahead.
		float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
		_blue = Mathf.MoveTowards(_blue, (st.Streak >= st.Cap) ? 1f : 0f, dt * 1.6f);
		float blue = _blue;
		_skSm = Mathf.MoveTowards(_skSm, Mathf.Clamp01((float)st.Streak / (float)st.Cap), dt * 1.8f);
		float skSm = _skSm;
		// The flash starts only on the frame Streak first reaches Cap, not on every frame at Cap.
		if (st.Streak >= st.Cap && _prevStreak < st.Cap)
		{
			_flashT = 1f;
		}
		_prevStreak = st.Streak;
		_flashT = Mathf.MoveTowards(_flashT, 0f, dt / 1.1f);
		float sg = (st.Right ? 1f : (-1f));
		Vector2 position = panel.position;
		Color outGlow;
		Color skin = Ui.EmberRamp(skSm, out outGlow);
		float topW = 0.78f + 0.62f * skSm + 0.3f * blue;
		float alphaK = Mathf.Min(1f, topW);
		Color baseC = Color.Lerp(new Color(0.45f, 0.96f, 0.4f), new Color(0.55f, 1f, 1f), blue);
		Color hotC = Color.Lerp(new Color(1f, 0.8f, 0.3f), new Color(0.45f, 0.75f, 1f), blue);
		Color outline = Color.Lerp(skin, Color.white, _flashT * 0.9f);
		outline.a = Mathf.Clamp01(0.16f + 0.5f * skSm + 0.22f * blue + 0.6f * _flashT);
		Carve.Slab(panel, s, stoneAlpha, 3.7f, outline, 1f);
		float phase = Mathf.Repeat(st.C, 1f);
		// In Rev the head runs backward, and RevMap swaps how much of the cycle each side of the
		// loop takes.
		float headPhase = (st.Rev ? Mathf.Repeat(RevMap(phase, st.Drv), 1f) : phase);
		Vector2 headPos = Scr(EmberPath.Along(headPhase, st.Drv), position, s, sg);
		Vector2 cen = Vector2.zero;
		// cen, the mean of the samples, serves as the inside point for outward directions.
		for (int i = 0; i < N; i++)
		{
			_pts[i] = Scr(EmberPath.Along((float)i / N, st.Drv), position, s, sg);
			cen += _pts[i];
		}
		cen /= N;
		float pf = st.PerfSec / st.Period;
		float gf = st.GoodSec / st.Period;
		Vector2 toPivot = EmberPath.Pivot - EmberPath.Along(headPhase, st.Drv);
		// The blade sits 30.5 units from the head on the side away from EmberPath.Pivot, with the
		// direction taken in screen space (x mirrored, y flipped).
		Vector2 bladePos = headPos - new Vector2(sg * toPivot.x, 0f - toPivot.y).normalized * (30.5f * s);
		// In Rev the surface follows phase minus Drv on the mirrored side, not the remapped head
		// phase.
		float waterC = (st.Rev ? Mathf.Repeat(phase - st.Drv, 1f) : headPhase);
		float waterSg = (st.Rev ? -sg : sg);
		float xMin = float.MaxValue;
		float xMax = float.MinValue;
		for (int j = 0; j < N; j++)
		{
			xMin = Mathf.Min(xMin, _pts[j].x);
			xMax = Mathf.Max(xMax, _pts[j].x);
		}
		int quality = Cfg.HudQuality.Value;
		// Strip width by quality is 3, 4.5 or 6 units times s, rounded, at least 2 px; Mathf.Round
		// sends halves to even, so quality 1 at s = 1 gives 4 px.
		float stripW = Mathf.Max(2f, Mathf.Round(((quality >= 2) ? 3f : ((quality == 1) ? 4.5f : 6f)) * s));
		xMin = Mathf.Floor(xMin);
		int strips = Mathf.CeilToInt((xMax - xMin) / stripW);
		float unscaledTime = Time.unscaledTime;
		Color darkCol = new Color(0f, 0f, 0f, 0.3f);
		Color waterCol = Color.Lerp(new Color(0.3f, 0.6f, 0.92f, 0.24f), new Color(0.28f, 0.55f, 1f, 0.28f), blue);
		Color deepCol = Color.Lerp(new Color(0.04f, 0.14f, 0.38f, 0.42f), new Color(0.05f, 0.12f, 0.5f, 0.46f), blue);
		Color shineCol = Color.Lerp(new Color(0.62f, 0.95f, 1f, 0.34f), new Color(0.7f, 0.9f, 1f, 0.4f), blue);
		// Foam placement reshuffles 64 times per cycle.
		int foamStep = (int)(waterC * 64f);
		float bladeSurfY = SurfAt(bladePos.x, xMin, xMax, waterSg, waterC, position, s);
		// prox falls as e^(-d/30) with the blade's vertical distance d from the surface in units,
		// about 0.37 of its peak at 30 units. It is then scaled by 0.78 to 1 as the eased streak
		// grows.
		float prox = Mathf.Exp(-Mathf.Abs(bladePos.y - bladeSurfY) / (30f * s)) * (0.45f + 0.55f * Mathf.Min(1f, 0.6f + skSm));
		bool bladeAbove = bladePos.y < bladeSurfY;
		_ripT += dt;
		Color baseA = Color.Lerp(skin, Color.white, 0.35f);
		for (int k = 0; k < strips; k++)
		{
			float stripX = xMin + k * stripW;
			float midX = stripX + stripW * 0.5f;
			int hits = 0;
			// Collects where this strip's centre line crosses the loop's edges, stopping at 8.
			for (int l = 0; l < N && hits < 8; l++)
			{
				Vector2 p0 = _pts[l];
				Vector2 p1 = _pts[(l + 1) % N];
				// Half-open test: a sample lying exactly on midX counts for one edge only, so
				// crossings pair up.
				if ((p0.x <= midX && p1.x > midX) || (p1.x <= midX && p0.x > midX))
				{
					_ys[hits++] = p0.y + (midX - p0.x) / (p1.x - p0.x) * (p1.y - p0.y);
				}
			}
			// Insertion sort of the few crossings top to bottom, so consecutive pairs bound inside
			// spans under the even-odd rule.
			for (int m = 1; m < hits; m++)
			{
				float key = _ys[m];
				int j = m - 1;
				while (j >= 0 && _ys[j] > key)
				{
					_ys[j + 1] = _ys[j];
					j--;
				}
				_ys[j + 1] = key;
			}
			// Surface height at the strip centre plus ripple; slope is the ripple difference
			// across two strip widths and feeds the highlight and foam.
			float surfY = SurfAt(midX, xMin, xMax, waterSg, waterC, position, s) + Ripple(midX, unscaledTime, bladePos.x, prox, s, _ripX, _ripT);
			float slope = Ripple(midX + stripW, unscaledTime, bladePos.x, prox, s, _ripX, _ripT) - Ripple(midX - stripW, unscaledTime, bladePos.x, prox, s, _ripX, _ripT);
			float alpha = 0.55f + 0.45f * Mathf.Sin(midX / s * 0.055f + unscaledTime * 0.55f) * Mathf.Sin(midX / s * 0.021f - unscaledTime * 0.31f + 1.7f);
			// Each pair (top, bottom) is one inside span; spans under half a pixel are skipped.
			for (int n = 0; n + 1 < hits; n += 2)
			{
				float top = _ys[n];
				float bottom = _ys[n + 1];
				if (bottom - top < 0.5f)
				{
					continue;
				}
				Ui.Fill(new Rect(stripX, top, stripW, bottom - top), darkCol);
				// Water starts at the surface or the span top, whichever is lower on screen; a
				// span wholly above the surface stays dry.
				float wetTop = Mathf.Max(top, surfY);
				if (wetTop >= bottom)
				{
					continue;
				}
				float wetH = bottom - wetTop;
				Ui.Fill(new Rect(stripX, wetTop, stripW, wetH), waterCol);
				// Deep tint over the lower three quarters of the wet part.
				Carve.VGrad(new Rect(stripX, wetTop + wetH * 0.25f, stripW, wetH * 0.75f), deepCol, fadeDown: false);
				if (quality >= 1)
				{
					Carve.VGrad(new Rect(stripX, wetTop, stripW, Mathf.Min(wetH, 26f * s)), new Color(shineCol.r, shineCol.g, shineCol.b, shineCol.a * alpha), fadeDown: true);
				}
				if (bladeAbove && prox > 0.05f)
				{
					float dx = (midX - bladePos.x) / s;
					// Gaussian glow under the blade: dx*dx/338 equals dx*dx/(2*13*13), so it falls
					// to about 0.61 at 13 units to either side. The flicker keeps it between 0.3
					// and 1 times prox.
					float bladeGlow = Mathf.Exp(-dx * dx / 338f) * prox * (0.65f + 0.35f * Mathf.Sin(unscaledTime * 17f + midX * 0.4f));
					if (bladeGlow > 0.03f)
					{
						Carve.VGrad(new Rect(stripX, wetTop, stripW, Mathf.Min(wetH, 64f * s)), new Color(baseA.r, baseA.g, baseA.b, Mathf.Clamp01(0.55f * bladeGlow)), fadeDown: true);
					}
				}
				// The surface line and foam are drawn only where the surface lies inside this
				// span.
				if (surfY >= top)
				{
					float lineLit = Mathf.Clamp01(0.55f - slope * 0.045f / s);
					Ui.Fill(new Rect(stripX, wetTop - 1f * s, stripW, 2f * s), new Color(0.92f, 0.98f, 1f, 0.38f + 0.45f * lineLit));
					float xn = ((waterSg > 0f) ? ((midX - xMin) / (xMax - xMin)) : (1f - (midX - xMin) / (xMax - xMin)));
					// Foam needs the modelled height to change by more than 0.014 over the next
					// 0.012 of phase, or a ripple slope steeper than 5 units. Among those, only
					// strips whose hash exceeds 0.55 get a dot.
					if (Mathf.Abs(EmberPath.Height(waterC + 0.012f, xn) - EmberPath.Height(waterC, xn)) > 0.014f || Mathf.Abs(slope) > 5f * s)
					{
						if (Carve.Hash(k, foamStep) > 0.55f)
						{
							Carve.Dot(new Vector2(midX, Mathf.Max(top, wetTop - (2f + 8f * Carve.Hash(foamStep, k)) * s)), 2.3f * s, new Color(0.92f, 0.98f, 1f, 0.6f));
						}
					}
				}
				// Sparkles tick 7 times per second. At quality 2 or more, a strip sparkles in a
				// tick when its hash exceeds 0.975, fading in and out over the tick by a half
				// sine.
				int sparkTick = (int)(unscaledTime * 7f);
				float sparkFrac = unscaledTime * 7f - sparkTick;
				if (quality >= 2 && Carve.Hash(k * 7 + 3, sparkTick) > 0.975f)
				{
					Carve.Dot(new Vector2(midX, wetTop + (5f + 0.7f * wetH * Carve.Hash(sparkTick, k)) * s), 2.4f * s, new Color(0.9f, 1f, 1f, 0.55f * Mathf.Sin(sparkFrac * Mathf.PI)));
				}
			}
		}
		// Bubbles spawn only while the blade is under water and less than 140 units below the
		// surface, about 16 per second since each frame's chance is dt*16.
		if (!bladeAbove && bladePos.y < bladeSurfY + 140f * s && UnityEngine.Random.value < dt * 16f)
		{
			int slot = _bn++ % _bub.Length;
			_bub[slot].pos = bladePos + new Vector2(UnityEngine.Random.Range(-6f, 6f) * s, 0f);
			_bub[slot].vel = new Vector2(UnityEngine.Random.Range(-8f, 8f), -UnityEngine.Random.Range(34f, 70f));
			_bub[slot].max = _bub[slot].life = UnityEngine.Random.Range(0.8f, 1.6f);
			_bub[slot].size = UnityEngine.Random.Range(1.4f, 3.2f);
		}
		for (int i = 0; i < _bub.Length; i++)
		{
			// A slot whose life is at or below zero is free.
			if (!(_bub[i].life <= 0f))
			{
				_bub[i].life -= dt;
				_bub[i].pos += new Vector2(_bub[i].vel.x + 7f * Mathf.Sin(unscaledTime * 5f + i), _bub[i].vel.y) * dt * s;
				// A bubble is retired once it rises above the surface line at its x.
				if (_bub[i].pos.y < SurfAt(_bub[i].pos.x, xMin, xMax, waterSg, waterC, position, s))
				{
					_bub[i].life = 0f;
					continue;
				}
				float fade = Mathf.Clamp01(_bub[i].life / _bub[i].max);
				Carve.Hard(_bub[i].pos, _bub[i].size * s, new Color(0.8f, 0.95f, 1f, 0.28f * fade));
				Carve.Hard(_bub[i].pos + new Vector2(-0.4f, -0.5f) * s, _bub[i].size * 0.45f * s, new Color(1f, 1f, 1f, 0.7f * fade));
			}
		}
		// The path is a carved groove: a pale pass shifted down, then a dark pass on top.
		for (int i = 0; i < N; i++)
		{
			Carve.Hard(_pts[i] + new Vector2(0f, 1.8f * s), 8.6f * s, new Color(0.85f, 0.8f, 0.7f, 0.16f));
		}
		for (int i = 0; i < N; i++)
		{
			Carve.Hard(_pts[i], 7.6f * s, new Color(0.03f, 0.025f, 0.02f, 0.93f));
		}
		float tailLen = 0.5f;
		float leadLen = 0.07f + 0.03f * skSm;
		for (int i = 0; i < N; i++)
		{
			float ptC = (float)i / N;
			// behind is how far this point lies behind the head in the direction of travel; the
			// tail fades over half a cycle. ahead is how far ahead it lies; a short lead of 0.07 to
			// 0.10 cycle glows at 0.7 strength.
			float behind = (st.Rev ? Mathf.Repeat(ptC - headPhase, 1f) : Mathf.Repeat(headPhase - ptC, 1f));
			float ahead = (st.Rev ? Mathf.Repeat(headPhase - ptC, 1f) : Mathf.Repeat(ptC - headPhase, 1f));
			// Squared falloff: a point 0.25 behind the head gets (1-0.5)^2 = 0.25 of the tail
			// glow.
			float tail = ((behind < tailLen) ? (Mathf.Pow(1f - behind / tailLen, 2f) * 1f) : 0f);
			float lead = ((ahead < leadLen) ? (Mathf.Pow(1f - ahead / leadLen, 2f) * 0.7f) : 0f);
			float glow = Mathf.Max(tail, lead);
			Carve.Dot(_pts[i], 4.8f * s, new Color(skin.r, skin.g, skin.b, 0.1f + 0.06f * skSm));
			if (glow <= 0.01f)
			{
				continue;
			}
			// Only even samples get the wide halo.
			if ((i & 1) == 0)
			{
				Carve.Dot(_pts[i], (22f + 10f * skSm) * s, new Color(skin.r, skin.g, skin.b, Mathf.Clamp01(0.08f * glow * topW)));
			}
			Carve.Dot(_pts[i], (3.6f + 3.8f * glow * topW) * s, new Color(Mathf.Lerp(skin.r, outGlow.r, glow), Mathf.Lerp(skin.g, outGlow.g, glow), Mathf.Lerp(skin.b, outGlow.b, glow), 0.95f * glow * alphaK));
		}
		float drv = st.Drv;
		// Ratios of the reversed head's path speed on each side of the loop, used in Rev so each
		// window covers the same time before and after its end. Drv 0.4 gives kLo 0.667 and kHi
		// 1.5.
		float kLo = drv / (1f - drv);
		float kHi = (1f - drv) / drv;
		if (!st.Rev)
		{
			Inlay(0f, drv, pf, gf, baseC, hotC, position, s, sg);
			Inlay(drv, drv, pf, gf, baseC, hotC, position, s, sg);
		}
		else
		{
			Inlay(0f, drv, pf, gf, baseC, hotC, position, s, sg, kHi, kLo);
			Inlay(drv, drv, pf, gf, baseC, hotC, position, s, sg, kLo, kHi);
		}
		DrawRunes(position, s, sg, st.Drv, headPhase, cen, dt, skin, outGlow, topW, label, st.Rev);
		if (!st.NoHints)
		{
			DrawKeyHints(panel, position, s, sg, st, cen, label);
		}
		// Same direction as the blade offset; the bar lies along it, centred on the head.
		Vector2 oarToPivot = EmberPath.Pivot - EmberPath.Along(headPhase, st.Drv);
		Vector2 oarDir = new Vector2(sg * oarToPivot.x, 0f - oarToPivot.y).normalized;
		float flashT = _flashT;
		Color headCol = Color.Lerp(skin, Color.white, flashT * 0.85f);
		Color coreCol = Color.Lerp(outGlow, Color.white, flashT);
		float flicker = 0.88f + 0.12f * Mathf.Sin(Time.unscaledTime * 23f) + 0.06f * Mathf.Sin(Time.unscaledTime * 11f);
		float holdK = (st.Holding ? 1.25f : 1f);
		float glowK = 0.85f + 0.5f * skSm + 0.35f * blue + 0.9f * flashT;
		float oarLen = (54f + 14f * skSm) * s * (1f + 0.25f * flashT);
		Vector2 farEnd = headPos - oarDir * (oarLen * 0.5f);
		Vector2 nearEnd = headPos + oarDir * (oarLen * 0.5f);
		Carve.Dot(headPos, 34f * s * flicker * holdK * glowK, new Color(headCol.r, headCol.g, headCol.b, Mathf.Clamp01(0.2f * topW + 0.5f * flashT)));
		Carve.Line(farEnd, nearEnd, 15f * s * holdK * (1f + 0.5f * flashT), new Color(headCol.r, headCol.g, headCol.b, Mathf.Clamp01(0.18f * topW + 0.3f * flashT)));
		Carve.Line(farEnd, nearEnd, 8f * s * holdK, new Color(headCol.r, headCol.g, headCol.b, Mathf.Clamp01(0.85f * alphaK + 0.15f * flashT)));
		Carve.Line(Vector2.Lerp(farEnd, nearEnd, 0.04f), Vector2.Lerp(farEnd, nearEnd, 0.96f), 3.6f * s, new Color(coreCol.r, coreCol.g, coreCol.b, 0.95f));
		Carve.Line(Vector2.Lerp(farEnd, nearEnd, 0.15f), Vector2.Lerp(farEnd, nearEnd, 0.85f), 1.5f * s, new Color(1f, 1f, 1f, 0.95f));
		Carve.Dot(headPos, 18f * s * flicker * holdK * glowK, new Color(headCol.r, headCol.g, headCol.b, Mathf.Clamp01(0.55f * alphaK + 0.4f * flashT)));
		Carve.Dot(headPos, 9f * s * holdK * (0.9f + 0.4f * skSm), new Color(coreCol.r, coreCol.g, coreCol.b, 0.95f));
		Carve.Dot(headPos, 4.4f * s, new Color(1f, 1f, 1f, 1f));
		// At a decay of 1/1.1 per second the flash stays above 0.98 for about 22 ms, so this fires
		// just after it starts. Burst takes panel-relative unscaled positions, hence the
		// subtraction and division.
		if (flashT > 0.98f)
		{
			Burst((headPos - position) / s, Color.white, 34, 1.7f);
			_ringAge = 0f;
			_ringAt = headPos;
			_ringCol = Color.white;
		}
		if (st.CatchTick)
		{
			Marker(Scr(EmberPath.Along(st.CatchTickPhase, st.Drv), position, s, sg), st.CatchCol, s);
		}
		if (st.FinTick)
		{
			Marker(Scr(EmberPath.Along(st.FinTickPhase, st.Drv), position, s, sg), st.FinCol, s);
		}
		Vector2 below = new Vector2(0f, 26f * s);
		// In Rev the catch and finish points trade ends of the loop; both labels sit 26 units
		// below their point.
		Vector2 catchAt = Scr(EmberPath.Along(st.Rev ? st.Drv : 0f, st.Drv), position, s, sg) + below;
		Vector2 finAt = Scr(EmberPath.Along(st.Rev ? 0f : st.Drv, st.Drv), position, s, sg) + below;
		Color splashCol = Color.Lerp(new Color(0.85f, 0.95f, 1f, 0.9f), outGlow, 0.35f * blue);
		Vector2 zeroAt = Scr(EmberPath.Along(0f, st.Drv), position, s, sg) + below;
		Vector2 drvAt = Scr(EmberPath.Along(st.Drv, st.Drv), position, s, sg) + below;
		// Splashes and ripple origins follow the raw phase crossing 0 and Drv, apart from Rev and
		// the event flags.
		if (Crossed(_prevC, phase, 0f))
		{
			Burst((zeroAt - position) / s, splashCol, 14, 1f);
			_ripX = zeroAt.x;
			_ripT = 0f;
		}
		if (Crossed(_prevC, phase, st.Drv))
		{
			Burst((drvAt - position) / s, splashCol, 12, 0.85f);
			_ripX = drvAt.x;
			_ripT = 0f;
		}
		if (st.CatchEvt)
		{
			Burst((catchAt - position) / s, st.CatchCol, 22, 1.35f);
			_ringAge = 0f;
			_ringAt = catchAt;
			_ringCol = st.CatchCol;
		}
		if (st.FinEvt)
		{
			Burst((finAt - position) / s, st.FinCol, 22, 1.2f);
			_ringAgeF = 0f;
			_ringAtF = finAt;
			_ringColF = st.FinCol;
		}
		// Must come after both Crossed calls, which compare against last frame's phase.
		_prevC = phase;
		for (int i = 0; i < _ps.Length; i++)
		{
			if (!(_ps[i].life <= 0f))
			{
				_ps[i].life -= dt;
				// Gravity of 720 units/s^2 pulls particles back down after their upward launch.
				_ps[i].vel.y += 720f * dt;
				_ps[i].pos += _ps[i].vel * dt;
				float fade = Mathf.Clamp01(_ps[i].life / _ps[i].max);
				Color col = _ps[i].col;
				col.a *= fade;
				// Particles shrink from 1.2 to 0.6 of their size as they fade.
				Carve.Dot(position + _ps[i].pos * s, _ps[i].size * s * (0.6f + 0.6f * fade), col);
			}
		}
		DrawRing(ref _ringAge, _ringAt, _ringCol, dt, s);
		DrawRing(ref _ringAgeF, _ringAtF, _ringColF, dt, s);
		Floating(label, st.CatchText, st.CatchAge, catchAt, st.CatchCol, s);
		Floating(label, st.FinText, st.FinAge, finAt, st.FinCol, s);
		DrawPips(panel, s, st, blue, label);
		// The debuff dials sit in the slab's upper corners: blistered hands left, sore back right.
		DrawDebuff(new Vector2(panel.x + 60f * s, panel.y + 70f * s), s, 0, st.Blister, st.BlisterFrac, st.WinPct, label);
		DrawDebuff(new Vector2(panel.xMax - 60f * s, panel.y + 70f * s), s, 1, st.Sore, st.SoreFrac, st.ThrustPct, label);
		// Arcs appear only past the midpoint of the blue transition and are rebuilt 20 times per
		// second.
		if (blue > 0.5f)
		{
			if (Time.unscaledTime >= _arcNext)
			{
				_arcNext = Time.unscaledTime + 0.05f;
				BuildArcs();
			}
			Color arcGlow = new Color(0.35f, 0.65f, 1f, 0.26f * blue);
			Color arcCore = new Color(0.85f, 0.96f, 1f, 0.95f * blue);
			for (int i = 0; i < _arcE.Length; i++)
			{
				Vector2[] arc = _arcE[i];
				for (int j = 0; j + 1 < arc.Length; j++)
				{
					Vector2 p0 = headPos + arc[j] * s;
					Vector2 p1 = headPos + arc[j + 1] * s;
					Carve.Line(p0, p1, 5f * s, arcGlow);
					Carve.Line(p0, p1, 1.8f * s, arcCore);
				}
			}
			for (int i = 0; i < _arcPathJ.Length; i++)
			{
				int j = _arcPathJ[i];
				float[] jit = _arcPathJit[i];
				Vector2 prev = _pts[j % N];
				// Each path arc spans from its start sample to 12 samples further on, bent
				// sideways by its jitter; the last point gets no offset, so the arc ends on the
				// path.
				Vector2 along = (_pts[(j + 12) % N] - _pts[j % N]).normalized;
				for (int k = 1; k < jit.Length; k++)
				{
					Vector2 next = Vector2.Lerp(_pts[j % N], _pts[(j + 12) % N], (float)k / (jit.Length - 1));
					next += new Vector2(0f - along.y, along.x) * jit[k] * s * ((k == jit.Length - 1) ? 0f : 1f);
					Carve.Line(prev, next, 4f * s, arcGlow);
					Carve.Line(prev, next, 1.5f * s, arcCore);
					prev = next;
				}
			}
		}
	}

	/// <summary>
	/// Draws event text above its point for 1.15 s: opaque until 0.55 s, then fading over 0.6 s,
	/// and rising 30 units over the first 0.8 s. It starts 1.5 times larger, the pop decaying as
	/// e^(-10*age), about 1.18 after 0.1 s. Text up to the first colon is dropped, so "A: +5" shows
	/// "+5". The shared label's size and alignment are restored afterward.
	/// </summary>
	private static void Floating(GUIStyle label, string text, float age, Vector2 at, Color col, float s)
	{
		if (age < 0f || age > 1.15f || string.IsNullOrEmpty(text))
		{
			return;
		}
		int colon = text.IndexOf(':');
		string shown = ((colon >= 0) ? text.Substring(colon + 1).Trim() : text);
		float alpha = ((age < 0.55f) ? 1f : Mathf.Clamp01(1f - (age - 0.55f) / 0.6f));
		float pop = 1f + 0.5f * Mathf.Exp(-age * 10f);
		int fontSize = label.fontSize;
		TextAnchor alignment = label.alignment;
		label.alignment = TextAnchor.MiddleCenter;
		label.fontSize = Mathf.RoundToInt(28f * s * pop);
		Vector2 pos = at + new Vector2(0f, (-34f - 30f * Mathf.Clamp01(age / 0.8f)) * s);
		DifferentStrokesPlugin.TextOut(new Rect(pos.x - 90f * s, pos.y - 16f * s, 180f * s, 32f * s), shown, new Color(col.r, col.g, col.b, alpha), label);
		label.fontSize = fontSize;
		label.alignment = alignment;
	}

	internal static void GuideKey(Vector2 c, int dir, Color lit, float s)
	{
		OneKey(c, dir, on: true, held: false, 0f, lit, s);
	}

	/// <summary>
	/// Draws a key cap with an arrow: dir 0 up, 1 down, 2 left, anything else right. on lights it
	/// in lit, near (0 to 1) swells it by up to 22% and adds a halo, and held fills it with lit and
	/// darkens the arrow. The arrow scales with size/(13*s), about 1.46 at the base 19 units, so it
	/// grows with the swell.
	/// </summary>
	private static void OneKey(Vector2 c, int dir, bool on, bool held, float near, Color lit, float s)
	{
		float size = 19f * s * (on ? (1f + 0.22f * near) : 1f);
		Rect box = new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size);
		if (on && near > 0.02f)
		{
			Carve.Dot(c, size * (1.1f + 0.6f * near), new Color(lit.r, lit.g, lit.b, 0.35f * near));
		}
		Color col = (on ? new Color(lit.r * 0.3f, lit.g * 0.3f, lit.b * 0.3f, 0.92f) : new Color(0.09f, 0.09f, 0.09f, 0.7f));
		if (held)
		{
			col = new Color(lit.r, lit.g, lit.b, 0.95f);
		}
		Ui.Fill(box, col);
		Ui.Frame(box, on ? new Color(lit.r, lit.g, lit.b, 0.95f) : new Color(0.34f, 0.34f, 0.34f, 0.55f), Mathf.Max(1f, 1.2f * s));
		Vector2 fwd = ((dir == 0) ? new Vector2(0f, -1f) : ((dir == 1) ? new Vector2(0f, 1f) : ((dir == 2) ? new Vector2(-1f, 0f) : new Vector2(1f, 0f))));
		Vector2 side = new Vector2(0f - fwd.y, fwd.x);
		Color arrowCol = (on ? (held ? new Color(0.05f, 0.05f, 0.05f, 0.95f) : new Color(1f, 1f, 1f, 0.95f)) : new Color(0.42f, 0.42f, 0.42f, 0.55f));
		float scale = size / (13f * s);
		Vector2 tip = c + fwd * 3.4f * s * scale;
		Carve.Line(tip, c - fwd * 1.8f * s * scale + side * 2.8f * s * scale, 1.5f * s, arrowCol);
		Carve.Line(tip, c - fwd * 1.8f * s * scale - side * 2.8f * s * scale, 1.5f * s, arrowCol);
		Carve.Line(tip, c - fwd * 3.4f * s * scale, 1.5f * s, arrowCol);
		// With Cfg.ShapeMarks set, lit keys whose red exceeds green by more than 0.2 get an
		// underline; of DrawKeyHints' two colors only the red finish color passes.
		if (on && Cfg.ShapeMarks.Value && lit.r > lit.g + 0.2f)
		{
			Carve.Line(new Vector2(c.x - size * 0.34f, box.yMax - 1.6f * s), new Vector2(c.x + size * 0.34f, box.yMax - 1.6f * s), 1.6f * s, arrowCol);
		}
	}

	/// <summary>
	/// Draws one timing window around path phase center: good bands on each side, then the perfect
	/// band on top, then end ticks at all four edges. kLo scales the side below center and kHi the
	/// side above; both are 1 unless the head runs reversed.
	/// </summary>
	private static void Inlay(float center, float drv, float pf, float gf, Color perfC, Color goodC, Vector2 o, float s, float sg, float kLo = 1f, float kHi = 1f)
	{
		Polyline(center - gf * kLo, center - pf * kLo, goodC, 2.8f * s, 0.62f, drv, o, s, sg);
		Polyline(center + pf * kHi, center + gf * kHi, goodC, 2.8f * s, 0.62f, drv, o, s, sg);
		Polyline(center - pf * kLo, center + pf * kHi, perfC, 4.6f * s, 0.95f, drv, o, s, sg);
		EndStop(center - gf * kLo, goodC, drv, o, s, sg);
		EndStop(center + gf * kHi, goodC, drv, o, s, sg);
		EndStop(center - pf * kLo, perfC, drv, o, s, sg);
		EndStop(center + pf * kHi, perfC, drv, o, s, sg);
	}

	/// <summary>
	/// Maps cycle phase c to a path phase that runs backward: [0,d) covers the path from 1 down to
	/// d and [d,1) covers d down to 0. With d = 0.4, c = 0.2 gives 0.7 and c = 0.7 gives 0.2. Needs
	/// 0 &lt; d &lt; 1.
	/// </summary>
	private static float RevMap(float c, float d)
	{
		if (!(c < d))
		{
			return d * (1f - (c - d) / (1f - d));
		}
		return 1f - c / d * (1f - d);
	}

	/// <summary>
	/// Draws the path from phase from to phase to as straight pieces, 420 per unit of phase and at
	/// least 2, so a span of 0.05 gets 21. Each piece has a wide faint glow under a solid line.
	/// </summary>
	private static void Polyline(float from, float to, Color col, float th, float alpha, float drv, Vector2 o, float s, float sg)
	{
		int segs = Mathf.Max(2, (int)((to - from) * 420f));
		Vector2 prev = Scr(EmberPath.Along(from, drv), o, s, sg);
		Color glowCol = new Color(col.r, col.g, col.b, 0.22f * alpha);
		Color lineCol = new Color(col.r, col.g, col.b, alpha);
		for (int i = 1; i <= segs; i++)
		{
			Vector2 next = Scr(EmberPath.Along(from + (to - from) * (float)i / segs, drv), o, s, sg);
			Carve.Line(prev, next, th * 2.4f, glowCol);
			Carve.Line(prev, next, th, lineCol);
			prev = next;
		}
	}

	/// <summary>
	/// Draws a tick across the path at phase c along the normal of a central-difference tangent
	/// over ±0.004 phase: a dark 22-unit bar under an 18-unit colored one.
	/// </summary>
	private static void EndStop(float c, Color col, float drv, Vector2 o, float s, float sg)
	{
		Vector2 at = Scr(EmberPath.Along(c, drv), o, s, sg);
		Vector2 ahead = Scr(EmberPath.Along(c + 0.004f, drv), o, s, sg);
		Vector2 behind = Scr(EmberPath.Along(c - 0.004f, drv), o, s, sg);
		Vector2 tangent = (ahead - behind).normalized;
		Vector2 normal = new Vector2(0f - tangent.y, tangent.x);
		Carve.Line(at - normal * 11f * s, at + normal * 11f * s, 2.2f * s, new Color(0.04f, 0.03f, 0.025f, 0.9f));
		Carve.Line(at - normal * 9f * s, at + normal * 9f * s, 1.3f * s, new Color(col.r, col.g, col.b, 0.9f));
	}

	/// <summary>
	/// Dark rim, colored disk and soft halo at p.
	/// </summary>
	private static void Marker(Vector2 p, Color col, float s)
	{
		Carve.Hard(p, 7.5f * s, new Color(0.04f, 0.03f, 0.025f, 0.9f));
		Carve.Hard(p, 5.2f * s, col);
		Carve.Dot(p, 14f * s, new Color(col.r, col.g, col.b, 0.28f));
	}

	/// <summary>
	/// While age is under 0.55 s, advances it and draws a ring of 20 dots. The radius grows from 10
	/// to 72 units on an ellipse squashed to 55% height, and alpha falls linearly to zero. At 0.55
	/// or more age stays untouched, so the ring idles until a caller resets it to 0.
	/// </summary>
	private static void DrawRing(ref float age, Vector2 at, Color col, float dt, float s)
	{
		if (!(age >= 0.55f))
		{
			age += dt;
			float t = Mathf.Clamp01(age / 0.55f);
			float radius = (10f + 62f * t) * s;
			Color c = col;
			c.a *= 1f - t;
			for (int i = 0; i < 20; i++)
			{
				float f = (float)i * Mathf.PI * 2f / 20f;
				Carve.Dot(at + new Vector2(Mathf.Cos(f), Mathf.Sin(f) * 0.55f) * radius, 3.2f * s, c);
			}
		}
	}

	/// <summary>
	/// Builds new random arc arrays. There are 4 head arcs of 8 points starting at the head, as
	/// point 0 stays zero. Each reaches 24 to 74 units in a random direction, with up to 9 units of
	/// sideways jitter tapered by sin(pi*t), so both ends lie on the straight line. There are also
	/// 3 path arcs, each with a random start sample and 7 jitter values of up to 10 units.
	/// </summary>
	private static void BuildArcs()
	{
		int headArcs = 4;
		_arcE = new Vector2[headArcs][];
		for (int i = 0; i < headArcs; i++)
		{
			float f = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
			float len = UnityEngine.Random.Range(24f, 74f);
			int segs = 7;
			Vector2[] pts = new Vector2[segs + 1];
			Vector2 dir = new Vector2(Mathf.Cos(f), Mathf.Sin(f));
			Vector2 side = new Vector2(0f - dir.y, dir.x);
			for (int j = 1; j <= segs; j++)
			{
				float t = (float)j / segs;
				pts[j] = dir * len * t + side * UnityEngine.Random.Range(-9f, 9f) * Mathf.Sin(t * Mathf.PI);
			}
			_arcE[i] = pts;
		}
		int pathArcs = 3;
		_arcPathJ = new int[pathArcs];
		_arcPathJit = new float[pathArcs][];
		for (int k = 0; k < pathArcs; k++)
		{
			_arcPathJ[k] = UnityEngine.Random.Range(0, N);
			float[] jit = new float[7];
			for (int l = 0; l < jit.Length; l++)
			{
				jit[l] = UnityEngine.Random.Range(-10f, 10f);
			}
			_arcPathJit[k] = jit;
		}
	}

	/// <summary>
	/// Draws one debuff dial, skipped when stacks is zero or less. kind 0 uses a warm tint and its
	/// own icon, any other kind a violet tint and another; glow and pulse rate grow with stacks.
	/// The 28-dot ring starts at the top and fills where i/28 &lt; frac, so frac 0.5 fills 14.
	/// Below sit three stack pips, all lit at three or more stacks, then the pct text.
	/// </summary>
	private static void DrawDebuff(Vector2 c, float s, int kind, int stacks, float frac, float pct, GUIStyle label)
	{
		if (stacks <= 0)
		{
			return;
		}
		Color tint = ((kind == 0) ? new Color(1f, 0.52f, 0.36f) : new Color(0.78f, 0.58f, 1f));
		float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (4f + 2f * (float)stacks));
		Carve.Dot(c, (30f + 6f * (float)stacks) * s, new Color(tint.r, tint.g, tint.b, 0.1f + 0.05f * (float)stacks * pulse));
		Carve.Hard(c, 22f * s, new Color(0.04f, 0.03f, 0.025f, 0.92f));
		Carve.Hard(c + new Vector2(0f, 1.2f * s), 22.6f * s, new Color(0.85f, 0.8f, 0.7f, 0.1f));
		Carve.Hard(c, 20f * s, new Color(0.1f, 0.08f, 0.07f, 0.95f));
		for (int i = 0; i < 28; i++)
		{
			float f = -Mathf.PI / 2f + (float)i * Mathf.PI * 2f / 28f;
			bool filled = (float)i / 28f < frac;
			Carve.Hard(c + new Vector2(Mathf.Cos(f), Mathf.Sin(f)) * 25.5f * s, (filled ? 2f : 1.2f) * s, filled ? new Color(tint.r, tint.g, tint.b, 0.95f) : new Color(0.4f, 0.35f, 0.3f, 0.5f));
		}
		Color col = new Color(tint.r, tint.g, tint.b, 0.95f);
		if (kind == 0)
		{
			Carve.Hard(c + new Vector2(0f, 4f) * s, 7.2f * s, col);
			for (int j = 0; j < 4; j++)
			{
				Carve.Line(c + new Vector2(-6f + (float)j * 4f, -1f) * s, c + new Vector2(-7f + (float)j * 4.6f, -12f + ((j == 1 || j == 2) ? (-2f) : 0f)) * s, 2.6f * s, col);
			}
			Carve.Line(c + new Vector2(-6f, 5f) * s, c + new Vector2(-12f, -1f) * s, 2.8f * s, col);
			for (int k = 0; k < 3; k++)
			{
				Carve.Line(c + new Vector2(-6.5f, 1f + (float)k * 3.2f) * s, c + new Vector2(6.5f, 3.5f + (float)k * 3.2f - 2f) * s, 2.2f * s, new Color(0.97f, 0.93f, 0.82f, 0.95f));
			}
			Carve.Hard(c + new Vector2(2f, 5f) * s, 1.8f * s, new Color(0.9f, 0.15f, 0.1f, 0.95f));
		}
		else
		{
			Carve.Dot(c + new Vector2(0f, 1f) * s, 14f * s, new Color(1f, 0.25f, 0.2f, 0.45f + 0.3f * pulse));
			for (int l = 0; l < 6; l++)
			{
				float t = (float)l / 5f;
				Carve.Hard(c + new Vector2(Mathf.Sin(t * 3.1f) * 3.5f, -13f + t * 26f) * s, (2.8f + 0.5f * Mathf.Sin(t * 3.1f)) * s, col);
			}
		}
		for (int m = 0; m < 3; m++)
		{
			Vector2 at = c + new Vector2((m - 1) * 9, 33f) * s;
			Carve.Hard(at, 3.6f * s, new Color(0.04f, 0.03f, 0.025f, 0.9f));
			Carve.Hard(at, 2.6f * s, (m < stacks) ? col : new Color(0.3f, 0.26f, 0.22f, 0.7f));
		}
		int fontSize = label.fontSize;
		TextAnchor alignment = label.alignment;
		label.alignment = TextAnchor.MiddleCenter;
		label.fontSize = Mathf.RoundToInt(19f * s);
		DifferentStrokesPlugin.TextOut(new Rect(c.x - 62f * s, c.y + 38f * s, 124f * s, 20f * s), "-" + Mathf.RoundToInt(pct) + ((kind == 0) ? "% window" : "% thrust"), col, label);
		label.fontSize = fontSize;
		label.alignment = alignment;
	}

	/// <summary>
	/// Draws ten streak pips centred on the panel, as x0 sits 4.5 steps left of centre. They shade
	/// from yellow to red along the row and toward blue with bl, and pips below Streak are filled.
	/// Speed text sits to the left and, while Streak is positive, bonus text to the right.
	/// </summary>
	private static void DrawPips(Rect panel, float s, State st, float bl, GUIStyle label)
	{
		float rowY = panel.y + 322f * s;
		float step = 21f * s;
		float x0 = panel.x + panel.width * 0.5f - step * 4.5f;
		float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 9f);
		for (int i = 0; i < 10; i++)
		{
			Vector2 vector = new Vector2(x0 + i * step, rowY);
			float t = (float)i / 9f;
			Color color = Color.Lerp(new Color(1f, 0.82f, 0.22f), new Color(1f, 0.13f, 0.06f), t);
			color = Color.Lerp(color, new Color(0.45f, 0.8f, 1f), bl);
			Carve.Hard(vector, 8.2f * s, new Color(0.04f, 0.03f, 0.025f, 0.92f));
			Carve.Hard(vector + new Vector2(0f, 1.2f * s), 8.6f * s, new Color(0.85f, 0.8f, 0.7f, 0.12f));
			if (st.Streak > i)
			{
				Carve.Dot(vector, 15f * s, new Color(color.r, color.g, color.b, 0.28f + 0.2f * bl * pulse));
				Carve.Hard(vector, 5.6f * s, color);
				Carve.Hard(vector - new Vector2(1.2f, 1.6f) * s, 2f * s, new Color(1f, 1f, 1f, 0.7f));
			}
			else
			{
				Carve.Hard(vector, 3f * s, new Color(0.3f, 0.26f, 0.22f, 0.8f));
			}
		}
		int fontSize = label.fontSize;
		TextAnchor alignment = label.alignment;
		label.alignment = TextAnchor.MiddleRight;
		label.fontSize = Mathf.RoundToInt(24f * s);
		int tenths = Mathf.RoundToInt(st.Speed * 10f);
		if (tenths != _spdKey || _spdTxt == null)
		{
			_spdKey = tenths;
			_spdTxt = (tenths / 10f).ToString("F1") + " m/s";
		}
		DifferentStrokesPlugin.TextOut(new Rect(x0 - 200f * s, rowY - 13f * s, 188f * s, 26f * s), _spdTxt, new Color(0.82f, 0.9f, 1f, 0.85f), label);
		label.fontSize = fontSize;
		label.alignment = alignment;
		if (st.Streak > 0)
		{
			int fontSize2 = label.fontSize;
			TextAnchor alignment2 = label.alignment;
			label.alignment = TextAnchor.MiddleLeft;
			label.fontSize = Mathf.RoundToInt(24f * s);
			// At Cap the text turns pale blue; below it the color moves toward red as Streak nears
			// 9, and Color.Lerp clamps past that.
			Color c = ((st.Streak >= st.Cap) ? new Color(0.7f, 0.92f, 1f) : Color.Lerp(new Color(1f, 0.9f, 0.5f), new Color(1f, 0.55f, 0.4f), (float)st.Streak / 9f));
			int pct = Mathf.RoundToInt(st.BonusPct);
			if (pct != _bonKey || _bonTxt == null)
			{
				_bonKey = pct;
				_bonTxt = "+" + pct + "% speed";
			}
			DifferentStrokesPlugin.TextOut(new Rect(x0 + 9.7f * step, rowY - 13f * s, 190f * s, 26f * s), _bonTxt, c, label);
			label.fontSize = fontSize2;
			label.alignment = alignment2;
		}
	}

	/// <summary>
	/// Places 20 runes in four groups of five: around phase 0 (±0.055), from 0.085 to Drv-0.075 but
	/// not below 0.2, around Drv (±0.055), and from Drv+0.085 to 0.915. Each sits 40 units off the
	/// path on the side away from cen and has its glow eased here.
	/// </summary>
	private static void DrawRunes(Vector2 o, float s, float sg, float drv, float cc, Vector2 cen, float dt, Color baseC, Color hotC, float B, GUIStyle label, bool rev)
	{
		float reach = 0.075f;
		int idx = 0;
		for (int i = 0; i < 4; i++)
		{
			for (int j = 0; j < 5; j++)
			{
				float t = (float)j / 4f;
				float runeC = i switch
				{
					0 => Mathf.Lerp(-0.055f, 0.055f, t), 
					1 => Mathf.Lerp(0.085f, Mathf.Max(0.2f, drv - 0.075f), t), 
					2 => drv + Mathf.Lerp(-0.055f, 0.055f, t), 
					_ => Mathf.Lerp(drv + 0.085f, 0.915f, t), 
				};
				_rph[idx] = runeC;
				Vector2 at = Scr(EmberPath.Along(runeC, drv), o, s, sg);
				Vector2 tangent = Scr(EmberPath.Along(runeC + 0.004f, drv), o, s, sg) - Scr(EmberPath.Along(runeC - 0.004f, drv), o, s, sg);
				Vector2 normal = new Vector2(0f - tangent.y, tangent.x).normalized;
				// The normal is flipped to point away from the loop's centre.
				if (Vector2.Dot(normal, at - cen) < 0f)
				{
					normal = -normal;
				}
				_rpos[idx] = at + normal * 40f * s;
				float ahead = (rev ? Mathf.Repeat(cc - runeC, 1f) : Mathf.Repeat(runeC - cc, 1f));
				float behind = (rev ? Mathf.Repeat(runeC - cc, 1f) : Mathf.Repeat(cc - runeC, 1f));
				// The glow target ramps up as the head comes within 0.075 ahead; halfway gives
				// 0.5^0.8, about 0.57. It holds 1 for 0.025 after the head passes, else 0, rising
				// at 14 per second and falling at 1.1 to leave a slow fade.
				float target = ((ahead < reach) ? Mathf.Pow(1f - ahead / reach, 0.8f) : ((behind < 0.025f) ? 1f : 0f));
				_lit[idx] = ((target > _lit[idx]) ? Mathf.MoveTowards(_lit[idx], target, dt * 14f) : Mathf.MoveTowards(_lit[idx], target, dt * 1.1f));
				idx++;
			}
		}
		idx = 0;
		for (int k = 0; k < 4; k++)
		{
			for (int l = 0; l < 5; l++)
			{
				// Draw passes skin as baseC, used here for the glow, and outGlow as hotC, used for
				// the lit core.
				DrawGlyph(Words[k][l], _rpos[idx], 27f * s, _lit[idx], hotC, baseC, (2f + 0.9f * _lit[idx]) * s, s, B);
				idx++;
			}
		}
	}

	/// <summary>
	/// Draws two inverted-T clusters of four arrow keys: green for the catch end at phase 0 and red
	/// for the finish end at Drv. Each cluster sits 106 units outward from cen past its end,
	/// clamped inside the panel.
	/// </summary>
	private static void DrawKeyHints(Rect panel, Vector2 o, float s, float sg, State st, Vector2 cen, GUIStyle label)
	{
		float facing = (st.Right ? 1f : (-1f));
		bool upAtFin = false;
		bool downAtFin = true;
		// Down lights only at the finish and up only at the catch. The horizontal key pointing the
		// way the panel faces lights at the finish, and the other one at the catch.
		bool leftAtFin = facing < 0f;
		bool rightAtFin = facing > 0f;
		Color catchCol = new Color(0.42f, 0.95f, 0.45f);
		Color finCol = new Color(1f, 0.36f, 0.32f);
		float phase = Mathf.Repeat(st.C, 1f);
		for (int i = 0; i < 2; i++)
		{
			bool atFin = i == 1;
			Color lit = (atFin ? finCol : catchCol);
			Vector2 end = Scr(EmberPath.Along(atFin ? st.Drv : 0f, st.Drv), o, s, sg);
			Vector2 outDir = (end - cen).normalized;
			Vector2 at = end + outDir * 106f * s;
			at.x = Mathf.Clamp(at.x, panel.x + 42f * s, panel.xMax - 42f * s);
			at.y = Mathf.Clamp(at.y, panel.y + 60f * s, panel.y + 232f * s);
			// Seconds between the current phase and this end, through Beat.Wrap and Period. near
			// is 1 at the end and 0 from 0.7 s out; 0.2 s gives about 0.71.
			float secs = Mathf.Abs((float)Beat.Wrap(phase - (atFin ? st.Drv : 0f))) * st.Period;
			float near = Mathf.Clamp01(1f - secs / 0.7f);
			float keyW = 19f * s;
			float gap = 3f * s;
			OneKey(at + new Vector2(0f, 0f - (keyW + gap)), 0, upAtFin == atFin, st.Held == 0, near, lit, s);
			OneKey(at + new Vector2(0f - (keyW + gap), 0f), 2, leftAtFin == atFin, st.Held == 2, near, lit, s);
			OneKey(at, 1, downAtFin == atFin, st.Held == 1, near, lit, s);
			OneKey(at + new Vector2(keyW + gap, 0f), 3, rightAtFin == atFin, st.Held == 3, near, lit, s);
		}
	}
}
