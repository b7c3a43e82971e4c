using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

public sealed class Config
{
    /// <summary>고른 프로필의 규칙. 없으면 첫 프로필의 규칙, 그것도 없으면 빈 목록.</summary>
    public List<Rule> ActiveRules => Profiles.FirstOrDefault(p => p.Name == Profile)?.Rules
                                     ?? Profiles.FirstOrDefault()?.Rules ?? new();
    /// <summary>
    /// snake_case_lower maps e.g. SigWallRules to "sig_wall_rules", matching the key names that
    /// Clean checks.
    /// </summary>
    private static readonly JsonSerializerOptions Opt = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>마지막 불러오기에서 버린 항목 키.</summary>
    public static volatile List<string> Dropped = new();

    /// <summary>설정 파일 경로. 설치판이면 사용자 폴더에 없을 때 기본 설정을 복사해 둔다.</summary>
    public static string PathOf
    {
        get
        {
            // A non-installed run reads and writes the repository's shared file directly.
            if (!Util.Installed) return Path.Combine(Util.RepoRoot, "shared", "config.json");
            string path = Path.Combine(Util.UserRoot, "config.json");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Util.UserRoot);
                // Only copies when the file is missing, so the user's edits are never overwritten.
                // File.Copy throws if the default file is not there.
                File.Copy(Path.Combine(Util.RepoRoot, "shared", "config.default.json"), path);
            }
            return path;
        }
    }

    public static Config Load() => FromJson(File.ReadAllText(PathOf));

    /// <summary>JSON 한 항목이 어긋나면 그 항목만 빼고 합니다. 타입이 어긋난 값 하나로 불러오기가 통째로 실패하지 않게 한다.</summary>
    public static Config FromJson(string json)
    {
        JsonObject o = JsonNode.Parse(json) as JsonObject
                       ?? throw new JsonException("설정 파일이 { } 묶음이 아닙니다");
        List<string> bad = new();
        Clean(o, bad);
        // Swapped in as a whole new list, so a reader never sees a list that is half filled.
        Dropped = bad;
        // Fields cleaned above can no longer throw here; a dropped key falls back to the
        // property's default value.
        return o.Deserialize<Config>(Opt)!;
    }

    private static readonly string[] CfgBool = { "dry_run", "auto_launch_obs", "auto_launch_yycam",
        "sig_wall", "sig_wall_caption", "sig_wall_stack", "sig_wall_once", "sig_wall_panda", "send_reports", "auto_off" };
    private static readonly string[] CfgStr = { "alert_source", "profile", "alert_audio_process", "theme" };
    private static readonly string[] CfgStrOrNull = { "obs_config_dir", "main_scene", "sig_wall_font" };
    private static readonly string[] CfgNum = { "sound_threshold", "sound_decide_window", "no_sound_after", "alert_len_sound", "alert_len_tts" };
    private static JsonValueKind Kind(JsonNode? n) => n?.GetValueKind() ?? JsonValueKind.Null;
    private static bool IsBool(JsonNode? n) => Kind(n) is JsonValueKind.True or JsonValueKind.False;
    private static bool IsStr(JsonNode? n) => Kind(n) == JsonValueKind.String;
    /// <summary>
    /// A number that does not fit an int (a fraction or too large) is rejected here, since Min and
    /// Max are int and would otherwise fail deserialization.
    /// </summary>
    private static bool IsInt(JsonNode? n) => n is JsonValue v && Kind(n) == JsonValueKind.Number && v.TryGetValue(out int _);

    public static void Clean(JsonObject o, List<string> bad)
    {
        void Drop(string field) { bad.Add(field); o.Remove(field); }
        foreach (string k in CfgBool) if (o.ContainsKey(k) && !IsBool(o[k])) Drop(k);
        foreach (string k in CfgStr) if (o.ContainsKey(k) && !IsStr(o[k])) Drop(k);
        // A key that is present with a JSON null is kept, so the property deserializes as null.
        foreach (string k in CfgStrOrNull) if (o.ContainsKey(k) && o[k] != null && !IsStr(o[k])) Drop(k);
        // Any JSON number is accepted because these bind to double.
        foreach (string k in CfgNum) if (o.ContainsKey(k) && Kind(o[k]) != JsonValueKind.Number) Drop(k);
        if (o.ContainsKey("profiles"))
        {
            if (o["profiles"] is not JsonArray ps) Drop("profiles");
            else
            {
                JsonArray keptP = new();
                for (int pi = 0; pi < ps.Count; pi++)
                {
                    // A profile that is not an object, or whose name or rules has the wrong type,
                    // is dropped whole; a profile with no rules key is kept with an empty rules
                    // array.
                    if (ps[pi] is not JsonObject p || p.ContainsKey("name") && !IsStr(p["name"])
                        || p.ContainsKey("rules") && p["rules"] is not JsonArray)
                    { bad.Add($"profiles[{pi}]"); continue; }
                    JsonArray keptR = new();
                    if (p["rules"] is JsonArray rs) for (int i = 0; i < rs.Count; i++)
                        if (OkRule(rs[i])) keptR.Add(rs[i]!.DeepClone()); else bad.Add($"profiles[{pi}].rules[{i}]");
                    // The node is cloned rather than reused because a JsonNode can belong to only
                    // one parent, and p is still attached to ps.
                    JsonObject pc = p.DeepClone().AsObject();
                    pc["rules"] = keptR;
                    keptP.Add(pc);
                }
                o["profiles"] = keptP;
            }
        }
        if (o.ContainsKey("sig_wall_rules"))
        {
            if (o["sig_wall_rules"] is not JsonArray ws) Drop("sig_wall_rules");
            else
            {
                JsonArray kept = new();
                for (int i = 0; i < ws.Count; i++)
                {
                    // min is required and must fit an int; max may be missing or null, caption may be
                    // missing but not null (Caption is a bool). Anything else would make Deserialize
                    // throw for the whole file.
                    if (ws[i] is JsonObject w && IsInt(w["min"]) && Opt2(w, "max", IsInt) && OptNotNull(w, "caption", IsBool)) kept.Add(w.DeepClone());
                    else bad.Add($"sig_wall_rules[{i}]");
                }
                o["sig_wall_rules"] = kept;
            }
        }
        // A null alert_view is left as is and becomes a null AlertView. Inside it, on and hide may
        // be missing but not null, since On is a bool and the controller reads Hide.
        if (o.ContainsKey("alert_view") && o["alert_view"] != null)
        {
            if (o["alert_view"] is not JsonObject av || !OptNotNull(av, "on", IsBool)
                || !OptNotNull(av, "hide", h => h is JsonArray a && a.All(IsStr)))
                Drop("alert_view");
        }
    }
    private static bool Opt2(JsonObject o, string k, Func<JsonNode?, bool> check) => !o.ContainsKey(k) || o[k] == null || check(o[k]);
    /// <summary>Opt2 와 같되 null 은 안 된다 — null 을 받지 못하는 속성(bool, 컨트롤러가 읽는 목록)에.</summary>
    private static bool OptNotNull(JsonObject o, string k, Func<JsonNode?, bool> check) => !o.ContainsKey(k) || check(o[k]);
    /// <summary>한 규칙이 규칙 칸에서 쓰는 모양과 같은지. min 은 반드시 정수, 그 밖은 없거나 쓰는 형식이어야 한다.</summary>
    internal static bool OkRule(JsonNode? n) =>
        n is JsonObject r && IsInt(r["min"]) && Opt2(r, "max", IsInt)
        && new[] { "scene", "name", "timeline", "group" }.All(k => Opt2(r, k, IsStr))
        && new[] { "keep", "off" }.All(k => Opt2(r, k, IsBool))
        && (r["yycam"] == null || r["yycam"] is JsonObject y && Opt2(y, "tag", IsStr) && Opt2(y, "name", IsStr))
        && (r["deck"] == null || OkDeck(r["deck"]));
    private static bool OkDeck(JsonNode? n) => n is JsonObject d && IsStr(d["id"]) && IsStr(d["name"])
        && d["steps"] is JsonArray st
        && st.All(s =>
        {
            string? type = s is JsonObject so && IsStr(so["type"]) ? (string)so["type"]! : null;
            // A step must be exactly one of three kinds: a non-empty scene name, a delay of zero
            // or more ms, or key steps where each entry is a pair of ints. An unknown type fails
            // the deck and with it the whole rule.
            return (type == "scene" && IsStr(s!["scene"]) && (string)s["scene"]! != "")
                || (type == "delay" && IsInt(s!["ms"]) && (int)s["ms"]! >= 0)
                || (type == "keys" && s!["keys"] is JsonArray ks && ks.All(k => k is JsonArray ka && ka.Count == 2 && ka.All(IsInt)));
        });
    public string ObsConfigDir { get; set; }
    public AlertViewCfg AlertView { get; set; }
    public string MainScene { get; set; }
    public bool AutoOff { get; set; }
    public string AlertSource { get; set; } = "후원알림";
    /// <summary>사용 중인 프로필 이름.</summary>
    public string Profile { get; set; } = "";
    /// <summary>이름별 설정 분리판.</summary>
    public List<ProfileCfg> Profiles { get; set; } = new();
    public bool AutoLaunchObs { get; set; } = true;
    public bool AutoLaunchYycam { get; set; } = true;
    public string AlertAudioProcess { get; set; } = "obs-browser-page.exe";
    public double SoundThreshold { get; set; } = 0.45;
    public double SoundDecideWindow { get; set; } = 0.5;
    public double NoSoundAfter { get; set; } = 2.5;
    public double AlertLenSound { get; set; } = 40.0;
    public double AlertLenTts { get; set; } = 12.1;
    public bool SigWall { get; set; } = true;
    /// <summary>켜면 벽 글씨에 ▶ 배지를 붙입니다 (끌 때는 그리지 않는다).</summary>
    public bool SigWallCaption { get; set; } = true;
    /// <summary>건수별 글씨 규칙.</summary>
    public List<WallRule> SigWallRules { get; set; } = new();
    /// <summary>사용 리포트 보내기. 끄면 보내지 않는다.</summary>
    public bool SendReports { get; set; } = true;
    public bool DryRun { get; set; } = true;
}
/// <summary>알림 위젯 숨김 설정.</summary>
public sealed class AlertViewCfg
{
    public bool On { get; set; } = false;
    /// <summary>숨길 위젯 종류.</summary>
    public List<string> Hide { get; set; } = new();
}
/// <summary>
/// 같은 자리의 오류는 Every 초에 한 번만 기록한다.
/// </summary>
public sealed class ErrorLog(Action<string> log)
{
    private readonly Dictionary<string, double> last = new();
    public const double Every = 600.0;   // 자리별 최소 간격(초).
    public void Report(string where, Exception e)
    {
        double now = Util.Now();
        lock (last)
        {
            // The time is updated only when a message is written, so a burst of errors at one
            // place logs once per 600 seconds, not once per error.
            if (last.TryGetValue(where, out double then) && now - then < Every) return;
            last[where] = now;
        }
        // Logged outside the lock so a slow log callback does not block other threads that report.
        log($"[{Util.Ts(now)}] ⚠ {where} 중 오류: {e.GetType().Name}: {e.Message}");
    }
}

