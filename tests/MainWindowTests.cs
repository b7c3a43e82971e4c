using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

/// <summary>메인 창이 기대는 설정 저장 (MainWindow 는 SavedConfig 에 넘긴다). 시험용 config.json 은 임시 저장소 뿌리에 있다.</summary>
[Collection("config")]
public class MainWindowTests
{
    static void Write(string json) => File.WriteAllText(TestRoot.Shared("config.json"), json);
    static JsonObject Read() => JsonNode.Parse(File.ReadAllText(TestRoot.Shared("config.json")))!.AsObject();

    [Fact]
    public void SettingsApplyAndSaveAndTheSendReportsSwitch()
    {
        Write("""{ "send_reports": true, "profiles": [] }""");
        var cfg = new SavedConfig();
        // Apply returns the callback's value only when the save succeeds.
        Assert.Equal(3, cfg.Apply(c => { c["dry_run"] = false; return 3; }));
        Assert.False(Read()["dry_run"]!.GetValue<bool>());
        Assert.True(cfg.SetSendReports(false));
        Assert.False(Read()["send_reports"]!.GetValue<bool>());
        Assert.False(Config.Load().SendReports);                    // LogUpload 가 읽는 그 값
        Assert.Equal("", cfg.LastSaveError);
    }

    [Fact]
    public void AFailedSaveKeepsTheOldSettingsAndSaysWhy()
    {
        Write("""{ "dry_run": true }""");
        var cfg = new SavedConfig();
        var path = TestRoot.Shared("config.json");
        File.Delete(path);
        // A directory at the file path makes the write fail.
        Directory.CreateDirectory(path);                             // 파일 자리에 폴더 — 쓸 수 없다
        try
        {
            Assert.Null(cfg.Apply(c => { c["dry_run"] = false; return 1; }));
            Assert.NotEqual("", cfg.LastSaveError);
            // The in-memory settings keep the old value after a failed save.
            Assert.True(cfg.Cfg["dry_run"]!.GetValue<bool>());
            Assert.False(cfg.SetSendReports(false));
        }
        finally { Directory.Delete(path); }
    }

    [Fact]
    public void RulesComeFromTheChosenProfile()
    {
        Write("""
            { "profile": "둘", "profiles": [ { "name": "하나", "rules": [ { "min": 1 } ] },
                                            { "name": "둘", "rules": [ { "min": 5, "max": 5 }, { "min": 10 } ] } ] }
            """);
        var cfg = new SavedConfig();
        // Profile "둘" picks the second profile's rules: 5 and 10.
        Assert.Equal([5, 10], cfg.Rules().Select(r => r.Min));
        // RulesJson is the live array, so the rule added here is what Save writes out.
        cfg.RulesJson().Add(new JsonObject { ["min"] = 20 });
        Assert.True(cfg.Save());
        Assert.Equal([5, 10, 20], new SavedConfig().Rules().Select(r => r.Min));
        Assert.Equal(1, cfg.Apply(c => { c["profile"] = "하나"; return 1; }));
        Assert.Equal([1], cfg.Rules().Select(r => r.Min));
    }

    [Fact]
    public void AGroupSaveKeepsItsRulesTakesMovedCountsAndStaysInPlace()
    {
        var rules = JsonNode.Parse("""
            [ { "min": 1, "max": 1, "scene": "A", "timeline": "t" }, { "min": 2, "max": 2, "scene": "A" },
              { "min": 3, "max": 3, "scene": "B" }, { "min": 4, "max": 4, "scene": "B" } ]
            """)!.AsArray();
        // Rules 0 and 1 become the group with counts 1, 4 and 9+. Rule 0 keeps its timeline, count
        // 4 is taken from the B rule, and the group stays where it was, ahead of rule 3.
        ConfigStore.ApplyGroup(rules, [0, 1], "save", [(1, 1), (4, 4), (9, null)], "큰", "C", null, null);
        Assert.Equal(["1:t:C:큰", "4::C:큰", "9::C:큰", "3::B:"],
            rules.Select(r => $"{r!["min"]}:{r["timeline"]}:{r["scene"]}:{r["group"]}"));
        // A null max removes the key, so the rule means 9 or more.
        Assert.False(rules[2]!.AsObject().ContainsKey("max"));      // 9개 이상
        ConfigStore.ApplyGroup(rules, [0, 1, 2], "delete", [], null, null, null, null);
        Assert.Equal("3", rules.Single()!["min"]!.ToJsonString());
    }

    [Fact]
    public void EveryThemeInTheOrderHasTheDefaultThemesColoursAndAStyle()
    {
        var ui = UiTheme.Load();
        Assert.Equal(["rose", "dark"], ui.ThemeOrder);
        foreach (var name in ui.ThemeOrder)
        {
            // Every theme must define exactly the default theme's keys.
            Assert.Equal(ui.Themes[ui.ThemeDefault].Keys.Order(), ui.Themes[name].Keys.Order());
            Assert.True(ui.Styles.ContainsKey(name), name);
        }
    }
}
