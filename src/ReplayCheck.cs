using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Media.Imaging;

namespace NORVIVO;

/// <summary>
/// Re-plays recordings captured by the Python version through the alert state
/// machine and the controllers, and compares the outcomes.
///
/// The Python side records the exact JSON of OBS-WebSocket messages on the scene's
/// video source, with the expected results in <c>shared/expected/*.json</c>,
/// so it can be re-played deterministically: the same snapshots, the same OCR text,
/// the same volume readings, the same media sessions.
/// </summary>
public static class ReplayCheck
{
    /// <summary>Replays one recording.</summary>
    /// <param name="path">Recording file (<c>obs_ws_*.jsonl.gz</c>).</param>
    /// <param name="audioPath">Audio sidecar; also enables the action controllers.</param>
    /// <param name="cfg">Settings (default: the current ones).</param>
    public static (List<Alert> Alerts, List<ActionRecord> Actions) Replay(
        string path, string? audioPath, Config? cfg = null)
    {
        var alerts = new List<Alert>();
        var actions = new List<ActionRecord>();

        // To have nicknames read, play the widget recording alongside the link capture.
        var widgetPath = Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileName(path).Replace("obs_ws_", "widget_").Replace(".jsonl.gz", ".jsonl"));
        var texts = widgetPath != path && File.Exists(widgetPath)
            ? WidgetReader.RecordedTexts(widgetPath) : new List<List<string>>();
        var doms = widgetPath != path && File.Exists(widgetPath)
            ? WidgetReader.RecordedDoms(widgetPath) : new List<string>();
        var lens = widgetPath != path && File.Exists(widgetPath)
            ? WidgetReader.RecordedSoundLens(widgetPath) : new List<(double, List<SoundLen>)>();

        // Recorded widget texts and DOMs are consumed in order, one per request; once exhausted,
        // text falls back to live OCR and the DOM reader returns null.
        var session = new AlertSession(big =>
        {
            List<string>? pop = null;
            if (texts.Count > 0) { pop = texts[0]; texts.RemoveAt(0); }
            return pop ?? WinOcr.ReadAlertText(big);
        }, alerts.Add, () =>
        {
            if (doms.Count == 0) return null;
            var d = doms[0]; doms.RemoveAt(0); return d;
        });

        Controller? c = null;
        FakeScenes? scenes = null;
        double now = 0;
        cfg ??= Config.Load();

        if (audioPath is not null)
        {
            // Set before the Controller is built so it never sends real requests; this mutates the
            // passed Config.
            cfg.DryRun = true; // acting through OBS would record real events
            scenes = new FakeScenes();
            var rec = new RecordedAudio(audioPath, cfg.AlertAudioProcess);
            var mediaFake = new FakeMedia();
            // The clock lambda captures now, which the loop updates, so the controller sees
            // recorded time rather than wall time.
            c = new Controller(cfg, scenes, rec, mediaFake, _ => { }, actions.Add, () => now,
                null,
                // The recorded widget model replaces the WebSocket one.
                cnt => WidgetReader.SoundLenOf(lens.LastOrDefault(x => x.Item1 <= now).Item2, cnt));
            // Arrival-moment silence is decided from the recording instead of a sound card.
            double thr = cfg.SoundThreshold;
            session.Det.Loud = (a, b) => AlertRules.LoudIn(rec.Peaks(a, b), thr);
        }

        var sourceName = cfg.AlertSource;
        var inputActive = true;

