using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NORVIVO;

/// <summary>config.json 을 JSON 그대로 다루는 곳 — 규칙 ⇄ JSON, 건수 키·묶음, 입력한 건수 읽기.</summary>
public static class ConfigStore
{
    /// <summary>Config 와 같은 snake_case 이름. 빈 값(null)은 쓰지 않는다.</summary>
    static readonly JsonSerializerOptions Opt = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>문자열 값. 없거나 문자열이 아니면 "".</summary>
    public static string S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>설정 파일 전체. 없거나 읽지 못하면 빈 묶음.</summary>
    public static JsonObject LoadOrEmpty()
    {
        try { return JsonNode.Parse(File.ReadAllText(Config.PathOf)) as JsonObject ?? []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return []; }
    }

    /// <summary>건수 글씨 — Rule.Label·WallRule.Label 도 이것을 쓴다.</summary>
    public static string CountText(long min, long? max)
        => max is long hi && hi != min ? $"{min}~{max}개" : max.HasValue ? $"{min}개" : $"{min}개 이상";

    /// <summary>규칙의 (min, max). max 가 없으면 "그 이상".</summary>
    public static (long, long?) CountKey(JsonNode rule)
        => ((long?)rule["min"] ?? 0, rule["max"] is JsonValue v && v.TryGetValue(out long hi) ? hi : null);

    /// <summary>묶음 키 — 그룹 창이 한꺼번에 정하는 연출(장면·YYCam·스트림덱). 묶음 이름은 넣지 않는다.</summary>
    public static string GroupKey(JsonObject rule)
        => string.Join("\u0001", S(rule["scene"]), S(rule["yycam"]?["tag"]), S(rule["deck"]?["id"]));

    /// <summary>규칙 칸에 보이는 묶음 — 이름과 연출이 같은 규칙들의 번호, 처음 나온 차례대로.</summary>
    public static List<List<int>> GroupRules(JsonArray rules)
    {
        var groups = new List<List<int>>();
        var at = new Dictionary<(string, string), List<int>>();
        for (int i = 0; i < rules.Count; i++)
        {
            if (rules[i] is not JsonObject r) continue;
            var key = (S(r["group"]), GroupKey(r));
            if (!at.TryGetValue(key, out var g)) groups.Add(at[key] = g = []);
            g.Add(i);
        }
        return groups;
    }

    /// <summary>규칙이 속한 묶음의 이름. 이름이 없으면 장면 이름.</summary>
    public static string GroupName(JsonNode rule)
        => S(rule["group"]) is { Length: > 0 } g ? g : S(rule["scene"]) is { Length: > 0 } sc ? sc : "(장면 그대로)";

    /// <summary>Rule → JSON. 계산되는 Label·Text 는 빼고 쓴다.</summary>
    public static JsonObject FromRule(Rule r)
    {
        var o = JsonSerializer.SerializeToNode(r, Opt)!.AsObject();
        o.Remove("label");
        o.Remove("text");
        return o;
    }

    public static Rule ToRule(JsonNode n) => n.Deserialize<Rule>(Opt)!;

    static readonly Regex CountToken = new(@"^([0-9]+)(?:[~-]([0-9]*)|(\+))?$");

    /// <summary>
    /// 사람이 적은 건수들. 쉼표·빈칸으로 나누고, "5" 는 5개, "5~10"·"5-10" 은 구간, "100~"·"100+" 는 그 이상.
    /// 읽지 못한 조각은 bad 로 돌려준다.
    /// </summary>
    public static (List<(long, long?)> nums, List<string> bad) ParseCounts(string text)
    {
        var nums = new List<(long, long?)>();
        var bad = new List<string>();
        foreach (var tok in text.Split([',', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var m = CountToken.Match(tok);
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out long lo)) { bad.Add(tok); continue; }
            var end = m.Groups[2];
            long? hi = m.Groups[3].Success || end.Success && end.Value == "" ? null : end.Success ? (long.TryParse(end.Value, out long h) ? h : -1) : lo;
            // 끝이 시작보다 작거나 읽지 못할 만큼 크면 잘못 적은 것.
            if (hi < lo) { bad.Add(tok); continue; }
            if (!nums.Contains((lo, hi))) nums.Add((lo, hi));
        }
        return (nums, bad);
    }

    /// <summary>빈 타임라인 — TimelineModel.ToJson 과 같은 모양.</summary>
    public static JsonObject NewTimeline(string name) => new TimelineModel { Name = name }.ToJson();

