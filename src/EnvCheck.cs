using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>
/// 처음 실행 첫 화면의 환경 자동 점검·복구 안내.
/// Windows·글자 인식(OCR) 점검, OBS 후원알림 위젯 소스와 연출 장면 점검, 해야 할 일 카드 선택을 맡는다.
/// </summary>
public static class EnvCheck
{
    /// <summary>점검 항목 1건의 표시 문구와 안내 버튼 동작.</summary>
    public sealed record CheckItem(string Text, string Action);

    /// <summary>후원알림 위젯 소스 후보 1건 (이름·종류·주소·화면에 보이는지).</summary>
    public sealed record SourceInfo(string Name, string Kind, string Url, bool Active);

    private const int MinBuild = 19041;                                  // Windows 10 2004 — 글자 인식·음악 제어 요구
    private const string WidgetHost = "pandahp.kr";                      // 후원알림 위젯 호스트
    private static readonly (int W, int H) TestedSize = (800, 600);     // 후원알림 위젯 권장 크기
    private const string SceneType = "OBS_SOURCE_TYPE_SCENE";           // 중첩 장면
    internal const double OffX = -10000;                                // 화면 밖 위치
    public const double TodoWidgetWait = 20;                            // 위젯이 멈춘 뒤 이 시간이 지나면 위젯 재생성 안내(todo_widget)

    private static int Report(string label, List<string> problems, Action<string> log)
    {
        if (problems.Count == 0) { log($"[{label}] ✔ 문제 없음"); return 0; }
        // Problems are logged but never stop detection. The returned count is all the caller gets.
        log($"[{label}] ⚠ {problems.Count}건 — 감지는 계속합니다 (되는 기능만 동작)");
        foreach (string c in problems) log($"  ⚠ {c}");
        return problems.Count;
    }

    /// <summary>A. 환경 점검 — Windows·OCR. 네트워크를 쓰지 않는다.</summary>
    public static int CheckSystem(Action<string> log)
    {
        var problems = new List<string>();
        int build = Environment.OSVersion.Version.Build;
        if (build < MinBuild)
        {
            problems.Add($"Windows 버전이 낮습니다 (빌드 {build}) → 글자 인식·음악 제어가 동작하지 않을 수 있습니다.\n" +
                         $"     해결: Windows 10 2004(빌드 {MinBuild}) 이상으로 업데이트해 주세요.");
        }
        if (!WinOcr.Available)
        {
            problems.Add("한국어 글자 인식(OCR)이 설치되어 있지 않습니다 → 후원자 닉네임·하트 개수를 읽지 못해 시그니처 장면 전환이 동작하지 않습니다 (알림 감지·음악 일시정지는 동작).\n" +
                         "     해결: Windows 설정 → 시간 및 언어 → 언어 및 지역에서 '한국어'를 추가해 주세요 (이미 있으면 한국어 → 언어 옵션 → '광학 문자 인식' 설치).");
        }
        return Report("시스템 점검", problems, log);
    }

    /// <summary>B. OBS 점검 — 이 세션에서 맺은 OBS 연결로 후원알림 위젯 소스와 장면별 상태를 조회한다 (읽기 전용).</summary>
    public static int CheckObs(ObsConnection obs, Config cfg, Action<string> log, List<CheckItem>? outp = null) =>
        CheckObs((type, data) => obs.Request(type, data, "check").Item3, cfg, log, outp);

