using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>감지 루프의 판단 — OBS 대신 요청 함수(EnvCheck 가 쓰는 꼴)를 꽂는다.</summary>
[Collection("config")]
public class RunnerTests
{
    /// <summary>모든 요청을 거절하는 OBS — 후원알림 소스가 없는 OBS 와 같다.</summary>
    static JsonObject Refuse(string type, JsonObject data) => new() { ["requestStatus"] = new JsonObject { ["result"] = false, ["code"] = 600 } };

    static Runner New(List<(string, object)> events, ConcurrentQueue<string>? log = null, FakeObs? obs = null, string more = "")
    {
        // More is wrapped in braces here, so, unlike in EngineTests, it must not start with a
        // comma.
        var cfg = JsonNode.Parse("{" + more + "}")!.AsObject();
        cfg["alert_source"] = "후원알림";
        cfg["dry_run"] = false;
        cfg["obs_config_dir"] = obs?.Dir;
        // The file is written before the Runner is constructed.
        File.WriteAllText(TestRoot.Shared("config.json"), cfg.ToJsonString());
        var r = new Runner(l => log?.Enqueue(l));
        r.Event += (k, d) => events.Add((k, d));
        return r;
    }

    /// <summary>장면을 바꿀 수 있는 OBS. 후원알림 위젯은 설정의 이름('후원알림')이 아니라 '팬더 알림' 으로만 있다 (alertWidget 일 때).</summary>
    static FakeObs Obs(bool alertWidget = false)
    {
        var obs = new FakeObs();
        string scene = "메인";
        obs.Answer = (type, d) =>
        {
            // The switched scene is remembered so GetCurrentProgramScene reports it, which the
            // go-back tests depend on.
            if (type == "SetCurrentProgramScene") scene = (string)d["sceneName"]!;
            return type switch
            {
                "GetVersion" => new() { ["obsVersion"] = "30.2.0" },
                "GetCurrentProgramScene" => new() { ["currentProgramSceneName"] = scene },
                "GetInputList" when alertWidget => new() { ["inputs"] = new JsonArray(new JsonObject { ["inputName"] = "팬더 알림" }) },
                "GetInputSettings" => alertWidget && (string?)d["inputName"] == "팬더 알림"
                    ? new() { ["inputKind"] = "browser_source", ["inputSettings"] = new JsonObject { ["url"] = "https://pandahp.kr/alert/시험" } }
                    : null,
                _ => [],
            };
        };
        return obs;
    }

    static List<string> Switched(FakeObs obs) =>
        obs.Sent().Where(x => x.Type == "SetCurrentProgramScene").Select(x => (string)x.Data["sceneName"]!).ToList();

    [Fact]
    public void PauseAndResumePublishANewState()
    {
        var r = New([]);
        // State is replaced on every publish, never changed in place.
        var before = r.St;
        UiState? got = null;
        r.Published += st => got = st;
        r.Command("pause");
        r.RunCommands();
        Assert.Same(got, r.St);
        Assert.NotSame(before, r.St);
        Assert.Equal("paused", r.St.Status);                       // OBS 를 기다리는 동안에도 멈춤을 보인다
        Assert.Equal("waiting", before.Status);                    // 내보낸 상태는 고치지 않는다
        r.Command("resume");
        r.RunCommands();
        Assert.Equal("waiting", r.St.Status);
        // With a request function set, resume leads to detecting; without one it stays waiting.
        r.Request = Refuse;
        r.Command("pause");
        r.Command("resume");
        r.RunCommands();
        Assert.Equal("detecting", r.St.Status);
    }

    [Fact]
    public void AFinishedAlertBecomesTheAlertEventAndARecentEntry()
    {
        var events = new List<(string, object)>();
        var r = New(events);
        var before = r.St;
        // Eight alerts finish and five are kept, oldest first: 닉4 to the donorless eighth.
        for (int i = 1; i <= 7; i++)
            r.Finished(new Alert { No = i, Start = 1_700_000_000 + i, Donor = ("닉" + i, i.ToString()), Rule = i == 7 ? "큰 하트" : "" });
        // An alert with no donor is reported as "?" / "?".
        r.Finished(new Alert { No = 8, Start = 1_700_000_010 });
        var (kind, data) = events[^2];
        Assert.Equal("alert", kind);
        Assert.Equal(new AlertInfo(Util.Ts(1_700_000_007), "닉7", "7", "큰 하트"), data);
        Assert.Equal(("?", "?"), (((AlertInfo)events[^1].Item2).Nick, ((AlertInfo)events[^1].Item2).Count));
        Assert.Equal(5, r.St.Recent.Count);                        // window.recent_count 만큼
        Assert.Equal("닉4", r.St.Recent[0].Nick);
        Assert.Empty(before.Recent);
    }

