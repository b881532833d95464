/*
 * Decodes a looped path of 2D points and a grid of signed height weights from base64 data on first
 * use, then answers position and height queries from them. At blends neighbouring points for a
 * wrapped parameter. Load builds two cumulative length tables over the parameter ranges 0–0.40 and
 * 0.40–1.0, measured after scaling by Kx and Ky. Along inverts these tables so equal steps of c
 * cover equal scaled distance within each range. Height blends the weight grid.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace DifferentStrokes
{
	internal static class EmberPath
	{
		public const float PathPx = 430f;
		public const float Ky = 260f;
		public static float XMin, XMax, YMin, YMax, XMid, Kx;
		private static Vector2[] _path;
		private static sbyte[] _water;
		private static readonly float[] _cumD = new float[257];
		private static readonly float[] _cumR = new float[257];
		private const int LT = 256;

		private static void Load()
		{
			if (_path != null)
				return;
			byte[] pb = System.Convert.FromBase64String(
				EmberData.Path);
			int n = EmberData.PathN;
			var path = new Vector2[n];
			for (int i = 0; i < n; i++)
			{
				// Each point takes four bytes, two little-endian signed 16-bit values divided by
				// 1000; bytes E8 03 give 1000, so 1.0.
				short x = (short)(pb[4 * i] | (pb[4 * i + 1] << 8));
				short y = (short)(pb[4 * i + 2] | (pb[4 * i + 3] << 8));
				path[i] = new Vector2(x / 1000f, y / 1000f);
			}
			byte[] wb = System.Convert.FromBase64String(
				EmberData.Water);
			var weights = new sbyte[wb.Length];
			for (int i = 0; i < wb.Length; i++)
				weights[i] = (sbyte)wb[i];
			_water = weights;
			// _path must be set before Table runs, because Table calls At, and At calls Load again
			// while _path is still null.
			_path = path;
			XMin = YMin = 1e9f; XMax = YMax = -1e9f;
			for (int i = 0; i < n; i++)
			{
				XMin = Mathf.Min(XMin, path[i].x); XMax = Mathf.Max(XMax, path[i].x);
				YMin = Mathf.Min(YMin, path[i].y); YMax = Mathf.Max(YMax, path[i].y);
			}
			XMid = .5f * (XMin + XMax);
			// Kx stretches the x extent to PathPx; an extent of 0.86 gives Kx = 500, and extents
			// under 0.5 are treated as 0.5.
			Kx = PathPx / Mathf.Max(.5f, XMax - XMin);
			Table(_cumD, 0f, .40f);
			Table(_cumR, .40f, .60f);
		}

		private static void Table(float[] cum, float w0, float span)
		{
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
			if (_path == null) Load();
			int n = EmberData.PathN;
			float t = Mathf.Repeat(w, 1f) * n;
			// j wraps to 0, closing the loop: with n = 100 and w = 0.995, t = 99.5 blends point 99
			// halfway toward point 0.
			int i = ((int)t) % n, j = (i + 1) % n;
			return Vector2.Lerp(_path[i], _path[j], t - Mathf.Floor(t));
		}

		private static float Inv(float[] cum, float w0, float span, float f)
		{
			float target = Mathf.Clamp01(f) * cum[LT], e;
			int lo = 0, hi = LT;
			while (hi - lo > 1)
			{
				int mid = (lo + hi) >> 1;
				if (cum[mid] <= target) lo = mid; else hi = mid;
			}
			float segLen = cum[hi] - cum[lo];
			// The search leaves cum[lo] <= target <= cum[hi]; the fraction inside that step is
			// added to lo, and a near-zero step adds 0.
			e = (lo + (segLen > 1e-4f ? (target - cum[lo]) / segLen : 0f)) / LT;
			return w0 + span * e;
		}

		public static Vector2 Along(float c, float drv)
		{
			if (_path == null) Load();
			c = Mathf.Repeat(c, 1f);
			// drv is the share of c spent in the first range; with drv = 0.5, c = 0.25 lands
			// halfway, by scaled length, through 0–0.40.
			return c < drv ? At(Inv(_cumD, 0f, .40f, c / drv))
				: At(Inv(_cumR, .40f, .60f, (c - drv) / (1f - drv)));
		}

		public static Vector2 Pivot => new Vector2(EmberData.PivotX, EmberData.PivotY);

		public static float Height(float c, float xn)
		{
			if (_path == null) Load();
			const int n = EmberData.WaterT;   // 가로 방향(w)
			const int m = EmberData.WaterM;   // 세로 방향(x)
			float t = Mathf.Repeat(c, 1f) * n;
			int i = ((int)t) % n, j = (i + 1) % n;
			float ct = t - Mathf.Floor(t);
			float u = Mathf.Clamp01(xn) * (m - 1);
			int a = (int)u, b = Mathf.Min(a + 1, m - 1);
			float cu = u - a;
			// Rows follow c and wrap, columns follow xn and clamp; the sbyte weight is divided by
			// 127, then scaled by WaterAmp.
			float h0 = Mathf.Lerp(_water[i * m + a], _water[i * m + b], cu);
			float h1 = Mathf.Lerp(_water[j * m + a], _water[j * m + b], cu);
			return Mathf.Lerp(h0, h1, ct) / 127f * EmberData.WaterAmp;
		}
	}
}