    /// <summary>B' 점검의 본체. OBS 연결의 요청 함수를 받아 읽기만 한다.</summary>
    public static int CheckObs(Func<string, JsonObject, JsonObject> request, Config cfg,
                               Action<string> log, List<CheckItem>? outp = null)
    {
        string source = cfg.AlertSource;
        var issues = new List<CheckItem>();

        var s = Data(request, "GetInputSettings", new JsonObject { ["inputName"] = source });
        if (s == null)
        {
            issues.Add(new($"OBS에 후원알림 위젯('{source}')이 없어서 후원을 알아챌 수 없어요. OBS 소스 목록 아래 [+] → '브라우저'를 골라 소스를 만들고, 방송 설정에서 복사한 후원알림 위젯 주소를 URL 칸에 넣어 주세요.", ""));
        }
        else if ((string)s["inputKind"]! != "browser_source")
        {
            issues.Add(new($"OBS의 '{source}'이(가) 후원알림 위젯이 아니어서 후원을 알아챌 수 없어요. OBS에서 그 이름을 바꾸거나 지운 뒤 브라우저 소스로 다시 넣어 주세요.", ""));
        }
        else
        {
            // inputSettings에는 바꾼 키만 들어 있으므로 기본값과 합쳐서 본다
            var settings = new Dictionary<string, JsonNode?>();
            // Defaults are copied first and the source's own settings second, so a value the user
            // changed overwrites the default for the same key.
            foreach (var p in Data(request, "GetInputDefaultSettings", new JsonObject { ["inputKind"] = "browser_source" })?["defaultInputSettings"] as JsonObject ?? new JsonObject())
                settings[p.Key] = p.Value;
            foreach (var p in s["inputSettings"] as JsonObject ?? new JsonObject())
                settings[p.Key] = p.Value;

            string url = Str(settings, "url");
            string host = Host(url);
            // The dot in the suffix check lets subdomains through but not hosts that merely end in
            // the same letters, such as "xpandahp.kr".
            if (host != WidgetHost && !host.EndsWith("." + WidgetHost))
            {
                issues.Add(new($"OBS '{source}'의 주소가 후원알림 위젯 주소가 아니에요 ({(host == "" ? "주소 없음" : host)}). " +
                               $"OBS에서 '{source}'을(를) 더블클릭해 URL 칸에 방송 설정의 후원알림 위젯 주소를 넣어 주세요.", ""));
            }
            settings.TryGetValue("width", out JsonNode? wNode);
            settings.TryGetValue("height", out JsonNode? hNode);
            // Num turns any JSON number into a double, so 800 and 800.0 both match. A missing or
            // non-numeric width gives null, which never equals the tested size and so raises the
            // issue.
            if (Num(wNode) != TestedSize.W || Num(hNode) != TestedSize.H)
            {
                issues.Add(new($"OBS '{source}'의 크기({Show(wNode)}×{Show(hNode)})가 권장 크기({TestedSize.W}×{TestedSize.H})와 달라요. " +
                               $"감지가 이상하면 OBS에서 '{source}'을(를) 더블클릭해 너비 {TestedSize.W}, 높이 {TestedSize.H}으로 바꿔 주세요.", ""));
            }
            if (Truthy(settings, "reroute_audio"))
                issues.Add(new($"OBS '{source}'의 'OBS를 통해 오디오 제어'가 켜져 있어서 알림음을 알아채지 못해요 (음악이 안 멈춰요). " +
                               $"OBS에서 '{source}'을(를) 더블클릭해 그 항목을 꺼 주세요.", ""));
            if (Truthy(settings, "restart_when_active"))
                issues.Add(new($"OBS '{source}'의 '장면이 활성화되면 브라우저 새로 고침'이 켜져 있어서 연출 장면으로 바뀔 때 알림이 끊길 수 있어요. " +
                               $"OBS에서 '{source}'을(를) 더블클릭해 그 항목을 꺼 주세요.", ""));
        }

        // 장면별 — 연출 규칙의 장면 이름
        var scenes = (Data(request, "GetSceneList", null)?["scenes"] as JsonArray ?? new JsonArray()).Select(x => (string)x!["sceneName"]!).ToList();
        foreach (string r in RuleScenes(cfg))
        {
            if (!scenes.Contains(r))
            {
                issues.Add(new($"연출 규칙의 '{r}' 장면이 OBS에 없어요. OBS에 그 이름으로 장면을 만들거나, 연출 규칙 [편집]에서 장면을 다시 골라 주세요.", ""));
            }
            else if (s != null)
            {
                string? state = FindInScene(request, r, source, false, new HashSet<string>());
                if (state == null)
                    issues.Add(new($"연출 장면 '{r}'에 후원알림 위젯이 없어서 그 장면으로 바뀌면 그동안 후원을 알아채지 못해요. " +
                                   $"OBS '{r}' 장면에서 + → 기존 소스 사용 → '{source}'을(를) 넣고 화면 밖으로 옮겨 두세요.", ""));
                else if (state == "hidden")
                    issues.Add(new($"연출 장면 '{r}'의 후원알림 위젯이 숨김(눈 아이콘 꺼짐)이라 그 장면으로 바뀌면 그동안 후원을 알아채지 못해요. OBS에서 눈 아이콘을 켜고 화면 밖으로 옮겨 두세요.", ""));
            }
        }
        // Items go to outp only after every check has run, so the caller gets the full list in
        // check order.
        outp?.AddRange(issues);
        return Report("OBS 점검", issues.Select(p => p.Text).ToList(), log);
    }

