using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>감지 루프의 판단 — OBS 대신 요청 함수(EnvCheck 가 쓰는 꼴)를 꽂는다.</summary>
[Collection("config")]
public class RunnerTests
{
    /// <summary>모든 요청을 거절하는 OBS — 후원알림 소스가 없는 OBS 와 같다.</summary>
    static JsonObject Refuse(string type, JsonObject data) => new() { ["requestStatus"] = new JsonObject { ["result"] = false, ["code"] = 600 } };

    static Runner New(List<(string, object)> events)
    {
        File.WriteAllText(TestRoot.Shared("config.json"), """{ "alert_source": "후원알림" }""");
        var r = new Runner(_ => { });
        r.Event += (k, d) => events.Add((k, d));
        return r;
    }

    [Fact]
    public void PauseAndResumePublishANewStateWhileConnected()
    {
        var r = New([]);
        r.Command("pause");
        r.RunCommands();
        Assert.Equal("waiting", r.St.Status);                      // OBS 에 붙기 전에는 기다림 그대로
        r.Request = Refuse;
        var before = r.St;
        UiState? got = null;
        r.Published += st => got = st;
        r.Command("pause");
        r.RunCommands();
        Assert.Same(got, r.St);
        Assert.NotSame(before, r.St);
        Assert.Equal("paused", r.St.Status);
        Assert.Equal("waiting", before.Status);                    // 내보낸 상태는 고치지 않는다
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
        for (int i = 1; i <= 7; i++)
            r.Finished(new Alert { No = i, Start = 1_700_000_000 + i, Donor = ("닉" + i, i.ToString()), Rule = i == 7 ? "큰 하트" : "" });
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
        var r = New(events);
        r.Command("check");
        r.RunCommands();
        var offline = Assert.Single((List<EnvCheck.CheckItem>)Assert.Single(events).Item2);
        Assert.Equal(UiTheme.Current.Label("need_obs_check"), offline.Text);
        r.Request = Refuse;
        r.Command("check");
        r.RunCommands();
        var items = (List<EnvCheck.CheckItem>)events[^1].Item2;
        Assert.Equal("check", events[^1].Item1);
        Assert.Contains(items, x => x.Text.Contains("'후원알림'"));
    }
}
