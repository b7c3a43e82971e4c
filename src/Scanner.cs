/*
 * Reads alert text from a horizontal band of a game screenshot with the Windows built-in Korean
 * OCR engine. OcrImage crops the band, turns bright opaque pixels into black ink on white,
 * upscales the result 3x with Lanczos3x and adds a white border. ReadAlertText copies that
 * grayscale image into a BGRA SoftwareBitmap, waits for recognition, and returns one string per
 * recognized line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace NORVIVO
{
	public sealed record Tier(int Min, int Max, string Type, string File, string Method, bool Open, string Image = "");

	public sealed record SoundLen(int Min, int Max, double Seconds);

	/// <summary>
	/// 인게임 UI 텍스트 OCR — 윈도우 내장 엔진만 사용.
	/// </summary>
	public static class WinOcr
	{
		/// <summary>
		/// This is null when Korean OCR can't be created, and ReadAlertText then returns an empty
		/// list.
		/// </summary>
		private static readonly OcrEngine? Engine = OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("ko"));

		public static bool Available => Engine != null;

		/// <summary>RgbaImage 경보 영역을 OCR → 줄마다 텍스트.
		/// OCR 전처리: 밝은 불투명 픽셀을 0(검정), 나머지를 255(흰색)로 이진화한 뒤
		/// 3배 Lanczos-3 업스케일 + 사방 40px 흰 여백을 붙여 인식에 넘긴다.</summary>
		public static List<string> ReadAlertText(RgbaImage big)
		{
			if (Engine == null) return new();
			var (gray, imgW, imgH) = OcrImage(big);
			// 회색값을 B·G·R에 복제하고 알파는 255.
			var bgra = new byte[imgW * imgH * 4];
			for (int i = 0; i < gray.Length; i++)
			{
				bgra[i * 4] = bgra[i * 4 + 1] = bgra[i * 4 + 2] = gray[i];
				bgra[i * 4 + 3] = 255;
			}
			using var bmp = SoftwareBitmap.CreateCopyFromBuffer(bgra.AsBuffer(), BitmapPixelFormat.Bgra8, imgW, imgH, BitmapAlphaMode.Premultiplied);
			// Waits synchronously on the asynchronous recognition, so the calling thread is held
			// until OCR finishes.
			return Engine.RecognizeAsync(bmp).AsTask().GetAwaiter().GetResult()
				.Lines.Select(l => l.Text).ToList();
		}

		/// <summary>OCR 전처리(Lanczos 3x + 사방 40px 흰 여백) → (grayscale, 폭, 높이). WinRT 없이 쓰는 순수 부분.</summary>
		public static (byte[] Gray, int W, int H) OcrImage(RgbaImage big)
		{
			// The band covers 62% to 71% of the height; for H=1080 that is y0=669 and y1=766,
			// which gives 97 rows.
			int y0 = (int)(big.H * 0.62), y1 = (int)(big.H * 0.71);
			int w0 = big.W, h0 = y1 - y0;
			var gray0 = new byte[w0 * h0];
			for (int yy = 0; yy < h0; yy++)
				for (int xx = 0; xx < w0; xx++)
				{
					int i = ((y0 + yy) * big.W + xx) * 4;
					byte r = big.Px[i], g = big.Px[i + 1], b = big.Px[i + 2], a = big.Px[i + 3];
					// A pixel becomes black only if alpha is above 200 and its brightest channel
					// is above 120, so bright UI text turns into dark ink.
					gray0[yy * w0 + xx] = (byte)((a > 200 && Math.Max(r, Math.Max(g, b)) > 120) ? 0 : 255);
				}
			// For example, a 1920×97 band becomes 5760×291, and 5840×371 after padding.
			var (gray, imgW, imgH) = Lanczos3x(gray0, w0, h0, 3);
			int pad = 40, W = imgW + pad * 2, H = imgH + pad * 2;
			var padded = new byte[W * H];
			Array.Fill(padded, (byte)255);
			for (int yy = 0; yy < imgH; yy++)
				Buffer.BlockCopy(gray, yy * imgW, padded, (yy + pad) * W + pad, imgW);
			return (padded, W, H);
		}

		/// <summary>Lanczos-3 커널(창 밖은 0, x=0은 1).</summary>
		private static double Lanczos(double x)
		{
			// Returns early so that 0/0 is never evaluated.
			if (x == 0) return 1;
			if (x <= -3 || x >= 3) return 0;
			double p = Math.PI * x;
			return 3 * Math.Sin(p) * Math.Sin(p / 3) / (p * p);
		}

		/// <summary>graysrc(w×h)를 가장자리 클램프 분리가능 Lanczos-3으로 k배 업스케일 → (확대영상, 폭, 높이).</summary>
		private static (byte[] Img, int W, int H) Lanczos3x(byte[] src, int w, int h, int k)
		{
			int W = w * k, H = h * k;
			var mid = new double[W * h];
			for (int x = 0; x < W; x++)
			{
				// Maps the output pixel centre back into source coordinates: with k=3 and x=4,
				// sx=1.5, so taps run from j=0 (clamped) to 5, and each is weighted by
				// Lanczos(j+0.5-sx).
				double sx = (x + 0.5) / k;
				int lo = Math.Max(0, (int)Math.Floor(sx - 3)), hi = Math.Min(w - 1, (int)Math.Ceiling(sx + 3));
				double ws = 0;
				var wt = new double[hi - lo + 1];
				for (int j = lo; j <= hi; j++) { wt[j - lo] = Lanczos(j + 0.5 - sx); ws += wt[j - lo]; }
				for (int y = 0; y < h; y++)
				{
					double s = 0;
					for (int j = lo; j <= hi; j++) s += src[y * w + j] * wt[j - lo];
					// Dividing by ws makes the weights sum to 1, even where edge clamping has cut
					// the window short.
					mid[y * W + x] = s / ws;
				}
			}
			var outp = new byte[W * H];
			// The vertical pass runs over the horizontally scaled rows in mid, using the same
			// windowing.
			for (int y = 0; y < H; y++)
			{
				double sy = (y + 0.5) / k;
				int lo = Math.Max(0, (int)Math.Floor(sy - 3)), hi = Math.Min(h - 1, (int)Math.Ceiling(sy + 3));
				double ws = 0;
				var wt = new double[hi - lo + 1];
				for (int j = lo; j <= hi; j++) { wt[j - lo] = Lanczos(j + 0.5 - sy); ws += wt[j - lo]; }
				for (int x = 0; x < W; x++)
				{
					double s = 0;
					for (int j = lo; j <= hi; j++) s += mid[j * W + x] * wt[j - lo];
					// Rounds and clamps because the kernel's negative lobes can overshoot the
					// range 0–255.
					outp[y * W + x] = (byte)Math.Clamp(Math.Round(s / ws), 0, 255);
				}
			}
			return (outp, W, H);
		}
	}
}