    private static JsonObject? Data(Func<string, JsonObject, JsonObject> request, string type, JsonObject? data)
    {
        var resp = request(type, data!);
        // A failed request gives null. A successful one with no responseData gives an empty
        // object, so callers can tell "OBS refused" apart from "nothing returned".
        return (bool?)resp["requestStatus"]?["result"] == true ? resp["responseData"] as JsonObject ?? new JsonObject() : null;
    }

    /// <summary>장면(중첩 장면·그룹 포함)을 내려가며 후원알림 위젯 참조를 찾는다 — 지금 내려가는 길에 있는 장면은 다시 보지 않는다.
    /// 반환: "ok"(켜진 참조 발견) / "hidden"(있으나 숨김) / null(없음).</summary>
    private static string? FindInScene(Func<string, JsonObject, JsonObject> request, string scene, string source, bool isGroup,
                                       HashSet<string> seen)
    {
        // Marking the scene as seen before descending stops nested scenes that refer to each other
        // from recursing forever. It is unmarked on the way back, so a scene reached again by
        // another path (say, an enabled one after a disabled one) is searched again.
        if (!seen.Add(scene)) return null;
        var items = Data(request, isGroup ? "GetGroupSceneItemList" : "GetSceneItemList", new JsonObject { ["sceneName"] = scene })?["sceneItems"] as JsonArray ?? new JsonArray();
        string? found = null;
        foreach (var item in items)
        {
            var it = item!.AsObject();
            bool childGroup = (bool?)it["isGroup"] == true;
            string name = (string)it["sourceName"]!;
            string? state;
            if (name == source) state = "ok";
            else if (!childGroup && (string)it["sourceType"]! != SceneType) continue;   // 장면도 그룹도 아니면 건너뛴다
            else state = FindInScene(request, name, source, childGroup, seen);
            // A disabled item hides everything under it, so a reference found through it counts as
            // "hidden" even if the inner item is enabled.
            if (state != null && (bool?)it["sceneItemEnabled"] == false) state = "hidden";
            // One visible reference is enough, so the walk stops at the first "ok". Otherwise the
            // first "hidden" found is kept and returned once the loop ends.
            if (state == "ok") { seen.Remove(scene); return "ok"; }
            found ??= state;
        }
        seen.Remove(scene);
        return found;
    }

    private static string Str(Dictionary<string, JsonNode?> s, string key) =>
        s.TryGetValue(key, out JsonNode? v) && v is JsonValue jv && jv.TryGetValue(out string? x) ? x ?? "" : "";
    private static bool Truthy(Dictionary<string, JsonNode?> s, string key) =>
        s.TryGetValue(key, out JsonNode? v) && v is JsonValue jv && jv.TryGetValue(out bool x) && x;

    /// <summary>
    /// The invariant culture keeps the "." decimal point readable on systems whose locale uses a
    /// comma.
    /// </summary>
    private static double? Num(JsonNode? n) => n is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number
        ? double.Parse(jv.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : null;
    private static string Show(JsonNode? n) => n?.ToJsonString() ?? "None";

    private static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) ? u.Host : "";

    /// <summary>URL의 위젯 종류.
    /// 반환: alert/chat / bad(형식이 잘못됐거나 알려진 호스트인데 경로가 형식 밖) / unsupported(알려진 호스트가 아닌 곳).</summary>
    public static string WidgetKind(string url)
    {
        string u = (url ?? "").Trim();
        // Spaces and backslashes are rejected before parsing, because Uri.TryCreate can tolerate
        // them and still report success.
        if (u.Contains(' ') || u.Contains('\\') || !Uri.TryCreate(u, UriKind.Absolute, out Uri? p) ||
            (p.Scheme != "http" && p.Scheme != "https") || p.Host == "")
            return "bad";
        string host = p.Host.ToLowerInvariant();
        if (host == WidgetHost || host.EndsWith("." + WidgetHost))
            foreach (string kind in new[] { "alert", "chat" })
                if (p.AbsolutePath.StartsWith($"/{kind}/") && p.AbsolutePath.Length > kind.Length + 2)
                    return kind;
        // A known host whose path isn't a widget path is reported as "bad", not "unsupported", so
        // a wrongly copied address gets its own message.
        string[] known = [WidgetHost, "pandalive.co.kr"];
        if (known.Any(h => host == h || host.EndsWith("." + h)))
            return "bad";
        return "unsupported";
    }

