using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>알림 엔진: ReplayCheck 가 하듯 스크린샷을 AlertSession 에 넣고 Controller 가 연출한다.</summary>
[Collection("config")]
public class EngineTests
{
    /// <summary>
    /// Fake OBS scene control. Set holds only the switches, while Calls interleaves switches with
    /// requests so the tests can check that the alert source moves before and after the scene
    /// switch.
    /// </summary>
    sealed class Scenes : ISceneControl
    {
        public string Scene = "메인";
        public List<string> Set = [];
        /// <summary>장면 전환과 요청이 온 차례 — 알림 소스를 옮기는 요청은 "x=옮긴 자리".</summary>
        public List<string> Calls = [];
        public bool Refuse;                                          // 요청을 모두 거절 (그 장면에 알림 소스가 없다)
        public string CurrentScene() => Scene;
        public bool SetScene(string name, out string error) { Set.Add(name); Calls.Add(name); Scene = name; error = ""; return true; }
        public JsonObject Req(string type, JsonObject data)
        {
            // Transform requests are logged by the x they set, so one list shows both the move
            // away and the move back.
            Calls.Add(type == "SetSceneItemTransform" ? $"x={data["sceneItemTransform"]!["positionX"]}" : type);
            // With Refuse, every request answers null, which stands for a failed request. The
            // refused test expects the hide to be recorded as failed while the scene switch still
            // goes ahead.
            return Refuse ? null! : type switch
            {
                "GetSceneItemId" => new() { ["sceneItemId"] = 7 },
                "GetSceneItemTransform" => new() { ["sceneItemTransform"] = new JsonObject { ["positionX"] = 100.0, ["positionY"] = 50.0 } },
                _ => [],
            };
        }
    }
    sealed class Media : IMedia
    {
        public int Paused, Resumed;
        /// <summary>
        /// One playing session, so that a loud alert has something to pause and resume.
        /// </summary>
        readonly List<MediaInfo> music = [new() { App = "멜론", Title = "노래", Playing = true }];
        public List<MediaInfo> ListSessions() => music;
        public List<MediaInfo> PausePlaying() { Paused++; return music; }
        public List<MediaInfo> Resume(List<MediaInfo> paused) { Resumed++; return paused; }
        public List<MediaInfo> MuteTargets() => [];
    }
    /// <summary>
    /// Any window returns a single peak at its start. The test picks its loudness: 0.9 by default,
    /// 0.1 for the silent case.
    /// </summary>
    sealed class Audio(double peak) : IAudioPeaks
    {
        public List<(double T, double Peak)> Peaks(double t0, double t1) => [(t0, peak)];
    }

    /// <summary>
    /// A 200×150 image with every pixel the same grey and alpha. Img(0,0) serves as the blank
    /// screen; Img(40,255) differs from Img(255,255) only in grey.
    /// </summary>
    static RgbaImage Img(byte rgb, byte alpha)
    {
        var px = new byte[200 * 150 * 4];
        for (int i = 0; i < px.Length; i += 4) { px[i] = px[i + 1] = px[i + 2] = rgb; px[i + 3] = alpha; }
        return new RgbaImage(200, 150, px);
    }

    sealed record Run(List<Alert> Alerts, List<ActionRecord> Actions, List<string> Log, Scenes Scenes, Media Media);

    /// <summary>0–1초 빈 화면, shows 동안 알림 화면(차례로), 뒤에 빈 화면. 0.1초마다 한 장, 큰 캡처는 읽을 차례마다.</summary>
    static Run Drive(string text, string rulesJson, bool dry = false, double peak = 0.9, string more = "", Scenes? scenes = null,
                     params (double From, double To, RgbaImage Img)[] shows)
    {
        // More is spliced in right after the profiles array, so it must start with a comma, as
        // SmartHide does.
        var cfg = Config.FromJson($$"""{ "dry_run": {{(dry ? "true" : "false")}}, "profiles": [ { "name": "기본", "rules": {{rulesJson}} } ] {{more}} }""");
        var alerts = new List<Alert>(); var actions = new List<ActionRecord>(); var log = new List<string>();
        scenes ??= new Scenes(); var media = new Media();
        double now = 0;
        // Every read returns the given text, so only the image timing decides when alerts start
        // and end.
        var session = new AlertSession(_ => [text], alerts.Add, () => null);
        var c = new Controller(cfg, scenes, new Audio(peak), media, log.Add, actions.Add, () => now, null, _ => null);
        var blank = Img(0, 0);
        // 121 frames cover 0.0–12.0 s, which leaves blank screen after every shown span.
        for (int i = 0; i <= 120; i++)
        {
            // Dividing instead of adding 0.1 each time keeps the times exact. Frame 10 is exactly
            // 1.0, which the start time assertion relies on.
            now = i / 10.0;
            // The spans are half-open [From, To). When nothing matches, the default tuple has a
            // null Img, hence the fallback to blank.
            var img = shows.FirstOrDefault(s => now >= s.From && now < s.To).Img ?? blank;
            foreach (var e in session.Frame(now, img))
            {
                if (e.Kind == "start") c.OnStart(session.Cur, now);
                if (e.Kind == "end") c.OnEnd(e.Reason, now);
            }
            // At most one due job is answered per frame (the earliest), using this frame's image
            // as its capture.
            if (session.DueJobs(now).OrderBy(j => j.Due).FirstOrDefault() is { } job) session.OcrResult(job, img, now, "");
            foreach (var t in session.Tick(now)) c.OnAssigned(t, now);
            c.Poll(session.Cur, now);
        }
        return new(alerts, actions, log, scenes, media);
    }