public sealed class WallRule
{
    public int Min { get; set; }
    public int? Max { get; set; }                 // null = 그 이상
    public bool Caption { get; set; } = true;      // 글씨에 ▶ 배지。
    /// <summary>범위 글씨(표시용)。</summary>
    public string Label => ConfigStore.CountText(Min, Max);
}
/// <summary>이름별 설정 분리판 하나.</summary>
public sealed class ProfileCfg
{
    public string Name { get; set; } = "";
    public List<Rule> Rules { get; set; } = new();
}

/// <summary>YYCam 장면 참조(tag, name).</summary>
public sealed class YYCamRef
{
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>건수 구간에 맞춰 장면·타임라인·YYCam·스트림덱 연출을 정하는 규칙.</summary>
public sealed class Rule
{
    public string? Name { get; set; }        // 연출 이름. 비면 건수 구간을 표시한다
    public int Min { get; set; }
    public int? Max { get; set; }         // null = 그 이상
    public string? Scene { get; set; }    // 전환할 장면 이름. null/"" = 장면을 바꾸지 않음
    public string? Timeline { get; set; } // 타임라인 이름
    public YYCamRef? Yycam { get; set; }  // 같이 열 YYCam 장면
    public bool? Keep { get; set; }
    public bool? Off { get; set; }        // true 면 이 규칙을 쓰지 않음
    public string? Group { get; set; }