        foreach (var line in ObsConnection.RecordLines(path))
        {
            var w = JsonNode.Parse(line)!;
            var ev = JsonNode.Parse((string)w["raw"]!)!;
            int op = (int)ev["op"]!;
            var d = ev["d"]!;

            // Keep the fake editor in step with the scene it is cut to.
            if (scenes is not null && op == 5 && (string?)d["eventType"] == "CurrentProgramSceneChanged")
                scenes.Scene = (string?)d["eventData"]!["sceneName"];
            // Only seeds the scene from the first response; later scene changes come from
            // CurrentProgramSceneChanged events.
            if (scenes is not null && op == 7 && (string?)d["requestType"] == "GetCurrentProgramScene"
                && scenes.Scene is null)
                scenes.Scene = (string?)d["responseData"]!["currentProgramSceneName"];

            if (op == 5 && (string?)d["eventType"] == "InputActiveStateChanged"
                && (string?)d["eventData"]!["inputName"] == sourceName)
                inputActive = (bool)d["eventData"]!["videoActive"]!;

            // The periodic activity probe of the Python side.
            if (op == 7 && (string?)d["requestType"] == "GetSourceActive")
            {
                if ((bool?)d["requestStatus"]?["result"] == true)
                    inputActive = (bool)d["responseData"]!["videoActive"]!;
            }

            // Only screenshot responses drive the detector; every other message only updates scene
            // or activity state above.
            if (op != 7 || (string?)d["requestType"] != "GetSourceScreenshot") continue;

            // Clock is advanced even for skipped inactive frames, so later ticks see the true
            // elapsed time.
            now = (double)w["t"]!;
            if (!inputActive) continue; // idle interval: snapshots are not requested
            var img = RgbaImage.FromDataUri((string)d["responseData"]!["imageData"]!);
            // 200x150 is the detector's snapshot size; any other size is treated as an OCR
            // capture.
            if (img.W == 200 && img.H == 150)
            {
                foreach (var ev2 in session.Frame(now, img))
                {
                    if (c is not null && ev2.Kind == "start") c.OnStart(session.Cur, now);
                    if (c is not null && ev2.Kind == "end") c.OnEnd(ev2.Reason, now);
                }
            }
            else
            {
                // Snapshots of another size only serve the pending OCR jobs.
                var due = session.DueJobs(now).OrderBy(j => j.Due).ToList();
                // Only the earliest due job is served per capture, matching one capture per
                // request on the recording side.
                if (due.Count > 0) session.OcrResult(due[0], img, now, "");
            }
            // Tick and Poll run after every screenshot response, including inactive-skipped ones
            // are excluded by the continue above.
            foreach (var t in session.Tick(now))
                c?.OnAssigned(t, now);
            c?.Poll(session.Cur, now);
        }
        return (alerts, actions);
    }

    /// <summary>
    /// Compares every case in the manifest and reports the differences.
    /// Writes each line through <paramref name="outw"/> and into the report file.
    /// </summary>
    /// <returns>1 if any case differs, otherwise 0 (used as the exit code of the entry point).</returns>
    public static int Run(TextWriter outw)
    {
        AppInfo.BjView = false;
        var root = Util.RepoRoot;
        var expDir = Path.Combine(root, "shared", "expected");
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(expDir, "manifest.json")))!;
        var report = new StringBuilder();
        void Out(string s) { outw.WriteLine(s); report.AppendLine(s); }

        int diffCount = 0;
        foreach (var entry in manifest["cases"]!.AsArray())
        {
            var name = (string)entry!["name"]!;
            var rec = Path.Combine(root, (string)entry["recording"]!);
            var audio = entry["audio"] is { } a ? Path.Combine(root, (string)a!) : null;
            if (!File.Exists(rec))
            {
                Out($"[건너뜀] {name}: 녹화 파일 없음 ({rec})");
                continue;
            }

            // The recorded conditions, exactly — including the absence of a setting.
            var cfgJson = JsonNode.Parse(File.ReadAllText(Config.PathOf))!.AsObject();
            // These keys are dropped so a setting absent in the recording stays absent instead of
            // inheriting the local value.
            foreach (var k in new[] { "main_scene", "alert_view" }) cfgJson.Remove(k);
            if (entry["config"] is JsonObject co)
                foreach (var (k, v) in co)
                    cfgJson[k] = v?.DeepClone();
            var (alerts, actions) = Replay(rec, audio, Config.FromJson(cfgJson.ToJsonString()));
            var exp = JsonNode.Parse(File.ReadAllText(Path.Combine(expDir, name + ".json")))!;
            var diffs = Compare(alerts, actions, exp);
            if (diffs.Count == 0)
                Out($"[통과] {name}: 알림 {alerts.Count}건, 동작 {actions.Count}건 — Python 결과와 같음");
            else
            {
                diffCount++;
                Out($"[불일치] {name}: {diffs.Count}곳");
                // At most 30 differences per case are listed; the count line gives the full
                // number.
                foreach (var d in diffs.Take(30)) Out("    " + d);
            }
        }
        Out(diffCount == 0 ? "== 녹화 전체 통과" : $"== 녹화 불일치 {diffCount}건");
        // Unit check failures add to the same counter, so either kind makes the exit code 1.
        diffCount += UnitCheck.Run(Out);
        Out(diffCount == 0 ? "== 전체 통과" : $"== 불일치 {diffCount}건");

        Directory.CreateDirectory(Path.Combine(Util.DataDir, "results"));
        File.WriteAllText(Path.Combine(Util.DataDir, "results", "replay_check_csharp.txt"),
            report.ToString(), new UTF8Encoding(true));
        return diffCount == 0 ? 0 : 1;
    }

    /// <summary>
    /// Strings compare by their raw value; numbers, booleans and objects by their JSON text; a
    /// missing key becomes the empty string.
    /// </summary>
    private static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s)
        ? s : n?.ToJsonString() ?? "";

    private static List<string> Compare(List<Alert> rows, List<ActionRecord> actions, JsonNode exp)
    {
        var diffs = new List<string>();
        var expAlerts = exp["alerts"]!.AsArray();
        if (expAlerts.Count != rows.Count)
            diffs.Add($"알림 수: C# {rows.Count} / Python {expAlerts.Count}");
        // Only the common prefix is compared field by field; a count mismatch is reported once
        // above.
        for (int i = 0; i < Math.Min(expAlerts.Count, rows.Count); i++)
        {
            var a = rows[i];
            var e = expAlerts[i]!;
            // A missing donor compares as empty nickname and count.
            var (nn, cn) = a.Donor ?? ("", "");
            var got = new Dictionary<string, string>
            {
                ["no"] = a.No.ToString(),
                ["start"] = Util.Ts(a.Start),
                ["end"] = Util.Ts(a.End),
                ["start_reason"] = a.StartReason,
                ["end_reason"] = a.EndReason,
                ["nickname"] = nn,
                ["count"] = cn,
                ["donor_source"] = a.DonorSource,
                ["arrival"] = a.ArrivalT is { } at ? Util.Ts(at) : "",
                ["sound"] = a.Sound ?? "",
                ["signature"] = a.Signature ? "true" : "false",
                ["rule"] = a.Rule,
            };
            foreach (var (k, v) in got)
                if (S(e[k]) != v)
                    diffs.Add($"알림 #{i + 1} {k}: C# '{v}' / Python '{S(e[k])}'");
            // Rounded to two decimals with banker's rounding to match the reference side; the
            // 0.0101 tolerance then allows one hundredth of drift from floating-point differences.
            double sec = Math.Round(a.End - a.Start, 2, MidpointRounding.ToEven);
            if (Math.Abs(sec - (double)e["seconds"]!) > 0.0101)
                diffs.Add($"알림 #{i + 1} seconds: C# {sec} / Python {e["seconds"]}");
        }
        var expActions = exp["actions"]!.AsArray();
        if (expActions.Count != actions.Count)
            diffs.Add($"동작 수: C# {actions.Count} / Python {expActions.Count}");
        for (int i = 0; i < Math.Min(expActions.Count, actions.Count); i++)
        {
            var a = actions[i];
            var e = expActions[i]!;
            foreach (var (k, v) in new[]
            {
                ("time", a.Time), ("alert_no", a.AlertNo), ("action", a.Action),
                ("target", a.Target), ("detail", a.Detail), ("result", a.Result),
            })
                if (S(e[k]) != v)
                    diffs.Add($"동작 {i + 1} {k}: C# '{v}' / Python '{S(e[k])}'");
        }
        return diffs;
    }

    internal sealed class FakeScenes : NORVIVO.ISceneControl
    {
        public string? Scene;
        public string CurrentScene() => Scene ?? "(녹화에 장면 정보 없음)";
        public bool SetScene(string name, out string error) { error = ""; return true; }
        public JsonObject? Req(string type, JsonObject data) => null;
    }
    internal sealed class FakeMedia : IMedia
    {
        public List<MediaInfo> ListSessions() => new()
        { new MediaInfo { App = "Chrome", Title = "(녹화 당시 재생 중이던 음악)", Playing = true } };
        /// <summary>
        /// Replay never expects playback to be paused or resumed; a call fails loudly.
        /// </summary>
        public List<MediaInfo> PausePlaying() => throw new NotSupportedException();
        public List<MediaInfo> Resume(List<MediaInfo> paused) => throw new NotSupportedException();
        public List<MediaInfo> MuteTargets() => new();
    }
}

