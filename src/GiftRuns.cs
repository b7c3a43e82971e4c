/*
 * Turns each sender's stream of heart gifts into timed runs, either the same amount repeated
 * (continuous) or amounts stepping by one (bratetec), and reports gap, start, end and resume
 * events. Feed is called once per gift, extends or replaces the sender's open run and runs Tick,
 * which closes stale runs and expires every side table. Cut-off ±1 runs are parked so a later gift
 * with the next amount can resume them. Shown, State and Holding reconcile displayed same-amount
 * repeats against sent ones, while IsMember and Take consume the members recorded for ±1 runs.
 * Each public method takes the gate lock.
 */
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>
/// 같은 사람이 일정한 간격으로 하트를 보내는 것을 구간으로 묶는다.
///  • 3 → 3 → 3 …                (continuous: 같은 개수)
///  • 4 → 5 → 6 …   또는 5 → 4 → 3 …   (bratetec: ±1씩)
/// </summary>
public sealed class GiftRuns
{
    /// <summary>
    /// A gift joins a run whose interval is not yet fixed only if it comes at most this many
    /// seconds after the previous one.
    /// </summary>
    public const double GapMax = 6.5;             // 같은 구간으로 보는 최대 간격 (초)
    public const double GapTol = 1.0;             // 흔들림 허용 (초)
    /// <summary>
    /// Compared with Seg, so a fresh run turns on at its third gift.
    /// </summary>
    public const int RunMin = 3;                  // 이 번호 이상부터 구간 성립

    public const double ParkTtl = 1800;           // 끊긴 자리 보관 (30분).
    public const double MemberTtl = 1800;
    public const double ContWait = 120;           // 이어 붙이기 대기
    public const double ShownKeep = 300;

    /// <summary>
    /// Gap and GapLo/GapHi come from the run's fixed interval and its recorded gaps, rounded by R2;
    /// Next and Got are set only on gap events.
    /// </summary>
    public sealed record Event(
        string Phase,            // gap · start · end · resume
        string Type,             // bratetec · continuous
        string Nick,
        long First, long Last, int Count, long Total,
        string Who,              // 사용자 id
        double? Gap = null,      // 이 구간의 간격
        double? GapLo = null, double? GapHi = null, // 보낸 간격의 최솟·최댓값
        long? From = null,       // 이어 붙인 편(resume)
        long? Next = null,       // 가로채인 편(gap)
        double? Got = null);     // 가로채인 간격

    /// <summary>
    /// Open run per sender id; a sender has at most one.
    /// </summary>
    readonly Dictionary<string, Run> runs = [];
    /// <summary>
    /// ±1 runs that ended while on, kept for ParkTtl so the next amount can resume them.
    /// </summary>
    readonly Dictionary<string, Run> parked = [];
    /// <summary>
    /// Runs closed with a fixed interval, kept for 13 seconds so a late next gift can be reported
    /// as a gap.
    /// </summary>
    readonly Dictionary<string, Run> last = [];
    /// <summary>
    /// How many times each (nick, amount) was added as a ±1 run member, with the time of the last
    /// addition.
    /// </summary>
    readonly Dictionary<(string, long), (int Count, double T)> members = [];
    readonly Dictionary<(string, long), Cont> cont = [];
    readonly Dictionary<(string, long), List<double>> shownAt = [];
    readonly object gate = new();

    sealed class Run
    {
        /// <summary>
        /// Seg counts gifts in the current segment and restarts at 1 on resume, while Count and
        /// Total span resumes. T0 is the first gift's time, Iv the interval fixed by the segment's
        /// first gap, and Step the first difference, which locks the direction.
        /// </summary>
        public string Nick = "";
        public long First, Last, Total;
        public long? Step;
        public int Count, Seg;
        public double T, T0;
        public bool On;
        public double? Iv;
        public List<double> Gaps = [];
        public List<(string Nick, long Coin)> Gifts = [];
        public Run? Parked;
        public long? From;

        public Run Copy()
        {
            // The lists are copied so a parked or revived copy never shares them with the run it
            // came from.
            var copy = (Run)MemberwiseClone();
            copy.Gaps = [.. Gaps];
            copy.Gifts = [.. Gifts];
            return copy;
        }
    }

    // 연속선물(같은 개수)로 보낸 횟수와 표시된 횟수를 맞춘다.
    sealed class Cont
    {
        public int Base;          // 이 조각이 이어지기 전까지 보낸 총 횟수
        public int Sent;          // 지금까지 보낸 총 횟수
        public int Shown;         // 표시된 총 횟수
        public bool Active;       // 연속선물이 보내지는 중
        public double T;
    }

