namespace NORVIVO;

/// <summary>
/// 알림 소스 스크린샷(200×150)을 한 장씩 받아 알림의 시작과 끝을 가리는 상태 기계.
/// 알림 위젯은 쉴 때 투명하다: 불투명한 화소가 생기면 시작, EndGap 초 동안 다시 투명하면 끝.
/// 글자를 읽은 뒤 글자 띠가 크게 바뀌면 다음 알림이 틈 없이 이어 뜬 것으로 본다.
/// 시작 뒤 ReadAfter 초마다 큰 캡처로 글자를 읽고(DueJobs → OcrResult), Tick 마다 위젯 DOM 글자도 본다.
/// 후원자가 정해지면 Tick 이 한 번 내보내고, 끝난 알림은 onAlert 로 넘긴다.
/// </summary>
public sealed class AlertSession(Func<RgbaImage, List<string>> readText, Action<Alert> onAlert, Func<string?> readDom)
{
    /// <summary>알림이 떴다고 볼 불투명 화소(알파 16 초과)의 비율.</summary>
    public const double MinOpaque = 0.005;
    /// <summary>이만큼 투명하게 이어지면 알림이 끝난 것.</summary>
    public const double EndGap = 0.5;
    /// <summary>시작 뒤 큰 캡처로 글자를 읽는 때 (초).</summary>
    public static readonly double[] ReadAfter = [0.6, 1.5, 3.0];
    /// <summary>글자 띠(높이의 0.62–0.71, OCR 과 같은 띠)의 평균 밝기 차가 이보다 크면 다른 알림.</summary>
    public const double BandChange = 24.0;
    /// <summary>이때까지 소리가 없으면 조용한 알림 (Config.NoSoundAfter 기본값).</summary>
    public const double NoSoundAfter = 2.5;

    public sealed record Event(string Kind, string Reason);
    public sealed record Job(int AlertNo, double Due);
    /// <summary>후원자가 정해진 알림. 끝까지 읽지 못하면 Nick·Count 가 null.</summary>
    public sealed record Assigned(Alert Alert, string? Nick, string? Count);

    /// <summary>소리 판단 — Loud(t0, t1) 가 그 사이에 소리가 났는지 답한다. 없으면 판단하지 않는다.</summary>
    public sealed class Detector { public Func<double, double, bool>? Loud; }

    public readonly Detector Det = new();
    public Alert? Cur { get; private set; }

    private int no;
    private double? blankSince;
    private RgbaImage? last;       // 바로 앞 화면 (사본: OBS 연결은 버퍼를 다시 쓴다)
    private RgbaImage? band;       // 후원자를 읽을 때의 글자 띠
    private readonly List<Job> jobs = [];
    private bool told;

    public IEnumerable<Event> Frame(double now, RgbaImage img)
    {
        var evs = new List<Event>();
        bool same = RgbaImage.SameBytes(last?.Px, img.Px);
        // 같은 크기면 앞 화면 버퍼를 다시 쓴다 — 매 장 새로 잡지 않는다.
        if (last != null && last.W == img.W && last.H == img.H) Buffer.BlockCopy(img.Px, 0, last.Px, 0, img.Px.Length);
        else last = new RgbaImage(img.W, img.H, (byte[])img.Px.Clone());
        bool shown = img.OpaqueRatio() >= MinOpaque;
        if (Cur == null)
        {
            if (shown) Begin(now, "appear", img, evs);
            return evs;
        }
        if (!shown)
        {
            blankSince ??= now;
            if (now - blankSince >= EndGap) Finish(blankSince.Value, "gone", evs);
            return evs;
        }
        blankSince = null;
        // 글자를 읽은 뒤에 띠가 바뀌면 다음 알림이 바로 이어 뜬 것.
        if (!same && band != null && RgbaImage.GfxDiff(Band(img), band) > BandChange)
        {
            Finish(now, "change", evs);
            Begin(now, "change", img, evs);
            return evs;
        }
        if (Cur.Sound == null && Det.Loud is { } loud)
        {
            if (loud(Cur.Start, now)) { Cur.Sound = "loud"; Cur.ArrivalT = now; }
            else if (now - Cur.Start >= NoSoundAfter) Cur.Sound = "quiet";
        }
        return evs;
    }

    private static RgbaImage Band(RgbaImage img) => img.Crop(0, (int)(img.H * 0.62), img.W, (int)(img.H * 0.71));

    private void Begin(double now, string reason, RgbaImage img, List<Event> evs)
    {
        Cur = new Alert { No = ++no, Start = now, StartReason = reason };
        band = null;
        blankSince = null;
        told = false;
        jobs.Clear();
        jobs.AddRange(ReadAfter.Select(d => new Job(Cur.No, now + d)));
        evs.Add(new Event("start", reason));
    }

    private void Finish(double end, string reason, List<Event> evs)
    {
        var a = Cur!;
        a.End = end;
        a.EndReason = reason;
        Cur = null;
        jobs.Clear();
        evs.Add(new Event("end", reason));
        onAlert(a);
    }

    /// <summary>지금 큰 캡처로 읽을 차례가 된 일들.</summary>
    public List<Job> DueJobs(double now) => jobs.Where(j => j.Due <= now).ToList();

    /// <summary>큰 캡처 하나로 글자를 읽는다. source 는 글자를 어디서 읽었는지 ("" 이면 OCR).</summary>
    public void OcrResult(Job job, RgbaImage img, double now, string source)
    {
        jobs.Remove(job);
        if (Cur == null || Cur.No != job.AlertNo || Cur.Donor != null) return;
        Got(AlertRules.Parse(string.Join(" ", readText(img))), source == "" ? "OCR" : source);
    }

    private void Got(AlertRules.Read r, string source)
    {
        if (r.Coin == "" || Cur == null) return;
        Cur.Donor = (r.Nick, r.Coin);
        Cur.DonorSource = source;
        if (last != null) band = Band(last);
    }

    /// <summary>후원자가 정해진 알림을 한 번 내보낸다. 읽을 차례를 다 쓰고도 모르면 모르는 채로 내보낸다.</summary>
    public IEnumerable<Assigned> Tick(double now)
    {
        var a = Cur;
        if (a == null || told) return [];
        if (a.Donor == null && readDom() is { } dom) Got(AlertRules.Parse(dom), "DOM");
        if (a.Donor is var (nick, count)) { told = true; return [new Assigned(a, nick, count)]; }
        if (jobs.Count == 0 && now - a.Start >= ReadAfter[^1]) { told = true; return [new Assigned(a, null, null)]; }
        return [];
    }
}
