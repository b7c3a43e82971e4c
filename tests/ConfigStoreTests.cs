using System.Text.Json.Nodes;
using Xunit;

namespace NORVIVO.Tests;

[Collection("config")]
public class ConfigStoreTests
{
    [Fact]
    public void TypedCountsAreReadAndBadTokensReturned()
    {
        // Commas and spaces both separate. "+" or a trailing "~" means no upper bound, and the
        // repeated 5 shows up once. A reversed range, a word or a decimal comes back as bad.
        var (nums, bad) = ConfigStore.ParseCounts("5, 10~20 100+ 7-7 30~ 5 20~10 abc 1.5");
        Assert.Equal([(5L, (long?)5), (10, 20), (100, null), (7, 7), (30, null)], nums);
        Assert.Equal(["20~10", "abc", "1.5"], bad);
    }

    [Fact]
    public void RuleRoundTripsThroughConfigNamesWithoutComputedText()
    {
        var r = new Rule { Name = "큰 하트", Min = 10, Max = 20, Scene = "축하", Yycam = new() { Tag = "t1", Name = "효과" },
                           Deck = new() { Id = "my-1", Name = "버튼", Steps = [new() { Type = "delay", Ms = 500 }] } };
        var o = ConfigStore.FromRule(r);
        Assert.False(o.ContainsKey("label") || o.ContainsKey("text") || o.ContainsKey("timeline"));
        // Config.Dropped is static, so this collection and ConfigTests share "config" to keep them
        // from running at the same time.
        Config.FromJson(new JsonObject { ["profiles"] = new JsonArray(new JsonObject { ["rules"] = new JsonArray(o.DeepClone()) }) }.ToJsonString());
        Assert.Empty(Config.Dropped);                               // 설정 불러오기가 받아 주는 모양
        var back = ConfigStore.ToRule(o);
        Assert.Equal(r.Text, back.Text);
        Assert.Equal(500, back.Deck!.Steps[0].Ms);
        Assert.Equal((10L, (long?)20), ConfigStore.CountKey(o));
        Assert.Equal("10~20개", ConfigStore.CountText(10, 20));
        Assert.Equal("10개 이상", ConfigStore.CountText(10, null));
    }

    [Fact]
    public void RulesGroupByNameAndProduction()
    {
        var rules = JsonNode.Parse("""
            [ { "min": 1, "scene": "A", "group": "작은" }, { "min": 2, "scene": "B" }, { "min": 3, "scene": "A", "group": "작은" },
              { "min": 4, "scene": "A" }, { "min": 5, "scene": "B", "yycam": { "tag": "t" } } ]
            """)!.AsArray();
        // The key is the group name plus the production. Rule 4 has scene B like rule 1 but also a
        // yycam, so it gets its own group.
        Assert.Equal([[0, 2], [1], [3], [4]], ConfigStore.GroupRules(rules));
        Assert.Equal("작은", ConfigStore.GroupName(rules[0]!));
        Assert.Equal("B", ConfigStore.GroupName(rules[1]!));
        // 규칙 창에서 고친 규칙은 연출이 그대로면 묶음을 지킨다.
        Assert.Equal(ConfigStore.GroupKey(rules[0]!.AsObject()), ConfigStore.GroupKey(ConfigStore.FromRule(new Rule { Min = 9, Scene = "A" })));
    }

    [Fact]
    public void TimelineNamesMustBeGivenAndNew()
    {
        Assert.NotNull(ConfigStore.CheckName("  ", ["하나"]));
        // Names are compared after trimming, so "하나 " clashes with "하나". Non-null is the refusal.
        Assert.NotNull(ConfigStore.CheckName("하나 ", ["하나"]));
        Assert.Null(ConfigStore.CheckName("둘", ["하나"]));
        var tl = TimelineModel.From(ConfigStore.NewTimeline("새것"));
        Assert.Equal(("새것", 3), (tl.Name, tl.Blocks.Count));
    }

    [Fact]
    public void BrokenOrMissingConfigFileReadsAsEmpty()
    {
        var path = TestRoot.Shared("config.json");
        try
        {
            File.WriteAllText(path, """{ "main_scene": "메인" }""");
            Assert.Equal("메인", ConfigStore.S(ConfigStore.LoadOrEmpty()["main_scene"]));
            File.WriteAllText(path, """{ "main_scene": """);
            Assert.Empty(ConfigStore.LoadOrEmpty());
        }
        finally { File.Delete(path); }
        Assert.Empty(ConfigStore.LoadOrEmpty());
    }
}