    [Fact]
    public void TheCheckCommandAnswersWithTheCheckItems()
    {
        var events = new List<(string, object)>();
        var log = new ConcurrentQueue<string>();
        var r = New(events, log);
        r.Command("check");
        r.RunCommands();
        // With no request function, the check gives a single item asking for OBS.
        var offline = Assert.Single((List<EnvCheck.CheckItem>)Assert.Single(events).Item2);
        Assert.Equal(UiTheme.Current.Label("need_obs_check"), offline.Text);
        Assert.Contains(log, l => l.EndsWith(offline.Text));          // 창의 기록에도 남는다
        // Once OBS answers, the items name the configured source.
        r.Request = Refuse;
        r.Command("check");
        r.RunCommands();
        var items = (List<EnvCheck.CheckItem>)events[^1].Item2;
        Assert.Equal("check", events[^1].Item1);
        Assert.Contains(items, x => x.Text.Contains("'후원알림'"));
    }

    [Fact]
    public void TheChecksUseTheAlertSourceThatConnectFound()
    {
        using var obs = Obs(alertWidget: true);
        var events = new List<(string, object)>();
        var log = new ConcurrentQueue<string>();
        var r = New(events, log, obs);
        r.Connect();
        try
        {
            Assert.Contains(log, l => l.Contains("'팬더 알림'을(를) 씁니다"));
            Assert.DoesNotContain(log, l => l.Contains("('후원알림')"));
            Assert.Null(ChatReader.ChatUrl);                                      // 채팅 위젯이 없으면 하트는 알림 위젯에서
            Assert.Equal("https://pandahp.kr/alert/시험", ChatReader.HeartUrl());
            r.Reload();
            r.Command("check");
            r.RunCommands();
            var items = (List<EnvCheck.CheckItem>)events[^1].Item2;
            Assert.DoesNotContain(items, x => x.Text.Contains("'후원알림'"));
        }
        finally { r.Disconnect(); }
    }

    [Fact]
    public void AManualTestPlaysTheRulesWholeTimelineAndGoesBack()
    {
        using var obs = Obs();
        var r = New([], obs: obs, more: """
            "profiles": [ { "name": "기본", "rules": [ { "min": 77, "max": 77, "scene": "축하", "timeline": "흐름" } ] } ],
            "timelines": [ { "name": "흐름", "length": 6, "tracks": { "scene": [ { "start": 2, "end": 4, "value": "둘째" } ] } } ]
            """);
        r.Connect();
        try
        {
            double now = Util.Now();
            r.Command("test 77");
            r.RunCommands();
            // now+3 falls inside the 2–4 s scene track. now+11 is past the 6 s length, which
            // brings the switch back.
            r.Step(now + 3);
            r.Step(now + 11);
            Assert.Equal(["축하", "둘째", "메인"], Switched(obs));
        }
        finally { r.Disconnect(); }
    }

    [Fact]
    public void ACountUpGiftRuleGoesBackToTheSceneItLeft()
    {
        using var obs = Obs();
        var r = New([], obs: obs, more: """ "bratetec_rules": [ { "count": 5, "scene": "두산" } ] """);
        r.Connect();
        try
        {
            double now = Util.Now();
            r.runs.Enqueue(new GiftRuns.Event("end", "bratetec", "닉", 1, 5, 5, 15, "1"));
            r.Step(now);
            Assert.Equal(["두산"], Switched(obs));
            // With no sound, the rule ends after Bratetec.NoSoundLen.
            r.Step(now + Bratetec.NoSoundLen + 1);                     // 음원 없는 규칙은 10초 뒤 끝
            Assert.Equal(["두산", "메인"], Switched(obs));
        }
        finally { r.Disconnect(); }
    }
}