    /// <summary>
    /// 보낸 스티커. Members는 진행 중인 두산 선물의 구성원을 갱신했는지다.
    /// Events는 이번 호출로 시작·끝난/이어진/끊긴 선물 구간이다(Phase: gap · start · end · resume).
    /// </summary>
    public (List<Event> Events, bool Members) Feed(double t, string who, string nick, long coin)
    {
        var events = new List<Event>();
        lock (gate)
        {
            // Checked against both the open run and the last closed one, because Tick may already
            // have closed a run whose next gift simply came too late.
            foreach (var r in new[]
                     {
                         runs.GetValueOrDefault(who),
                         last.GetValueOrDefault(who)
                     })
                if (r != null && r.Iv is { } iv && t - r.T > iv + GapTol &&
                    t - r.T <= 13 && NextOf(r, coin))
                {
                    events.Add(Ev("gap", r, who) with { Next = coin, Got = R2(t - r.T) });
                    last.Remove(who);
                    break;
                }
        }
        // Tick runs between the two locked blocks so a run that has timed out is closed before
        // this gift is matched against it.
        events.AddRange(Tick(t));

        bool members = false;
        lock (gate)
        {
            runs.TryGetValue(who, out var run);
            var step = run == null ? (long?)null : coin - run.Last;
            bool next = run != null && NextOf(run, coin);
            double gap = run != null ? t - run.T : 0;

            // Before the interval is fixed any gap up to GapMax fits; afterwards the gap must stay
            // within GapTol of it. Example: Iv 3.0 accepts 2.0 to 4.0.
            if (next && (run!.Iv is { } jv
                         ? Math.Abs(gap - jv) <= GapTol
                         : gap <= GapMax))
            {
                var r = run!;
                double iv = r.Iv ?? gap;
                // The first accepted gap becomes the interval for the rest of the segment.
                if (r.Iv == null) r.Iv = iv;
                r.Gaps.Add(gap);
                r.Nick = nick;
                r.Last = coin; r.Step = step;
                r.Count++; r.Total += coin; r.T = t; r.Seg++;

                // At Seg 2 the first repeat is counted, and ContSent adds the segment's first gift
                // as well.
                if (step == 0 && r.Seg >= 2) ContSent(nick, coin, r, t);
                if (r.On)
                    members = step != 0;
                else
                {
                    r.Gifts.Add((nick, coin));
                    // A revived run turns on again at its second gift, without waiting for RunMin.
                    if (r.Parked != null && r.Seg >= 2)
                    {
                        // 끊겼던 구간이 이어짐
                        r.On = true; r.Parked = null;
                        events.Add(Ev("resume", r, who));
                    }
                    else if (r.Parked == null && r.Seg >= RunMin)
                    {
                        r.On = true;
                        events.Add(Ev("start", r, who));
                    }
                    if (r.On)
                    {
                        // Example: 4, 5, 6 three seconds apart. The third gift starts the run, 4
                        // and 5 are added here, and 6 is added at the end of Feed.
                        if (step != 0)
                        {
                            // Gifts held back before the run turned on are recorded as members
                            // now. This is done only for ±1 runs, never for same-amount runs. The
                            // last one is this gift, which is added once below.
                            foreach (var g in r.Gifts.SkipLast(1)) AddMember(g, t);
                            members = true;
                        }
                    }
                    if (r.On) r.Gifts.Clear();
                }
            }
            else
            {
                // Reached when the gap is outside the interval or the amount breaks the pattern; a
                // gap event is reported only if the amount still fits.
                if (next && run!.Seg >= 2)
                    events.Add(Ev("gap", run, who) with
                    {
                        Next = coin,
                        Got = R2(gap)
                    });
                if (run != null) events.AddRange(Close(run, who));
                // 보관 시간 안에 끊긴 자리의 다음 번호로 다시 시작 → 같은 구간의 이어짐
                if (parked.TryGetValue(who, out var pk2) && t - pk2.T <= ParkTtl &&
                    coin == pk2.Last + pk2.Step)
                {
                    parked.Remove(who);
                    var revived = pk2.Copy();
                    revived.Nick = nick; revived.Last = coin;
                    revived.Count = pk2.Count + 1; revived.Total = pk2.Total + coin;
                    // Iv, Gaps and Seg restart so the new segment fixes its own interval.
                    revived.T = t; revived.On = false; revived.Iv = null; revived.Seg = 1;
                    revived.Gaps = [];
                    revived.Gifts = [(nick, coin)];
                    // Keeps the original parked run so Close can restore it if this revival dies
                    // before its second gift.
                    revived.Parked = pk2;
                    revived.From = coin;
                    runs[who] = revived;
                }
                else
                {
                    last.Remove(who);
                    runs[who] = new Run
                    {
                        Nick = nick, First = coin, Last = coin, Count = 1,
                        Total = coin, T = t, T0 = t, Seg = 1, Gifts = [(nick, coin)]
                    };
                }
            }

            if (members) AddMember((nick, coin), t);
        }
        return (events, members);
    }