/// <summary>
/// A single OBS screenshot, already in the form the alert state machine reads:
/// top-down, 4 bytes per pixel in the order R, G, B, A.
/// </summary>
public sealed class RgbaImage
{
    public readonly int W, H;
    public readonly byte[] Px; // R,G,B,A per pixel, top-down

    public RgbaImage(int w, int h, byte[] px) { W = w; H = h; Px = px; }

    /// <summary>Decodes an OBS screenshot (a <c>data:image/png;base64,...</c> URI).</summary>
    public static RgbaImage FromDataUri(string dataUri) =>
        FromPng(Convert.FromBase64String(dataUri[(dataUri.IndexOf(',') + 1)..]));

    public static RgbaImage FromPng(byte[] png) => FromPng(png, png.Length, null);

    /// <summary>
    /// Decodes the first <paramref name="len"/> bytes of a PNG, reusing <paramref name="into"/>
    /// as the pixel buffer when it has the right size.
    /// </summary>
    public static RgbaImage FromPng(byte[] png, int len, byte[]? into)
    {
        using var ms = new MemoryStream(png, 0, len, false);
        var bmp = BitmapDecoder.Create(ms,
            BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
            BitmapCacheOption.OnLoad).Frames[0];
        BitmapSource src = bmp;
        // Paletted, grayscale or 24-bit PNGs are converted so CopyPixels always yields 4 bytes per
        // pixel with a stride of w*4.
        if (src.Format != System.Windows.Media.PixelFormats.Bgra32)
            src = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int w = src.PixelWidth, h = src.PixelHeight;
        // Reuses the caller's buffer only when its length matches exactly; otherwise a fresh one
        // is allocated, so callers must use the returned image's Px rather than assume into was
        // filled.
        var px = into is { Length: var n } && n == w * h * 4 ? into : new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        // BGRA -> RGBA.
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        return new RgbaImage(w, h, px);
    }

