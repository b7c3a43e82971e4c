/*
 * Places donation cards as OBS browser sources on a scene and keeps a JSON list of them on disk.
 * Add queues a job for one background worker thread. After a short delay that job runs DoAdd,
 * which reads the settings and the remote heart list and picks an image, either a registered
 * signature or one matched by a count rule. DoAdd then downloads the image, writes an HTML card
 * page from the template and creates a hidden source. Place measures and positions that source
 * before it is shown and saved to the list. Clear runs on the same queue, so clears and adds
 * happen in order. Static caches are shared across threads and guarded by their own locks; RegLock
 * guards the card list file.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>팬더티비 시그니처 카드 벽꾸.</summary>
public sealed class SigWall
{
    /// <summary>
    /// Per-user folder holding downloaded images, generated card pages, hashed font copies, the
    /// user font folder and the card list.
    /// </summary>
    public static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "wall");
    /// <summary>
    /// Bundled fonts; a file of the same name in UserFontDir takes precedence in FontPath.
    /// </summary>
    public static readonly string FontDir = Path.Combine(Util.RepoRoot, "shared", "wall", "fonts");
    public static readonly string UserFontDir = Path.Combine(Dir, "fonts");
    private static readonly string CardSrc = Path.Combine(Util.RepoRoot, "shared", "wall", "card.html");
    /// <summary>
    /// JSON array of card objects with source, key, page, scene, nick, count and time fields; read
    /// and written under RegLock.
    /// </summary>
    private static readonly string Reg = Path.Combine(Dir, "cards.json");
    private static readonly string[] FontExt = { ".ttf", ".otf", ".woff", ".woff2" };
    private static readonly string[] VideoExt = { ".mp4", ".webm", ".mov" };
    /// <summary>
    /// Used to save the card list: indented, with non-ASCII text written as is.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// Used for values embedded in the card page; all Unicode ranges are allowed, and the encoder
    /// still escapes HTML-sensitive characters.
    /// </summary>
    private static readonly JsonSerializerOptions Raw = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All) };
    private static readonly object RegLock = new();
    /// <summary>
    /// Image bytes by URL, filled by Preview and locked on the dictionary itself; the shown code
    /// only adds entries.
    /// </summary>
    private static readonly Dictionary<string, byte[]> ThumbCache = new();
    private static readonly object SettingsLock = new();
    // 하트 이미지 목록·시그 중복 확인은 짧은 시간 안에 같은 후원마다 부르게 되니 잠깐 기억한다.
    private const string HeartApi = "https://api.pandahp.kr/heart/secret?key=";
    /// <summary>
    /// Guards heartCache, which HeartList reads and writes from several threads.
    /// </summary>
    private static readonly object heartLock = new();

    /// <summary>
    /// Start of every card source name, followed by count, nick and a time stamp.
    /// </summary>
    private const string Prefix = "시그벽꾸 ";
    /// <summary>
    /// Top-left margin where FreeSlot starts scanning.
    /// </summary>
    private const double X0 = 12;
    private const double Y0 = 12;
    /// <summary>
    /// Spacing between cards before scaling; Place multiplies it by the card scale.
    /// </summary>
    private const double Gap = 40;
    /// <summary>
    /// Seconds between a donation and its card being made.
    /// </summary>
    private const double CardDelay = 2;
    /// <summary>
    /// Scale given to a card when its scene holds no other tracked cards.
    /// </summary>
    private const double NewScale = 0.49;
    /// <summary>
    /// Fixed card page width in pixels; only the height depends on the image.
    /// </summary>
    private const int CardW = 312;
    /// <summary>
    /// Estimated caption line height in pixels, used when the page can't be measured.
    /// </summary>
    private const double LineH = 42.9;

    private static SigWall? wall;
    private static readonly object WallLock = new();

    public static SigWall Get(Action<string> log)
    {
        // The first caller's log is kept; log arguments of later calls are ignored.
        lock (WallLock) return wall ??= new SigWall(log);
    }

    private readonly Action<string> log;
    /// <summary>
    /// Jobs run in FIFO order on the single worker thread.
    /// </summary>
    private readonly BlockingCollection<Action> jobs = new();
    /// <summary>
    /// OBS connection used only from the worker thread; Run drops it when OBS is gone.
    /// </summary>
    private readonly LazyObs obs = new("wall");

    private SigWall(Action<string> log)
    {
        this.log = log;
        // Background thread, so it doesn't keep the process alive on exit.
        var worker = new Thread(Run) { IsBackground = true, Name = "SigWall" };
        worker.Start();
    }

    // ------------------------------------------------------------------ 입력

    /// <summary>팬더티비 그림 목록. fresh면 기억해 둔 것을 쓰지 않고 다시 받는다.</summary>
    public static JsonObject HeartList(string pageUrl, bool fresh = false)
    {
        // Uses the last path segment, unescaped; a path of /a/b%20c/ gives the page name "b c".
        var parts = UrlPath(pageUrl).TrimEnd('/').Split('/');
        var page = Uri.UnescapeDataString(parts[^1]);
        var now = Util.Now();
        string? text = null;
        lock (heartLock)
        {
            // A hit needs the same page and text younger than HeartTtl (60 s). fresh skips the
            // read, but the result is still stored.
            if (!fresh && heartCache.HasValue)
            {
                var (p, t, s) = heartCache.Value;
                if (p == page && now - t < HeartTtl) text = s;
            }
        }
        // The cache holds text, so every caller gets a newly parsed object and can change it
        // without touching the cache.
        if (text != null) return JsonNode.Parse(text) as JsonObject ?? new JsonObject();

        // Network or HTTP failures surface as exceptions. DoAdd, Preview and SigCount catch them.
        using var r = Util.Send(new HttpRequestMessage(HttpMethod.Get, HeartApi + Uri.EscapeDataString(page)), 5);
        text = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        var parsed = JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        // Stamped with the time of the call, not of the response.
        lock (heartLock) heartCache = (page, now, text);
        return parsed;
    }

    /// <summary>이 배경에 등록된 시그니처 그림. 리액션 그림은 넣지 않는다.</summary>
    public static JsonObject OneBj(JsonObject? heart) =>
        heart?["oneBj"] as JsonObject ?? new JsonObject();

    /// <summary>"1-500" 형태면 (1, 500), 아니면 null.</summary>
    public static (int, int)? ParseRange(string key)
    {
        // Only digits-dash-digits matches. Numbers too large for int give null, and a min above
        // the max is not rejected.
        var m = System.Text.RegularExpressions.Regex.Match(key, @"^(\d+)-(\d+)$");
        return m.Success && int.TryParse(m.Groups[1].Value, out var a) && int.TryParse(m.Groups[2].Value, out var b)
            ? (a, b) : null;
    }

    /// <summary>
    /// Missing, null or non-string values all become "", which callers treat as no image.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    /// <summary>개수 구간별 그림 중 이 개수가 들어가는 것. 없으면 기본 그림.</summary>
    public static Tier? RangeTier(JsonObject? heart, long count)
    {
        // "rangeBj" is searched before "range". Within each, ranges are sorted by min, then max,
        // and the first containing range with an image wins. With 1-99 and 50-200, a count of 60
        // picks 1-99. Otherwise the default image is returned as 0..0.
        foreach (var rng in new[] { "rangeBj", "range" })
        {
            if (heart?[rng] is not JsonObject r) continue;
            var ranges = r.Select(kv => (ParseRange(kv.Key), kv.Value))
                          .Where(x => x.Item1.HasValue)
                          .OrderBy(x => x.Item1!.Value.Item1).ThenBy(x => x.Item1!.Value.Item2);
            foreach (var (rg, v) in ranges)
            {
                var img = Str(v?["image"]);
                if (rg!.Value.Item1 <= count && count <= rg.Value.Item2 && img != "")
                    return new Tier(rg.Value.Item1, rg.Value.Item2, "", "", "", true, img);
            }
        }
        var d = Str(heart?["default"]?["image"]);
        return d != "" ? new Tier(0, 0, "", "", "", true, d) : null;
    }

    /// <summary>개수별 그림(one, onceCoin) 중 이 개수의 것. 없으면 null.</summary>
    public static Tier? OneTier(JsonObject? heart, long count)
    {
        foreach (var kind in new[] { "one", "onceCoin" })
        {
            // The key is the decimal count, and "one" wins over "onceCoin".
            var img = Str(((heart?[kind] as JsonObject)?[count.ToString()] as JsonObject)?["image"]);
            if (img != "") return new Tier((int)count, (int)count, "", "", "", true, img);
        }
        return null;
    }

    /// <summary>개수별 그림(one)을 개수 순서로.</summary>
    public static List<(int Round, string Image)> OneImages(JsonObject? heart)
    {
        // Keys must be all ASCII digits and fit an int, so "007" is read as 7. Entries without an
        // image are dropped.
        if (heart?["one"] is not JsonObject one) return new();
        return one.Where(kv => kv.Key.All(char.IsAsciiDigit) && int.TryParse(kv.Key, out _)
                                 && kv.Value is JsonObject v && Str(v["image"]) != "")
                  .Select(kv => (int.Parse(kv.Key), Str(kv.Value!["image"])))
                  .OrderBy(x => x.Item1).ToList();
    }

    /// <summary>규칙 목록에서 보이는 개수 중 체크가 풀린 단일 개수 규칙을 빼고, 체크된 개수 중 없는 것을 단일 개수 규칙으로 덧붙인다.</summary>
    public static JsonArray PickRules(JsonArray rules, IEnumerable<int> checkedCounts, IEnumerable<int> shown)
    {
        // Example: rules [5-5, 10-10, 1-100], shown {5, 10, 20} and checked {10, 20}. Drops 5-5,
        // keeps 10-10 and 1-100, and appends 20-20 with caption false. Range rules and singles
        // that aren't shown are always kept.
        var counts = checkedCounts.ToHashSet();
        var shownSet = shown.ToHashSet();
        var keep = new JsonArray();
        foreach (var item in rules)
        {
            // Kept nodes are deep-cloned because each one already has a parent in rules, and a
            // JsonNode can belong to only one parent.
            if (!(IsSingle(item) && shownSet.Contains(MinOf(item)) && !counts.Contains(MinOf(item))))
                keep.Add(item?.DeepClone());
        }

        var have = keep.Where(IsSingle).Select(MinOf).ToHashSet();
        // New single rules are appended in ascending order after all kept rules.
        foreach (var c in counts.Where(c => !have.Contains(c)).OrderBy(c => c))
            keep.Add(new JsonObject { ["min"] = c, ["max"] = c, ["caption"] = false });
        return keep;
    }

    /// <summary>팬더티비에 있는 개수 구간별 그림을 min, max, 이미지로. 기본 그림은 0 0.</summary>
    public static List<(int, int, string)> RangeImages(JsonObject? heart)
    {
        // Same order and precedence as RangeTier, but every range with an image is listed. The
        // default image comes last as (0, 0).
        var result = new List<(int, int, string)>();
        foreach (var rng in new[] { "rangeBj", "range" })
        {
            if (heart?[rng] is not JsonObject r) continue;
            var ranges = r.Select(kv => (ParseRange(kv.Key), kv.Value))
                          .Where(x => x.Item1.HasValue)
                          .OrderBy(x => x.Item1!.Value.Item1).ThenBy(x => x.Item1!.Value.Item2);
            foreach (var (rng0, v) in ranges)
            {
                var img = Str(v?["image"]);
                if (img != "") result.Add((rng0!.Value.Item1, rng0.Value.Item2, img));
            }
        }
        var d = Str(heart?["default"]?["image"]);
        if (d != "") result.Add((0, 0, d));
        return result;
    }

    /// <summary>숫자 규칙 하나가 쓰는 기본 그림들. 같은 개수의 개별 그림이 있으면 그것 하나, 아니면 개수 구간 그림을 min..max 단계마다.</summary>
    public static List<(int Lo, int Hi, string Sig)> RuleImages(JsonObject heart, WallRule rule)
    {
        // A single-count rule with its own per-count image uses just that image.
        if (rule.Max == rule.Min && OneTier(heart, rule.Min) is { } one)
            return new() { (one.Min, one.Max, one.Image) };

        // 응원 개수 구간 그림이 바뀌기 직전 개수도 보여 준다.
        var ranges = RangeImages(heart).Where(x => x.Item1 != 0 || x.Item2 != 0).ToList();
        // With no upper bound, the probe range ends one past the highest range. For rule 1.. and
        // ranges 1-99 and 100-499, end is 500, and the probes are 1, 99, 100, 499 and 500.
        var hi = ranges.Count > 0 ? ranges.Max(x => x.Item2) : 0;
        var lo = Math.Max(rule.Min, 0);
        var end = rule.Max ?? Math.Max(hi + 1, lo);
        var probes = new SortedSet<long> { lo, end };
        foreach (var (mn, mx, _) in ranges)
            foreach (var s in new[] { mn, mx, mx + 1 })
                if (lo <= s && s <= end) probes.Add(s);

        var result = new List<(int, int, string)>();
        var seen = new HashSet<string>();
        // Each probe resolves through RangeTier, and an image already seen is skipped, so each
        // image appears once in probe order.
        foreach (var s in probes)
        {
            var t = RangeTier(heart, s);
            if (t != null && seen.Add(t.Image)) result.Add((t.Min, t.Max, t.Image));
        }
        return result;
    }

    /// <summary>팬더티비 설정 확인용. 카드는 만들지 않고 그림만 받아 기억해 둔다.</summary>
    public static (JsonObject Heart, Dictionary<string, byte[]> Thumbs)? Preview()
    {
        // Returns null when no heart URL is set or the list can't be fetched; fresh forces a new
        // download.
        var url = ChatReader.HeartUrl();
        if (string.IsNullOrEmpty(url)) return null;
        JsonObject heart;
        try { heart = HeartList(url, fresh: true); } catch { return null; }

        // 등록 시그 그림, 구간별 그림, 개수별 그림 순서로 모은다.
        var urls = OneBj(heart).Select(kv => Str(kv.Value?["image"])).Where(u => u != "").ToList();
        urls.AddRange(RangeImages(heart).Select(x => x.Item3));
        urls.AddRange(OneImages(heart).Select(x => x.Item2));
        List<string> fetch;
        // Only URLs not already cached are fetched, eight at a time. A failed download is skipped,
        // so its URL is missing from the returned thumbnails.
        lock (ThumbCache) fetch = urls.Distinct().Where(u => !ThumbCache.ContainsKey(u)).ToList();
        Parallel.ForEach(fetch, new ParallelOptions { MaxDegreeOfParallelism = 8 }, u =>
        {
            try
            {
                var data = Fetch(u);
                lock (ThumbCache) ThumbCache[u] = data;
            }
            catch { }
        });
        // Returns a copy so later cache writes don't change what the caller holds.
        lock (ThumbCache) return (heart, new Dictionary<string, byte[]>(ThumbCache));
    }

    /// <summary>팬더티비 목록을 자주 새로 받지 않게, 짧은 시간 동안 기억한다.</summary>
    private const double HeartTtl = 60;
    /// <summary>
    /// Last heart list as (page name, fetch time, raw text).
    /// </summary>
    private static (string, double, string)? heartCache;
    // 시그 개수는 받았으면 10분, 못 받았으면 30초 동안 같은 값을 쓴다.
    private const double SigCountTtl = 600;
    private const double SigCountRetry = 30;
    /// <summary>
    /// Time and result of the last attempt; a null result is cached too.
    /// </summary>
    private static double sigCountT;
    private static int? sigCountN;

    /// <summary>팬더티비에 내 시그가 이미 있는 개수. 모르면(네트워크 문제) null.</summary>
    public static int? SigCount()
    {
        var now = Util.Now();
        // A known count is reused for 600 s and an unknown one for 30 s.
        if (now - sigCountT < (sigCountN != null ? SigCountTtl : SigCountRetry)) return sigCountN;
        int? n = null;
        var url = ChatReader.HeartUrl();
        if (!string.IsNullOrEmpty(url))
        {
            try
            {
                // Counts oneBj entries whose key is all digits and which have an image. HeartList
                // may answer from its 60 s cache.
                n = OneBj(HeartList(url)).Count(kv => kv.Key != "" && kv.Key.All(char.IsAsciiDigit) && Str(kv.Value?["image"]) != "");
            }
            catch { n = null; }
        }
        // Failures are stamped as well, so the next try waits SigCountRetry.
        sigCountT = now;
        sigCountN = n;
        return n;
    }

    /// <summary>개수에 걸리는 규칙. 위에 있는 것이 이긴다.</summary>
    public static WallRule? MatchRule(IEnumerable<WallRule> rules, long count) =>
        rules.FirstOrDefault(r => r.Min <= count && (r.Max == null || count <= r.Max));

    /// <summary>팬더티비에 그 개수의 시그가 있으면 그 그림, 없으면 null. 이미지 없이 움직이는 그림만 있으면 Image가 빈 값이다.</summary>
    public static Tier? FindTier(JsonObject? oneBj, long count)
    {
        // An entry with only an animated "json" still counts as found but gets an empty Image, so
        // DoAdd can log that case on its own.
        if (oneBj is not JsonObject r || r[count.ToString()] is not JsonObject b) return null;
        var img = b["image"] is JsonValue vi && vi.TryGetValue<string>(out var si) ? si : "";
        var js = b["json"] is JsonValue vj && vj.TryGetValue<string>(out var sj) ? sj : "";
        if (img == "" && js == "") return null;
        return new Tier((int)count, (int)count, "", "", "", true, img);
    }

    // ------------------------------------------------------------------ 카드 목록

    /// <summary>카드 목록. 파일이 없거나, 깨졌는데 log가 없으면 빈 목록. 깨졌고 log가 있으면 옮겨 두고 빈 목록으로 시작하며, 옮기지 못하면 던진다.</summary>
    private static JsonArray LoadCards(Action<string>? log = null)
    {
        // A missing file or folder means an empty list; other read errors reach the caller.
        string raw;
        try { raw = File.ReadAllText(Reg); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        { return new JsonArray(); }
        JsonNode? json;
        try { json = JsonNode.Parse(raw); }
        catch (JsonException) { json = null; }
        // Valid JSON that isn't an array is handled like a broken file.
        if (json is JsonArray arr) return arr;
        if (log == null) return new JsonArray();
        // The broken file is moved aside so the next SaveCards doesn't overwrite it. CardCount
        // passes no log, so it never moves the file.
        var backup = $"{Reg}.broken-{DateTime.Now:yyyyMMdd_HHmmss}";
        try { File.Move(Reg, backup); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new IOException("카드 목록 파일이 깨졌고 옮겨 두지도 못했습니다", e); }
        log($"[{Util.Ts(Util.Now())}] ⚠ 시그벽꾸: 카드 목록 파일을 읽지 못해 {Path.GetFileName(backup)} 파일로 옮겨 두고 새 목록으로 시작합니다 (그 전 카드는 [비우기]로 지워지지 않으니 OBS에서 직접 지워 주세요)");
        return new JsonArray();
    }

    /// <summary>
    /// Callers hold RegLock. Writing to a temp file and then moving it over the list means a reader
    /// sees either the old file or the whole new one.
    /// </summary>
    private static void SaveCards(JsonArray cards)
    {
        Directory.CreateDirectory(Dir);
        File.WriteAllText(Reg + ".tmp", cards.ToJsonString(Pretty), new UTF8Encoding(false));
        File.Move(Reg + ".tmp", Reg, overwrite: true);
    }

    /// <summary>목록 파일의 카드 수. 목록을 무겁게 읽지 않도록 파일이 같으면 기억해 둔 값을 쓴다. 못 읽으면 0.</summary>
    private static (DateTime, long, int)? countCache;

    /// <summary>
    /// The cache key is the file's last write time and length, or (default, -1) when it doesn't
    /// exist. A broken file counts as 0 cards because no log is passed.
    /// </summary>
    public static int CardCount()
    {
        lock (RegLock)
        {
            var f = new FileInfo(Reg);
            var key = f.Exists ? (f.LastWriteTimeUtc, f.Length) : (default(DateTime), -1L);
            if (countCache is { } cached && cached.Item1 == key.Item1 && cached.Item2 == key.Item2) return cached.Item3;
            int n;
            try { n = LoadCards().Count; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return countCache?.Item3 ?? 0; }
            countCache = (key.Item1, key.Item2, n);
            return n;
        }
    }

    // ------------------------------------------------------------------ 이미지

    public static byte[] Fetch(string url)
    {
        // Throws on network or HTTP failure; every caller catches.
        using var r = Util.Send(new HttpRequestMessage(HttpMethod.Get, url), 10);
        return r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }

    /// <summary>주소에서 쿼리와 해시를 뺀 경로 부분만.</summary>
    private static string UrlPath(string url) =>
        System.Text.RegularExpressions.Regex.Match(url, @"^(?:[A-Za-z][A-Za-z0-9+.\-]*:)?(?://[^/?#]*)?([^?#]*)").Groups[1].Value;

    public static string ImageName(Tier t)
    {
        // Names depend only on the range and the URL, so a card for the same image reuses the
        // downloaded file. A 100..100 PNG gives sig_100_100_ followed by 8 hex digits and .png.
        var ext = Path.GetExtension(UrlPath(t.Image)).ToLowerInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(ext, @"^\.[a-z0-9]{1,5}$")) ext = ".png"; // 확장자가 없거나 이상하면 .png로 둔다
        var h = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(t.Image))).ToLowerInvariant()[..8];
        return $"sig_{t.Min}_{t.Max}_{h}{ext}";
    }

    // ------------------------------------------------------------------ 배치 (순수 계산)

    /// <summary>OBS 아이템의 바운딩 박스. 정렬(alignment)에 따라 위치가 가리키는 점이 다르다.</summary>
    private static (double X1, double Y1, double X2, double Y2) ItemBox(JsonObject tr)
    {
        // OBS alignment bits: 1 left, 2 right, 4 top, 8 bottom, with no bit meaning centred. For
        // alignment 4 at x = 500 with w = 200, the box starts at 400.
        var a = (int)tr["alignment"]!;
        var x = (double)tr["positionX"]!; var y = (double)tr["positionY"]!;
        var w = (double)tr["width"]!; var h = (double)tr["height"]!;
        var px = (a & 1) != 0 ? x : (a & 2) != 0 ? x - w : x - w / 2;
        var py = (a & 4) != 0 ? y : (a & 8) != 0 ? y - h : y - h / 2;
        return (px, py, px + w, py + h);
    }

    /// <summary>
    /// Strict comparisons, so boxes that only touch edges don't overlap.
    /// </summary>
    private static bool Overlaps((double X1, double Y1, double X2, double Y2) a, (double X1, double Y1, double X2, double Y2) b) =>
        a.X1 < b.X2 && b.X1 < a.X2 && a.Y1 < b.Y2 && b.Y1 < a.Y2;

    /// <summary>겹치지 않는 첫 자리의 위쪽 가운데 (x, y). 왼쪽 위에서부터 줄마다 찾는다.</summary>
    public static (double X, double Y) FreeSlot(List<(double X1, double Y1, double X2, double Y2)> boxes,
                                                double w, double h, double gap, double canvasW, double canvasH)
    {
        // Tests only grid cells stepping w+gap and h+gap from (12, 12), row by row. For w = 152.88
        // and gap = 19.6, the second column starts at 184.48, so its top centre x is 260.92. The
        // top centre is returned because Place uses alignment 4.
        for (var y = Y0; y + h <= canvasH; y += h + gap)
            for (var x = X0; x + w <= canvasW; x += w + gap)
            {
                var slot = (X1: x, Y1: y, X2: x + w, Y2: y + h);
                if (!boxes.Any(b => Overlaps(slot, b))) return (x + w / 2, y);
            }
        // When no grid cell fits, the first cell is returned even though it overlaps.
        return (X0 + w / 2, Y0); // 자리가 없으면 겹쳐 놓는다
    }

    // ------------------------------------------------------------------ 설정

    private static (DateTime, DateTime, (bool Tv, bool Caption, List<WallRule> Rules, string? Font))? settingsCache;

    /// <summary>설정 파일과 글꼴 폴더가 그대로면 읽어 둔 설정을 쓴다. 규칙 목록은 복사해 돌려준다.</summary>
    public static (bool Tv, bool Caption, List<WallRule> Rules, string? Font) Settings()
    {
        // If a timestamp read throws, the default stays and is compared like any other value.
        // Adding or removing a font changes its folder's time.
        DateTime cfgTime = default;
        DateTime fontTime = default;
        try
        {
            cfgTime = File.GetLastWriteTimeUtc(Config.PathOf);
            fontTime = Directory.GetLastWriteTimeUtc(FontDir);
            if (Directory.Exists(UserFontDir))
                fontTime = new[] { fontTime, Directory.GetLastWriteTimeUtc(UserFontDir) }.Max();
        }
        catch { }
        lock (SettingsLock)
        {
            // The rule list is copied so a caller changing it can't alter the cached one.
            if (settingsCache is { } c && c.Item1 == cfgTime && c.Item2 == fontTime)
                return (c.Item3.Tv, c.Item3.Caption, new List<WallRule>(c.Item3.Rules), c.Item3.Font);
        }
        // Read outside the lock, so two threads may both read and the last to store wins.
        var s = ReadSettings();
        lock (SettingsLock) settingsCache = (cfgTime, fontTime, s);
        return (s.Tv, s.Caption, new List<WallRule>(s.Rules), s.Font);
    }

    /// <summary>등록 시그 카드를 끈 개수들.</summary>
    public static HashSet<long> SigOff(JsonObject? cfg = null)
    {
        // Keeps only positive JSON numbers that fit a long; anything else in the array is ignored.
        cfg ??= ConfigStore.LoadOrEmpty();
        var off = new HashSet<long>();
        if (cfg["sig_wall_sig_off"] is JsonArray arr)
            foreach (var v in arr)
                if (v is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number
                    && jv.TryGetValue<long>(out var n) && n > 0) off.Add(n);
        return off;
    }

    /// <summary>
    /// on = true removes the count from the off list. The list is written back sorted, and the
    /// caller saves cfg.
    /// </summary>
    public static void SetSigOff(JsonObject cfg, long count, bool on)
    {
        var off = SigOff(cfg);
        if (on) off.Remove(count); else off.Add(count);
        cfg["sig_wall_sig_off"] = new JsonArray(off.OrderBy(x => x).Select(x => (JsonNode)x).ToArray());
    }

    /// <summary>시그 카드에 팬더 규칙을 함께 쓰는지. 설정이 없으면 규칙이 있는지로 정한다.</summary>
    public static bool PandaOn(JsonObject? cfg = null)
    {
        // An explicit boolean wins; otherwise having any valid rule turns it on.
        cfg ??= ConfigStore.LoadOrEmpty();
        if (cfg["sig_wall_panda"] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
            return v.GetValueKind() == JsonValueKind.True;
        return ReadSettings(cfg).Rules.Count > 0;
    }

    /// <summary>
    /// On unless sig_wall_once is exactly false.
    /// </summary>
    public static bool OnceOn(JsonObject? cfg = null) =>
        !((cfg ?? ConfigStore.LoadOrEmpty())["sig_wall_once"] is JsonValue v && v.GetValueKind() == JsonValueKind.False);

    /// <summary>카드 목록의 count를 글자로. 숫자로 저장됐든 문자열로 저장됐든 같게 비교한다.</summary>
    private static string CountText(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<long>(out var l) ? l.ToString(CultureInfo.InvariantCulture)
          : v.TryGetValue<string>(out var s) ? s : v.ToJsonString()
        : "";

    /// <summary>같은 닉네임, 같은 개수의 카드인지.</summary>
    private static bool SameDonor(JsonNode? c, string nick, long count) =>
        c?["nick"] is JsonValue n && n.TryGetValue<string>(out var nk)
        && nk == nick && CountText(c["count"]) == count.ToString(CultureInfo.InvariantCulture);

    /// <summary>같은 후원자·같은 개수의 카드가 OBS에 소스로 아직 남아 있는지.</summary>
    public static bool HasCard(JsonArray cards, ISet<string> names, string nick, long count) =>
        cards.Any(c => SameDonor(c, nick, count) && c?["source"] is JsonValue v
                       && v.TryGetValue<string>(out var src) && names.Contains(src));

    /// <summary>같은 시그 카드를 위로 쌓는지. 기본은 빈자리에 놓는다.</summary>
    public static bool StackOn(JsonObject? cfg = null)
    {
        // Only an explicit true turns stacking on.
        var v = (cfg ?? ConfigStore.LoadOrEmpty())["sig_wall_stack"];
        return v is JsonValue jv && jv.GetValueKind() == JsonValueKind.True;
    }

    /// <summary>시그벽꾸 켜짐, 캡션, 규칙, 글꼴 설정.</summary>
    public static (bool Tv, bool Caption, List<WallRule> Rules, string? Font) ReadSettings(JsonObject? cfg = null)
    {
        // A rule needs an int "min"; "max" must be absent, null or an int. Null means no upper
        // bound. Caption, and the wall and caption switches, default to on unless exactly false.
        cfg ??= ConfigStore.LoadOrEmpty();
        var arr = cfg["sig_wall_rules"] as JsonArray ?? new JsonArray();
        var rules = arr.Where(r => r is JsonObject o && NumberOf(o["min"]) != null
                                   && (o["max"] == null || NumberOf(o["max"]) != null))
                       .Select(r => new WallRule { Min = NumberOf(r!["min"])!.Value, Max = NumberOf(r["max"]), Caption = !IsFalse(r["caption"]) })
                       .ToList();
        // A font is used only if its file name is listed by Fonts(); otherwise no font.
        var font = cfg["sig_wall_font"] is JsonValue fv && fv.TryGetValue<string>(out var fs) && Fonts().Contains(fs) ? fs : null;
        return (!IsFalse(cfg["sig_wall"]), !IsFalse(cfg["sig_wall_caption"]), rules, font);
    }

    public static List<string> Fonts()
    {
        // Names from both folders are merged, so a duplicate appears once. A missing folder is
        // skipped, and the result is sorted by ordinal.
        var seen = new HashSet<string>();
        foreach (var d in new[] { FontDir, UserFontDir })
            try { seen.UnionWith(Directory.GetFiles(d).Select(Path.GetFileName).OfType<string>().Where(f => FontExt.Contains(Path.GetExtension(f).ToLowerInvariant()))); }
            catch { }
        return seen.OrderBy(f => f, StringComparer.Ordinal).ToList();
    }

    /// <summary>OBS에 넣어 당기는 글꼴 파일 경로. 같은 이름의 내 글꼴이 있으면 그걸 쓴다.</summary>
    public static string FontPath(string name)
    {
        var user = Path.Combine(UserFontDir, name);
        return File.Exists(user) ? user : Path.Combine(FontDir, name);
    }

    /// <summary>고른 글꼴 파일을 내 글꼴 폴더로 복사해 다음 앱 업데이트에 사라지지 않게 한다. 쓰는 글꼴 이름을 돌려준다.</summary>
    public static string AddFont(string src)
    {
        // Rejects other extensions with ArgumentException. A user font with the same name is
        // replaced through a temp file.
        var name = Path.GetFileName(src);
        if (!FontExt.Contains(Path.GetExtension(name).ToLowerInvariant())) throw new ArgumentException(name);
        Directory.CreateDirectory(UserFontDir);
        var dst = Path.Combine(UserFontDir, name);
        File.WriteAllBytes(dst + ".tmp", File.ReadAllBytes(src));
        File.Move(dst + ".tmp", dst, overwrite: true);
        return name;
    }

    /// <summary>글꼴 파일을 내용 해시 이름으로 카드 폴더에 복사하고 그 파일 이름을 돌려준다.</summary>
    private static string FontFile(string name)
    {
        // The copy is named by an 8-hex-digit SHA-1 of its contents. Identical contents reuse the
        // existing file, and changed contents under the same name get a new file next to the card
        // pages.
        var data = File.ReadAllBytes(FontPath(name));
        var file = "font_" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(data)).ToLowerInvariant()[..8] + Path.GetExtension(name).ToLowerInvariant();
        var dst = Path.Combine(Dir, file);
        if (!File.Exists(dst))
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(dst + ".tmp", data);
            File.Move(dst + ".tmp", dst, overwrite: true);
        }
        return file;
    }

    /// <summary>OBS에 넣는 첫 크기. 카드가 가로 312px로 정해져 있으니 높이는 그림 비율과 캡션 줄 높이(LineH)로 계산하고, 나중에 실제 크기를 다시 맞춘다.</summary>
    public static (int W, int H) EstimateSize(string imagePath, bool caption = true)
    {
        // Only the first frame's pixel size is read. A 600×900 image gives 312 × 1.5 = 468, plus
        // 42.9 for the caption, rounded up to 511. If the image can't be read, the height stays
        // 312.
        const double w = CardW;
        var h = 312.0;
        try
        {
            using var fs = File.OpenRead(imagePath);
            var f = System.Windows.Media.Imaging.BitmapDecoder.Create(fs, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,
                System.Windows.Media.Imaging.BitmapCacheOption.None).Frames[0];
            h = w * (double)f.PixelHeight / f.PixelWidth;
        }
        catch { }
        return (CardW, (int)Math.Ceiling(h + (caption ? LineH : 0)));
    }

    /// <summary>카드 페이지가 body에 data-ready를 달 때까지 기다리는 시간(초).</summary>
    private const double ReadyTimeout = 5;

    /// <summary>페이지가 준비되면 카드 너비·높이와 캡션 줄 높이를 JSON 배열로 돌려준다.</summary>
    private const string MeasureJs = "document.body && document.body.dataset.ready ? JSON.stringify([document.getElementById('card').getBoundingClientRect().width, document.getElementById('card').getBoundingClientRect().height, document.getElementById('line').getBoundingClientRect().height]) : ''";

    /// <summary>카드가 그릴 페이지. card.html의 DATA 블록에 값만 끼운다.</summary>
    public static string CardHtml(string image, string nick, long count, bool caption = true, string font = "")
    {
        // "video" is true when the file extension is .mp4, .webm or .mov.
        var data = new JsonObject
        {
            ["image"] = image,
            ["video"] = VideoExt.Contains(Path.GetExtension(image).ToLowerInvariant()),
            ["nick"] = nick,
            ["count"] = count,
            ["caption"] = caption,
            ["font"] = font,
        };
        // Each key and value is serialized with Raw and joined into one object literal.
        var json = "{" + string.Join(", ", data.Select(kv => JsonSerializer.Serialize(kv.Key, Raw) + ": " + kv.Value!.ToJsonString(Raw))) + "}";
        var src = File.ReadAllText(CardSrc);
        // A replacement delegate is used so that "$" in the JSON isn't read as a group reference.
        // Singleline lets the block span lines.
        return System.Text.RegularExpressions.Regex.Replace(src, @"/\*DATA\*/.*?/\*END\*/", _ => "/*DATA*/" + json + "/*END*/",
            System.Text.RegularExpressions.RegexOptions.Singleline);
    }

    // ------------------------------------------------------------------ OBS (워커 스레드에서만)

    /// <summary>카드 넣기를 워커에 맡긴다.</summary>
    public void Add(string nick, long count, string pageUrl, string baseScene, IEnumerable<string> ruleScenes, Func<string>? baseLater = null)
    {
        // Rule scenes are copied now, so later changes by the caller don't affect this job. If the
        // worker is busy past the due time, there is no extra wait.
        var scenes = ruleScenes.ToHashSet();
        var due = Util.Now() + CardDelay;   // 후원 뒤 잠깐 기다렸다가 카드를 만든다
        jobs.Add(() =>
        {
            var wait = due - Util.Now();
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            DoAdd(nick, count, pageUrl, baseScene, scenes, baseLater);
        });
    }

    /// <summary>
    /// Runs after any adds already queued.
    /// </summary>
    public void Clear() => jobs.Add(DoClear);

    private void Run()
    {
        // Each job's exception is caught and logged, so one failure doesn't stop the loop.
        foreach (var job in jobs.GetConsumingEnumerable())
        {
            try { job(); }
            catch (ObsGoneException e)
            {
                // Drops the connection on ObsGoneException before logging and moving on.
                obs.Drop();
                log($"[{Util.Ts(Util.Now())}] ⚠ 시그벽꾸: OBS에 연결할 수 없습니다 ({e.Message})");
            }
            catch (Exception e)
            {
                log($"[{Util.Ts(Util.Now())}] ⚠ 시그벽꾸 오류: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    private HashSet<string> Inputs()
    {
        // Only browser_source inputs count; DoAdd and DoClear use these names to tell which cards
        // still exist.
        var res = obs.Req("GetInputList", new JsonObject { ["inputKind"] = "browser_source" });
        var arr = res["responseData"]?["inputs"] as JsonArray ?? new JsonArray();
        return arr.Select(x => ((string?)x!["inputName"])!).ToHashSet();
    }

    private int? Item(string scene, string source)
    {
        // Null when OBS reports failure, for example when the source isn't in that scene.
        var res = obs.Req("GetSceneItemId", new JsonObject { ["sceneName"] = scene, ["sourceName"] = source });
        return LazyObs.Ok(res) ? (int)res["responseData"]!["sceneItemId"]! : null;
    }

    private JsonObject Transform(string scene, int item) =>
        (obs.Req("GetSceneItemTransform", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = item })["responseData"]!["sceneItemTransform"]!).AsObject();

    private void DoAdd(string nick, long count, string pageUrl, string baseScene, HashSet<string> ruleScenes, Func<string>? baseLater = null)
    {
        // One time value stamps the logs, the card name, the page name and the saved entry.
        var now = Util.Now();
        var (wallOn, cap, rules, font) = Settings();
        // Nothing is done when the wall is turned off.
        if (!wallOn) return;

        // 같은 후원자·같은 개수의 카드가 OBS에 남아 있으면 새로 만들지 않는다
        if (OnceOn())
        {
            JsonArray same;
            // 복사본을 쓴다. 같은 프로세스 안의 다른 기능도 이 목록을 읽고 바꾸니 잠그지 않은 채 읽지 않는다.
            lock (RegLock) same = new JsonArray(LoadCards(log).Where(c => SameDonor(c, nick, count)).Select(c => c!.DeepClone()).ToArray());
            if (same.Count > 0 && HasCard(same, Inputs(), nick, count))
            {
                log($"[{Util.Ts(now)}] 시그벽꾸: {nick} {count}개 카드가 이미 있어 새로 만들지 않습니다 (같은 후원자·같은 개수는 한 장만)");
                return;
            }
        }
        // 팬더티비 그림 목록을 못 받으면 시그니처인지, 설정된 규칙에 맞는 개수인지 확인하지 못한다
        JsonObject heart;
        // Without the heart list, neither a registered signature nor a rule image can be chosen.
        try { heart = HeartList(pageUrl); }
        catch { log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: 팬더티비 하트 이미지 목록을 받지 못해 시그니처인지 확인하지 못했습니다"); return; }

        // Registered signatures are checked first, and the off list applies only to them.
        var bg = FindTier(OneBj(heart), count);
        if (bg != null && SigOff().Contains(count))
        {
            log($"[{Util.Ts(now)}] 시그벽꾸: {count}개는 BJ 등록 시그 카드를 꺼 두어 만들지 않습니다");
            return;
        }
        Tier tier;
        string label;
        string key;
        bool caption;
        if (bg != null)
        {
            // An entry with only an animated image has no Image to show.
            if (bg.Image == "") { log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: {count}개 하트는 움직이는 이미지만 있어 카드를 만들지 않습니다"); return; }
            tier = bg;
            caption = cap;
            // 키가 같은 카드끼리 위로 쌓는다. 등록 시그는 그 개수가 키다.
            key = $"{bg.Min}~{bg.Max}";
            label = "BJ 등록 시그";
        }
        else
        {
            // 등록 시그가 없을 때만 규칙에 맞는지 본다.
            var rule = PandaOn() ? MatchRule(rules, count) : null;
            if (rule == null) return;
            // 개수별 그림이 없으면 구간 그림을 쓰고, 그것도 없으면 만들지 않는다.
            var too = OneTier(heart, count);
            var found = too ?? RangeTier(heart, count);
            if (found == null) { log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: {count}개에 맞는 구간 기본 하트 그림이 없어 카드를 만들지 않습니다"); return; }
            tier = found;
            caption = rule.Caption;
            label = "범위 " + rule.Label + (too != null ? " · 개수별 기본 그림" : "");
            // 개수별 그림이면 개수를, 구간 그림이면 구간을 키로 쓴다.
            key = too != null ? $"기본 {count}" : $"구간 {tier.Min}~{tier.Max}";
        }

        // The image is downloaded only when its hashed file name isn't already in Dir, and it is
        // written through a temp file.
        var name = ImageName(tier);
        var file = Path.Combine(Dir, name);
        if (!File.Exists(file))
        {
            byte[] bytes;
            try { bytes = Fetch(tier.Image); }
            catch { log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: 시그니처 이미지를 받지 못해 카드를 만들지 않습니다"); return; }
            Directory.CreateDirectory(Dir);
            File.WriteAllBytes(file + ".tmp", bytes);
            File.Move(file + ".tmp", file, overwrite: true);
        }

        // 넣을 장면이 비어 있으면 나중에 알려 주는 장면을 쓰고, 그것도 없으면 지금 장면
        var scene = string.IsNullOrEmpty(baseScene) ? (baseLater?.Invoke() ?? "") : baseScene;
        if (scene != "")
        {
            var scl = obs.Req("GetSceneList", null);
            // The scene is checked only when OBS returns a non-empty list; a missing scene falls
            // back to the current program scene.
            if (scl["responseData"]?["scenes"] is JsonArray sc && sc.Count > 0
                && !sc.Any(s => (string?)s?["sceneName"] == scene))
            {
                log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: 카드를 넣을 장면 '{scene}'이 OBS에 없어 지금 장면에 넣습니다");
                scene = "";
            }
        }
        if (scene == "")
        {
            var cur = obs.Req("GetCurrentProgramScene", null);
            scene = (string?)cur["responseData"]?["currentProgramSceneName"] ?? "";
        }
        // 연출 규칙이 쓰는 장면에는 카드를 넣지 않는다.
        if (ruleScenes.Contains(scene))
        {
            log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: 카드를 넣을 장면 '{scene}'이 연출 규칙 장면이라 만들지 않습니다");
            return;
        }

        JsonArray cards;
        // Loaded under the lock, then changed locally and saved under the lock in the finally
        // block below.
        lock (RegLock) cards = LoadCards(log);
        var names = Inputs();

        // 목록에는 있는데 OBS에서 지워진 카드는 목록에서 뺀다
        foreach (var gone in cards.Where(c => !names.Contains((string?)c!["source"] ?? "")))
            try { File.Delete(Path.Combine(Dir, (string?)gone!["page"] ?? "")); } catch { }
        // Clones are needed because the entries belong to the parsed array.
        cards = new JsonArray(cards.Where(c => names.Contains((string?)c!["source"] ?? "")).Select(c => c!.DeepClone()).ToArray());
        var stamp = Util.Ts(now)[..8];
        var dup = $"{Prefix}{count}개 - {nick} ({stamp})";
        // Numbered suffixes start at 2 until the name is unused in OBS.
        for (int n = 2; names.Contains(dup); n++) dup = $"{Prefix}{count}개 - {nick} ({stamp}) {n}";

        // Page names use the time in milliseconds.
        var page = $"card_{(long)(now * 1000)}.html";
        string fontFile;
        // A font file is copied only when a font is chosen and the caption is shown.
        try { fontFile = font != null && caption ? FontFile(font) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { fontFile = ""; }       // 글꼴 파일을 옮기지 못하면 글꼴을 적지 않는다
        File.WriteAllText(Path.Combine(Dir, page), CardHtml(name, nick, count, caption, fontFile), new UTF8Encoding(false));

        // 처음 크기는 그림 비율로 어림하고, 그려진 뒤에 다시 맞춘다.
        var (probeW, probeH) = EstimateSize(Path.Combine(Dir, name), caption);
        var w0 = probeW; var h0 = probeH;
        // Created at the estimated size so the page isn't drawn at a default size before Place
        // resizes it.
        var created = obs.Req("CreateInput", new JsonObject
        {
            ["sceneName"] = scene,
            ["inputName"] = dup,
            ["inputKind"] = "browser_source",
            ["sceneItemEnabled"] = false,      // 숨겨 만들어 크기를 맞춘 뒤에 보인다
            ["inputSettings"] = new JsonObject
            {
                ["is_local_file"] = true,
                ["local_file"] = Path.Combine(Dir, page),
                // 알람 박스처럼 OBS 기본값 그대로 만들면 페이지가 800×600으로 그려져 카드가 잘린다
                ["width"] = w0,
                ["height"] = h0,
            },
        });
        if (!LazyObs.Ok(created))
        {
            var st = created["requestStatus"];
            // Uses OBS's comment, or else the status code's JSON, or else "None".
            var reason = (string?)st?["comment"] is { Length: > 0 } c ? c : st?["code"]?.ToJsonString() ?? "None";
            log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: OBS에 카드 소스를 만들지 못했습니다 ({reason})");
            return;
        }
        var me = (int)created["responseData"]!["sceneItemId"]!;
        string how;
        // The finally block runs even if Place throws. The card is still shown and saved, and the
        // exception then reaches Run's log instead of the success line.
        try { how = Place(scene, dup, me, key, cards, page, w0, h0, now, caption); }
        finally
        {
            obs.Req("SetSceneItemEnabled", new JsonObject { ["sceneName"] = scene, ["sceneItemId"] = me, ["sceneItemEnabled"] = true });
            cards.Add(new JsonObject
            {
                ["source"] = dup, ["key"] = key, ["page"] = page, ["scene"] = scene,
                ["nick"] = nick, ["count"] = count, ["time"] = Util.Ts(now),
            });
            lock (RegLock) SaveCards(cards);
        }
        log($"[{Util.Ts(now)}] ◆ 시그벽꾸: '{scene}' 장면에 카드 추가 — {nick} {count}개 · {label} ({how})");
    }

    /// <summary>실제 크기를 맞춘 뒤, 같은 키의 카드 위에 쌓거나 빈 자리를 고른다.</summary>
    private string Place(string scene, string source, int me, string key, JsonArray cards, string page, int w0, int h0, double now, bool caption = true)
    {
        double w, capH;
        // Measuring renders the page separately from OBS.
        var m = Measure(page);
        if (m == null)
        {
            log($"[{Util.Ts(now)}] ⚠ 시그벽꾸: 카드 크기를 재지 못해 어림한 크기로 둡니다");
            // Without a measurement, the estimated width and the estimated caption height are
            // used.
            w = w0; capH = caption ? LineH : 0;
        }
        else
        {
            w = m.Value.W; capH = m.Value.Cap;
            // Settings change only if the measured size differs from the estimate; refreshnocache
            // then reloads the page at the new size.
            if (m.Value.W != w0 || m.Value.H != h0)
            {
                obs.Req("SetInputSettings", new JsonObject
                {
                    ["inputName"] = source,
                    ["inputSettings"] = new JsonObject { ["width"] = m.Value.W, ["height"] = m.Value.H },
                });
                // 크기를 바꾼 뒤 페이지를 다시 읽게 한다.
                obs.Req("PressInputPropertiesButton", new JsonObject { ["inputName"] = source, ["propertyName"] = "refreshnocache" });
            }
        }
        double h = m?.H ?? h0;

        // 같은 장면에 남아 있는 카드와 그 위치
        var same = new List<(JsonNode Card, int Id, JsonObject Tr)>();
        // Only list entries in this scene whose item still resolves are kept, with one Item and
        // one Transform request each.
        foreach (var card in cards)
        {
            if ((string?)card!["scene"] != scene) continue;
            if (Item(scene, (string?)card["source"] ?? "") is not { } other) continue;
            same.Add((card, other, Transform(scene, other)));
        }

        // 쌓기가 켜져 있으면 같은 키의 마지막 카드 바로 위에 놓는다.
        var last = StackOn() ? same.LastOrDefault(x => (string?)x.Card["key"] == key) : default;
        if (last.Tr is { } tr)
        {
            var posX = (double)tr["positionX"]!;
            var posY = (double)tr["positionY"]!;
            // One caption line, scaled by that card's scaleY. With a caption of 42.9 and a scale
            // of 0.49, the step is about 21.02. The new card sits one step higher, so the older
            // card's bottom strip of that height lies outside the new card's area.
            var step = (capH > 0 ? capH : LineH) * (double)tr["scaleY"]!;
            var newY = posY - step;
            // When there's no room above, the new card takes the old position. Same-key cards in
            // that column (x within 1 px) at or below it move down one step, using the positions
            // read earlier.
            if (newY < 0)
            {
                // 위에 자리가 없으면 그 자리에 놓고, 그 아래 같은 키 카드들을 한 칸씩 내린다.
                newY = posY;
                foreach (var x in same)
                    if ((string?)x.Card["key"] == key && Math.Abs((double)x.Tr["positionX"]! - posX) < 1 && (double)x.Tr["positionY"]! >= posY - 0.5)
                        obs.Req("SetSceneItemTransform", new JsonObject
                                   { ["sceneName"] = scene, ["sceneItemId"] = x.Id, ["sceneItemTransform"] = new JsonObject { ["positionY"] = (double)x.Tr["positionY"]! + step } });
            }
            obs.Req("SetSceneItemTransform", new JsonObject
            {
                ["sceneName"] = scene,
                ["sceneItemId"] = me,
                ["sceneItemTransform"] = new JsonObject { ["alignment"] = 4, ["positionX"] = posX, ["positionY"] = newY, ["scaleX"] = (double)tr["scaleX"]!, ["scaleY"] = (double)tr["scaleY"]! },
            });
            return "같은 시그 위";
        }

        // The scale is taken from the first tracked card in the scene, in list order, or NewScale
        // when there is none.
        var first = same.Count > 0 ? (double)same[0].Tr["scaleX"]! : NewScale;
        var firstScaleY = same.Count > 0 ? (double)same[0].Tr["scaleY"]! : NewScale;
        var occupied = same.Select(x => ItemBox(x.Tr)).ToList();
        var res = obs.Req("GetVideoSettings", null)["responseData"];
        // Falls back to 1920×1080 if OBS omits the base size.
        double canvasW = (double?)res?["baseWidth"] ?? 1920;
        double canvasH = (double?)res?["baseHeight"] ?? 1080;

        // The measured size and the gap are scaled before searching for a slot, and the occupied
        // boxes are already in scene units.
        w *= first; h *= firstScaleY; var gap = Gap * first;
        var (slotX, slotY) = FreeSlot(occupied, w, h, gap, canvasW, canvasH);

        obs.Req("SetSceneItemTransform", new JsonObject
        {
            ["sceneName"] = scene,
            ["sceneItemId"] = me,
            ["sceneItemTransform"] = new JsonObject { ["alignment"] = 4, ["positionX"] = slotX, ["positionY"] = slotY, ["scaleX"] = first, ["scaleY"] = firstScaleY },
        });
        return "빈자리";
    }

    private static (int W, int H, double Cap)? Measure(string page)
    {
        // Null when no measuring browser exists or the page never becomes ready.
        var json = WidgetBrowser.Get()?.Measure(Path.Combine(Dir, page), MeasureJs, ReadyTimeout, 0.2);
        // getBoundingClientRect의 소수부를 버리면 캡션 글자 일부가 잘린다
        if (!string.IsNullOrEmpty(json) && JsonNode.Parse(json) is JsonArray m)
            return ((int)Math.Ceiling((double)m[0]!), (int)Math.Ceiling((double)m[1]!), (double)m[2]!);
        return null;
    }

    /// <summary>
    /// Pages are deleted for every entry, and sources only for those still in OBS. Downloaded
    /// images and font copies stay in Dir, and the list is saved empty afterwards.
    /// </summary>
    private void DoClear()
    {
        var now = Util.Now();
        JsonArray cards;
        lock (RegLock) cards = LoadCards(log);   // 목록 파일이 깨졌으면 먼저 옮겨 둔다
        var names = Inputs();
        var removed = 0;
        foreach (var c in cards)
        {
            var src = (string?)c!["source"] ?? "";
            if (names.Contains(src))
            {
                obs.Req("RemoveInput", new JsonObject { ["inputName"] = src });
                removed++;
            }
            try { File.Delete(Path.Combine(Dir, (string?)c["page"] ?? "")); } catch { }
        }
        lock (RegLock) SaveCards(new JsonArray());
        log($"[{Util.Ts(now)}] [시그벽꾸] OBS에서 카드 {removed}장을 지웠습니다");
    }

    /// <summary>
    /// Null for missing values or values that can't be read as an int.
    /// </summary>
    internal static int? IntOf(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    /// <summary>min과 max가 같은 단일 개수 규칙인지.</summary>
    internal static bool IsSingle(JsonNode? r)
    {
        // A rule without "max" is never single.
        var max = IntOf(r?["max"]);
        return max != null && max == IntOf(r?["min"]);
    }

    /// <summary>
    /// A missing or non-int "min" counts as 0.
    /// </summary>
    internal static int MinOf(JsonNode? r) => IntOf(r?["min"]) ?? 0;

    /// <summary>
    /// True only for a literal false, so missing or null values leave settings on.
    /// </summary>
    internal static bool IsFalse(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.False;

    /// <summary>
    /// Requires a JSON number that fits an int; values such as 1.5 give null.
    /// </summary>
    internal static int? NumberOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out var i) ? i : null;
}