    // ±1 또는 같은 번호이고, 앞과 같은 방향일 때만 이어진다.
    static bool NextOf(Run r, long coin) =>
        coin - r.Last is var d && (d == 0 || d == 1 || d == -1) &&
        (r.Step == null || r.Step == d);

    void AddMember((string, long) key, double t)
    {
        members[key] = (members.TryGetValue(key, out var m) ? m.Count + 1 : 1, t);
    }

    /// <summary>연속선물로 보낸 횟수를 센다.</summary>
    void ContSent(string nick, long coin, Run r, double t)
    {
        var key = (nick, coin);
        // A new counter is started when the old one is inactive and either fully shown or idle
        // past ContWait. It begins from displays seen since the run's first gift.
        if (!cont.TryGetValue(key, out var c) ||
            !c.Active && (c.Shown >= c.Sent || t - c.T > ContWait))
            cont[key] = c = new Cont { Shown = shownAt.TryGetValue(key, out var l)
                         ? l.Count(x => x >= r.T0) : 0 };
        else if (!c.Active) c.Base = c.Sent;
        // Example: Base 5 and Seg 2 give Sent 7.
        c.Sent = c.Base + r.Seg;
        c.Active = true;
        c.T = t;
    }

    public void Shown(string nick, long coin, double t)
    {
        lock (gate)
        {
            var key = (nick, coin);
            if (!shownAt.TryGetValue(key, out var l)) shownAt[key] = l = [];
            l.Add(t);
            // Pushing T forward keeps a pending counter alive for ContWait after each display.
            if (cont.TryGetValue(key, out var c)) { c.Shown++; c.T = Math.Max(c.T, t); }
        }
    }

    /// <summary>같은 연속선물로 보려고 보류할 근거가 있는지.</summary>
    public bool Holding(string nick, long coin, double t) => State(nick, coin, t) != null;

    /// <summary>active는 연속선물이 아직 보내지는 중,
    /// pending은 보낸 만큼 아직 다 표시되지 않은 것.</summary>
    public string? State(string nick, long coin, double t)
    {
        lock (gate)
        {
            if (!cont.TryGetValue((nick, coin), out var c)) return null;
            if (c.Active) return "active";
            // Pending only while displays lag sends and the last activity was within ContWait.
            return c.Shown < c.Sent && t - c.T <= ContWait ? "pending" : null;
        }
    }

    public List<Event> Tick(double t)
    {
        var evs = new List<Event>();
        lock (gate)
        {
            foreach (var (who, r) in runs.ToList())
            {
                // Closes a run once its fixed interval, or GapMax before one is fixed, has passed
                // by more than GapTol.
                if (t - r.T <= (r.Iv ?? GapMax) + GapTol) continue;
                evs.AddRange(Close(r, who));
                // The run is removed only if the entry still holds the same object.
                if (runs.TryGetValue(who, out var cur) && ReferenceEquals(cur, r))
                    runs.Remove(who);
            }
            foreach (var (who, pk) in parked.ToList())
                if (t - pk.T > ParkTtl) parked.Remove(who);
            foreach (var (who, lr) in last.ToList())
                if (t - lr.T > 13) last.Remove(who);
            foreach (var (key, mb) in members.ToList())
                if (t - mb.T > MemberTtl) members.Remove(key);
            foreach (var (key, c) in cont.ToList())
                if (!c.Active && (c.Shown >= c.Sent || t - c.T > ContWait))
                    cont.Remove(key);
            foreach (var (key, l) in shownAt.ToList())
            {
                l.RemoveAll(x => t - x > ShownKeep);
                if (l.Count == 0) shownAt.Remove(key);
            }
        }
        return evs;
    }

