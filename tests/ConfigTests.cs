using Xunit;

namespace NORVIVO.Tests;

[Collection("config")]
public class ConfigTests
{
    [Fact]
    public void LoaderDropsOnlyTheBadEntries()
    {
        var cfg = Config.FromJson("""
            { "dry_run": "yes", "main_scene": "메인", "sound_threshold": 0.3,
              "profiles": [ { "name": "기본", "rules": [ { "min": 1, "scene": "A" }, { "min": "x" }, { "min": 5, "max": 1.5 }, { "min": 2, "group": 5 } ] },
                            { "name": 3 } ],
              "sig_wall_rules": [ { "min": 10 }, { "max": 2 }, { "min": 3, "caption": null } ],
              "alert_view": { "on": null } }
            """);
        // Paths are listed in document order. A wrongly typed or null field drops the whole entry
        // it belongs to, and a sig-wall rule without min is dropped too.
        Assert.Equal(["dry_run", "profiles[0].rules[1]", "profiles[0].rules[2]", "profiles[0].rules[3]", "profiles[1]", "sig_wall_rules[1]", "sig_wall_rules[2]", "alert_view"], Config.Dropped);
        Assert.True(cfg.DryRun);                       // 버린 값은 기본값으로
        Assert.Equal("메인", cfg.MainScene);
        Assert.Equal(0.3, cfg.SoundThreshold);
        Assert.Equal("A", Assert.Single(Assert.Single(cfg.Profiles).Rules).Scene);
        Assert.Equal(10, Assert.Single(cfg.SigWallRules).Min);
    }

    [Fact]
    public void ConfigThatIsNotAnObjectIsRefused()
        => Assert.ThrowsAny<System.Text.Json.JsonException>(() => Config.FromJson("[1]"));

    [Fact]
    public void ActiveRulesFollowTheChosenProfileElseTheFirst()
    {
        var cfg = Config.FromJson("""{ "profile": "둘", "profiles": [ { "name": "하나", "rules": [ { "min": 1 } ] }, { "name": "둘", "rules": [ { "min": 2 } ] } ] }""");
        Assert.Equal(2, Assert.Single(cfg.ActiveRules).Min);
        // An unknown profile name falls back to the first profile.
        cfg.Profile = "없음";
        Assert.Equal(1, Assert.Single(cfg.ActiveRules).Min);
    }

    [Fact]
    public void MatchChoosesTheNarrowestRangeAndSkipsOffRules()
    {
        // At 7, three rules cover it. The 7~7 rule is off, so 6~8 wins as the narrowest.
        List<Rule> rules = [new() { Min = 1, Scene = "open" }, new() { Min = 5, Max = 10, Scene = "wide" },
                            new() { Min = 7, Max = 7, Scene = "one", Off = true }, new() { Min = 6, Max = 8, Scene = "narrow" }];
        Assert.Equal("narrow", Rule.Match(rules, "7")!.Scene);
        Assert.Equal("wide", Rule.Match(rules, "9")!.Scene);
        Assert.Equal("open", Rule.Match(rules, "100")!.Scene);
        Assert.Null(Rule.Match(rules, "0"));
        Assert.Null(Rule.Match(rules, "1,000"));   // 숫자만 판단한다
        Assert.Null(Rule.Match(rules, ""));
    }

    [Fact]
    public void TheStreamerViewClosesFeaturesThatOpenAboveItsVersion()
    {
        Assert.Equal("0.0.1", AppInfo.ViewVersion);                  // 개발 설정(dev.json)의 버전
        Assert.True(AppInfo.FeatureOn("bratetec"));                  // 방송인 화면이 꺼져 있으면 모두 열림
        AppInfo.BjView = true;
        try
        {
            Assert.False(AppInfo.FeatureOn("bratetec"));             // 앱 버전에 열리는 기능 > 화면 버전
            Assert.True(AppInfo.FeatureOn("없는 기능"));
        }
        finally { AppInfo.BjView = false; }
    }
}
