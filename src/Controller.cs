using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>
/// 알림에 맞춘 연출. 시작하면 돌아올 장면을 기억하고, 알림 소리가 크면 재생 중인 음악을 멈춘다.
/// 후원자가 정해지면 규칙(Rule.Match)대로 장면을 바꾸고 YYCam 단축키를 누르고, 스트림덱 순서와
/// 타임라인을 시각에 맞춰 돌린다. 끝나면 떠난 장면(없으면 main_scene)으로 돌아가고 멈춘 음악을 다시 튼다.
/// 동작마다 ActionRecord 와 기록 줄을 남긴다. DryRun 이면 OBS 에 보내지 않고 음악도 건드리지 않는다.
/// </summary>
public sealed class Controller(Config cfg, ISceneControl scenes, IAudioPeaks audio, IMedia media,
    Action<string> log, Action<ActionRecord> record, Func<double> clock,
    Action<NowPlaying?>? playing, Func<string, double?> soundLen)
{
    private const string Dry = "시험 모드 (보내지 않음)";

    private Alert? alert;
    private Rule? rule;
    private string? back;          // 알림 전에 보던 장면
    private bool switched;         // 이 알림으로 장면을 바꿨는지
    private bool decided;          // 소리 판단을 마쳤는지
    private List<MediaInfo>? paused;
    private readonly List<(double Due, Action Run)> steps = [];
    private (string Scene, JsonNode? Id, double X)? hidden;   // 스마트 숨김으로 화면 밖에 옮긴 알림 소스와 그 옛 x

    private string Ts => Util.Ts(clock());

    private static readonly Dictionary<string, string> Said = new()
    {
        ["scene"] = "장면 전환", ["scene_back"] = "장면 되돌림", ["yycam"] = "YYCam", ["keys"] = "단축키",
        ["hide"] = "알림 숨김", ["show"] = "알림 다시 보임",
    };

    private void Record(double now, string action, string target, string detail, string result)
        => record(new ActionRecord(Util.Ts(now), alert?.No.ToString() ?? "", action, target, detail, result));

    private void Act(double now, string action, string target, string detail, string result)
    {
        Record(now, action, target, detail, result);
        log($"[{Ts}]   {Said[action]}: {target}{(detail != "" ? " (" + detail + ")" : "")} → {result}");
    }

    public void OnStart(Alert? a, double now)
    {
        if (a == null) return;
        alert = a; rule = null; switched = false; decided = false; paused = null;
        steps.Clear();
        try { back = scenes.CurrentScene(); }
        catch (Exception e) { back = null; log($"[{Ts}] ⚠ 지금 장면을 읽지 못함: {e.Message}"); }
        log($"[{Ts}] 알림 #{a.No} 시작 ({a.StartReason})");
    }

    /// <summary>소리 판단과 시각이 된 연출 단계.</summary>
    public void Poll(Alert? cur, double now)
    {
        if (alert != null && cur == alert && !decided)
        {
            if (AlertRules.LoudIn(audio.Peaks(now - cfg.SoundDecideWindow, now), cfg.SoundThreshold)) { decided = true; Pause(now); }
            else if (now - alert.Start >= cfg.NoSoundAfter) decided = true;
        }
        foreach (var s in steps.Where(s => s.Due <= now).ToList())
        {
            steps.Remove(s);
            s.Run();
        }
    }

    private void Pause(double now)
    {
        var list = cfg.DryRun ? media.ListSessions().Where(m => m.Playing).ToList() : media.PausePlaying();
        if (list.Count == 0) return;
        paused = list;
        var names = Names(list);
        log($"[{Ts}] 배경음악 일시정지: {names}{(cfg.DryRun ? " (시험 모드 — 멈추지 않음)" : "")}");
        Record(now, "pause", names, "", cfg.DryRun ? Dry : "성공");
    }

    private void Resume(double now)
    {
        if (paused == null) return;
        var list = cfg.DryRun ? paused : media.Resume(paused);
        paused = null;
        var names = Names(list);
        log($"[{Ts}] 배경음악 다시 재생: {names}");
        Record(now, "resume", names, "", cfg.DryRun ? Dry : "성공");
    }

    private static string Names(List<MediaInfo> list) => string.Join(", ", list.Select(m => m.App + " " + m.Title));

    private void Scene(double now, string name, string action = "scene")
    {
        var left = hidden?.Scene == name ? null : hidden;     // 떠나는 장면에서 숨긴 알림 소스
        if (left != null) hidden = null;
        if (hidden == null && cfg.AlertView is { On: true } v && v.Hide.Contains(name)) Hide(now, name);
        string result = cfg.DryRun ? Dry : Try(() => scenes.SetScene(name, out var err) ? "성공" : "실패 " + err);
        if (action == "scene") switched = true;
        Act(now, action, name, "", result);
        if (left is { } l) Show(now, l);
    }

    /// <summary>스마트 숨김 — 장면으로 바꾸기 전에 그 장면의 알림 소스를 화면 밖(EnvCheck.AddAlertOffscreen 의 x)으로 옮긴다.
    /// 감지는 소스가 켜져 있어야 하므로(AddAlertOffscreen 의 설명) 끄지 않고 옮기기만 한다.</summary>
    private void Hide(double now, string scene)
    {
        string result = Dry;
        if (!cfg.DryRun)
            result = Try(() =>
            {
                var id = scenes.Req("GetSceneItemId", new JsonObject { ["sceneName"] = scene, ["sourceName"] = cfg.AlertSource })?["sceneItemId"];
                var x = id == null ? null : scenes.Req("GetSceneItemTransform", Item(scene, id))?["sceneItemTransform"]?["positionX"];
                if (x == null || !Move(scene, id!, EnvCheck.OffX)) return "실패 이 장면에서 옮기지 못함";
                hidden = (scene, id, (double)x);
                return "성공";
            });
        else hidden = (scene, null, 0);
        Act(now, "hide", scene, cfg.AlertSource, result);
    }

    /// <summary>숨겼던 장면을 떠난 뒤 알림 소스를 옛 자리로 되돌린다.</summary>
    private void Show(double now, (string Scene, JsonNode? Id, double X) h) =>
        Act(now, "show", h.Scene, cfg.AlertSource, cfg.DryRun ? Dry : Try(() => Move(h.Scene, h.Id!, h.X) ? "성공" : "실패 옮기지 못함"));

    private static JsonObject Item(string scene, JsonNode id) => new() { ["sceneName"] = scene, ["sceneItemId"] = id.DeepClone() };

    private bool Move(string scene, JsonNode id, double x)
    {
        var d = Item(scene, id);
        d["sceneItemTransform"] = new JsonObject { ["positionX"] = x };
        return scenes.Req("SetSceneItemTransform", d) != null;
    }

    /// <summary>OBS·YYCam 에 보내는 한 동작의 결과 — 예외는 "실패 까닭" 으로.</summary>
    private static string Try(Func<string> run)
    {
        try { return run(); }
        catch (Exception e) { return "실패 " + e.Message; }
    }

    private void Press(double now, string tag, string name)
    {
        Act(now, "yycam", name, tag, Try(() => YYCam.Press(tag, cfg.DryRun).Result));
    }

    private void Keys(double now, List<int> k)
    {
        string result = cfg.DryRun ? Dry : Try(() => YYCam.SendKeys(k[0], k[1]) ? "성공" : "실패 키 입력 안 됨");
        Act(now, "keys", StreamDeck.KeyText(k[0], k[1]), "", result);
    }

    /// <summary>후원자가 정해진 알림 — 규칙을 골라 연출을 시작한다.</summary>
    public void OnAssigned(AlertSession.Assigned x, double now)
    {
        var a = alert = x.Alert;
        string nick = x.Nick ?? "?", cnt = x.Count ?? "";
        if (x.Count != null) log($"[{Ts}] 후원자 확정: {nick} / 하트 {cnt}개 ({a.DonorSource})");
        var len = soundLen(cnt);
        a.Signature = len != null;
        double until = a.Start + (len ?? (a.Sound == "loud" || paused != null ? cfg.AlertLenSound : cfg.AlertLenTts));
        rule = Rule.Match(cfg.ActiveRules, cnt);
        if (rule == null)
        {
            log($"[{Ts}] 일반 알림(#{a.No} {nick}/{(cnt == "" ? "?" : cnt)}) → 맞는 규칙 없음, 장면 그대로");
            playing?.Invoke(new NowPlaying(a.No, nick, cnt, "", a.Start, until));
            return;
        }
        a.Rule = rule.Label;
        log($"[{Ts}] ◆ 연출 규칙 「{rule.Label}」 — #{a.No} {nick}/{cnt}");
        playing?.Invoke(new NowPlaying(a.No, nick, cnt, rule.Label, a.Start, until));
        if (!string.IsNullOrEmpty(rule.Scene)) Scene(now, rule.Scene);
        if (rule.Yycam != null) Press(now, rule.Yycam.Tag, rule.Yycam.Name);
        if (rule.Deck != null)
        {
            double t = now;
            foreach (var s in rule.Deck.Steps)
            {
                if (s.Type == "delay") t += (s.Ms ?? 0) / 1000.0;
                else if (s.Type == "scene" && s.Scene is { } sc) { double at = t; steps.Add((at, () => Scene(at, sc))); }
                else if (s.Type == "keys") { double at = t; foreach (var k in s.Keys ?? []) steps.Add((at, () => Keys(at, k))); }
            }
        }
        if (!string.IsNullOrEmpty(rule.Timeline)) Timeline(now, rule.Timeline);
        Poll(a, now);
    }

    /// <summary>설정의 타임라인을 알림 시각에 맞춰 단계로 건다 — 장면 칸은 장면 전환, YYCam 칸은 그 이름의 단축키, 배경음악 칸은 그동안 멈춤.</summary>
    private void Timeline(double now, string name)
    {
        var o = (ConfigStore.LoadOrEmpty()["timelines"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(t => ConfigStore.S(t["name"]) == name);
        if (o == null) { log($"[{Ts}] ⚠ 타임라인 「{name}」을 찾지 못함"); return; }
        var tl = TimelineModel.From(o);
        foreach (var b in tl.Blocks["scene"]) steps.Add((now + b.Start, () => Scene(now + b.Start, b.Value)));
        foreach (var b in tl.Blocks["yycam"])
            steps.Add((now + b.Start, () =>
            {
                var c = YYCam.Choices().FirstOrDefault(c => c.Name == b.Value);
                if (c != null) Press(now + b.Start, c.Tag, c.Name); else Act(now + b.Start, "yycam", b.Value, "", "실패 단축키 없음");
            }));
        foreach (var b in tl.Blocks["music"])
        {
            steps.Add((now + b.Start, () => { if (paused == null) Pause(now + b.Start); }));
            steps.Add((now + b.End, () => Resume(now + b.End)));
        }
    }

    /// <summary>알림이 끝남 — 남은 단계는 버리고 떠난 장면으로 돌아가 음악을 다시 튼다.</summary>
    public void OnEnd(string reason, double now)
    {
        if (alert == null) return;
        steps.Clear();
        if (switched && rule?.Keep != true && (back ?? cfg.MainScene) is { Length: > 0 } target) Scene(now, target, "scene_back");
        Resume(now);
        log($"[{Ts}] 알림 #{alert.No} 끝 ({reason})");
        playing?.Invoke(null);
        alert = null; rule = null; switched = false;
    }
}