    /// <summary>OBS에서 확인할 연출 장면 — 켜진 규칙의 장면과 (기능이 켜져 있으면) 규칙별 스트림 덱의 장면.
    /// deckFind: 규칙의 스트림 덱을 앱 설정에서 다시 읽는 함수.</summary>
    public static List<string> RuleScenes(Config cfg, Func<string, DeckRef?>? deckFind = null) =>
        cfg.Profiles.SelectMany(p => p.Rules).Where(r => r.Off != true)
            .SelectMany(r => new[] { r.Scene ?? "" }.Concat(AppInfo.FeatureOn("deck") ? StreamDeck.Scenes(LiveDeck(r.Deck, deckFind)) : []))
            .Where(s => s != "").Distinct().ToList();

    private static DeckRef? LiveDeck(DeckRef? d, Func<string, DeckRef?>? find)
    {
        if (d == null || find == null) return d;
        // If the deck lookup throws or returns null, the deck stored on the rule is used, so one
        // bad deck can't stop the scene list from being built.
        try { return find(d.Id) ?? d; } catch (Exception) { return d; }
    }

    /// <summary>이 상태에서 보여 줄 해야 할 일 카드(항목 id, 버튼 동작). 없으면 null.</summary>
    public static (string Id, string Btn)? TodoOf(UiState st, int rules, double waited)
    {
        // The checks are in priority order and the first match wins. OBS-side states apply only
        // while waiting, and source and widget states only while detecting.
        bool waiting = st.Status == "waiting";
        bool obsCheck = waiting && (st.ObsSafe || (st.ObsRestart && st.ObsRunning != false));
        if (obsCheck && st.ObsLive != false) return ("todo_obs_live", "");
        if (st.ObsSafe && waiting) return ("todo_obs_safe", "restart_obs");
        if (st.ObsRestart && waiting && st.ObsRunning != false) return ("todo_obs_restart", "restart_obs");
        if (st.ObsRunning == false && waiting) return ("todo_obs_off", "launch_obs");
        if (waiting) return st.ObsRunning == true ? ("todo_obs_wait", "") : null;
        if (st.Status != "detecting") return null;
        if (st.Source == false) return ("todo_source", "check");
        // While a lock is set, no detection card is shown, even when the widget or rules would
        // otherwise need attention.
        if (st.Lock != null) return null;
        if (st.Active == false) return ("todo_inactive", "check");
        if (st.Widget == false && waited >= TodoWidgetWait) return ("todo_widget", "check");
        if (rules == 0) return ("todo_rules", "import");
        return null;
    }

    /// <summary>후원알림 위젯 소스를 고른다: 이름이 같은 브라우저 소스가 있으면 그대로, 없으면 후원알림 위젯 주소의
    /// 브라우저 소스 중 화면에 보이는 것(Active) 먼저, 그다음 이름 순. 후보가 없으면 name을 돌려준다.</summary>
    public static string PickAlertSource(string name, List<SourceInfo> sources)
    {
        // An exact name match is kept only if it is a browser source. A same-named input of
        // another kind falls through to the URL search.
        if (sources.Any(s => s.Name == name && s.Kind == "browser_source")) return name;
        var hits = sources.Where(s => s.Kind == "browser_source" && WidgetKind(s.Url) == "alert")
                          .OrderBy(s => s.Active ? 0 : 1).ThenBy(s => s.Name, StringComparer.Ordinal).ToList();
        return hits.Count > 0 ? hits[0].Name : name;
    }