    List<Event> Close(Run r, string who)
    {
        // Only runs with a fixed interval go to last, since the late-gap check in Feed needs it.
        if (r.Iv != null) last[who] = r;
        // Ending a continuous run stops the counter, so State reports pending until displays catch
        // up.
        if (r.Step == 0 && cont.TryGetValue((r.Nick, r.Last), out var c) && c.Active)
        {
            c.Active = false;
            c.T = Math.Max(c.T, r.T);
        }
        if (r.On)
        {
            if (r.Step is -1 or 1)
            {
                // ±1 구간은 나중에 이어 붙일 수 있게 끊긴 자리를 보관한다
                var stop = r.Copy();
                stop.On = false;
                stop.Gifts = [];
                stop.Parked = null;
                parked[who] = stop;
            }
            return [Ev("end", r, who)];
        }
        // A revived run that closes before turning on puts its original parked run back, so a
        // later gift can still resume it.
        if (r.Parked != null) parked[who] = r.Parked;
        return [];
    }

    public void Forget(string who)
    {
        lock (gate) parked.Remove(who);
    }

    /// <summary>선물에 든 사람인지.</summary>
    public bool IsMember(string nick, long coin)
    {
        lock (gate) return members.ContainsKey((nick, coin));
    }

    /// <summary>구성원 하나를 뺀다.</summary>
    public bool Take(string nick, long coin)
    {
        lock (gate)
        {
            if (!members.TryGetValue((nick, coin), out var m)) return false;
            // Count holds the number of additions; each Take removes one, and the key is removed
            // at one.
            if (m.Count <= 1) members.Remove((nick, coin));
            else members[(nick, coin)] = (m.Count - 1, m.T);
            return true;
        }
    }

    /// <summary>
    /// Rounds to two decimals with banker's rounding.
    /// </summary>
    static double R2(double x) => Math.Round(x, 2, MidpointRounding.ToEven);

    static Event Ev(string phase, Run r, string who) => new(
        phase, r.Step == 0 ? "continuous" : "bratetec",
        r.Nick, r.First, r.Last, r.Count, r.Total, who,
        r.Iv is { } v ? R2(v) : null,
        r.Gaps.Count > 0 ? R2(r.Gaps.Min()) : null,
        r.Gaps.Count > 0 ? R2(r.Gaps.Max()) : null,
        r.From);

    /// <summary>보낸 간격(또는 그 범위)을 붙인다 — 간격이 없으면 빈 문자열.</summary>
    static string Gaps(Event e) => e.GapLo is not { } lo
        ? ""
        : lo != e.GapHi
            ? $" · 간격 {Util.F(lo, 2)}~{Util.F(e.GapHi!.Value, 2)}초"
            : $" · 간격 {Util.F(lo, 2)}초";

    public static string Describe(Event e)
    {
        // Type is continuous only when Step is 0, so every other run is described as a ±1 run.
        var kind = e.Type == "continuous" ? "연속선물" : "두산선물";
        if (e.Phase == "gap")
            return $"◇ 하트 선물 간격이 달라 이어진 것으로 보지 않음: {e.Nick} 님 — {e.Last}개 다음 {e.Next}개가 {Util.F((double)e.Got!, 2)}초 뒤 (앞 간격 {Util.F((double)e.Gap!, 2)}초)";
        if (e.Type == "continuous")
            return e.Phase == "start"
                ? $"◇ {kind} 감지: {e.Nick} 님 — 하트 {e.First}개씩 이어서 보내는 중 ({e.Count}번째){Gaps(e)}"
                : $"◇ {kind} 끝: {e.Nick} 님 — 하트 {e.First}개 × {e.Count}번, 합계 {e.Total}개{Gaps(e)}";
        if (e.Phase == "start")
            return $"◇ {kind} 감지: {e.Nick} 님 — 하트 {e.First}개부터 1개씩 {(e.Last > e.First ? "늘려" : "줄여")} 보내는 중 (지금 {e.Last}개){Gaps(e)}";
        if (e.Phase == "resume")
            return $"◇ {kind} 이어짐: {e.Nick} 님 — 끊겼던 {e.First}~{e.From - (e.Last > e.First ? 1 : -1)}개에 이어 {e.From}개부터 다시{Gaps(e)}";
        return $"◇ {kind} 끝: {e.Nick} 님 — 하트 {e.First}~{e.Last}개 {e.Count}번, 합계 {e.Total}개{Gaps(e)}";
    }

    public static JsonObject Json(Event e)
    {
        var o = new JsonObject
        {
            ["phase"] = e.Phase, ["type"] = e.Type, ["nick"] = e.Nick,
            ["first"] = e.First, ["last"] = e.Last, ["count"] = e.Count, ["total"] = e.Total,
            ["gap"] = e.Gap,
            ["gap_min"] = e.GapLo, ["gap_max"] = e.GapHi,
            ["from"] = e.From,
        };
        // Next and Got are written only for gap events.
        if (e.Phase == "gap") { o["next"] = e.Next; o["got"] = e.Got; }
        return o;
    }
}