    static readonly RgbaImage Shown = Img(255, 255);

    [Fact]
    public void AlertSwitchesToTheRuleSceneAndBack()
    {
        var r = Drive("닉님 하트 10개", """[ { "min": 10, "max": 10, "scene": "축하" } ]""", shows: (1, 6, Shown));
        var a = Assert.Single(r.Alerts);
        Assert.Equal((1.0, 6.0, "appear", "gone"), (a.Start, a.End, a.StartReason, a.EndReason));
        Assert.Equal(("닉", "10"), a.Donor);
        Assert.Equal("10개", a.Rule);
        Assert.Equal(["축하", "메인"], r.Scenes.Set);
        // Music is paused before the switch and resumed only after the switch back.
        Assert.Equal(["pause", "scene", "scene_back", "resume"], r.Actions.Select(x => x.Action));
        Assert.All(r.Actions, x => Assert.Equal("1", x.AlertNo));
        Assert.Equal((1, 1), (r.Media.Paused, r.Media.Resumed));
        Assert.Contains(r.Log, l => l.Contains("후원자 확정: 닉 / 하트 10개"));
        Assert.Contains(r.Log, l => l.EndsWith("◆ 연출 규칙 「10개」 — #1 닉/10"));
    }

    [Fact]
    public void NoMatchingOrOffRuleLeavesTheSceneAlone()
    {
        // Count 3 matches only the off rule, which is skipped, and min 10 does not match. The
        // result is a general alert with an empty rule name.
        var r = Drive("닉님 하트 3개", """[ { "min": 3, "max": 3, "scene": "꺼짐", "off": true }, { "min": 10, "scene": "축하" } ]""", shows: (1, 6, Shown));
        Assert.Empty(r.Scenes.Set);
        Assert.Equal("", Assert.Single(r.Alerts).Rule);
        Assert.Contains(r.Log, l => l.Contains("일반 알림(#1 닉/3) →"));
    }

    /// <summary>
    /// The leading comma is required because Drive splices this after the profiles array.
    /// </summary>
    const string SmartHide = """, "alert_view": { "on": true, "hide": ["축하"] }""";

    [Fact]
    public void SmartHideMovesTheAlertOffTheRuleSceneBeforeTheSwitchAndBackAfterTheEnd()
    {
        var r = Drive("닉님 하트 10개", """[ { "min": 10, "scene": "축하" } ]""", more: SmartHide, shows: (1, 6, Shown));
        // The item id and the current transform are read first. The source is parked at x=-10000
        // before switching, and put back at the saved x=100 after returning.
        Assert.Equal(["GetSceneItemId", "GetSceneItemTransform", "x=-10000", "축하", "메인", "x=100"], r.Scenes.Calls);
        Assert.Equal(["pause", "hide", "scene", "scene_back", "show", "resume"], r.Actions.Select(x => x.Action));
        Assert.Contains(r.Log, l => l.Contains("알림 숨김: 축하 (후원알림) → 성공"));
    }

