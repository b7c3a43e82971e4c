/*
 * Reads gift messages from a chat widget page opened in the widget browser, and gifts forwarded by
 * the alert widget, and puts both into one blocking queue that a single background thread drains.
 * That thread parses each chat frame and drops repeats by offset. It writes chat and fan records,
 * then passes coin gifts through GiftDedup and GiftRuns before deciding whether onSpon makes a
 * card. About once a second it also ticks GiftRuns and sends out the events that tick returns.
 * Start opens the page, and Dispose completes the queue, which ends the thread once the queue is
 * empty.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>panda TV 채팅 위젯에 붙어 후원알림 위젯과 같은 방식으로 카드를 만듭니다.</summary>
public sealed class ChatReader : IDisposable
{
    // 브라우저에 뜬 팬더티비 채팅 프레임의 `type`. 이 중 SponCoin(helper의 message.name이 HelperAddSpon인 형태로도 옴)만 카드로 만듭니다.
    static readonly string[] ChatTypes = ["helper", "SponCoin", "ItemCoin", "ExcelBroadcast"];
    /// <summary>
    /// If any of these keys on a message holds a non-empty string, true, a non-zero number or any
    /// non-scalar value, the gift counts as a joint-broadcast heart and gets no card.
    /// </summary>
    static readonly string[] ExcelKeys = ["excelType", "ExcelHeartType", "excelBj"];
    /// <summary>
    /// Each of the three seen sets keeps this limit on its own, and the oldest key is evicted past
    /// it, so a repeat of a message more than 2000 keys back is treated as new.
    /// </summary>
    const int SeenMax = 2000; // 중복 제거에 기억하는 메시지 수

    static bool ExcelHeart(JsonObject m) =>
        ExcelKeys.Any(k => m[k] is { } v && (v is JsonValue jv
            ? jv.TryGetValue<string>(out var s) ? s != ""
              : jv.TryGetValue<bool>(out var b) ? b
              : jv.TryGetValue<double>(out var d) ? d != 0
              : true
            : true));

    /// <summary>
    /// Hearts are judged against the chat widget address when one is set, otherwise the alert
    /// widget address.
    /// </summary>
    public static string HeartUrl() => ChatUrl ?? AlertUrl;

    public volatile static string? ChatUrl, AlertUrl; // 채팅 위젯·후원알림 위젯 현재 주소

    /// <summary>
    /// Keys are offset JSON strings. seen holds chat frames and seenAlert holds alert gifts, while
    /// giftSeen is checked inside Gift for both paths, so one offset arriving by chat and by alert
    /// counts once. Each set has a queue that keeps insertion order for eviction.
    /// </summary>
    readonly HashSet<string> seen = new(), seenAlert = new(), giftSeen = new();
    readonly Queue<string> seenOrder = new(), seenAlertOrder = new(), giftSeenOrder = new();
    readonly Action<string, JsonObject> write;
    readonly Action<string, long, string> onSpon;
    readonly Action<string> log;
    readonly bool warn;
    readonly Action<string, JsonObject>? onFan; // 팬 결과(랭커) 확인
    readonly Action<long>? onBj; // 채팅 토큰의 채널 번호
    readonly Action<GiftRuns.Event>? onRun; // 두산선물로 들어온 하트의 기록 이벤트를 기록 위젯으로 보냅니다
    readonly GiftRuns runs = new();
    readonly GiftDedup dedup = new(); // 채팅·알림이 같은 선물을 보낼 때 한 번으로 묶기
    /// <summary>
    /// Items are either (payload, time) chat frames or (gift, url, offset, time) alert gifts, and
    /// Work tells them apart by tuple shape.
    /// </summary>
    readonly BlockingCollection<object> frames = new(); // 쓰기는 채팅 위젯·알림 쪽, 읽기는 Work 스레드
    readonly ErrorLog errors;
    volatile string pageUrl;
    /// <summary>
    /// Stops the fallback warning from repeating until a page change or a successful connection
    /// resets it.
    /// </summary>
    bool warned;
    /// <summary>
    /// Keeps the previous state so OnState can tell a dropped connection from a first attempt that
    /// failed.
    /// </summary>
    volatile bool connected;

    public ChatReader(string pageUrl, Action<string, JsonObject> write, Action<string, long, string> onSpon, Action<string> log,
        bool warn = true, Action<string, JsonObject>? onFan = null, Action<long>? onBj = null, Action<GiftRuns.Event>? onRun = null)
    {
        this.pageUrl = pageUrl; this.write = write; this.onSpon = onSpon; this.log = log; this.warn = warn; this.onFan = onFan; this.onBj = onBj; errors = new(log); this.onRun = onRun;
        // The worker starts before Start opens the page, so anything queued is handled, and as a
        // background thread it does not keep the process alive.
        new Thread(Work) { IsBackground = true, Name = "ChatReader" }.Start();
    }

    public ChatReader Start()
    {
        Open();
        return this;
    }

    public void Dispose()
    {
        // Work keeps taking items until the queue is empty, and later Enqueue or AddGift calls
        // land in their InvalidOperationException catch and are dropped.
        frames.CompleteAdding();
        WidgetBrowser.Get()?.Close("chat");
    }

    public GiftRuns Runs => runs;

    void Enqueue(string payload)
    {
        // Each frame is stamped with its arrival time, so dedup and run timing use the moment it
        // came in rather than the moment Work took it.
        try { frames.Add((payload, Util.Now())); }
        catch (InvalidOperationException) { }
    }

    void Work()
    {
        var last = Util.Now();
        while (!frames.IsCompleted)
        {
            // The one-second timeout keeps the loop turning when nothing arrives, so the tick
            // below still runs.
            if (frames.TryTake(out var item, 1000))
            {
                try
                {
                    if (item is ValueTuple<JsonObject, string, JsonNode?, double> gift)
                    {
                        // Alert gifts first pass their own offset set, and Gift then checks
                        // giftSeen as well.
                        if (First(seenAlert, seenAlertOrder, gift.Item3)) Gift(gift.Item1, "alert", gift.Item2, gift.Item4, gift.Item3);
                    }
                    else if (item is ValueTuple<string, double> frame) OnFrame(frame.Item1, frame.Item2);
                }
                catch (Exception e) { errors.Report("채팅 위젯 메시지 처리", e); }
            }
            var now = Util.Now();
            // Runs about once per second, and the events from Tick go out through RunsOut just
            // like those from Feed.
            if (now - last >= 1)
            {
                last = now;
                try { RunsOut(runs.Tick(now)); }
                catch (Exception e) { errors.Report("두산선물 정리", e); }
            }
        }
    }

    // 후원알림 위젯이 받은 선물을 채팅과 같은 스레드에서 처리합니다.
    public void AddGift(JsonObject d, string url, JsonNode? offset)
    {
        // The offset is cloned so the worker thread reads its own detached copy rather than a node
        // in the caller's tree.
        try { frames.Add((d, url, offset?.DeepClone(), Util.Now())); }
        catch (InvalidOperationException) { }
    }

    /// <summary>채팅·알림이 같은 선물을 시간차로 보낼 때 한 번으로 묶기의 일치 판단 (GiftDedup.New) → 이벤트 기록.
    /// 하트는 엑셀방송(합방)이면 카드를 만들지 않습니다.</summary>
    void Gift(JsonObject m, string source, string url, double now, JsonNode? offset)
    {
        // Messages without a non-empty string nick are ignored.
        if (m["nick"] is not JsonValue nv || !nv.TryGetValue<string>(out var nick) || nick == "") return;
        // Coin may come as a number or as a string with separators, so "1,500" gives 1500, and any
        // other form drops the gift.
        long coin;
        // 엑셀방송(합방) 하트는 개수만 기록하고 카드는 만들지 않습니다 (아래).
        if (m["coin"] is JsonValue cv && cv.TryGetValue<long>(out var c)) coin = c;
        else if (m["coin"] is JsonValue sc && sc.TryGetValue<string>(out var cs) && long.TryParse(cs.Replace(",", ""), out var cn)) coin = cn;
        else return;
        // A string id is used as it is, a non-string value is kept as its JSON text, and a missing
        // id gives an empty string.
        var id = m["id"] is JsonValue iv ? iv.TryGetValue<string>(out var s) ? s : iv.ToJsonString() : "";
        // Empty, "0" or "false" ids fall back to the nick, so dedup and runs group those gifts by
        // sender.
        if (id == "" || id == "0" || id == "false") id = nick;
        // The offset is recorded in giftSeen here, even when dedup then rejects the gift.
        var firstOffset = offset is null || First(giftSeen, giftSeenOrder, offset);
        // dedup.New is evaluated first, so it sees every gift, including ones whose offset was
        // already seen.
        if (!dedup.New(source, id, coin, now) || !firstOffset) return;
        // Feed returns run events plus a flag for a gift in the middle of a run, and with the
        // feature on such a gift is logged instead of carded.
        var (events, mid) = runs.Feed(now, id, nick, coin);
        if (mid && AppInfo.FeatureOn("bratetec"))
            log($"[{Util.Ts(Util.Now())}] 시그벽꾸: 두산선물의 중간 개수({coin}개)라 카드를 만들지 않습니다");
        else if (ExcelHeart(m))
            log($"[{Util.Ts(Util.Now())}] 시그벽꾸: 엑셀방송(합방) 하트({coin}개)라 카드를 만들지 않습니다");
        else if (!string.IsNullOrEmpty(url)) onSpon(nick, coin, url);
        // Run events go out whether or not a card was made.
        RunsOut(events); // 선물 기록 만들기
    }

    /// <summary>GiftRuns가 내준 기록 이벤트를 기록하고 기록 위젯으로 보냅니다</summary>
    void RunsOut(List<GiftRuns.Event> events)
    {
        // Each event is written as a gift_run record, then logged, then passed to onRun.
        foreach (var e in events)
        {
            write("gift_run", GiftRuns.Json(e));
            log($"[{Util.Ts(Util.Now())}] {GiftRuns.Describe(e)}");
            onRun?.Invoke(e);
        }
    }

    // 채팅 토큰에서 BJ 채널 번호를 읽습니다. 웹뷰 안에서 받아 둔 뒤 결과를 기다립니다.
    const string BjJs = "(() => { window.__norvivoBj = null; const key = location.pathname.split('/').filter(Boolean).pop(); fetch('https://api.pandahp.kr/new-token/chat?key=' + encodeURIComponent(key) + '&type=NEW').then(r => r.json()).then(j => { const p = JSON.parse(atob(j.chatToken.split('.')[1].replace(/-/g, '+').replace(/_/g, '/'))); window.__norvivoBj = String((p.info && p.info.channel) || ''); }).catch(() => { window.__norvivoBj = ''; }); return 'ok'; })()";
    /// <summary>
    /// Gives an empty string while the fetch is pending and a "v"-prefixed value once it finishes,
    /// so an empty channel reads as "v" and still ends the wait.
    /// </summary>
    const string BjRead = "window.__norvivoBj === null || window.__norvivoBj === undefined ? '' : 'v' + window.__norvivoBj";
    const double BjWait = 10;

    void ReadBj()
    {
        // Gives up when there is no browser or the script cannot be evaluated.
        if (WidgetBrowser.Get() is not { } wb || wb.Eval("chat", BjJs, 3) is null) return;
        var deadline = Util.Now() + BjWait;
        while (Util.Now() < deadline)
        {
            // Polls every 300 ms for up to BjWait seconds.
            if (wb.Eval("chat", BjRead, 3) is { Length: > 0 } r)
            {
                // Only an all-digit channel after the prefix reaches onBj, while "v" alone or a
                // non-numeric value ends polling with no callback.
                if (long.TryParse(r[1..], out var bj) && r[1..].All(char.IsAsciiDigit)) onBj?.Invoke(bj);
                return;
            }
            Thread.Sleep(300);
        }
    }

    void Open()
    {
        ChatUrl = string.IsNullOrEmpty(pageUrl) ? null : pageUrl;   // 비면 HeartUrl 이 후원알림 위젯 주소로
        var wb = WidgetBrowser.Get();
        // With no chat page the reader works from alert gifts only, warns once and closes any chat
        // page still open.
        if (string.IsNullOrEmpty(pageUrl))
        {
            if (warn && !warned) { warned = true; log("[채팅 위젯 연결] OBS에 팬더티비 채팅 위젯이 없어 후원알림 위젯이 받은 하트 선물로 시그벽꾸·연속 후원을 판단합니다"); }
            wb?.Close("chat");
        }
        else if (wb is null) { OnState(false); }
        else wb.Open("chat", pageUrl, false, Enqueue, null, OnState, false);
    }
    /// <summary>
    /// A URL that SamePage treats as the current page changes nothing, and any other URL re-arms
    /// the warning and reopens the page.
    /// </summary>
    public void SetPageUrl(string url) { if (WidgetReader.SamePage(url, pageUrl)) return; pageUrl = url; warned = false; Open(); }

    void OnState(bool on)
    {
        var was = connected; connected = on;
        switch (on)
        {
            case true:
                warned = false;
                log("[채팅 위젯 연결] ✔ 채팅 위젯에 연결됨 — 하트 선물을 후원알림 위젯과 같이 받습니다");
                // The channel lookup sleeps while polling, so it runs off the calling thread.
                if (onBj is not null) Task.Run(ReadBj);
                break;
            case false when was:
                log("[채팅 위젯 연결] ⚠ 채팅 위젯 연결이 끊겼습니다 — 다시 연결할 때까지 후원알림 위젯이 받은 하트 선물로만 판단합니다");
                break;
            // A failure with no earlier connection is reported once, until a connection or page
            // change resets warned.
            case false when warn && !warned:
                warned = true;
                log("[채팅 위젯 연결] ⚠ 채팅 위젯에 연결할 수 없습니다 → 후원알림 위젯이 받은 하트 선물로만 판단합니다.\n     해결: 인터넷 연결과 OBS 채팅 위젯 소스의 주소를 확인해 주세요.");
                break;
        }
    }

    // 같은 메시지가 다시 들어와도 한 번만 다룹니다.
    static bool First(HashSet<string> seenSet, Queue<string> order, JsonNode? offset)
    {
        if (offset is null) return true; // 식별자 없는 메시지는 중복 판단을 건너뜁니다
        var k = offset.ToJsonString();
        // A key already in the set marks a repeat.
        if (!seenSet.Add(k)) return false;
        order.Enqueue(k);
        // For example, the 2001st new key evicts the first one, which keeps the set and the queue
        // at 2000.
        if (order.Count > SeenMax) seenSet.Remove(order.Dequeue());
        return true;
    }

    void OnFrame(string payload, double t)
    {
        // A payload may hold several newline-separated JSON lines, each parsed on its own, with
        // bad lines skipped.
        foreach (var line in payload.Split('\n'))
        {
            string? fan;
            JsonObject? data, d;
            try
            {
                data = JsonNode.Parse(line)?["result"]?["data"] as JsonObject;
                d = data?["data"] as JsonObject;
                fan = d?["type"] is JsonValue t2 && t2.TryGetValue<string>(out var ty) ? ty : null;
            }
            catch (System.Text.Json.JsonException) { continue; }
            catch (InvalidOperationException) { continue; }
            // 오늘의팬·주간팬 (WidgetReader.FanTypes)
            if (fan is not null && WidgetReader.FanTypes.Contains(fan))
            {
                var msg = d!["message"]?.DeepClone();
                // A message sent as JSON text replaces the string when it parses, and otherwise
                // the string is kept.
                if (msg is JsonValue s && s.TryGetValue<string>(out var js))
                    try { msg = JsonNode.Parse(js); } catch (System.Text.Json.JsonException) { }
                write("fan", new JsonObject { ["type"] = fan, ["message"] = WidgetReader.StripIds(msg), ["offset"] = data!["offset"]?.DeepClone() });
                // onFan gets only messages that are JSON objects after that unwrapping.
                if (onFan is not null && msg is JsonObject fj) onFan(fan, fj);
                continue;
            }
            if (fan is null || !ChatTypes.Contains(fan)) continue;
            var offset = data!["offset"];
            // Fan messages skip offset dedup, while chat types are checked against seen.
            if (!First(seen, seenOrder, offset)) continue;                    // 이미 받은 메시지를 다시 다루지 않음
            var m = d!["message"]?.DeepClone();
            if (m is JsonValue mv && mv.TryGetValue<string>(out var js2))
                try { m = JsonNode.Parse(js2); } catch (System.Text.Json.JsonException) { }
            write("chat", new JsonObject { ["type"] = fan, ["message"] = WidgetReader.StripIds(m), ["offset"] = offset?.DeepClone() });
            // A SponCoin message is the gift itself, while a helper message counts only when its
            // name is HelperAddSpon, and its inner message then holds the gift.
            JsonNode? obj = fan == "SponCoin" ? m : fan == "helper" && m is JsonObject hj && hj["name"] is JsonValue hn && hn.TryGetValue<string>(out var hs) && hs == "HelperAddSpon" ? hj["message"] : null;
            // An inner message given as a string that fails to parse is dropped.
            if (obj is JsonValue ov && ov.TryGetValue<string>(out var os))
                try { obj = JsonNode.Parse(os); } catch (System.Text.Json.JsonException) { obj = null; }
            // Chat gifts carry the current page URL, and Gift passes it to onSpon only when it is
            // non-empty.
            if (obj is JsonObject jo) Gift(jo, "chat", pageUrl, t, offset);
        }
    }
}
