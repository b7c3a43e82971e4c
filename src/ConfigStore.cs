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

    /// <summary>타임라인 이름의 문제. 괜찮으면 null.</summary>
    public static string? CheckName(string name, List<string> existing)
        => name.Trim() == "" ? "타임라인 이름을 입력해 주세요."
         : existing.Contains(name.Trim()) ? "같은 이름의 타임라인이 이미 있어요."
         : null;
}