    [Fact]
    public void SmartHideSendsNothingForOtherScenesOrWhenOffAndGoesOnWhenRefused()
    {
        const string Rule = """[ { "min": 10, "scene": "축하" } ]""";
        var other = Drive("닉님 하트 10개", Rule, more: """, "alert_view": { "on": true, "hide": ["다른"] }""", shows: (1, 6, Shown));
        var off = Drive("닉님 하트 10개", Rule, more: """, "alert_view": { "on": false, "hide": ["축하"] }""", shows: (1, 6, Shown));
        Assert.Equal(["축하", "메인"], other.Scenes.Calls);
        Assert.Equal(["축하", "메인"], off.Scenes.Calls);
        var refused = Drive("닉님 하트 10개", Rule, more: SmartHide, scenes: new Scenes { Refuse = true }, shows: (1, 6, Shown));
        Assert.Equal(["축하", "메인"], refused.Scenes.Set);
        // The failed hide is still recorded, and no show follows it.
        Assert.Equal(["pause", "hide", "scene", "scene_back", "resume"], refused.Actions.Select(x => x.Action));
        Assert.StartsWith("실패", refused.Actions[1].Result);
    }

    [Fact]
    public void DeckStepsAreRecordedAtTheirOwnTime()
    {
        var r = Drive("닉님 하트 10개", """
            [ { "min": 10, "deck": { "id": "d", "name": "덱", "steps": [
              { "type": "delay", "ms": 1600 }, { "type": "scene", "scene": "첫" }, { "type": "delay", "ms": 2000 }, { "type": "scene", "scene": "둘" } ] } } ]
            """, shows: (1, 6, Shown));
        // Recorded times are parsed so the 2000 ms delay step can be checked as exactly 2 s
        // between the two scene steps.
        var at = r.Actions.Where(x => x.Action == "scene").Select(x => TimeSpan.Parse(x.Time)).ToList();
        Assert.Equal(["첫", "둘"], r.Scenes.Set.Take(2));
        Assert.Equal(TimeSpan.FromSeconds(2), at[1] - at[0]);
    }

    [Fact]
    public void DryRunSendsNothingAndLeavesTheMusic()
    {
        var r = Drive("닉님 하트 10개", """[ { "min": 10, "scene": "축하" } ]""", dry: true, more: SmartHide, shows: (1, 6, Shown));
        // A dry run sends no OBS requests and leaves the media alone, yet still records every
        // action.
        Assert.Empty(r.Scenes.Calls);
        Assert.Equal((0, 0), (r.Media.Paused, r.Media.Resumed));
        Assert.Equal(["pause", "hide", "scene", "scene_back", "show", "resume"], r.Actions.Select(x => x.Action));
        Assert.All(r.Actions, x => Assert.StartsWith("시험 모드", x.Result));
    }

    [Fact]
    public void SilentAlertLeavesTheMusicPlaying()
    {
        // With a quiet alert the music stays untouched, but the rule's scene still switches.
        var r = Drive("닉님 하트 10개", """[ { "min": 10, "scene": "축하" } ]""", peak: 0.1, shows: (1, 6, Shown));
        Assert.Equal((0, 0), (r.Media.Paused, r.Media.Resumed));
        Assert.Equal(["축하", "메인"], r.Scenes.Set);
    }

    [Fact]
    public void TextWithoutACountGivesAGeneralAlertWithNoDonor()
    {
        // Without a count there is no donor, so even a min-1 rule does not fire.
        var r = Drive("감사합니다", """[ { "min": 1, "scene": "축하" } ]""", shows: (1, 6, Shown));
        Assert.Null(Assert.Single(r.Alerts).Donor);
        Assert.Empty(r.Scenes.Set);
        Assert.Contains(r.Log, l => l.Contains("일반 알림(#1 ?/?) →"));
    }

    [Fact]
    public void ANewAlertRightBehindTheLastIsToldApartByItsTextBand()
    {
        // A different grey from second 5 on makes a second alert whose start reason is a change.
        // Keep means neither alert switches back.
        var other = Img(40, 255);
        var r = Drive("닉님 하트 10개", """[ { "min": 10, "scene": "축하", "keep": true } ]""", shows: [(1, 5, Shown), (5, 9, other)]);
        Assert.Equal([("appear", "change"), ("change", "gone")], r.Alerts.Select(a => (a.StartReason, a.EndReason)));
        Assert.Equal([1, 2], r.Alerts.Select(a => a.No));
        Assert.Equal(["축하", "축하"], r.Scenes.Set);      // keep: 돌아가지 않는다
    }

    [Fact]
    public void UnitCheckPasses()
    {
        var lines = new List<string>();
        // UnitCheck returns 0 only with every line marked as passed.
        Assert.Equal(0, UnitCheck.Run(lines.Add));
        Assert.All(lines, l => Assert.StartsWith("[통과]", l));
    }
}
