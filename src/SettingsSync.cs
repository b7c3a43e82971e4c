/*
 * Exports a fixed set of config keys to one shareable JSON file and imports them back, with the
 * sound files those settings point to embedded as base64. On export, ExportFile copies the keys
 * with Pick, gives each referenced sound a unique name and embeds it with Pack, and then writes
 * the document. On import, ReadFile checks the format tag and uses Clean to check the value
 * shapes, then attaches the embedded sounds under "_sounds". Apply writes those sounds to disk,
 * repoints references, and then either overwrites keys or calls Merge. Apply and Merge cast
 * without checks, so they expect input that has passed Clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace NORVIVO;

// 앱 설정 전체 내보내기/불러오기 — 설정·프로필·타임라인·음원까지 한 파일(공유용).

public static class SettingsSync {
    /// <summary>
    /// ReadFile rejects any file whose "format" field differs from this tag.
    /// </summary>
    const string Format = "norvivo-settings";
    /// <summary>
    /// Only these keys ever move between files and config; Pick, Clean and Apply each filter by
    /// this list.
    /// </summary>
    static readonly string[] Keys = [
        "profile", "profiles", "timelines", "theme", "alert_source", "sound_threshold",
        "alert_len_sound", "alert_len_tts", "sig_wall", "sig_wall_caption", "sig_wall_stack", "sig_wall_once", "sig_wall_panda", "sig_wall_rules", "sig_wall_font",
        "send_reports", "entrance", "bratetec_rules", "alert_view", "main_scene"];
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };  // 한글을 \uXXXX로 펼치지 않음
    static UiTheme ui => UiTheme.Current;

    // —— 파일/설정에서 옮길 부분만 ——
    public static JsonObject Pick(JsonObject cfg) { var o = new JsonObject(); foreach (var k in Keys) if (cfg.ContainsKey(k)) o[k] = cfg[k]?.DeepClone(); return o; }

    /// <summary>
    /// Accepts only numbers that fit an int, so 3 passes but 2.5 fails.
    /// </summary>
    static bool IntOk(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out _);
    static bool Num(JsonNode? v) => v is JsonValue x && x.GetValueKind() == JsonValueKind.Number;
    static bool Str(JsonNode? v) => v is JsonValue x && x.GetValueKind() == JsonValueKind.String;

    // 파일/남의 설정에서 오는 값 모양 검사 — 틀리면 Apply 안에서 예외로 터지지 않도록 미리 거른다
    public static JsonObject? Clean(JsonNode? s) {
        // Anything that is not a JSON object returns null, so a missing "settings" section fails
        // the whole read.
        if (s is not JsonObject src) return null;
        var o = new JsonObject();
        foreach (var k in Keys) {
            if (!src.ContainsKey(k)) continue;
            var v = src[k];
            // Only "timelines" reaches the default arm. A key present with a null value fails
            // every arm except sig_wall_font and main_scene.
            var ok = k switch {
                "profile" or "theme" or "alert_source" => Str(v),
                "sound_threshold" or "alert_len_sound" or "alert_len_tts" => Num(v),
                "send_reports" or "sig_wall_once" or "sig_wall" or "sig_wall_caption" or "sig_wall_stack" or "sig_wall_panda" => v is JsonValue b && (b.GetValueKind() is JsonValueKind.True or JsonValueKind.False),
                "sig_wall_font" or "main_scene" => v is null || Str(v),
                "sig_wall_rules" => v is JsonArray a && a.All(r => r is JsonObject w && IntOk(w["min"]) && (w["max"] is null || IntOk(w["max"])) && (w["caption"] is null || (w["caption"] is JsonValue cv && cv.GetValueKind() is JsonValueKind.True or JsonValueKind.False))),
                "bratetec_rules" => v is JsonArray a && a.All(r => r is JsonObject w && IntOk(w["count"])),
                "alert_view" => v is JsonObject av && (!av.ContainsKey("hide") || (av["hide"] is JsonArray h && h.All(Str))),
                "entrance" => v is JsonObject z && (z["videos"] is null || (z["videos"] is JsonObject m && m.All(kv => kv.Value is null || Str(kv.Value)))),  // {효과명:파일명|null}
                "profiles" => v is JsonArray ps && ps.All(p => p is JsonObject pr && Str(pr["name"]) && pr["rules"] is JsonArray rs && rs.All(r => r is JsonObject ro && Num(ro["min"]) && new[] { "off", "keep" }.All(b => ro[b] is null || ro[b] is JsonValue bv && bv.GetValueKind() is JsonValueKind.True or JsonValueKind.False))),
                _ => v is JsonArray l && l.All(t => t is JsonObject o && Str(o["name"]) && (o["audio"] is null || Str(o["audio"]))),   // timelines
            };
            if (!ok) return null;   // 키 하나가 틀려도 통째로 버린다(Apply는 모양이 맞는 걸 전제로 함)
            o[k] = v?.DeepClone();
        }
        return o.Count > 0 ? o : null;   // 옮길 게 하나도 없으면 버린다
    }

    /// <summary>
    /// Two nulls are equal. Numbers compare as doubles, so 100 equals 100.0, and strings compare
    /// exactly. Mixed kinds, booleans, objects and arrays are never equal.
    /// </summary>
    static bool SameVal(JsonNode? a, JsonNode? b) => a is null || b is null ? a is null && b is null : Num(a) && Num(b) ? (double)a == (double)b : Str(a) && Str(b) && (string)a == (string)b;
    static bool SameRange(JsonObject a, JsonObject b) => SameVal(a["min"], b["min"]) && SameVal(a["max"], b["max"]);

    // 현재 설정에 없는 것만 끝에 붙인다(단일 키는 그대로). 반환: 이름별 추가 수
    public static Dictionary<string, int> Merge(JsonObject cfg, JsonObject s) {
        // All four counters start at zero so that AddedText finds each name even when nothing of
        // that kind was added.
        var added = new Dictionary<string, int> { ["rules"] = 0, ["timelines"] = 0, ["bratetec"] = 0, ["wall"] = 0 };
        // 프로필: 이름으로 합친다(같은 이름이면 옵션은 두고 규칙만 더한다). 규칙은 구간(min,max)으로 겹치지 않음을 맞춘다
        if (s["profiles"] is JsonArray pl && pl.Count > 0) {
            // A missing or non-array "profiles" value is replaced by an empty array before
            // merging.
            var cur = cfg["profiles"] as JsonArray ?? (JsonArray)(cfg["profiles"] = new JsonArray());
            foreach (var p in pl.OfType<JsonObject>()) {
                // This cast relies on Clean having already required a "rules" array for every
                // profile.
                var rs = (JsonArray)p["rules"]!;
                var exist = cur.OfType<JsonObject>().FirstOrDefault(q => SameVal(q["name"], p["name"]));
                // A profile with an unknown name is added whole, and all of its rules count, so
                // three rules give three.
                if (exist is null) { cur.Add(p.DeepClone()); added["rules"] += rs.Count; }
                else {
                    var dst = exist["rules"] as JsonArray ?? (JsonArray)(exist["rules"] = new JsonArray());
                    // A rule is added only if no rule with the same min and max exists. The array
                    // grows during the loop, so duplicates within the incoming list are also
                    // skipped after the first one.
                    foreach (var r in rs.OfType<JsonObject>()) if (!dst.OfType<JsonObject>().Any(x => SameRange(r, x))) { dst.Add(r.DeepClone()); added["rules"]++; }
                }
            }
        }
        // Each entry gives the config key, the counter name in the result, and the test for
        // "already present".
        var sections = new (string key, string name, Func<JsonObject, JsonObject, bool> same)[] {
            ("timelines", "timelines", (a, b) => SameVal(a["name"], b["name"])),
            ("bratetec_rules", "bratetec", (a, b) => SameVal(a["count"], b["count"])),
            ("sig_wall_rules", "wall", SameRange) };
        foreach (var (key, name, same) in sections) {
            if (s[key] is not JsonArray inc || inc.Count == 0) continue;
            var dst = cfg[key] as JsonArray ?? (JsonArray)(cfg[key] = new JsonArray());
            // Identity is by name for timelines, by count for bratetec rules and by (min,max)
            // range for wall rules. Only unmatched entries are appended and counted.
            foreach (var x in inc.OfType<JsonObject>())
                if (!dst.OfType<JsonObject>().Any(y => same(x, y))) { dst.Add(x.DeepClone()); added[name]++; }
        }
        return added;
    }

    /// <summary>
    /// Returns how many sound references were cleared because the file exists neither in the import
    /// nor on this PC. With a non-null added, it merges and copies the counts into that dictionary;
    /// otherwise it overwrites keys.
    /// </summary>
    public static int Apply(JsonObject cfg, JsonObject s0, Dictionary<string, int>? added = null) {
        // 가져온 음원 먼저 — sounds/에 넣고, 넣으면서 정해진 이름으로 설정 안의 파일 이름을 바꾼다
        var rename = new Dictionary<string, string>();
        var incSounds = s0["_sounds"] as JsonObject ?? new JsonObject();
        foreach (var (fn, nd) in incSounds) {
            // rename maps each embedded name to the name PutSound actually stored. A sound that
            // fails to write or decode gets no entry, so its references fall through to the
            // on-disk check below.
            try { rename[fn] = Bratetec.PutSound(fn, Convert.FromBase64String(ConfigStore.S(nd) ?? "")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException) { }   // 쓸 수 없거나 망가진 음원은 건너뛴다
        }
        // Works on deep copies of the listed keys only. This drops "_sounds" and leaves s0
        // unchanged while references are rewritten.
        var s = new JsonObject();
        foreach (var k in Keys) if (s0.ContainsKey(k)) s[k] = s0[k]?.DeepClone();
        int missing = 0;
        if (s["timelines"] is JsonArray tls) foreach (var t in tls.OfType<JsonObject>()) {
            var f = ConfigStore.S(t["audio"]); if (string.IsNullOrEmpty(f)) continue;
            // The lookup uses only the file name part, matching the bare names that Pack writes.
            if (rename.TryGetValue(Path.GetFileName(f), out var nf)) t["audio"] = nf;
            else if (!File.Exists(Bratetec.SoundPath(f))) { t["audio"] = null; missing++; }
        }
        // Unlike timelines, where only "audio" is cleared, a missing rule sound nulls the whole
        // "sound" object.
        if (s["bratetec_rules"] is JsonArray dr) foreach (var r in dr.OfType<JsonObject>()) {
            if (r["sound"] is not JsonObject so) continue;
            var f = ConfigStore.S(so["file"]); if (string.IsNullOrEmpty(f)) continue;
            if (rename.TryGetValue(Path.GetFileName(f), out var nf)) so["file"] = nf;
            else if (!File.Exists(Bratetec.SoundPath(f))) { r["sound"] = null; missing++; }
        }
        // When overwriting, keys absent from the import keep their current values. When merging,
        // only profiles, timelines, bratetec_rules and sig_wall_rules change.
        if (added is null) { foreach (var k in Keys) if (s.ContainsKey(k)) cfg[k] = s[k]?.DeepClone(); }
        else foreach (var (k, v) in Merge(cfg, s)) added[k] = v;
        return missing;
    }

    public static Action<string> Log { get; set; } = _ => { };

    // 옮겨진 것(Merge의 이름 → 기능 이름)
    static readonly Dictionary<string, string> AddedFeature = new() { ["timelines"] = "timeline", ["bratetec"] = "bratetec" };
    /// <summary>
    /// Lists the counters in a fixed order and drops any whose feature is off. AddedFeature renames
    /// "timelines" and "bratetec" to feature names, while "rules" and "wall" are used as they are;
    /// for example, rules=2 fills {n} with 2.
    /// </summary>
    static string AddedText(Dictionary<string, int> added)
        => ui.Label("settings_added").Replace("{list}", string.Join(" · ", new[] { "rules", "timelines", "bratetec", "wall" }
            .Where(k => AppInfo.FeatureOn(AddedFeature.GetValueOrDefault(k, k)))
            .Select(k => ui.Label("settings_added_" + k).Replace("{n}", added.GetValueOrDefault(k).ToString()))));
    /// <summary>
    /// The added-count line appears only after a merge, and the missing-audio line appears only
    /// when missing is above zero.
    /// </summary>
    public static string DoneText(int missing, Dictionary<string, int>? added = null) =>
        ui.Label("settings_done") + (added is not null ? "\n" + AddedText(added) : "") + (missing > 0 ? "\n" + ui.Label("settings_audio_missing").Replace("{n}", missing.ToString()) : "");
    public static string LoadedNote(string what, int missing) => "[설정 옮기기] " + what + (missing > 0 ? $" — 이 PC에 없는 음원 {missing}개는 비움" : "");

    // 설정이 가리키는 음원 파일을 옮길 음원 모음에 넣는다(내보내기용) — 파일 이름이 겹칠 수 있으니 새로 짓는다. 부르는 쪽이 file/audio를 반환값으로 고친다
    static string? Pack(JsonObject sounds, Dictionary<string, string> paths, string? f) {
        // Returns null for an empty or missing file, and the caller then leaves that reference
        // unchanged.
        if (string.IsNullOrEmpty(f) || !File.Exists(Bratetec.SoundPath(f))) return null;
        // Lowercasing the full path lets two references to the same file in different letter case
        // share one embedded entry.
        var full = Path.GetFullPath(Bratetec.SoundPath(f)).ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(f); var ext = Path.GetExtension(f);
        string name;
        // Tries "a.mp3", then "a (2).mp3", and so on, stopping at a free name or one already taken
        // by this same file. Two different files both named a.mp3 therefore export as "a.mp3" and
        // "a (2).mp3".
        for (int i = 1; ; i++) { name = i == 1 ? stem + ext : $"{stem} ({i}){ext}"; if (!paths.TryGetValue(name, out var p) || p == full) break; }
        // Each file is read and encoded only once, however many settings refer to it.
        if (!sounds.ContainsKey(name)) { sounds[name] = Convert.ToBase64String(File.ReadAllBytes(full)); paths[name] = full; }
        return name;
    }

    public static void ExportFile(string path, JsonObject cfg) {
        // Pick deep-clones, so renaming references below never alters cfg.
        var s = Pick(cfg);
        var sounds = new JsonObject();
        var paths = new Dictionary<string, string>();
        foreach (var r in (s["bratetec_rules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (r["sound"] is JsonObject so && Pack(sounds, paths, ConfigStore.S(so["file"])) is { } n) so["file"] = n;
        foreach (var t in (s["timelines"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            if (Pack(sounds, paths, ConfigStore.S(t["audio"])) is { } n) t["audio"] = n;
        // ReadFile uses only "format", "settings" and "sounds"; the other fields are
        // informational.
        var doc = new JsonObject { ["format"] = Format, ["version"] = 1, ["app"] = AppInfo.Name, ["app_version"] = AppInfo.Version,
            ["saved_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), ["settings"] = s, ["sounds"] = sounds };
        // Written with LF line endings, a trailing newline and UTF-8 without a BOM.
        File.WriteAllText(path, doc.ToJsonString(Indented).Replace("\r\n", "\n") + "\n", new UTF8Encoding(false));
    }

    // 설정 파일을 읽는다. 형식이 다르거나 값 모양이 틀리면 null
    public static JsonObject? ReadFile(string path) {
        try {
            // Unreadable or unparsable files hit the catch below and also return null.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject doc || ConfigStore.S(doc["format"]) != Format) return null;
            var s = Clean(doc["settings"]);
            // Sounds are attached only when the settings are valid, and non-string entries are
            // dropped. "_sounds" is not in Keys, so Apply consumes it without copying it into the
            // config.
            if (s is not null && doc["sounds"] is JsonObject snd) {
                var clean = new JsonObject();
                foreach (var (fn, nd) in snd) if (nd is JsonValue v && v.GetValueKind() == JsonValueKind.String) clean[fn] = nd.DeepClone();
                s["_sounds"] = clean;
            }
            return s;
        } catch { return null; }
    }
}
