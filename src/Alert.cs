using System.Text.RegularExpressions;

namespace NORVIVO;

/// <summary>화면에 뜬 후원 알림 하나 — 시작·끝과 그 까닭, 읽은 후원자, 도착 소리, 맞은 규칙.</summary>
public sealed class Alert
{
    public int No;
    public double Start, End;
    public string StartReason = "", EndReason = "";
    /// <summary>읽은 후원자 (닉네임, 하트 수). 읽지 못하면 null.</summary>
    public (string Nick, string Count)? Donor;
    /// <summary>후원자를 어디서 읽었는지 (위젯 글자·OCR·DOM).</summary>
    public string DonorSource = "";
    /// <summary>알림 소리가 처음 들린 시각.</summary>
    public double? ArrivalT;
    /// <summary>"loud" 소리 있음 · "quiet" 조용함 · null 아직 모름.</summary>
    public string? Sound;
    /// <summary>위젯에 이 하트 수만의 알림음(시그니처)이 있는지.</summary>
    public bool Signature;
    /// <summary>맞은 연출 규칙의 이름. 없으면 "".</summary>
    public string Rule = "";
}

/// <summary>화면에 보낼 알림 한 줄 (UI 이벤트 "alert").</summary>
public sealed record AlertInfo(string Time, string Nick, string Count, string Rule);

/// <summary>지금 연출 중인 알림 — 루프가 UiState.Playing 으로 내보낸다.</summary>
public sealed record NowPlaying(int No, string Nick, string Count, string Rule, double Start, double Until);

/// <summary>알림 글자 읽기와 소리 판단.</summary>
public static class AlertRules
{
    public sealed record Read(string Nick, string Coin);

    static readonly Regex Line = new(@"(\S+?)\s*님\s*하트\s*([0-9][0-9,]*)\s*개");

    /// <summary>"닉님 하트 1,000개" → (닉, "1000"). 하트 수가 없으면 ("", "").</summary>
    public static Read Parse(string? text)
    {
        var m = Line.Match(text ?? "");
        return m.Success ? new(m.Groups[1].Value, m.Groups[2].Value.Replace(",", "")) : new("", "");
    }

    /// <summary>표본 가운데 하나라도 thr 이상이면 소리가 난 것.</summary>
    public static bool LoudIn(List<(double T, double Peak)> peaks, double thr) => peaks.Any(p => p.Peak >= thr);
}

/// <summary>알림 엔진의 자체 점검 — ReplayCheck 와 같은 줄 모양으로 적고, 틀린 수를 돌려준다.</summary>
public static class UnitCheck
{
    public static int Run(Action<string> outw)
    {
        int bad = 0;
        void Check(string name, bool ok, string detail)
        {
            if (ok) outw($"[통과] {name}");
            else { bad++; outw($"[불일치] {name}: {detail}"); }
        }
        var p = AlertRules.Parse("알림 닉네임님 하트 1,000개 후원!");
        Check("글자 읽기", p == new AlertRules.Read("닉네임", "1000"), $"{p}");
        Check("하트 수 없는 글자", AlertRules.Parse("닉네임님 감사합니다").Coin == "", "하트 수를 읽음");
        List<Rule> rules = [new() { Min = 1 }, new() { Min = 5, Max = 10 }, new() { Min = 7, Max = 7, Off = true }];
        Check("가장 좁은 규칙", Rule.Match(rules, "7")?.Max == 10, $"{Rule.Match(rules, "7")?.Label}");
        Check("소리 판단", AlertRules.LoudIn([(0, 0.1), (0.2, 0.5)], 0.45) && !AlertRules.LoudIn([(0, 0.44)], 0.45), "기준과 다름");
        var seen = new List<Alert>();
        var s = new AlertSession(_ => ["가나님 하트 3개"], seen.Add, () => null);
        var on = new RgbaImage(200, 150, Enumerable.Repeat((byte)255, 200 * 150 * 4).ToArray());
        var off = new RgbaImage(200, 150, new byte[200 * 150 * 4]);
        var evs = s.Frame(0, on).Concat(s.Frame(1, on)).ToList();
        foreach (var j in s.DueJobs(1)) s.OcrResult(j, on, 1, "");
        var x = s.Tick(1).ToList();
        evs.AddRange(s.Frame(2, off).Concat(s.Frame(3, off)));
        Check("알림 시작·끝", string.Join(",", evs.Select(e => e.Kind)) == "start,end" && seen.Count == 1 && seen[0].End == 2,
              string.Join(",", evs.Select(e => e.Kind)));
        Check("후원자 확정", x.Count == 1 && x[0].Count == "3" && seen[0].Donor == ("가나", "3"), $"{seen.FirstOrDefault()?.Donor}");
        return bad;
    }
}