    /// <summary>OBS에서 후원알림 위젯 소스를 확정한다 — 이름이 맞고 브라우저 소스면 그대로,
    /// 아니면 후원알림 위젯 주소의 브라우저 소스로 자동 연결한다.</summary>
    public static string ResolveAlertSource(ObsConnection obs, string name, Action<string> log)
    {
        Func<string, JsonObject, JsonObject> request = (type, data) => obs.Request(type, data, "check").Item3;
        var cur = Data(request, "GetInputSettings", new JsonObject { ["inputName"] = name });
        if ((string?)cur?["inputKind"] == "browser_source") return name;
        var cand = new List<SourceInfo>();
        var inputs = Data(request, "GetInputList", new JsonObject { ["inputKind"] = "browser_source" })?["inputs"] as JsonArray ?? new JsonArray();
        foreach (var inp in inputs)
        {
            string n = (string?)inp?["inputName"] ?? "";
            // A source whose settings can't be read gets an empty URL, which WidgetKind rejects,
            // so it is skipped.
            string url = (string?)Data(request, "GetInputSettings", new JsonObject { ["inputName"] = n })?["inputSettings"]?["url"] ?? "";
            if (WidgetKind(url) != "alert") continue;
            // Only a JSON true counts as active. A missing field or a failed request leaves the
            // candidate inactive.
            bool active = Data(request, "GetSourceActive", new JsonObject { ["sourceName"] = n })?["videoActive"] is JsonValue v
                          && v.GetValueKind() == JsonValueKind.True;
            cand.Add(new(n, "browser_source", url, active));
        }
        string pick = PickAlertSource(name, cand);
        // The log shows only when a different source was picked. When no candidate is found, the
        // configured name is kept unchanged.
        if (pick != name)
            log($"[알림 소스] '{name}' 이름의 소스가 없어 후원알림 위젯 주소로 찾은 '{pick}'을(를) 씁니다"
                + (cand.Count > 1 ? $" (후원알림 위젯 {cand.Count}개 중 지금 화면에 보이는 것 먼저)" : ""));
        return pick;
    }

    /// <summary>연출 장면에 후원알림 위젯이 없으면 화면 밖에 넣는다 — 이미 있으면 건드리지 않음. added/exists/no_source/failed/no_scene.</summary>
    public static string AddAlertOffscreen(ObsConnection obs, string scene, string source, Action<string> log) =>
        AddAlertOffscreen(new Func<string, JsonObject, JsonObject>((type, data) => obs.Request(type, data, "check").Item3), scene, source, log);

    /// <summary>AddAlertOffscreen의 본체. request는 OBS 요청 함수다.</summary>
    public static string AddAlertOffscreen(Func<string, JsonObject, JsonObject> request, string scene, string source, Action<string> log)
    {
        var src = Data(request, "GetInputSettings", new JsonObject { ["inputName"] = source });
        if ((string?)src?["inputKind"] != "browser_source")
            return "no_source";                                           // 후원알림 위젯 소스가 없으면 채울 수 없다
        var scenes = Data(request, "GetSceneList", null)?["scenes"] as JsonArray ?? new JsonArray();
        if (!scenes.Any(x => (string?)x?["sceneName"] == scene)) return "no_scene";
        // The search includes nested scenes and groups, so a hidden reference also counts as
        // "exists" and is left as it is.
        if (FindInScene(request, scene, source, false, new HashSet<string>()) != null) return "exists";
        var created = Data(request, "CreateSceneItem",
            new JsonObject { ["sceneName"] = scene, ["sourceName"] = source, ["sceneItemEnabled"] = true });
        if (created == null) { log($"[알림 소스] ⚠ '{scene}' 장면에 후원알림을 넣지 못했습니다"); return "failed"; }
        // The id is parsed with the invariant culture from the JSON text. The transform and lock
        // below need this id.
        long id = long.Parse(created["sceneItemId"]!.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture);
        // The item is placed at x = -10000, off the canvas, so it stays active without showing on
        // stream. The results of this call and the lock are not checked, so "added" is returned
        // even if either fails.
        Data(request, "SetSceneItemTransform", new JsonObject
            { ["sceneName"] = scene, ["sceneItemId"] = id, ["sceneItemTransform"] = new JsonObject { ["positionX"] = OffX, ["positionY"] = 0.0 } });
        // Locking keeps the off-screen item from being dragged back onto the canvas in the OBS
        // editor.
        Data(request, "SetSceneItemLocked", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = id, ["sceneItemLocked"] = true });
        log($"[알림 소스] ✔ '{scene}' 장면에 후원알림이 없어 화면 밖에 넣었습니다 (이 장면으로 바뀌어도 후원을 알아챕니다)");
        return "added";
    }

    /// <summary>규칙에 적힌 장면 가운데 후원알림 위젯이 없는 장면에 화면 밖으로 넣고, 넣은 장면 목록을 돌려준다.</summary>
    public static List<string> FillRuleScenes(ObsConnection obs, Config cfg, string source, Action<string> log) =>
        RuleScenes(cfg, id => StreamDeck.Find(id)).Where(s => AddAlertOffscreen(obs, s, source, log) == "added").ToList();
}