    /// <summary>
    /// 그룹 창(GroupDialog)의 결과를 규칙 배열에 옮긴다. delete 면 그 그룹의 규칙을 지우고, save 면 고른 건수마다
    /// 규칙 하나 — 그룹에 있던 건수는 그 규칙(이름·타임라인 등)을 이어 쓰고, 새 건수는 새 규칙. 다른 그룹에서 옮겨 온
    /// 건수는 그쪽에서 빠진다. 그룹은 원래 자리(새 그룹이면 맨 끝)에 놓인다.
    /// </summary>
    public static void ApplyGroup(JsonArray rules, List<int> idx, string action, List<(long, long?)> counts,
                                  string? name, string? scene, JsonObject? yycam, JsonObject? deck)
    {
        int at = idx.Count > 0 ? idx.Min() : rules.Count;
        var drop = Enumerable.Range(0, rules.Count)
            .Where(i => idx.Contains(i) || action == "save" && counts.Contains(CountKey(rules[i]!))).ToList();
        List<JsonObject> made = action != "save" ? [] : counts.Select(k =>
        {
            var o = idx.Select(i => rules[i]!).FirstOrDefault(r => CountKey(r) == k)?.DeepClone().AsObject()
                    ?? new JsonObject { ["min"] = k.Item1, ["max"] = k.Item2 };
            if (k.Item2 == null) o.Remove("max");
            void Put(string key, JsonNode? v) { if (v == null || v is JsonValue sv && S(sv) == "") o.Remove(key); else o[key] = v.DeepClone(); }
            Put("group", name);
            Put("scene", scene);
            Put("yycam", yycam);
            Put("deck", deck);
            return o;
        }).ToList();
        at -= drop.Count(i => i < at);
        foreach (var i in drop.OrderByDescending(i => i)) rules.RemoveAt(i);
        for (int n = 0; n < made.Count; n++) rules.Insert(at + n, made[n]);
    }

    /// <summary>타임라인 이름의 문제. 괜찮으면 null.</summary>
    public static string? CheckName(string name, List<string> existing)
        => name.Trim() == "" ? "타임라인 이름을 입력해 주세요."
         : existing.Contains(name.Trim()) ? "같은 이름의 타임라인이 이미 있어요."
         : null;
}

/// <summary>메인 창이 쥔 config.json — 바꾸면 곧바로 파일에 쓰고, 쓰지 못하면 그 까닭을 남긴다.</summary>
public sealed class SavedConfig
{
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public JsonObject Cfg { get; private set; } = ConfigStore.LoadOrEmpty();
    /// <summary>마지막 저장이 실패한 까닭. 성공하면 "".</summary>
    public string LastSaveError { get; private set; } = "";

    /// <summary>지금 Cfg 를 파일에 쓴다. 임시 파일에 쓴 뒤 바꿔 끼워, 도중에 멈춰도 설정이 반쯤 남지 않는다.</summary>
    public bool Save() => Write(Cfg);

    bool Write(JsonObject cfg)
    {
        try
        {
            var path = Config.PathOf;
            File.WriteAllText(path + ".tmp", cfg.ToJsonString(Indented) + "\n", new System.Text.UTF8Encoding(false));
            File.Move(path + ".tmp", path, true);
            LastSaveError = "";
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LastSaveError = "설정을 저장하지 못했습니다: " + e.Message;
            return false;
        }
    }

    /// <summary>사본에 apply 를 적용해 저장하고, 저장되면 그것을 Cfg 로 삼는다. 저장하지 못하면 Cfg 는 그대로, null.</summary>
    public int? Apply(Func<JsonObject, int> apply)
    {
        var next = Cfg.DeepClone().AsObject();
        int n = apply(next);
        if (!Write(next)) return null;
        Cfg = next;
        return n;
    }

    public bool SetSendReports(bool on) => Apply(c => { c["send_reports"] = on; return 0; }) != null;

    /// <summary>고른 프로필의 규칙 (Config.ActiveRules 와 같은 고르기).</summary>
    public List<Rule> Rules() => Config.FromJson(Cfg.ToJsonString()).ActiveRules;

    /// <summary>고른 프로필의 규칙 JSON 배열 — 없으면 프로필을 만든다. 창들이 이 배열을 고친 뒤 Save 한다.</summary>
    public JsonArray RulesJson()
    {
        if (Cfg["profiles"] is not JsonArray ps) Cfg["profiles"] = ps = [];
        var p = ps.OfType<JsonObject>().FirstOrDefault(x => ConfigStore.S(x["name"]) == ConfigStore.S(Cfg["profile"]))
                ?? ps.OfType<JsonObject>().FirstOrDefault();
        if (p == null) ps.Add(p = new JsonObject { ["name"] = "기본", ["rules"] = new JsonArray() });
        if (p["rules"] is not JsonArray rs) p["rules"] = rs = [];
        return rs;
    }
}
