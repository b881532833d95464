using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace DifferentStrokes
{
	/// <summary>
	/// Lazily decoded closed curve and height grid. Positions are scaled to pixels by Kx
	/// horizontally and the fixed Ky vertically when measuring arc length.
	/// </summary>
	internal static class EmberPath
	{
		public const float PathPx = 430f;
		public const float Ky = 260f;
		public static float XMin, XMax, YMin, YMax, XMid, Kx;
		private static Vector2[] _p;
		private static sbyte[] _w;
		private static readonly float[] _cumD = new float[257];
		private static readonly float[] _cumR = new float[257];
		/// <summary>
		/// Segments per arc-length table. Each table has LT + 1 entries.
		/// </summary>
		private const int LT = 256;

		private static void Load()
		{
			if (_p != null)
				return;
			byte[] pb = System.Convert.FromBase64String(
				"awid/04Inf8oCJ7/Bgif/+gHn//DB6D/nAeh/2kHov8iB6P/yAal/18Gp//uBaj/eQWq/wIFq/+MBKz/FwSt/6YDrf88A63/0QKt/10CrP/YAav/PQGp/5IApv/f/6P/Mv+g/4/+nf/0/Zn/X/2W/9P8k/9T/JH/3/uO/3f7jP8X+4r/v/qJ/3H6h/8r+ob/7/mF/7v5hP+L+YP/XvmC/zH5gv8F+YH/2/iA/7X4gP+V+H//e/iA/2P4iv9I+J//Jfi7//f33//A9wkAlvc4AIP3agB5954AcPfTAGn3BwFj9zkBYPdpAXD3kwGD97gBm/fVAbj36gHZ9/YBBvj3ATv4+AFz+PkBr/j6Ae/4+wEz+fwBffn9Acv5/gEc+gACcvoCAsr6AwIk+wUCfPsHAtj7CQI1/AsClPwNAvX8EAJS/RICsP0VAg/+FwJu/hoCzf4dAi//IAKU/yMC+P8mAlsAKQK8ACsCGwEuAooBMQL2ATMCXwI1AsQCNgInAzcCjQM3AvQDNwJZBDYCuQQ1AhYFMwJwBTECwQUvAg8GLQJaBisCoQYpAuYGJwIgByUCUAcjAn4HIgKqByEC1QcfAv0HHgIXCB0CLwgbAkYIEwJcCAUCcAjxAX8I2QGHCLwBjgicAZUIeAGbCFMBoAgrAZwIAgGXCNkAkgivAI0IhwA=");
			// Each of the 128 points is 4 bytes: little-endian signed 16-bit x then y, divided by
			// 1000.
			int n = 128;
			var path = new Vector2[n];
			for (int i = 0; i < n; i++)
			{
				short x = (short)(pb[4 * i] | (pb[4 * i + 1] << 8));
				short y = (short)(pb[4 * i + 2] | (pb[4 * i + 3] << 8));
				path[i] = new Vector2(x / 1000f, y / 1000f);
			}
			byte[] wb = System.Convert.FromBase64String(
				"5+jp6+3v8vT2+fv9/wEDBggJCQgICAgICAgJCQkJCQkJCAgICAgIBwYC/fj19/sA7e7w8/b5+/4AAwUHCQwODw8ODg4ODg4ODg4ODw8PDw8PDw8ODg0LBvzt3M7GydLY9/j5/P4BBAYJCw4RExQUFBMTExQUFBQUFBQUFBQUFBQUFBQTEQwD9OPTx8C7sqegAwMEBQcJCw4RFBYYGBgYGBgZGRkZGRkZGRkZGRkZGRkZGBYSCfvr29DJw7mqmYuDDw8QEBARExUYGhsbGxscHR0dHR0dHR0dHh4eHh4eHR0bFg4B8uPX0MvCtKOWjIeFGxsbGhsbHB0cHBwdHh8gICAhISEhIiIiIiIiIiIhHxoSBvfp3tfSyr2toJeSkJCQJSUlJiYlJCIgHx8gISEiIyQkJCUlJSUlJSUlJCMeFwv97+Td2dHFtqmhnJqampqaLy8vLy0rKScmJSQjIyMkJSYmJygoKCgoKCgmIhoPAvTq49/Yzb+yqqWkpKOjo6OjODc2NDIwLy4sKykoJycmJycoKSkqKysqKCUeEwb57+jk3tTHu7Oura2srKysrKysPjw6ODc2NTMyMC8tLCsqKikqKisrKyomIBYK/fPt6eTbzsO7t7W1tbS0tLS0tLS0Pj4+Pjw7OTg3NTQzMTAuLSwsKysqJiEYDAD38e7p4dbKw7+9vb28vLy7u7u7u7u7Pz9AQEA/Pjw7Ojg3NjQzMjAuKychGA0C+fTx7ubc0crHxcXFxMPDw8PCwsLCwsLCQUBAQEFCQUA/Pjw7Ojg3NTItJhwQBPv28/Dq4dfQzczMzMvLysrJycnJycjIyMjIQkJBQUFBQkJCQUA+PTs4MywjFwsB+/f07eXb1dLR0dLS0dHQ0NDPz8/Ozs7Ozs3NQkJCQkJCQkJCQ0JAPjkyKR4SCQP/+/Xr4drW1dXW1tbW1tbV1dXV1NTU09PT09PTQkJCQkNCQkJBQUA9OC8kGRALCAX/9evj3tzb2trZ2dna2tra2tnZ2dnY2NjY2NjYQkJCQkJCQkE/PDcwKB8YExANB//17ejm5OPh4N7e3d3d3d3d3d3d3d3d3Nzc3NzcQkJCQkJBPz04MSggGRYVFBAI/vbx7+7s6+nn5eTi4eHg4ODg4ODg4ODg4ODg4ODgQkJBQT88ODEpIhwZFxYSDAT++vj39fPy8O7t6+no5uXk4+Pj4uPj4+Pk5OTk5OTkQUA/PDgyKiMdGhoZFhAIAf38/fz7+vj29fPx8O/t6+ro5+bl5eXl5ebm5ubn5+fnPTs3MiskHxwcHBkTDAUCAQD//v7+/fz7+ff29PPy8O/t7Orp6Ojo6Ojo6Onp6enqMi8qJB8dHR0cFxAJBQQEBAMCAQD///7+/fz6+ff29PPy8O/u7Ovr6urq6uvr6+vsHRwbGx0eHRkTDQkICAcGBQUEAwIBAAD////+/Pv5+Pf19PPy8e/u7e3s7Ozs7e3tBgoQFhkYFA8MCwsLCgkIBwYFBQQDAwEBAAD///79/Pr5+Pf29fPy8fDv7+7u7u3t/wIGCAkJCgsNDQ0MCwoJCQgHBgUFBAQDAgEAAAAA//79+/r5+Pf29fTz8fDv7+7uAf359vj9AwgLDA0NDAwLCgkJCAcGBQUEBAMCAQEBAQAA//78+/r5+Pf29PPy8fDv+Pb08/T3+v8ECAoMDAwMCwsKCQgIBwYFBQQEAwICAQEBAQD//v38+/n49/b08/Py6u7z9/f29ff7/wQICgsMDAsLCgkJCAgHBgYFBQQEAwICAgIBAQD+/fz6+fj49/f26uvu8fX39/b29/v/BAcKCwsLCwsKCQkICAcHBgYFBQQDAwICAgEA//79/Pz7+/v7AAcPEg8IAPr18vLz9vv/AgUGBgcGBgUFBAQDAwICAQEA///+/f39/Pz7+/v7+vr6Li0sKiQbDwT79PDt7O7x9fn9/wABAQAAAP///v79/Pz7+/r5+Pj4+Pj5+fn5+fn5Vk1BNCslHhQJ/vXv6+jn6ezw9Pf5+/v7+/v6+vn5+Pf29vX19PT09PX29vf39/f3X1tTRzktJB4XDQP58Orm5OPl6Ozv8/X29vb29vX09PPy8vHx8fLy8vLz8/T19fb2WVhXU0s/MiYeGBEI/fTs5uLg3+Hk5+vu8PHx8fHw8O/v7+/v7+/w8PHx8fHy8/P0UFFQUE9LQzgrIBgTDAP57+ji3tzc3eDj5+nr7Ozs7Ozs7O3t7e7u7u/v7/Dw8PDxSUlJSUlJR0M8MSQaEw0H/vTr5N/b2NjZ3N/i5efo6erq6+vr7Ozs7O3t7u7u7u3tQkJCQkJCQkJAPTUqHhUOCAL58Ofg29fV1NXY3ODj5efo6enq6urr6+vr6Ovr6+vrOzs7Ozs7Ozs7Ozo2LyQZEAkE/fXs493X1NLS1Nfb3+Lk5ufo6Onp6erq6eno6OnpNTU1NTU1NTU1NTU1NDApHhMKBP/48Ojg2tbT0dLU19ve4eTl5ufo6Ofn5+fn5+fnLy8vLy8vLy8vLy8vLy8uKiMYDgYA+/Xu5t/a1tPS0tTX297h4+Tl5eXl5eXl5eXlKioqKioqKioqKioqKSkpKSgkHRMKA/758+3l39rW09LS1Nfa3d/g4uPj4+Pj4+PjJSUlJSUlJSUlJSUkJCQjIyQkIyAaEQgB/Pjy7OXf2dbT0dHS1djb3d/g4eHi4uLiISEhISAgICAgIB8fHx8fHx8fICEgHhcOBv/79/Hr5N7Y1NHQ0NHU19rc3t/g4ODgHBwcHBwcHBwbGxsbGxsbGxwcHB0dHh4bFQwE/vr17+ni3NfT0M/P0NPW2dvd3t7fGBgYGBgYFxcXFxcXFxcYGBgZGRoaGhscGxkSCgL79/Lt5+Hb1tLQzs/Q0tXY2tvcFBQUFBQUExMTExQUFBQVFRYWFhcXFxgYGBkYFQ4G//n18evl39rV0s/Ozs/R1NXWEBAQEBAQEBAQEBERERISExMTFBQUFRUVFRQVFRUSDAT89/Pv6uTe2dTRzs3MzM3ODQ0NDQ0NDQ0ODg4PDw8QEBARERERERERERERERISEg8JAfr18e3o4t3X0s7Kx8XECQkJCgoKCwsLDAwMDQ0NDg4ODg8ODg4ODg8PDw4ODw8PDAb/+PPv6+bf2NLLxsG/BgYHBwcICAkJCgoKCwsLCwwMDAsLCwsMDAwMDAwMDAwMDQwJA/z18Ovl3tfPycXDBAQEBQUGBgcHBwgICQkJCQkJCQkJCQkJCQkJCQkJCQkJCQkKCQX+9e3n4dzY1NHPAgIDAwMEBAQFBQYGBgcHBgYGBgcHBwcHBwcHBwcHBwcHBgYFBAMB+/Tt5+Ti4eDgAQEBAgICAgMDAwQEBAQEBAQEBAUFBAQFBQUFBQUFBAQEAwIA/vz7+vr39PHv7/DxAQEBAQEBAQEBAQEBAQICAgICAgICAwMDAwMDAwICAgEA/vz6+fj3+Pr+AQEB//7+AAAAAAAA/////////wAAAAAAAAABAQEBAQEBAAD//vz7+ff29vf4+/4CBwwPDw4M/////////v7+/f39/v7+/v7+//////////7+/fz7+ff29fT19/n8AAQIDA8TFxsd/v7+/v79/f38/Pz8/Pz8/Pz9/f39/f39/Pv7+fj29PPz9PX4+/4CBgoNEBQYHSIm/f39/fz8/Pz8+/v7+/v7+/v7+/v7+/r6+fj29PPy8vP09vn9AAQICw4RFRofIiIi/Pz8+/v7+/v7+vr6+vr5+fn5+fn5+Pf29fPy8fHx8/X4+/8DBgkMDxMXHB8gHx4e+vr6+vr6+vr6+vn5+fn5+Pj49/b19PPy8PDv8PL09/r9AQQHCg0RFRkcHRwcGxwc+fn5+fn5+fn5+fn4+Pj49/b29fPy8O/u7u/w8/X4/P8DBggLDxMXGhsaGRkZGRkZ+Pj4+Pj4+Pj4+Pj39/f29fTz8fDu7e3u7/H09/r+AQQGCQwRFRcYGBcXFxcXFxcX9/f39/f39/f39/f29vX08/Hw7u3t7e7w8/X4/P8CBAcKDhIVFhYVFBUVFRUVFRUV9vb29vb29vb29vX19PPx8O7t7e3u8PL1+Pv9AAMFCAwQExQTExITExMTExMTExMT");
			var weights = new sbyte[wb.Length];
			for (int i = 0; i < wb.Length; i++)
				weights[i] = (sbyte)wb[i];
			_w = weights;
			// _p must be set before Table runs, because Table calls At, and At calls Load again
			// while _p is still null.
			_p = path;
			XMin = YMin = 1e9f; XMax = YMax = -1e9f;
			for (int i = 0; i < n; i++)
			{
				XMin = Mathf.Min(XMin, path[i].x); XMax = Mathf.Max(XMax, path[i].x);
				YMin = Mathf.Min(YMin, path[i].y); YMax = Mathf.Max(YMax, path[i].y);
			}
			XMid = .5f * (XMin + XMax);
			// The width is floored at 0.5 so a narrow curve cannot blow up the scale. A width of
			// 0.86 gives Kx = 430 / 0.86 = 500.
			Kx = PathPx / Mathf.Max(.5f, XMax - XMin);
			// Kx must already be set here, since Table measures in pixels. The draw phase covers w
			// in [0, 0.4] and the return phase covers [0.4, 1.0].
			Table(_cumD, 0f, .40f);
			Table(_cumR, .40f, .60f);
		}

		private static void Table(float[] cum, float w0, float span)
		{
			// Cumulative pixel length at LT even steps of w, starting at 0, so cum[LT] is the
			// phase's total length.
			Vector2 prev = At(w0);
			cum[0] = 0f;
			for (int i = 1; i <= LT; i++)
			{
				Vector2 p = At(w0 + span * i / LT);
				float dx = (p.x - prev.x) * Kx, dy = (p.y - prev.y) * Ky;
				cum[i] = cum[i - 1] + Mathf.Sqrt(dx * dx + dy * dy);
				prev = p;
			}
		}

		public static Vector2 At(float w)
		{
			if (_p == null) Load();
			int n = 128;
			// w wraps into [0, 1), and j wraps from 127 back to 0, so the last segment closes the
			// curve.
			float t = Mathf.Repeat(w, 1f) * n;
			int i = ((int)t) % n, j = (i + 1) % n;
			return Vector2.Lerp(_p[i], _p[j], t - Mathf.Floor(t));
		}

		private static float Inv(float[] cum, float w0, float span, float f)
		{
			// Binary search keeps cum[lo] <= target < cum[hi], then interpolates inside that
			// segment. If the target lands a quarter into segment 100, e = 100.25 / 256. A segment
			// of near-zero length maps to its start.
			float target = Mathf.Clamp01(f) * cum[LT], e;
			int lo = 0, hi = LT;
			while (hi - lo > 1)
			{
				int mid = (lo + hi) >> 1;
				if (cum[mid] <= target) lo = mid; else hi = mid;
			}
			float span2 = cum[hi] - cum[lo];
			e = (lo + (span2 > 1e-4f ? (target - cum[lo]) / span2 : 0f)) / LT;
			return w0 + span * e;
		}

		public static Vector2 Along(float c, float drv)
		{
			if (_p == null) Load();
			c = Mathf.Repeat(c, 1f);
			// c below drv maps to the draw phase and the rest to the return phase. With drv at 0
			// or 1, one phase is skipped and there is no division by zero.
			return c < drv ? At(Inv(_cumD, 0f, .40f, c / drv))
				: At(Inv(_cumR, .40f, .60f, (c - drv) / (1f - drv)));
		}

		public static Vector2 Pivot => new Vector2(.895f, 2.005f);

		public static float Height(float c, float xn)
		{
			if (_p == null) Load();
			const int n = 64;   // 가로 방향(w)
			const int m = 48;   // 세로 방향(x)
			// The grid is 64 rows by c, with 48 weights per row. The row index wraps from 63 back
			// to 0, while xn is clamped.
			float t = Mathf.Repeat(c, 1f) * n;
			int i = ((int)t) % n, j = (i + 1) % n;
			float ct = t - Mathf.Floor(t);
			float u = Mathf.Clamp01(xn) * (m - 1);
			int a = (int)u, b = Mathf.Min(a + 1, m - 1);
			float cu = u - a;
			float h0 = Mathf.Lerp((float)_w[i * m + a], (float)_w[i * m + b], cu);
			float h1 = Mathf.Lerp((float)_w[j * m + a], (float)_w[j * m + b], cu);
			// Scales a weight of 127 to 0.4 and -128 to about -0.403.
			return Mathf.Lerp(h0, h1, ct) / 127f * .4f;
		}
	}
}
