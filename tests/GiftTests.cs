using Xunit;

namespace NORVIVO.Tests;

public class GiftTests
{
    [Fact]
    public void PlusOneGiftsAtASteadyPaceStartARunOnTheThird()
    {
        var g = new GiftRuns();
        // Three +1 gifts three seconds apart: 4, 5, 6. The run starts on the third, with total
        // 4+5+6 = 15.
        Assert.Empty(g.Feed(0, "u1", "닉", 4).Events);
        Assert.Empty(g.Feed(3, "u1", "닉", 5).Events);
        var start = Assert.Single(g.Feed(6, "u1", "닉", 6).Events);
        Assert.Equal(("start", "bratetec", 4L, 6L, 3, 15L), (start.Phase, start.Type, start.First, start.Last, start.Count, start.Total));
        Assert.True(g.IsMember("닉", 5));
        // Take uses up a member, so the same gift cannot be claimed twice.
        Assert.True(g.Take("닉", 6));
        Assert.False(g.IsMember("닉", 6));                 // 세 번째 선물도 한 번만 구성원
    }

    [Fact]
    public void SameAmountRunStaysPendingUntilEveryGiftIsShown()
    {
        var g = new GiftRuns();
        foreach (var (t, c) in new[] { (0.0, 3L), (2.0, 3L), (4.0, 3L) }) g.Feed(t, "u1", "닉", c);
        // A different amount (9) ends the run of three equal 3-gifts.
        var ev = g.Feed(5, "u1", "닉", 9).Events;
        Assert.Contains(ev, e => e.Phase == "end" && e.Type == "continuous" && e.Count == 3);
        Assert.Equal("pending", g.State("닉", 3, 5));
        // Each of the three gifts must be shown once before the run stops being pending.
        for (int i = 0; i < 3; i++) g.Shown("닉", 3, 6 + i);
        Assert.Null(g.State("닉", 3, 9));
    }

    [Fact]
    public void DedupPairsAChatGiftWithItsAlertWithinTheWindow()
    {
        var d = new GiftDedup();
        // The u1 chat at t=0 pairs with the alert at t=5. A later alert counts as new because a
        // pair is made only once.
        Assert.True(d.New("chat", "u1", 10, 0));
        Assert.False(d.New("alert", "u1", 10, 5));
        Assert.True(d.New("alert", "u1", 10, 6));          // 짝은 한 번만
        Assert.True(d.New("chat", "u2", 10, 0));
        Assert.True(d.New("alert", "u2", 10, 20));          // 창을 넘으면 새 것
    }
}
