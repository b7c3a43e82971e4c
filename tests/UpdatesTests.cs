using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>업데이트 알림, 기록 보내기, 녹화 검증 입구.</summary>
[Collection("config")]
public class UpdatesTests
{
    [Fact]
    public void ReleaseInfoDecidesWhetherToAnnounce()
    {
        File.WriteAllText(TestRoot.Shared("config.json"), "{}");
        var events = new List<(string, object)>();
        var r = new Runner(_ => { });
        r.Event += (k, d) => events.Add((k, d));
        // A version older than the current one sets updateAvailable false and raises no event.
        var older = new JsonObject { ["latest"] = "0.9.0", ["releases"] = new JsonArray() };
        r.Releases(older, null);
        Assert.Empty(events);
        Assert.False(r.St.Update!["updateAvailable"]!.GetValue<bool>());
        var newer = new JsonObject { ["latest"] = "9.0.0", ["min_supported"] = "1.0.0", ["releases"] = new JsonArray() };
        r.Releases(newer, null);
        Assert.Equal(("update", (object)newer), Assert.Single(events));
        Assert.Equal("9.0.0", (string?)r.St.Update!["latest"]);
        Assert.Equal(AppInfo.Version, (string?)r.St.Update["current"]);
        // Once marked, the same release is not announced again.
        Updates.MarkAnnounced(newer);                               // 한 번 보여 준 버전은 다시 알리지 않는다
        r.Releases(newer, null);
        Assert.Single(events);
        // A fetch error is stored in the state and raises no event.
        r.Releases(null, "offline");
        Assert.Equal("offline", (string?)r.St.Update["error"]);
        Assert.Single(events);
    }

    [Fact]
    public void ABroadcastLogRefusedWith413IsCountedAsSentAndNotSentAgain()
    {
        File.WriteAllText(TestRoot.Shared("config.json"), """{ "send_reports": true }""");
        var acc = new Account();
        // A random address keeps sign-ups from clashing on the shared account service.
        acc.Signup("u" + Guid.NewGuid().ToString("N")[..8] + "@mail.com", "pass1", false, "panda", "", keep: false);
        var dir = Directory.CreateDirectory(Path.Combine(Util.DataDir, "logs")).FullName;
        var log = Path.Combine(dir, $"csharp_{Guid.NewGuid():N}.log");
        File.WriteAllText(log, "[10:00:00.000] ● 방송 시작\n" + new string('가', 5000) + "\n");
        int max = TestRoot.Service.LogMax;
        // Service is shared, so the limit is restored in finally.
        TestRoot.Service.LogMax = 1000;                              // 대역이 작은 기록만 받게
        try
        {
            Assert.Equal(0, LogUpload.SendBroadcast(acc, log));      // 413 — 보내지 못했지만
            Assert.Equal(0, LogUpload.SendBroadcast(acc, log));      // 끝까지 보낸 것으로 적어 다시 보내지 않는다
            File.AppendAllText(log, "[10:00:01.000] ○ 방송 중지\n");
            Assert.Equal(1, LogUpload.SendBroadcast(acc, log));      // 뒤에 붙은 줄만 보낸다
        }
        finally { TestRoot.Service.LogMax = max; }
    }

    [Fact]
    public void ALongBroadcastLogGoesOutInFullPieces()
    {
        File.WriteAllText(TestRoot.Shared("config.json"), """{ "send_reports": true }""");
        var acc = new Account();
        acc.Signup("u" + Guid.NewGuid().ToString("N")[..8] + "@mail.com", "pass1", false, "panda", "", keep: false);
        var log = Path.Combine(Directory.CreateDirectory(Path.Combine(Util.DataDir, "logs")).FullName, $"csharp_{Guid.NewGuid():N}.log");
        var line = "[10:00:00.500] " + new string('가', 1000) + "\n";
        // 1500 lines of 1016 characters come to about 1,524,000 characters, which splits into two
        // pieces.
        File.WriteAllText(log, "[10:00:00.000] ● 방송 시작\n" + string.Concat(Enumerable.Repeat(line, 1500)));
        Assert.Equal(2, LogUpload.SendBroadcast(acc, log));          // 1,000,000자 안쪽 두 덩이 모두 받았다
    }

    [Fact]
    public void TheReplayCheckSkipsMissingRecordingsAndReturnsItsResult()
    {
        File.WriteAllText(TestRoot.Shared("config.json"), "{}");
        Directory.CreateDirectory(TestRoot.Shared("expected"));
        // The recording does not exist, so the case is skipped and the run still passes.
        File.WriteAllText(TestRoot.Shared("expected/manifest.json"), """{ "cases": [ { "name": "없는 녹화", "recording": "data/none.jsonl.gz" } ] }""");
        var outw = new StringWriter();
        int code = ReplayCheck.Run(outw);                            // Program.Main 의 --replay-check 가 돌려주는 값
        Assert.Equal(0, code);
        Assert.Contains("[건너뜀] 없는 녹화", outw.ToString());
        Assert.Contains("== 전체 통과", outw.ToString());
        // The saved result can carry a BOM and CRLF endings, so both are normalised before
        // comparing.
        Assert.Equal(outw.ToString().Replace("\r\n", "\n"),
            File.ReadAllText(Path.Combine(Util.DataDir, "results", "replay_check_csharp.txt")).TrimStart('\uFEFF').Replace("\r\n", "\n"));
    }
}
