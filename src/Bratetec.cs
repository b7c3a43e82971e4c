/*
 * Keeps rules that tie a heart count from 1 up to N to an optional scene and an optional sound,
 * reads them from and writes them back to the config, and copies sound files into the user sound
 * folder without duplicating identical content. Play drives one performance through OBS requests:
 * its constructor adds and restarts the sound, Poll is called repeatedly until it returns true,
 * and Stop then removes what was added. BratetecDialog lists the rules, edits one at a time
 * through BratetecRuleDialog, and writes the whole list back and saves after each change.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace NORVIVO;

public static class Bratetec
{
    /// <summary>
    /// Both are in seconds and are compared against the same clock as the now values passed to
    /// Play. MaxLen caps a playing sound, and NoSoundLen is the whole length of a performance
    /// without sound.
    /// </summary>
    public const double MaxLen = 180, NoSoundLen = 10;
    public static string FileSource => AppInfo.Name + " 두산 음원";
    public static readonly string[] SoundExt = [".mp3", ".wav", ".ogg", ".m4a", ".aac", ".flac", ".mp4", ".webm"];
    public static string SoundDir => Path.Combine(Util.UserRoot, "sounds");
    /// <summary>
    /// Rooted paths are used as they are, while bare stored names resolve under SoundDir, which is
    /// the form PutSound returns.
    /// </summary>
    public static string SoundPath(string f) => Path.IsPathRooted(f) ? f : Path.Combine(SoundDir, f);
    const double StartWait = 5, PollEvery = 0.5;
    const string BadName = "<>:\"/\\|?*";

    public static string SafeName(string name)
    {
        // Only the last path segment is kept, with backslashes counted as separators, so
        // "a\\b/c.mp3" becomes "c.mp3". With no separator, LastIndexOf gives -1 and the slice
        // keeps the whole string.
        string n = name.Replace("\\", "/"); n = n[(n.LastIndexOf('/') + 1)..];
        // Control characters and the characters in BadName each become '_', so "a:b?.mp3" becomes
        // "a_b_.mp3".
        string s = new(n.Select(c => BadName.Contains(c) || c < ' ' ? '_' : c).ToArray());
        // Leading and trailing spaces and dots are trimmed, so "..." trims to empty and falls back
        // to the default name.
        s = s.Trim(' ', '.'); return s == "" ? "음원" : s;
    }
    public static readonly string PreviewDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "preview");
    /// <summary>
    /// The flag is false until the first PutPreview call in this process, and that call clears
    /// older preview files.
    /// </summary>
    static bool previewFresh;
    public static string PutPreview(string name, byte[] data)
    {
        if (!previewFresh) {
            previewFresh = true;
            if (Directory.Exists(PreviewDir))
                foreach (string old in Directory.GetFiles(PreviewDir))
                { try { File.Delete(old); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { } }
        }
        Directory.CreateDirectory(PreviewDir);
        // A second preview with the same sanitized name overwrites the first.
        string path = Path.Combine(PreviewDir, SafeName(name));
        File.WriteAllBytes(path, data);
        return path;
    }
    public static string PutSound(string name, byte[] data)
    {
        Directory.CreateDirectory(SoundDir);
        // GetExtension includes the dot, or is empty, in which case the stem is the whole name.
        string f = SafeName(name), ext = Path.GetExtension(f), stem = f[..^ext.Length];
        // Candidate names are tried in turn: "x.mp3", then "x (2).mp3", then "x (3).mp3". The loop
        // stops at the first free name and writes the data there, or at an existing file with
        // identical bytes, which is reused. The returned value is a name relative to SoundDir.
        for (int n = 1; ; n++) {
            string cand = n == 1 ? stem + ext : $"{stem} ({n}){ext}";
            string path = Path.Combine(SoundDir, cand);
            if (!File.Exists(path)) { File.WriteAllBytes(path, data); return cand; }
            if (File.ReadAllBytes(path).AsSpan().SequenceEqual(data)) return cand;
        }
    }
    public static string StoreSound(string src)
    {
        string full = Path.GetFullPath(src);
        // A file already inside SoundDir is referred to by its name and isn't copied. The folder
        // comparison ignores case.
        if (string.Equals(Path.GetDirectoryName(full), Path.GetFullPath(SoundDir), StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(full);
        return PutSound(Path.GetFileName(full), File.ReadAllBytes(full));
    }

    /// <summary>
    /// Gives null for a missing value, a non-string value, or an empty string, so callers can chain
    /// defaults with ??.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out string? s) && s != "" ? s : null;
    public static List<BratetecRule> Rules(JsonObject? cfg = null)
    {
        // With the feature off, no rules are returned, so Match can't select anything.
        if (!AppInfo.FeatureOn("bratetec")) return [];
        cfg ??= ConfigStore.LoadOrEmpty();
        var list = new List<BratetecRule>();
        foreach (JsonNode? n in cfg["bratetec_rules"] as JsonArray ?? new JsonArray())
            if (n is JsonObject o && o["count"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && v.TryGetValue<int>(out int c) && c >= 2) {
                JsonObject? s = o["sound"] as JsonObject;
                // A missing name defaults to the count plus a suffix, so count 5 gives "5두산". A
                // sound file takes precedence over a source name, and with neither the rule has no
                // sound.
                list.Add(new BratetecRule(Str(o["name"]) ?? $"{c}두산", c, Str(o["scene"]),
                    Str(s?["file"]) is string f ? new Sound(f, null)
                    : Str(s?["source"]) is string src ? new Sound(null, src) : null));
            }
        return list;
    }
    /// <summary>
    /// Writes the same shape that Rules reads. A null scene becomes JSON null, which Str maps back
    /// to null.
    /// </summary>
    public static JsonObject ToJson(BratetecRule r) => new() {
        ["name"] = r.Name, ["count"] = r.Count, ["scene"] = r.Scene,
        ["sound"] = r.Sound == null ? null : r.Sound.File != null ? new JsonObject { ["file"] = r.Sound.File } : new JsonObject { ["source"] = r.Sound.Source },
    };
    /// <summary>
    /// The order of first and last doesn't matter. A rule matches only when the range starts at 1
    /// and ends exactly at its Count, and the earliest such rule in the list wins. For example,
    /// first 3 and last 1 give lo 1 and hi 3, which matches a rule with Count 3.
    /// </summary>
    public static BratetecRule? Match(List<BratetecRule> rules, long first, long last)
    {
        long lo = Math.Min(first, last), hi = Math.Max(first, last);
        return rules.FirstOrDefault(r => lo == 1 && hi == r.Count);
    }
    public static string SoundText(Sound? s) => s == null ? "음원 없음"
        : s.File != null ? $"음원 '{Path.GetFileName(s.File)}'" : $"소스 '{s.Source}'";
    public static string Label(BratetecRule r) =>
        $"하트 1~{r.Count}개 · {(r.Scene != null ? $"'{r.Scene}' 장면" : "장면 그대로")} · {SoundText(r.Sound)}";

    public record Sound(string? File, string? Source);
    public record BratetecRule(string Name, int Count, string? Scene, Sound? Sound);

    /// <summary>하트 N개 연출 한 번의 OBS 상태. sound == null이면 음원 없이 10초만 연출합니다.</summary>
    public sealed class Play
    {
        readonly ObsConnection obs;
        readonly Action<string> log;
        Sound? sound;
        readonly double t0;
        readonly string scene;
        /// <summary>
        /// Holds the scene item id only when an existing source was added to the scene. Stop uses
        /// it to remove just that item.
        /// </summary>
        long? item;
        string? name;
        /// <summary>
        /// made means this Play created the FileSource input. started means PLAYING has been seen
        /// at least once.
        /// </summary>
        bool started, made;
        double nextPoll;

        public Play(ObsConnection obs, Action<string> log, Sound? sound, double now, bool dry = false)
        {
            this.obs = obs; this.log = log; this.sound = sound; t0 = now; nextPoll = now + PollEvery;
            // The scene is captured once, so Stop works on the same scene even if the current
            // scene changes later.
            scene = obs.CurrentScene();
            if (sound == null) return;
            // Clearing sound makes Poll act as a plain NoSoundLen timer.
            if (dry) { log($"[{Util.Ts(now)}] [테스트 모드] 두산 규칙: '{scene}' 장면에서 {SoundText(sound)} 재생 (실행 안 함)"); this.sound = null; return; }
            if (sound.File != null) {
                name = FileSource;
                // Any leftover input with the fixed name is removed first, and the result is
                // ignored, so CreateInput can reuse the name.
                obs.Request("RemoveInput", new JsonObject { ["inputName"] = FileSource }, "bratetec");
                var (_, _, c) = obs.Request("CreateInput", new JsonObject {
                    ["sceneName"] = scene, ["inputName"] = FileSource, ["inputKind"] = "ffmpeg_source",
                    ["inputSettings"] = new JsonObject { ["local_file"] = SoundPath(sound.File), ["is_local_file"] = true,
                        ["restart_on_activate"] = true, ["close_when_inactive"] = true },
                    ["sceneItemEnabled"] = true,
                }, "bratetec");
                made = Ok(c);
                // After a failure, sound is null and made is false. Poll then times out after
                // NoSoundLen, and Stop removes nothing.
                if (!made) { Fail($"음원 소스를 만들지 못했습니다 ({Comment(c)})"); return; }
            } else {
                name = sound.Source;
                var (_, _, c) = obs.Request("CreateSceneItem", new JsonObject {
                    ["sceneName"] = scene, ["sourceName"] = name, ["sceneItemEnabled"] = true }, "bratetec");
                if (!Ok(c)) { Fail($"소스 '{name}'을(를) '{scene}' 장면에 넣지 못했습니다 ({Comment(c)})"); return; }
                // The id is kept so Stop removes only this scene item and leaves the source
                // itself.
                item = (long)c["responseData"]!["sceneItemId"]!;
            }
            // The media is restarted so playback begins from the start, even if the source was
            // already playing.
            obs.Request("TriggerMediaInputAction", new JsonObject {
                ["inputName"] = name, ["mediaAction"] = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART" }, "bratetec");
            log($"[{Util.Ts(now)}] ♪ 두산 규칙: '{scene}' 장면에서 {SoundText(sound)} 재생");
        }
        /// <summary>
        /// A response without a status counts as a failure.
        /// </summary>
        static bool Ok(JsonObject d) => (bool?)d["requestStatus"]?["result"] ?? false;
        static string Comment(JsonObject d) => (string?)d["requestStatus"]?["comment"] ?? "";
        void Fail(string why)
        {
            log($"[{Util.Ts(t0)}] ⚠ 두산 규칙: {why} — 음원 없이 {Util.F(NoSoundLen, 0)}초 연출합니다");
            sound = null;
        }

        /// <summary>True면 끝. 재생이 멈추거나 MaxLen이 지나면 끝.</summary>
        public bool Poll(double now)
        {
            // This path covers a null sound from the start, dry mode, and a failure in the
            // constructor.
            if (sound == null || name == null) return now - t0 >= NoSoundLen;
            // OBS is queried at most once per PollEvery interval. Calls between queries just
            // report not finished.
            if (now < nextPoll) return false;
            nextPoll = now + PollEvery;
            // A failed or empty response gives an empty state, which counts as not started.
            string st = (string?)obs.Request("GetMediaInputStatus", new JsonObject { ["inputName"] = name }, "bratetec")
                .Item3["responseData"]?["mediaState"] ?? "";
            // An ended, stopped or empty state ends the play only after PLAYING has been seen.
            // Otherwise the media is given StartWait seconds to begin. For example, with t0 at 0
            // and no PLAYING state by a poll at 5.5, the play ends with a warning.
            if (st == "OBS_MEDIA_STATE_PLAYING") started = true;
            else if (started && st is "OBS_MEDIA_STATE_ENDED" or "OBS_MEDIA_STATE_STOPPED" or "OBS_MEDIA_STATE_NONE") return true;
            else if (!started && now - t0 > StartWait) {
                log($"[{Util.Ts(now)}] ⚠ 두산 규칙: {SoundText(sound)}이(가) 재생되지 않았습니다 — 파일이 있는지 확인해 주세요");
                return true;
            }
            return now - t0 >= MaxLen;
        }

        /// <summary>끝난 뒤 정리.</summary>
        public void Stop(double now)
        {
            // A created input is removed entirely. An existing source only loses the scene item
            // that was added.
            if (made) obs.Request("RemoveInput", new JsonObject { ["inputName"] = FileSource }, "bratetec");
            else if (item != null) obs.Request("RemoveSceneItem", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = item }, "bratetec");
            // The log line is written only when a sound actually played.
            if (sound != null && name != null) log($"[{Util.Ts(now)}] ■ 두산 규칙 음원 끝 ({Util.F(now - t0, 1)}초)");
        }
    }
}

public sealed class BratetecDialog
{
    readonly Window w;
    readonly Func<JsonObject> getCfg;
    readonly Action save;
    readonly List<string> scenes;
    readonly StackPanel rows = new();

    public BratetecDialog(Window owner, Func<JsonObject> getCfg, Action save, List<string> scenes)
    {
        this.getCfg = getCfg; this.save = save; this.scenes = scenes;
        var (dlg, root) = Dialogs.NewDialog(owner, UiParts.T.Label("bratetec_dialog_title"), 620, true);
        w = dlg;
        root.Add(UiParts.HBox([Dialogs.GuideButton(dlg, "bratetec")], null, 0));
        root.Add(UiParts.Text(UiParts.T.Label("bratetec_intro"), "Muted", wrap: true));

        root.Add(UiParts.HBox([UiParts.CardTitle(UiParts.T.Label("bratetec_dialog_title"), "rules", false),
            UiParts.Btn(UiParts.T.Label("bratetec_add"), "SmallPrimary", AddRule)], null, 1), UiParts.Gap);
        root.Add(rows, UiParts.Gap);

        StackPanel f = Dialogs.Footer(dlg);
        f.Add(UiParts.HBox([UiParts.Btn(UiParts.T.Label("dlg_close"), "Primary", () => dlg.DialogResult = true)], null, 0), UiParts.Gap);
        ShowRows();
    }

    /// <summary>
    /// Rules are read fresh from the config on every call, so the rows show exactly what Rules
    /// accepts.
    /// </summary>
    void ShowRows()
    {
        rows.Children.Clear();
        List<Bratetec.BratetecRule> rules = Bratetec.Rules(getCfg());
        if (rules.Count == 0)
            rows.Add(UiParts.Text(UiParts.T.Label("bratetec_empty"), "Muted", wrap: true));
        for (int i = 0; i < rules.Count; i++) {
            // A per-iteration copy is needed because the lambda would otherwise capture the shared
            // loop counter.
            int idx = i;
            var label = UiParts.Text(rules[i].Name, "RuleName");
            label.Width = UiParts.T.Window.RuleLabelWidth; label.VerticalAlignment = VerticalAlignment.Center;
            var summary = UiParts.Text(Bratetec.Label(rules[i]), "Muted", wrap: true);
            summary.VerticalAlignment = VerticalAlignment.Center;
            var row = UiParts.HBox([label, summary, UiParts.Btn(UiParts.T.Label("bratetec_edit"), "Small", () => Edit(idx))], UiParts.Gap, null, 1);
            rows.Add(SigWallDialog.RowBorder(row, false), i == 0 ? 0 : UiParts.HalfGap);
        }
    }

    void Put(List<Bratetec.BratetecRule> rs)
    {
        // The whole array is replaced from the parsed rules, so entries that Rules skipped are
        // dropped on any change.
        getCfg()["bratetec_rules"] = new JsonArray([.. rs.Select(Bratetec.ToJson)]);
        save();
        ShowRows();
    }

    void AddRule()
    {
        var res = new BratetecRuleDialog(w, null, scenes).Run();
        // Only a "save" result adds a rule. Any other result leaves the config unchanged.
        if (res is ("save", var rule))
            Put([.. Bratetec.Rules(getCfg()), rule!]);
    }

    void Edit(int i)
    {
        List<Bratetec.BratetecRule> rules = Bratetec.Rules(getCfg());
        var res = new BratetecRuleDialog(w, rules[i], scenes).Run();
        if (res == null) return;
        // Any non-null result other than "save" deletes the rule. Index i refers to the list
        // reread just above, which lines up with the rows as long as the config hasn't changed
        // since ShowRows.
        if (res.Value.act == "save") rules[i] = res.Value.rule!; else rules.RemoveAt(i);
        Put(rules);
    }

    public void Run() => w.ShowDialog();
}