    /// <summary>
    /// 같이 보낼 스트림덱 순서.
    /// </summary>
    public DeckRef? Deck { get; set; }

    /// <summary>표시용 이름. 이름이 없으면 건수 구간。</summary>
    public string Label => string.IsNullOrEmpty(Name) ? ConfigStore.CountText(Min, Max) : Name;
    public string Text =>
        Label + " → " + (!string.IsNullOrEmpty(Scene) ? "장면 '" + Scene + "'" : "장면 그대로") +
        (!string.IsNullOrEmpty(Timeline) ? ", 타임라인 '" + Timeline + "'" : "") +
        (Yycam != null ? ", YYCam '" + Yycam.Name + "'" : "") +
        (Deck != null ? ", 스트림덱 '" + Deck.Name + "'" : "");

    /// <summary>건수에 맞는 규칙. min 이상·max 이하 중 폭이 가장 좁은 것(max 미지정=가장 넓음). off 인 규칙은 뺀다.</summary>
    public static Rule? Match(List<Rule> rules, string cnt)
    {
        // 순수 숫자가 아니면 판단하지 않음。
        if (cnt == "" || cnt.Any(c => c is not (>= '0' and <= '9')) || !long.TryParse(cnt, out long n)) return null;
        // Picks the narrowest range that covers n; ranges with no max count as infinitely wide, so
        // a bounded rule always wins over an open-ended one. Example: for n = 7 with rules 5~10
        // (width 5), 7~7 (width 0) and 1+ (infinite), 7~7 is chosen. On equal widths, MinBy keeps
        // the first in list order. Off rules and a null result (nothing matched) mean no switch.
        return rules.Where(r => n >= r.Min && (r.Max is null || n <= r.Max) && r.Off != true)
                    .MinBy(r => r.Max is int hi ? hi - r.Min : double.PositiveInfinity);
    }
}
