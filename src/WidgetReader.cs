/*
 * Keeps a background browser tab open on the donation-alert widget page and turns each pushed
 * frame into a fan, donation or other message, appending each event as one JSON line to a record
 * file. Donations that will show an alert are queued by arrival time and kept as recent gifts.
 * Shown and Waiting drain that queue, and ReadForOcr passes the recent gifts to CheckRead to
 * correct widget text whose heart count disagrees with the data. A background thread writes
 * periodic health lines and re-reads per-tier alert-sound lengths by starting a page script and
 * polling a window global for its result. SaveSounds uses the same start-then-poll pattern, and
 * Start must run before any of this happens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace NORVIVO;

/// <summary>
/// 후원알림 위젯 페이지를 백그라운드 브라우저로 열어 두고, 위젯이 받은 후원 데이터와
/// 화면에 뜬 알림 글자를 읽어 기록 파일에 남깁니다. 위젯 글자의 하트 수가 최근 후원
/// 데이터와 어긋나면 OBS 화면(OCR)과 견주어 후원 데이터로 고칩니다.
/// </summary>
public sealed class WidgetReader : IDisposable
{
    /// <summary>React 내부 상태에서 하트 묶음표를 한 번만 조회합니다.</summary>
    public const string TiersJs =
        "(() => { let st; for (const e of document.querySelectorAll('*')) { " +
        "const k = Object.keys(e).find(k => k.startsWith('__reactFiber')); " +
        "if (k) { st = e[k]; break; } } if (!st) return null; let r = st; while (r.return) r = r.return; let best = null; " +
        "const stack = [r]; let n = 0; while (stack.length && n < 20000) { const f = stack.pop(); n++; const qs = []; " +
        "const p = f.memoizedProps; if (p && p.client && typeof p.client.getQueryCache === 'function') qs.push(...p.client.getQueryCache().getAll()); " +
        "let s = f.memoizedState, i = 0; while (s && i < 30) { const v = s.memoizedState; " +
        "if (v && v.queryCache && Array.isArray(v.queryCache.queries)) qs.push(...v.queryCache.queries); s = s.next; i++; } " +
        "for (const q of qs) { const d = q.state && q.state.data; if (d && Array.isArray(d.alertDonation) && (!best || q.state.dataUpdatedAt > best.t)) " +
        "best = {t: q.state.dataUpdatedAt, d: d.alertDonation}; } if (f.sibling) stack.push(f.sibling); if (f.child) stack.push(f.child); } " +
        "return best && JSON.stringify(best.d.map(x => ({min: x.donationCountStart, max: x.donationCountEnd, " +
        "type: x.notificationType || '', file: (x.notificationFile && x.notificationFile.name) || '', method: x.donationMethod || '', " +
        "open: x.isOpen !== false, image: (x.donationImageFile && x.donationImageFile.url) || ''}))); })()";

    /// <summary>위젯의 알림음 구간별 길이(초)를 채웁니다 · 읽으려면 SoundLenRead</summary>
    public const string SoundLenJs =
        "(() => { let st; for (const e of document.querySelectorAll('*')) { " +
        "const k = Object.keys(e).find(k => k.startsWith('__reactFiber')); " +
        "if (k) { st = e[k]; break; } } if (!st) return 'none'; let r = st; while (r.return) r = r.return; let best = null; " +
        "const stack = [r]; let n = 0; while (stack.length && n < 20000) { const f = stack.pop(); n++; const qs = []; " +
        "const p = f.memoizedProps; if (p && p.client && typeof p.client.getQueryCache === 'function') qs.push(...p.client.getQueryCache().getAll()); " +
        "let s = f.memoizedState, i = 0; while (s && i < 30) { const v = s.memoizedState; " +
        "if (v && v.queryCache && Array.isArray(v.queryCache.queries)) qs.push(...v.queryCache.queries); s = s.next; i++; } " +
        "for (const q of qs) { const d = q.state && q.state.data; if (d && Array.isArray(d.alertDonation) && (!best || q.state.dataUpdatedAt > best.t)) " +
        "best = {t: q.state.dataUpdatedAt, d: d}; } if (f.sibling) stack.push(f.sibling); if (f.child) stack.push(f.child); } " +
        "if (!best) return 'none'; const d = best.d; const sp = (d.alertSound && d.alertSound.playbackSpeed) || 1; window.__norvivoLen = null; const tiers = d.alertDonation.filter(x => x.notificationType === 'sound' && x.notificationFile && x.notificationFile.url); const key = location.pathname.split('/').filter(Boolean).pop(); fetch('https://api.pandahp.kr/permission/contents/secret?key=' + encodeURIComponent(key), {credentials: 'include'}).catch(() => null).then(() => { const out = []; let left = tiers.length; if (!left) { window.__norvivoLen = '[]'; return; } for (const x of tiers) { const a = new Audio(); let done = false; const fin = sec => { if (done) return; done = true; out.push({min: x.donationCountStart, max: x.donationCountEnd, seconds: sec}); if (--left === 0) window.__norvivoLen = JSON.stringify(out); }; a.preload = 'metadata'; a.onloadedmetadata = () => fin(isFinite(a.duration) ? Math.round(a.duration / sp * 1000) / 1000 : null); a.onerror = () => fin(null); a.src = x.notificationFile.url; } }); return 'ok'; })()";

    // ── 알림음 파일 저장: 후원 데이터에서 고른 구간의 파일을 받아 base64로 넘겨 줌 ──
    public const string SoundSaveJs =
        "(() => { let st; for (const e of document.querySelectorAll('*')) { " +
        "const k = Object.keys(e).find(k => k.startsWith('__reactFiber')); " +
        "if (k) { st = e[k]; break; } } if (!st) return 'none'; let r = st; while (r.return) r = r.return; let best = null; " +
        "const stack = [r]; let n = 0; while (stack.length && n < 20000) { const f = stack.pop(); n++; const qs = []; " +
        "const p = f.memoizedProps; if (p && p.client && typeof p.client.getQueryCache === 'function') qs.push(...p.client.getQueryCache().getAll()); " +
        "let s = f.memoizedState, i = 0; while (s && i < 30) { const v = s.memoizedState; " +
        "if (v && v.queryCache && Array.isArray(v.queryCache.queries)) qs.push(...v.queryCache.queries); s = s.next; i++; } " +
        "for (const q of qs) { const d = q.state && q.state.data; if (d && Array.isArray(d.alertDonation) && (!best || q.state.dataUpdatedAt > best.t)) " +
        "best = {t: q.state.dataUpdatedAt, d: d}; } if (f.sibling) stack.push(f.sibling); if (f.child) stack.push(f.child); } " +
        "if (!best) return 'none'; const pick = __PICK__; const tiers = best.d.alertDonation.filter(x => x.notificationType === 'sound' && x.notificationFile && x.notificationFile.url && pick.some(p => p[0] === x.donationCountStart && p[1] === x.donationCountEnd)); const key = location.pathname.split('/').filter(Boolean).pop(); window.__norvivoSnd = null; " +
        "fetch('https://api.pandahp.kr/permission/contents/secret?key=' + encodeURIComponent(key), {credentials: 'include'}).catch(() => null).then(async () => { const out = []; for (const x of tiers) { let data = null; try { const res = await fetch(x.notificationFile.url, {credentials: 'include'}); if (res.ok) { const b = await res.blob(); data = await new Promise(ok => { const fr = new FileReader(); fr.onload = () => ok(String(fr.result).split(',')[1] || null); fr.onerror = () => ok(null); fr.readAsDataURL(b); }); } } catch (e) { } out.push({min: x.donationCountStart, max: x.donationCountEnd, name: x.notificationFile.name || '', file: x.notificationFile.url.split('?')[0].split('/').pop(), data: data}); } window.__norvivoSnd = out; }); return 'ok'; })()";

    /// <summary>
    /// Empty until SoundSaveJs finishes its downloads and sets the page global, so the polling loop
    /// in SaveSounds treats an empty answer as "not ready yet".
    /// </summary>
    private const string SoundSaveCount = "window.__norvivoSnd ? String(window.__norvivoSnd.length) : ''";
    /// <summary>
    /// The {i} placeholder is replaced with an item index, so each downloaded file comes back in
    /// its own Eval call rather than all together.
    /// </summary>
    private const string SoundSaveItem = "JSON.stringify(window.__norvivoSnd[{i}])";
    /// <summary>
    /// Releases the base64 data held in the page once SaveSounds has read every item.
    /// </summary>
    private const string SoundSaveDone = "window.__norvivoSnd = null; 'ok'";

    /// <summary>
    /// The total wait for the download count is this base plus SoundSaveEach per picked tier; for
    /// example, three tiers give 10 + 5 × 3 = 25 seconds.
    /// </summary>
    private const double SoundSaveWait = 10.0;
    private const double SoundSaveEach = 5.0;
    /// <summary>
    /// How long ReadSoundLens keeps polling SoundLenRead after the length script has started.
    /// </summary>
    private const double SoundLenWait = 20.0;

    /// <summary>
    /// Empty until the page script stores its result, and "[]" when the widget has no sound tiers,
    /// so ParseSoundLens can tell "not ready" from "none".
    /// </summary>
    private const string SoundLenRead = "window.__norvivoLen || ''";

    // 상태 기록과 알림음 길이를 다시 읽는 주기(초)
    private const double HealthEvery = 600.0;
    /// <summary>
    /// While no lengths have been read yet, LensLoop retries every 30 seconds instead of waiting
    /// this long.
    /// </summary>
    private const double SoundLenEvery = 600.0;
    /// <summary>
    /// After a HelperNewOpt message, the lengths are re-read this many seconds later through
    /// lensDue.
    /// </summary>
    private const double SoundLenAfterOpt = 5.0;

    /// <summary>
    /// Replaced by SetPageUrl while other threads read it through PageUrl.
    /// </summary>
    private volatile string pageUrl;
    private readonly Action<string> log;
    private readonly ErrorLog errors;
    /// <summary>
    /// Owned by this reader and closed in Dispose, and it is only touched under recLock.
    /// </summary>
    private readonly StreamWriter rec;
    /// <summary>
    /// Set after the first failed write, after which Write drops every later line while widget
    /// reading carries on.
    /// </summary>
    private bool recOff;
    /// <summary>
    /// Limits the "cannot connect" warning to one per stretch of failures, and is reset by a
    /// successful connection.
    /// </summary>
    private bool warned;
    /// <summary>
    /// Set only by OnState, and it gates TextLines, ReadTiers, SaveSounds and the length reads in
    /// LensLoop.
    /// </summary>
    private volatile bool connected;
    private const double TiersTimeout = 3.0;

    /// <summary>(최소, 최대, 초) 묶음입니다 · 아직 못 읽었으면 null입니다.</summary>
    private volatile List<SoundLen> lens;
    /// <summary>
    /// Time of the last length read attempt, whether or not it succeeded, and used for both the
    /// 30-second retry and the periodic refresh.
    /// </summary>
    private double lensAt;
    /// <summary>
    /// Zero means no re-read is pending; OnFrame sets it and LensLoop clears it when it acts.
    /// </summary>
    private double lensDue;
    /// <summary>
    /// Never reset, so the failure warning appears at most once per reader.
    /// </summary>
    private bool lensWarned;
    private readonly Thread lensThread;
    /// <summary>
    /// frameCount and donationCount are only reported in health lines, and lastDonation stays 0
    /// until the first donation arrives.
    /// </summary>
    private int frameCount;
    private int donationCount;
    private double lastDonation;

    /// <summary>
    /// Queued alerts and recent gifts older than this many seconds are dropped.
    /// </summary>
    private const double QueueMax = 180.0;
    /// <summary>
    /// ReadNearFrom and ReadNearTo bound the "just arrived" rule in CheckRead: a gift counts if it
    /// arrived from 1 second before to 0.5 seconds after the alert started.
    /// </summary>
    private const double ReadNearFrom = -1.0;
    private const double ReadNearTo = 0.5;
    /// <summary>
    /// ReadForOcr discards recent gifts that arrived more than this many seconds before the alert
    /// start.
    /// </summary>
    private const double ReadStale = 5.0;

    /// <summary>알림이 뜰 후원을 받을 때마다 하트 수(쉼표 없이)를 넘깁니다.</summary>
    public Action<string> OnDonation;

    /// <summary>후원 한 건을 받은 순간 그 후원 데이터와 offset 값을 넘깁니다. null이면 건너뜁니다.</summary>
    public Action<JsonObject, JsonNode> OnGift;

    /// <summary>후원알림 위젯 페이지에 연결되어 있는지입니다.</summary>
    public bool Connected => connected;

    /// <summary>지금 읽고 있는 위젯 주소입니다.</summary>
    public string PageUrl => pageUrl;
    /// <summary>
    /// Serializes record writes with Dispose, so no line is written while the file is being closed.
    /// </summary>
    private readonly object recLock = new();
    /// <summary>
    /// Cancelled in Dispose, which ends LensLoop and cuts short every polling wait.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// The latest page text, pushed by the browser callback registered in Open.
    /// </summary>
    private volatile string text = "";
    /// <summary>
    /// Arrival times of alerting donations, oldest first, and the same lock also guards recent.
    /// </summary>
    private readonly List<double> queued = new();
    /// <summary>
    /// Gifts that carry both a nick and a coin, kept for CheckRead; ReadForOcr removes one once it
    /// has been used.
    /// </summary>
    private readonly List<RecentGift> recent = new();
    /// <summary>
    /// Starts at construction, so the first health line is written HealthEvery seconds later.
    /// </summary>
    private double healthAt = Util.Now();

    /// <summary>마지막 알림 글자를 어디서 읽었는지입니다.</summary>
    public string ReadBy = "OCR";

    /// <summary>
    /// Opens the record file, replacing any existing one, as UTF-8 without a BOM and with
    /// AutoFlush, so each line reaches the disk as it is written. The length thread is created here
    /// but only started by Start.
    /// </summary>
    public WidgetReader(string pageUrl, string recordPath, Action<string> log)
    {
        this.pageUrl = pageUrl;
        this.log = log;
        errors = new ErrorLog(log);
        rec = new StreamWriter(recordPath, false, new UTF8Encoding(false)) { AutoFlush = true };
        lensThread = new Thread(LensLoop) { IsBackground = true, Name = "WidgetReader.SoundLen" };
    }

    public WidgetReader Start()
    {
        // The page is opened before the length thread starts, because that thread only reads while
        // connected.
        Open();
        lensThread.Start();
        return this;
    }

    public void Dispose()
    {
        // Cancelling first wakes LensLoop out of its one-second wait, so the Join below can
        // finish.
        stop.Cancel();
        WidgetBrowser.Get()?.Close("alert");
        // The Join is bounded, so Dispose goes on even if a length read is still waiting on the
        // browser.
        lensThread.Join(2000);
        lock (recLock)
        {
            try { rec.Dispose(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                log("[" + Util.Ts(Util.Now()) + "] ⚠ 위젯 기록 파일을 닫지 못함 (끝부분이 빠질 수 있음): " + e.Message);
            }
        }
    }

    /// <summary>
    /// Ignores trailing slashes and treats null as an empty string; for example, "x/" and "x" count
    /// as the same page.
    /// </summary>
    internal static bool SamePage(string a, string b) => (a ?? "").TrimEnd('/') == (b ?? "").TrimEnd('/');

    private void Open()
    {
        var browser = WidgetBrowser.Get();
        // Without a browser, the reader reports itself disconnected, which writes a status line
        // and warns once.
        if (browser == null)
        {
            OnState(false);
            return;
        }
        // Incoming frames go to Frame, page text goes into text, and connection changes go to
        // OnState.
        browser.Open("alert", pageUrl, true, Frame, t => text = t, OnState, true);
    }

    public void SetPageUrl(string url)
    {
        // Leaves the open page alone when only a trailing slash differs.
        if (SamePage(url, pageUrl)) return;
        pageUrl = url;
        Open();
    }

    /// <summary>위젯 글자에서 "닉님 하트 N개" 줄만 골라냅니다.</summary>
    public static List<string> AlertLines(string innerText) =>
        (innerText ?? "").Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => AlertLine.IsMatch(l))
            .Select(l => l.Trim())
            .ToList();

    /// <summary>기록 파일에 한 줄을 남깁니다 · 쓰지 못하면 기록만 끕니다.</summary>
    public void Write(string kind, JsonObject data)
    {
        // The t, time and kind fields come first, and a data key with the same name overwrites
        // them. Each value is deep-cloned because a JsonNode can only belong to one parent.
        double now = Util.Now();
        var entry = new JsonObject { ["t"] = now, ["time"] = Util.Ts(now), ["kind"] = kind };
        foreach (var (key, value) in data)
            entry[key] = value?.DeepClone();
        lock (recLock)
        {
            // Checked inside the lock, so lines cannot slip through after the write failure that
            // set recOff.
            if (recOff) return;
            // The Raw encoder keeps Korean text and emoji unescaped in the record.
            try { rec.WriteLine(entry.ToJsonString(Raw)); }
            catch (ObjectDisposedException) { }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors switch recording off, and a write after Dispose is
                // ignored silently.
                recOff = true;
                log("[" + Util.Ts(now) + "] ⚠ 위젯 기록 파일을 쓰지 못해 기록을 끔 (위젯 읽기는 계속): " + e.Message);
            }
        }
    }

    private void OnState(bool on)
    {
        // The previous state tells a dropped connection apart from one that never came up.
        bool was = connected;
        connected = on;
        Write("status", new JsonObject { ["msg"] = on ? "연결됨" : "끊김" });
        if (on)
        {
            // Re-arms the one-time warning so a later connection failure is reported again.
            warned = false;
            log("[위젯 연결] ✔ 후원알림 위젯에 연결됨 — 닉네임을 위젯 글자 그대로 읽습니다 (이모티콘 포함)");
            return;
        }
        // A connection that drops is logged every time it happens.
        if (was)
        {
            log("[위젯 연결] ⚠ 후원알림 위젯 연결이 끊겼습니다 — 다시 연결할 때까지 OCR로 읽습니다");
            return;
        }
        // A connection that never came up is warned about only once until the next success.
        if (!warned)
        {
            warned = true;
            log("[위젯 연결] ⚠ 후원알림 위젯에 연결할 수 없습니다 → 닉네임을 OCR로 읽습니다 (이모티콘·영어 닉네임이 틀릴 수 있음).\n     해결: 인터넷 연결과 OBS 후원알림 소스의 위젯 주소를 확인해 주세요.");
        }
    }

    /// <summary>위젯 데이터로 받은 최근 후원 (받은 시각, 닉네임, 하트 수)입니다.</summary>
    public sealed record RecentGift(double T, string Nick, string Coin);
    /// <summary>
    /// Matches forms such as "님 하트 1,000 개", with optional spaces and commas in the count.
    /// </summary>
    private static readonly Regex AlertLine = new(@"님\s*하트\s*[\d,]+\s*개");
    private static readonly JsonSerializerOptions Raw = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Data of these types is recorded as a "fan" line and is never treated as a donation.
    /// </summary>
    internal static readonly string[] FanTypes = { "KingFanIn", "FanIn", "KingFanUp", "FanUp", "MemberJoin" };

    /// <summary>기록에 남기지 않는 식별자 키입니다.</summary>
    internal static readonly string[] IdKeys = { "id", "idx", "ip", "userId", "userIdx" };

    /// <summary>문자열 안에 든 JSON이면 풀어서 돌려주고, 아니면 그대로 돌려줍니다.</summary>
    internal static JsonNode JsonText(JsonNode n)
    {
        // Only string values beginning with '{' or '[' are parsed; anything else, including
        // invalid JSON, comes back unchanged.
        if (n is JsonValue v && v.TryGetValue(out string s) && s.Length > 0 && (s[0] == '{' || s[0] == '['))
            try { return JsonNode.Parse(s); } catch (JsonException) { }
        return n;
    }

    /// <summary>
    /// 알림음 구간을 알면 가장 작은 구간보다 적은 하트는 알림이 뜨지 않는 것으로 봅니다.
    /// 구간이나 하트 수를 모르면 true입니다.
    /// </summary>
    private bool Alerting(JsonNode coin)
    {
        // Works on a local copy because the length thread can replace lens at any moment.
        var l = lens;
        if (l == null || l.Count == 0) return true;
        // With tiers starting at 100 and 500, a coin of "50" returns false and is not queued,
        // while "1,000" becomes "1000" and returns true. Non-numeric or missing counts return
        // true.
        string c = Show(coin).Replace(",", "");
        if (c == "" || !c.All(ch => ch >= '0' && ch <= '9') || !long.TryParse(c, out long cN)) return true;
        return cN >= l.Min(x => x.Min);
    }

    /// <summary>알림 하나가 화면에 뜬 뒤 큐에서 뺍니다.</summary>
    public void Shown()
    {
        // Removes the oldest entry; with an empty queue it does nothing.
        lock (queued) if (queued.Count > 0) queued.RemoveAt(0);
    }

    /// <summary>아직 화면에 뜨지 않은 후원이 있는지입니다 · 오래된 것은 버립니다.</summary>
    public bool Waiting()
    {
        double now = Util.Now();
        // Expired entries are purged before the count is checked, so a donation whose alert never
        // showed stops counting after QueueMax.
        lock (queued) { queued.RemoveAll(x => now - x > QueueMax); return queued.Count > 0; }
    }

    /// <summary>식별자 키를 뺀 사본을 만듭니다.</summary>
    internal static JsonNode StripIds(JsonNode n) => n switch
    {
        JsonObject o => new JsonObject(o.Where(kv => !IdKeys.Contains(kv.Key))
                                        .Select(kv => KeyValuePair.Create(kv.Key, StripIds(kv.Value)))),
        JsonArray a => new JsonArray(a.Select(StripIds).ToArray()),
        _ => n?.DeepClone(),
    };

    /// <summary>
    /// Catches every exception, so one bad frame is reported and never escapes into the browser
    /// callback.
    /// </summary>
    private void Frame(string payload)
    {
        try { OnFrame(payload); }
        catch (Exception e) { errors.Report("후원알림 위젯 메시지 처리", e); }
    }

    private void OnFrame(string payload)
    {
        // A payload can hold several JSON lines, and each line is handled on its own.
        foreach (string line in payload.Split('\n'))
        {
            JsonObject result, msg;
            JsonNode data, message;
            try
            {
                // The expected shape is result.data.data plus result.data.offset. The message is
                // cloned and, if it holds JSON inside a string, unpacked. Lines that fail to parse
                // or have the wrong node kind are skipped.
                result = JsonNode.Parse(line)?["result"] as JsonObject;
                data = result?["data"]?["data"];
                message = JsonText(data?["message"]?.DeepClone());
                msg = message as JsonObject;
            }
            catch (JsonException) { continue; }
            catch (InvalidOperationException) { continue; }

            // Counts every non-empty data object, donations included.
            if (data is JsonObject seen && seen.Count > 0)
                Interlocked.Increment(ref frameCount);

            // Fan events are recorded with identifier keys stripped, then skipped.
            if (data is JsonObject fan && fan["type"] is JsonValue typeValue
                && typeValue.TryGetValue(out string type) && FanTypes.Contains(type))
            {
                Write("fan", new JsonObject
                {
                    ["type"] = type,
                    ["message"] = StripIds(message),
                    ["offset"] = result?["data"]?["offset"]?.DeepClone(),
                });
                continue;
            }

            // A HelperNewOpt message schedules a length re-read, because the widget settings may
            // have changed.
            if (msg != null && (string)msg["name"] == "HelperNewOpt")
                lensDue = Util.Now() + SoundLenAfterOpt;

            JsonObject gift;
            // A donation arrives in one of two shapes: data of type SponCoin whose message is the
            // gift, or a HelperAddSpon message whose inner message (possibly a JSON string) is the
            // gift. A missing inner message becomes an empty object, so nick and coin are null.
            if (data is JsonObject spon && (string)spon["type"] == "SponCoin" && msg != null)
                gift = msg;
            else if (msg != null && (string)msg["name"] == "HelperAddSpon")
                gift = JsonText(msg["message"]?.DeepClone()) as JsonObject ?? new JsonObject();
            else
            {
                // Any other non-empty data is recorded as a "msg" line.
                if (data is not JsonObject other || other.Count <= 0) continue;
                Write("msg", new JsonObject
                {
                    ["type"] = other["type"]?.DeepClone(),
                    ["message"] = StripIds(message),
                    ["offset"] = result?["data"]?["offset"]?.DeepClone(),
                });
                continue;
            }

            // Every donation is counted, including ones below the smallest sound tier.
            Interlocked.Increment(ref donationCount);
            lastDonation = Util.Now();
            // Only donations that will show an alert are queued. A recent gift also needs both a
            // nick and a coin, with commas stripped so it compares with parsed counts.
            if (Alerting(gift["coin"]))
            {
                lock (queued)
                {
                    queued.Add(lastDonation);
                    if (gift["nick"] != null && gift["coin"] != null)
                        recent.Add(new RecentGift(lastDonation, Show(gift["nick"]), Show(gift["coin"]).Replace(",", "")));
                }
            }
            Write("donation", new JsonObject
            {
                ["nick"] = gift["nick"]?.DeepClone(),
                ["coin"] = gift["coin"]?.DeepClone(),
                ["offset"] = result?["data"]?["offset"]?.DeepClone(),
                ["raw"] = StripIds(gift),
            });
            log($"  ✉ 위젯 데이터: 후원 {Show(gift["nick"])} / 하트 {Show(gift["coin"])}개");
            // Callers receive the count without commas, so "1,000" is passed as "1000"; nothing is
            // called when the coin is missing.
            if (OnDonation != null && gift["coin"] != null)
                OnDonation(Show(gift["coin"]).Replace(",", ""));
            // Receives the gift object itself rather than a copy, and the offset may be null.
            OnGift?.Invoke(gift, result?["data"]?["offset"]);
        }
    }

    private static string Show(JsonNode n)
    {
        // Missing nodes print as "None", string values print as they are, and anything else prints
        // as JSON text, so the number 1000 becomes "1000".
        if (n == null) return "None";
        return n is JsonValue v && v.TryGetValue(out string s) ? s : n.ToJsonString();
    }

    /// <summary>위젯 화면의 알림 줄들입니다 · 연결되어 있지 않으면 null입니다.</summary>
    public List<string> TextLines() => connected ? AlertLines(text) : null;

    public List<Tier> ReadTiers()
    {
        var browser = WidgetBrowser.Get();
        // Returns null when there is no browser or no connection, and also when Eval returns
        // nothing.
        if (browser == null || !connected) return null;
        return ParseTiers(browser.Eval("alert", TiersJs, TiersTimeout));
    }

    /// <summary>
    /// Returns null when no browser exists.
    /// </summary>
    private static string Eval(string js, double timeout) => WidgetBrowser.Get()?.Eval("alert", js, timeout);

    private void LensLoop()
    {
        // Wakes once a second and exits as soon as stop is cancelled.
        while (!stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
        {
            try
            {
                double now = Util.Now();
                if (now - healthAt >= HealthEvery)
                {
                    healthAt = now;
                    Write("health", new JsonObject
                    {
                        ["connected"] = connected,
                        ["frames"] = Volatile.Read(ref frameCount),
                        ["donations"] = Volatile.Read(ref donationCount),
                        ["last_donation"] = lastDonation > 0 ? Util.Ts(lastDonation) : null,
                    });
                }
                // A read happens when connected and one of three things holds: no lengths yet and
                // 30 seconds since the last try, SoundLenEvery seconds since the last read, or a
                // pending lensDue time has been reached.
                if (connected && ((lens == null && now - lensAt >= 30) || now - lensAt >= SoundLenEvery || (lensDue > 0 && now >= lensDue)))
                {
                    // Stamped before reading, so a slow or failed read is not retried every
                    // second.
                    lensAt = now;
                    lensDue = 0;
                    ReadSoundLens();
                }
            }
            catch (Exception e)
            {
                // Errors are reported and the loop keeps running.
                errors.Report("알림음 길이 읽기", e);
            }
        }
    }

    public void ReadSoundLens()
    {
        List<SoundLen> got = null;
        // The script answers "ok" only when it found widget data, and then it measures the sounds
        // in the background.
        if (Eval(SoundLenJs, 3.0) == "ok")
        {
            double until = Util.Now() + SoundLenWait;
            // Polls every half second until a result parses, SoundLenWait runs out, or stop is
            // cancelled; an empty answer parses to null and keeps the loop going.
            while (got == null && Util.Now() < until && !stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(0.5)))
                got = ParseSoundLens(Eval(SoundLenRead, 3.0));
        }
        // A failed read keeps the previous lengths in place.
        if (got == null)
        {
            if (!lensWarned)
            {
                lensWarned = true;
                log("[알림 길이] ⚠ 위젯 알림음 길이를 읽지 못했습니다 → 알림음 알림은 설정의 기본 길이로 봅니다");
            }
            return;
        }
        // Compares the new list with the previous one element by element, so a refresh that
        // changes nothing is neither recorded nor logged.
        bool changed = lens == null || !lens.SequenceEqual(got);
        lens = got;
        if (changed)
        {
            Write("sound_len", new JsonObject { ["lengths"] = SoundLensJson(got) });
            log($"[알림 길이] ✔ 위젯 알림음 길이를 읽었습니다 (알림음 구간 {got.Count}개) — 알림 길이를 그 알림음에 맞춥니다");
        }
    }

    private static JsonArray SoundLensJson(List<SoundLen> l) =>
        new(l.Select(x => (JsonNode)new JsonObject { ["min"] = x.Min, ["max"] = x.Max, ["seconds"] = x.Seconds }).ToArray());

    /// <summary>고른 구간의 알림음 파일을 위젯에서 받아 <paramref name="put"/>으로 넘기고, 받은 개수를 돌려줍니다.</summary>
    public int SaveSounds(List<(int, int)> pick, Func<string, byte[], string> put, bool preview = false)
    {
        // An empty pick returns 0 without starting the page script or logging anything.
        if (pick.Count == 0) return 0;
        string tag = preview ? "[알림음 듣기]" : "[알림음 저장]";
        // Replaces the __PICK__ placeholder with a JS array of [min, max] pairs; for example,
        // (100,499) and (500,500) become "[[100, 499], [500, 500]]".
        string js = SoundSaveJs.Replace("__PICK__", "[" + string.Join(", ", pick.Select(p => $"[{p.Item1}, {p.Item2}]")) + "]");
        if (!connected || Eval(js, 3.0) != "ok")
        {
            log(tag + " ⚠ 위젯에서 알림음 파일을 읽지 못했습니다");
            return 0;
        }
        double until = Util.Now() + SoundSaveWait + SoundSaveEach * pick.Count;
        string count = "";
        // Polls every half second until the page reports a count, the budget runs out, or stop is
        // cancelled.
        while (count == "" && Util.Now() < until && !stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(0.5)))
            count = Eval(SoundSaveCount, 3.0) ?? "";

        int saved = 0, failed = 0;
        // An empty or non-numeric count gives 0 items, and the result is reported as a failure.
        int total = int.TryParse(count, out int n) ? n : 0;
        for (int i = 0; i < total; i++)
        {
            try
            {
                // A null Eval result parses as the JSON "null", so item becomes null and counts as
                // failed.
                var item = JsonNode.Parse(Eval(SoundSaveItem.Replace("{i}", i.ToString(CultureInfo.InvariantCulture)), 15.0) ?? "null") as JsonObject;
                // Data is null when the download failed inside the page.
                if (item?["data"] is not JsonValue dv || !dv.TryGetValue(out string data) || string.IsNullOrEmpty(data))
                {
                    failed++;
                    continue;
                }
                // The file name comes from SoundFileName, and bad fields or IO errors raised by
                // put count as failed instead of stopping the remaining items.
                put(SoundFileName((int)item["min"], (int)item["max"], (string)item["name"] ?? "", (string)item["file"] ?? ""),
                    Convert.FromBase64String(data));
                saved++;
            }
            catch (Exception e) when (e is JsonException or FormatException or IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                failed++;
            }
        }
        // Clears the page global even when some items failed.
        Eval(SoundSaveDone, 3.0);
        // A preview only reports whether anything arrived, while a save reports how many were
        // saved and how many failed.
        if (preview)
            log(saved > 0 ? tag + " ✔ 위젯 알림음을 받았습니다" : tag + " ⚠ 위젯 알림음 파일을 받지 못했습니다");
        else
            log(count != ""
                ? $"{tag} ✔ 위젯 알림음 {saved}개를 음원 폴더에 저장했습니다" + (failed > 0 ? $" (⚠ {failed}개는 받지 못함)" : "")
                : tag + " ⚠ 위젯 알림음 파일을 받지 못했습니다");
        return saved;
    }

    public static string SoundFileName(int min, int max, string name, string file)
    {
        // For example, (100, 499, "bell", "x.mp3") gives "100~499개 bell.mp3", and (500, 500, "",
        // "a.wav") gives "500개 a.wav".
        string range = min == max ? $"{min}" : $"{min}~{max}";
        string baseName = name.Trim();
        if (baseName == "") baseName = file != "" ? file : "알림음";
        string ext = Path.GetExtension(file);
        // The file's extension is added when the name has no dot, or has only a leading dot.
        if (baseName.LastIndexOf('.') <= 0 && ext != "") baseName += ext;
        return range + "개 " + baseName;
    }

    /// <summary>
    /// Null until lengths are read, or when no tier covers the count.
    /// </summary>
    public double? SoundLenFor(string cnt) => SoundLenOf(lens, cnt);

    public static List<SoundLen> ParseSoundLens(string raw)
    {
        // Null for empty, invalid or non-array input, while "[]" gives an empty list.
        if (string.IsNullOrEmpty(raw)) return null;
        JsonArray items;
        try { items = JsonNode.Parse(raw) as JsonArray; }
        catch (JsonException) { return null; }
        return items == null ? null : FromJson(items);
    }

    private static List<SoundLen> FromJson(JsonArray items)
    {
        var list = new List<SoundLen>();
        foreach (JsonNode item in items)
        {
            // Entries with missing or wrongly typed fields are skipped, including ones whose
            // seconds came back null because the page could not load the sound.
            if (item?["min"] is JsonValue minV && minV.TryGetValue(out int min)
                && item["max"] is JsonValue maxV && maxV.TryGetValue(out int max)
                && item["seconds"] is JsonValue secV && secV.TryGetValue(out double seconds))
                list.Add(new SoundLen(min, max, seconds));
        }
        // Sorted by min then max, so SoundLenOf returns the lowest matching tier first.
        return list.OrderBy(x => x.Min).ThenBy(x => x.Max).ToList();
    }

    public static double? SoundLenOf(List<SoundLen> l, string cnt)
    {
        // Accepts digits only, so "1,000" gives null and callers must strip commas first. With
        // tiers 100–499 at 3.2 seconds and 500–999 at 5, the count "500" gives 5.
        if (l == null || cnt == "" || !cnt.All(ch => ch >= '0' && ch <= '9') || !long.TryParse(cnt, out long n)) return null;
        foreach (var x in l)
            if (x.Min <= n && n <= x.Max) return x.Seconds;
        return null;
    }

    public static List<(double, List<SoundLen>)> RecordedSoundLens(string widgetPath)
    {
        var found = new List<(double, List<SoundLen>)>();
        foreach (string line in File.ReadLines(widgetPath))
        {
            if (JsonNode.Parse(line) is not JsonObject o || (string)o["kind"] != "sound_len") continue;
            // Each entry pairs the record time t with the lengths that were read at that moment.
            found.Add(((double)o["t"], FromJson(o["lengths"] as JsonArray ?? new JsonArray())));
        }
        return found;
    }

    public static List<Tier> ParseTiers(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return null;
        var tiers = new List<Tier>();
        foreach (JsonNode item in JsonNode.Parse(raw) as JsonArray ?? new JsonArray())
        {
            if (item?["min"] is JsonValue minV && minV.TryGetValue(out int min)
                && item["max"] is JsonValue maxV && maxV.TryGetValue(out int max))
                tiers.Add(new Tier(min, max, (string)item["type"] ?? "", (string)item["file"] ?? "",
                    (string)item["method"] ?? "", (bool?)item["open"] ?? true, (string)item["image"] ?? ""));
        }
        return tiers.OrderBy(t => t.Min).ThenBy(t => t.Max).ToList();
    }

    public string ReadDom()
    {
        // Also records the joined text, which is null when disconnected.
        var lines = TextLines();
        string joined = lines == null ? null : string.Join("\n", lines);
        Write("dom", new JsonObject { ["text"] = joined });
        return joined;
    }

    /// <summary>
    /// 위젯 글자의 하트 수가 최근 후원 데이터와 다르면 OBS 화면에서 읽은 하트 수와 견주어,
    /// 화면과 맞는 후원이 있거나 알림 시작 무렵 도착한 후원이 하나뿐이면 그 후원으로 글자를 고칩니다.
    /// </summary>
    /// <param name="lines">위젯에서 읽은 글자</param>
    /// <param name="gifts">최근 도착한 후원 데이터</param>
    /// <param name="start">알림이 뜬 시각</param>
    /// <param name="readOcr">OBS 화면을 OCR로 읽는 함수</param>
    /// <returns>쓸 글자와 고친 근거 (고치지 않았으면 null)</returns>
    public static (List<string> Lines, string Fixed) CheckRead(
        List<string> lines, List<RecentGift> gifts, double? start, Func<List<string>> readOcr)
    {
        // Gifts that arrived more than Window seconds before the alert start are not considered.
        const double Window = 5.0;
        string cnt = AlertRules.Parse(string.Join(" ", lines)).Coin;
        if (start != null) gifts = gifts.Where(d => d.T >= start.Value - Window).ToList();

        // The widget text is trusted when every remaining gift matches its count.
        var others = gifts.Where(d => d.Coin != cnt).ToList();
        List<string> Fixed(RecentGift d) =>
            new() { d.Nick + "님 하트 " + d.Coin + "개" };

        if (others.Count == 0) return (lines, null);

        List<string> seenLines;
        // An OCR failure is treated as reading nothing.
        try { seenLines = readOcr(); }
        catch (Exception) { seenLines = new List<string>(); }
        var m = Regex.Match(string.Join(" ", seenLines), @"하트\s*([\d,]+)\s*개");
        string seen = m.Success ? m.Groups[1].Value.Replace(",", "") : "";

        // When the screen agrees with the widget text, the text stays as it is.
        if (seen == cnt && cnt != "") return (lines, null);

        // When the screen matches a different gift, that gift replaces the text.
        var same = others.FirstOrDefault(d => d.Coin == seen);
        if (same != null) return (Fixed(same), "OBS 화면");

        if (start != null)
        {
            double st = start.Value;
            // gifts cannot be empty here, since others is not. For example, with start 100, one
            // gift at 99.6 with coin 300, widget text saying 100 and unreadable OCR, the text
            // becomes that gift with the reason "방금 도착".
            if (gifts[0].Coin != cnt)
            {
                var window = gifts.Where(d => d.T - st >= ReadNearFrom && d.T - st <= ReadNearTo).ToList();
                if (window.Count == 1) return (Fixed(window[0]), "방금 도착");
            }
        }

        return (lines, null);
    }

    /// <summary>
    /// 알림 글자를 위젯에서 읽고, 위젯에 연결되어 있지 않으면 OCR로 읽습니다.
    /// </summary>
    public List<string> ReadForOcr(Func<RgbaImage, List<string>> ocrFallback, RgbaImage big, double? start = null, bool ocr = true)
    {
        var lines = TextLines();
        ReadBy = lines != null ? "위젯" : "OCR";
        if (lines != null)
        {
            double now = Util.Now();
            List<RecentGift> gifts;
            lock (queued)
            {
                // Prunes gifts older than QueueMax and those more than ReadStale seconds before
                // the alert start, then copies the list under the lock.
                recent.RemoveAll(x => now - x.T > QueueMax
                    || (start != null && x.T < start.Value - ReadStale));
                gifts = recent.ToList();
            }
            // With ocr false, the screen reading is empty, so only the "just arrived" rule can
            // correct the text.
            var (fixedLines, how) = CheckRead(lines, gifts, start,
                ocr ? () => ocrFallback(big) : () => new List<string>());
            if (how != null)
            {
                string seen = AlertRules.Parse(string.Join(" ", lines)).Coin;
                log($"  ※ 위젯 글자(하트 {(seen == "" ? "?" : seen)}개)가 실제 알림과 달라 후원 데이터로 고칩니다 ({how})");
                ReadBy = "후원 데이터 · " + how;
                lines = fixedLines;
            }
            string cnt = AlertRules.Parse(string.Join(" ", lines)).Coin;
            // Removes the first gift matching the final count, so the same gift is not matched
            // again for a later alert.
            lock (queued) { var g = recent.FirstOrDefault(x => x.Coin == cnt); if (g != null) recent.Remove(g); }
        }
        Write("text", new JsonObject { ["lines"] = lines == null ? null : new JsonArray(lines.Select(l => (JsonNode)l).ToArray()) });
        // Falls back to OCR on the big image only when the widget is not connected.
        return lines ?? ocrFallback(big);
    }

    /// <summary>기록 파일에서 "dom" 줄의 글자를 읽습니다.</summary>
    public static List<string> RecordedDoms(string widgetPath)
    {
        var dom = new List<string>();
        foreach (string line in File.ReadLines(widgetPath))
        {
            if (JsonNode.Parse(line) is not JsonObject o || (string)o["kind"] != "dom") continue;
            dom.Add((string)o["text"]);
        }
        return dom;
    }

    /// <summary>기록 파일에서 "text" 줄의 알림 글자를 읽습니다.</summary>
    public static List<List<string>> RecordedTexts(string widgetPath)
    {
        var texts = new List<List<string>>();
        foreach (string line in File.ReadLines(widgetPath))
        {
            if (JsonNode.Parse(line) is not JsonObject o || (string)o["kind"] != "text") continue;
            // Text lines recorded while disconnected come back as null entries.
            texts.Add(o["lines"] is JsonArray a ? a.Select(x => (string)x).ToList() : null);
        }
        return texts;
    }

    /// <summary>
    /// OBS의 브라우저 소스 가운데 후원알림(alert)·채팅(chat) 위젯을 찾아 (소스 이름, 주소)를 주소 순으로 돌려줍니다.
    /// </summary>
    public static Dictionary<string, List<(string Name, string Url)>> FindWidgets(ObsConnection obs)
    {
        // Both kinds are present even when no source matches.
        var found = new Dictionary<string, List<(string, string)>> { ["alert"] = new(), ["chat"] = new() };
        var inputs = obs.Request("GetInputList", new JsonObject { ["inputKind"] = "browser_source" }, "check")
                        .Item3["responseData"]?["inputs"] as JsonArray ?? new JsonArray();
        foreach (JsonNode input in inputs)
        {
            string name = (string)input?["inputName"] ?? "";
            string url = (string)obs.Request("GetInputSettings",
                new JsonObject { ["inputName"] = name }, "check").Item3["responseData"]?["inputSettings"]?["url"] ?? "";
            foreach (string kind in found.Keys.ToList())
                if (url.Contains("pandahp.kr/" + kind + "/"))
                    found[kind].Add((name, url));
        }
        // Each list is sorted by URL with ordinal comparison.
        return found.ToDictionary(kv => kv.Key, kv => kv.Value.OrderBy(x => x.Item2, StringComparer.Ordinal).ToList());
    }
}