    /// <summary>A copy of the region <c>[x0,x1) x [y0,y1)</c>.</summary>
    public RgbaImage Crop(int x0, int y0, int x1, int y1)
    {
        int w = x1 - x0, h = y1 - y0;
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(Px, ((y0 + y) * W + x0) * 4, px, y * w * 4, w * 4);
        return new RgbaImage(w, h, px);
    }

    /// <summary>The fraction of pixels that are more than 16/255 opaque.</summary>
    public double OpaqueRatio()
    {
        int n = 0;
        for (int i = 3; i < Px.Length; i += 4)
            if (Px[i] > 16) n++;
        // Counts alpha above 16, so near-transparent anti-aliased edges do not count as opaque.
        return n / (double)(W * H);
    }

    /// <summary>Encodes as a PNG (for the screenshot viewer).</summary>
    public byte[] ToPng()
    {
        var px = (byte[])Px.Clone();
        // Same swap on a copy, back to BGRA for the encoder, so Px itself stays RGBA.
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        var bmp = BitmapSource.Create(W, H, 96, 96, System.Windows.Media.PixelFormats.Bgra32,
            null, px, W * 4);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Mean per-pixel luminance difference (0-255) between two same-sized images, using
    /// Rec. 601 integer luma weights.
    /// </summary>
    public static double GfxDiff(RgbaImage a, RgbaImage b)
    {
        long s = 0;
        for (int i = 0; i < a.Px.Length; i += 4)
        {
            int dr = Math.Abs(a.Px[i] - b.Px[i]), dg = Math.Abs(a.Px[i + 1] - b.Px[i + 1]),
                db = Math.Abs(a.Px[i + 2] - b.Px[i + 2]);
            // Integer luma weights scaled by 65536 (19595+38470+7471 = 65536), so a full 255
            // difference in all three channels gives exactly 255; adding 32768 rounds to nearest
            // before the shift. Alpha is ignored.
            s += (dr * 19595 + dg * 38470 + db * 7471 + 32768) >> 16;
        }
        // Assumes both images have the same size; a shorter b throws, a longer b has its tail
        // ignored. A 0x0 image divides by zero and yields NaN.
        return s / (double)(a.W * a.H);
    }

    /// <summary>
    /// Two nulls are not equal here; only two non-null arrays with identical contents are.
    /// </summary>
    public static bool SameBytes(byte[]? a, byte[]? b) =>
        a is not null && b is not null && a.AsSpan().SequenceEqual(b);
}
