/*
 * Plays a chosen entrance video in OBS when a fan-club entry notice arrives for the top fan or a
 * top-three fan. All mutable state lives on one background thread. Other threads post jobs through
 * a blocking queue: broadcaster id, fan event, new broadcast or test. Each pass of the worker
 * handles at most one job, refreshes the fan ranking when its timer is due, and starts the oldest
 * queued entrance only while the Busy callback returns false. Play blocks that thread while it
 * polls OBS, and if React turns true it stops the video and puts the entry back at the head of the
 * queue.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>
/// 입장영상.
///
/// 팬더티비 팬클럽 입장 통지(KingFanIn/FanIn)가 오면, 회장 또는 열혈팬 1~3위(설정에서 고름)의 영상 소스를 지금 장면에서
/// OBS ffmpeg/VLC 소스로 재생하고 끝나면 끈다. 재생 중 후원동영상 리액션(poll 0.1초)이 들어오면 멈추고 대기열 앞에 되돌린다.
/// 판정은 전부 주 OBS 연결.
/// </summary>
public sealed class Entrance
{
    // ---- 설정 ----
    public static readonly string[] Targets = ["king", "top3"];   // 회장만 / 열혈팬 1~3위
    private static readonly string[] MediaKinds = ["ffmpeg_source", "vlc_source"];
    private const string FanApi = "https://api.pandalive.co.kr/v1/fan";
    /// <summary>
    /// Seconds between ranking refreshes; the failure message in LoadRanks says ten minutes, which
    /// matches 600.
    /// </summary>
    private const double RankEvery = 600;    // 랭크 갱신 주기
    private const double RankAfterUp = 5;    // 열혈팬 상승·회장 교체 직후 재조회
    private const double MaxLen = 180;    // 재생 안전 상한
    private const int Poll = 500;
    private const int ReactPoll = 100;
    private const double ReactGrace = 3;
    private const double SeenWait = 5;    // 여기서 '재생 중'이 안 잡히면 재생 실패로 친다
    private static readonly object oneLock = new();
    private static Entrance? one;

    /// <summary>
    /// Busy if a reaction is active or undecided, or within a grace window. Example: with
    /// reactAt=100 and reactSeen=100, t=102 is busy from both terms, and t=104 is still busy until
    /// t reaches 105 through SeenWait.
    /// </summary>
    public static bool IsBusy(bool react, bool undecided, double t, double reactAt, double reactSeen) =>
        react || undecided || t - reactAt < ReactGrace || t - reactSeen < SeenWait;

    public static Setting Settings(JsonObject? cfg = null)
    {
        // A missing or non-object "entrance" section becomes an empty object, so every default
        // below applies.
        var e = (cfg ?? ConfigStore.LoadOrEmpty())["entrance"] as JsonObject ?? new JsonObject();
        var v = e["videos"] as JsonObject ?? new JsonObject();
        // Any target not in Targets falls back to "king".
        string target = rc(e["target"]) is { } t && Targets.Contains(t) ? t : "king";
        // On needs a JSON literal true, so the string "true" does not count, plus the feature
        // flag. Videos always holds keys "1" to "3", and blank entries map to null.
        return new Setting(
            e["on"] is JsonValue ov && ov.GetValueKind() == System.Text.Json.JsonValueKind.True
                && AppInfo.FeatureOn("entrance"),
            target,
            new[] { "1", "2", "3" }.ToDictionary(k => k, k => rc(v[k])));
    }

    /// <summary>
    /// String ids come back unchanged and numbers as their JSON text, so an idx of 123 and one of
    /// "123" match when compared.
    /// </summary>
    private static string? IdText(JsonNode? n) => n is not JsonValue v ? null
        : v.TryGetValue<string>(out var s) ? s : v.ToJsonString();

    /// <summary>열혈팬 순위 N명 = (rank, userIdx 또는 null, userNick). 실패하면 null.</summary>
    public static List<(int rank, string? idx, string nick)>? FetchRanks(long bj, int limit = 3)
    {
        try
        {
            var data = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["userIdx"] = bj.ToString(), ["limit"] = limit.ToString(), ["offset"] = "0",
            });
            var req = new HttpRequestMessage(HttpMethod.Post, FanApi) { Content = data };
            using var r = Util.Send(req, 10);
            // A body that does not parse to an object, a result that is not true, or any exception
            // gives null. An empty list means the fetch succeeded but returned no fans.
            if (JsonNode.Parse(r.Content.ReadAsStringAsync().Result) is not JsonObject j || (bool?)j["result"] != true)
                return null;
            var list = new List<(int, string?, string)>();
            foreach (var n in j["list"] as JsonArray ?? new JsonArray())
            {
                if (n is not JsonObject o) continue;
                // Entries without an integer rank are dropped. A missing nick becomes "".
                if (o["rank"] is not JsonValue rv || !rv.TryGetValue<int>(out var rank)) continue;
                list.Add((rank, IdText(o["userIdx"]),
                          o["userNick"] is JsonValue nv && nv.TryGetValue<string>(out var nk) ? nk : ""));
            }
            return list;
        }
        catch (Exception) { return null; }
    }

    /// <summary>주 OBS 연결에서 ffmpeg/VLC 재생 소스 이름. 실패하면 null.</summary>
    public static List<string>? MediaSources()
    {
        try
        {
            // Opens its own connection, which is disposed on return, separate from the engine's
            // lazy one.
            using var c = new ObsConnection(null, 0);
            var names = new List<string>();
            foreach (var kind in MediaKinds)
                foreach (var inp in c.Request("GetInputList",
                             new JsonObject { ["inputKind"] = kind }, "entr").Item3["responseData"]?["inputs"] as JsonArray ?? new JsonArray())
                    if ((string?)inp?["inputName"] is { } nm) names.Add(nm);
            // Names found under both kinds are merged once and sorted ordinally.
            return names.Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
        }
        catch (Exception) { return null; }
    }

    public static string WhoLabel(int rank) => rank == 1 ? "팬클럽 회장" : $"열혈팬 {rank}위";

    // ---- 엔진 ----
    public static Entrance Get(Action<string> log) { lock (oneLock) return one ??= new Entrance(log); }

    /// <summary>
    /// The owner replaces these callbacks. They are volatile so the worker thread reads the newest
    /// delegate.
    /// </summary>
    public volatile Func<bool> Busy = () => false;
    public volatile Func<bool> React = () => false;

    /// <summary>
    /// Other threads reach the engine only through this queue. The fields below are read and
    /// written on the worker thread.
    /// </summary>
    private readonly BlockingCollection<(string kind, object? arg)> jobs = new();
    private readonly LazyObs obs = new("entr");
    /// <summary>
    /// Entries are keyed for duplicates by idx when present, otherwise by nick; played blocks
    /// replays and seen limits the entry log to once per person.
    /// </summary>
    private readonly List<(int rank, string? nick)> waiting = [];     // 순서는 도착순
    private readonly HashSet<string> played = [];
    private readonly HashSet<string> seen = [];
    private readonly Action<string> log;
    private long? bj;
    private List<(int rank, string? idx, string nick)>? ranks;
    /// <summary>
    /// Zero forces a fetch on the first pass after a broadcaster id is known.
    /// </summary>
    private double rankDue;

    private Entrance(Action<string> log)
    {
        this.log = log;
        new Thread(Run) { IsBackground = true, Name = "Entrance" }.Start();
    }

    public void SetBj(long bj) => jobs.Add(("bj", bj));
    public void OnFan(string kind, JsonObject msg) => jobs.Add(("fan", (kind, msg)));
    public void NewBroadcast() => jobs.Add(("new", null));
    public void Test(int rank) => jobs.Add(("test", rank));

    private void Run()
    {
        while (true)
        {
            // On timeout the job is default with a null kind, so no case matches. The rank check
            // and queue check still run, so a waiting entry starts within about a second once Busy
            // clears.
            jobs.TryTake(out var job, 1000);
            try
            {
                switch (job.kind)
                {
                    // Only a changed id discards the old ranks and makes the next check fetch at
                    // once.
                    case "bj": { var v = (long)job.arg!; if (v != bj) { bj = v; ranks = null; rankDue = 0; } break; }
                    case "fan": OnFanJob(((string kind, JsonObject msg))job.arg!); break;
                    case "new": played.Clear(); seen.Clear(); break;
                    // Test entries carry a null nick, which Play labels as a test. They skip the
                    // On, target and played checks.
                    case "test": waiting.Add(((int)job.arg!, null)); break;
                }
                if (bj != null && Util.Now() >= rankDue) LoadRanks();
                // At most one entry per pass, because Play blocks until the video ends, stops or
                // is paused.
                if (waiting.Count > 0 && !Busy())
                {
                    var (rank, nick) = waiting[0];
                    waiting.RemoveAt(0);
                    Play(rank, nick);
                }
            }
            catch (ObsGoneException e) { obs.Drop(); log($"[{Util.Ts(Util.Now())}] ⚠ 입장영상: OBS에 연결할 수 없습니다 ({e.Message})"); }
            catch (Exception e) { log($"[{Util.Ts(Util.Now())}] ⚠ 입장영상 오류: {e.GetType().Name}: {e.Message}"); }
        }
    }

    private void LoadRanks()
    {
        // The due time is set before the fetch, so a failed fetch also waits a full period.
        rankDue = Util.Now() + RankEvery;
        var l = FetchRanks(bj!.Value);
        if (l == null)
        {
            // The warning appears only while no ranking has ever loaded. Later failures keep the
            // old list without a message.
            if (ranks == null) log($"[{Util.Ts(Util.Now())}] ⚠ 입장영상: 팬더티비에서 열혈팬 순위를 받지 못했습니다 — 10분 뒤 다시 받습니다 (회장 입장은 그대로 알아봄)");
            return;
        }
        if (ranks == null) log($"[{Util.Ts(Util.Now())}] [입장영상] 열혈팬 순위를 받았습니다 ({l.Count}명)");
        ranks = l;
    }

    private void OnFanJob((string kind, JsonObject msg) job)
    {
        if (job.kind is "FanUp" or "KingFanUp")                  // 교체 직후엔 옛 순위로 끊는다 — 5초 뒤 새로 받는다
        {
            // Min keeps an earlier due time. A due time of now+400 becomes now+5.
            rankDue = Math.Min(rankDue, Util.Now() + RankAfterUp);
            return;
        }
        if (job.kind is not ("KingFanIn" or "FanIn")) return;
        var s = Settings();
        var nick = job.msg["nick"] is JsonValue nv && nv.TryGetValue<string>(out var nk) ? nk : "";
        var idx = IdText(job.msg["idx"]);
        // KingFanIn is rank 1 without consulting the list. FanIn matches by idx if given, else by
        // nick; no match or no ranks yields null.
        var rank = job.kind == "KingFanIn" ? 1
            : (from r in ranks ?? [] where idx != null ? r.idx == idx : r.nick == nick select (int?)r.rank).FirstOrDefault();
        var who = idx ?? nick;
        // Entries ranked 3 or better are logged even when the feature is off or the target
        // excludes them.
        if (rank is { } rk && rk <= 3 && seen.Add(who))
            log($"[{Util.Ts(Util.Now())}] [입장] {WhoLabel(rk)} {nick} 님 입장");
        // With target king, rank 2 returns here. With top3, rank 3 continues.
        if (!s.On || rank is not { } r0 || r0 > (s.Target == "king" ? 1 : 3)) return;
        // The fan is marked before the video check, so a rank with no video is not retried later
        // in the same broadcast.
        if (!played.Add(who)) return;                            // 이 방송에 한 번뿐
        if (s.Videos[r0.ToString()] == null)
            log($"[{Util.Ts(Util.Now())}] [입장영상] {WhoLabel(r0)} {nick} 님 입장 — {r0}위 영상을 정하지 않아 건너뜁니다");
        else
        {
            if (Busy()) log($"[{Util.Ts(Util.Now())}] [입장영상] {WhoLabel(r0)} {nick} 님 입장 — 연출 규칙 장면이 끝나면 영상을 틉니다");
            waiting.Add((r0, nick));
        }
    }

    private void Play(int rank, string? nick)
    {
        // Settings are read again at play time, so a video changed after queueing takes effect.
        string video = Settings().Videos[rank.ToString()]!;
        double t0 = Util.Now();
        string label = nick != null ? $"{WhoLabel(rank)} {nick} 님 입장" : $"{rank}위 영상 시험";
        if (video == null) { log($"[{Util.Ts(t0)}] [입장영상] {label} — {rank}위 영상을 정하지 않았습니다"); return; }
        // The item is looked up in the current program scene, so the source must be placed in
        // whatever scene is live.
        string scene = (string?)obs.Req("GetCurrentProgramScene")["responseData"]?["currentProgramSceneName"] ?? "";
        var r = obs.Req("GetSceneItemId", new JsonObject { ["sceneName"] = scene, ["sourceName"] = video });
        if (!LazyObs.Ok(r)) { log($"[{Util.Ts(t0)}] ⚠ 입장영상: 지금 장면 '{scene}'에 영상 소스 '{video}'가 없어 틀지 못했습니다 — {label}.\n     해결: 그 영상 소스를 기본 장면의 소스 목록에 넣어 주세요 (평소에는 눈 아이콘을 꺼 둬도 됩니다)."); return; }
        long iid = (long)r["responseData"]!["sceneItemId"]!;
        log($"[{Util.Ts(t0)}] ▶ 입장영상: {label} → '{scene}' 장면의 '{video}' 재생");
        obs.Req("SetSceneItemEnabled", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = iid, ["sceneItemEnabled"] = true });
        // RESTART plays from the beginning, including after a reaction pause.
        obs.Req("TriggerMediaInputAction", new JsonObject { ["inputName"] = video,
            ["mediaAction"] = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_RESTART" });

        bool playing = false;
        double start = Util.Now(), next = Util.Now();
        while (Util.Now() - start < MaxLen)
        {
            // React is checked every 100 ms, while media status is polled only every 500 ms
            // through the gate below.
            Thread.Sleep(ReactPoll);
            if (React())                                         // 후원동영상 리액션이 먼저 — 멈추고 대기열에 되돌린다
            {
                obs.Req("TriggerMediaInputAction", new JsonObject { ["inputName"] = video,
                    ["mediaAction"] = "OBS_WEBSOCKET_MEDIA_INPUT_ACTION_STOP" });
                obs.Req("SetSceneItemEnabled", new JsonObject { ["sceneName"] = scene,
                    ["sceneItemId"] = iid, ["sceneItemEnabled"] = false });
                log($"[{Util.Ts(Util.Now())}] ■ 입장영상 멈춤: 후원 리액션이 먼저입니다 — '{video}'는 리액션이 모두 끝나면 처음부터 다시 틉니다");
                // Putting the entry at index 0 makes it the next to play once Busy clears, ahead
                // of later arrivals.
                waiting.Insert(0, (rank, nick));
                return;
            }
            if (Util.Now() - next < Poll / 1000.0) continue;
            next = Util.Now();
            string st = (string?)obs.Req("GetMediaInputStatus", new JsonObject { ["inputName"] = video })
                ["responseData"]?["mediaState"] ?? "";
            // Once PLAYING has been seen, ENDED, STOPPED or NONE ends the loop. Before that, the
            // loop gives up after SeenWait. Example: status never reaches PLAYING, so it breaks
            // near 5 s and the not-played warning is logged.
            if (st == "OBS_MEDIA_STATE_PLAYING") playing = true;
            else if (playing ? st is "OBS_MEDIA_STATE_ENDED" or "OBS_MEDIA_STATE_STOPPED" or "OBS_MEDIA_STATE_NONE"
                             : Util.Now() - start > SeenWait) break;
        }
        // Runs after a normal end, a failed start or the MaxLen cap, but not after a reaction
        // pause, which already hid the item.
        obs.Req("SetSceneItemEnabled", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = iid, ["sceneItemEnabled"] = false });
        if (playing) log($"[{Util.Ts(Util.Now())}] ■ 입장영상 끝: '{video}' ({Util.F(Util.Now() - start, 1)}초)");
        else log($"[{Util.Ts(Util.Now())}] ⚠ 입장영상: '{video}'가 재생되지 않았습니다 — OBS에서 그 소스의 파일이 있는지 확인해 주세요");
    }

    /// <summary>문자열 설정값 하나. 없거나 비어 있으면 null.</summary>
    internal static string? rc(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && s != "" ? s : null;

    /// <summary>
    /// Videos maps "1" to "3" to a source name or null.
    /// </summary>
    public sealed record Setting(bool On, string Target, Dictionary<string, string?> Videos);
}
