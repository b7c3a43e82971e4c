/*
 * Compares dotted version strings, filters the release list from the server's update info, keeps a
 * small JSON state file under local app data, and performs the self-update. ShouldAnnounce,
 * MarkAnnounced and AfterUpdate share that file through Load and Save, recording the last
 * announced latest version and the last version that ran. DownloadAndRestart tries the primary API
 * base first and then the others, sending the account headers on each request through
 * AuthDownloader, before handing off to the update manager to apply and restart.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Velopack;
using Velopack.Sources;

namespace NORVIVO;

public static class Updates
{
    /// <summary>
    /// Load treats a missing or unreadable state file as an empty object.
    /// </summary>
    static readonly string State = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "updates.json");
    /// <summary>
    /// Check interval: five minutes when Update.exe is present, one minute otherwise.
    /// </summary>
    public static readonly TimeSpan CheckEvery = Util.Installed ? TimeSpan.FromMinutes(5) : TimeSpan.FromMinutes(1);
    public static readonly Dictionary<string, string> Kinds = new() { ["new"] = "새 기능", ["fix"] = "고침", ["imp"] = "개선", ["안내"] = "안내" };
    /// <summary>
    /// Style names for kind chips; kinds absent here get an empty style in UpdateWindow.Item.
    /// </summary>
    public static readonly Dictionary<string, string> Chip = new() { ["new"] = "scene", ["fix"] = "timeline", ["imp"] = "yycam" };

    public static Action? BeforeRestart;

    /// <summary>
    /// Splits on dots and parses each part, so "1.10.2" gives [1,10,2]. Any part that is
    /// non-numeric, empty or overflowing turns the whole result into [0]; this covers null, "",
    /// "1..2" and "1.2-beta".
    /// </summary>
    public static int[] Ver(string? s)
    {
        try { return (s ?? "").Split('.').Select(int.Parse).ToArray(); } catch (FormatException) { return new[] { 0 }; } catch (OverflowException) { return new[] { 0 }; }
    }

    /// <summary>
    /// Compares part by part numerically, so "1.10" is above "1.9". When one version is a prefix of
    /// the other, the longer one wins, so "1.2.0" is above "1.2".
    /// </summary>
    public static int Cmp(string a, string b)
    {
        var x = Ver(a); var y = Ver(b);
        for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
            if (x[i] != y[i]) return x[i].CompareTo(y[i]);
        return x.Length.CompareTo(y.Length);
    }

    static JsonObject Load()
    {
        // Any read or parse failure, or JSON that is not an object, yields a fresh empty object.
        try { return JsonNode.Parse(File.ReadAllText(State)) as JsonObject ?? new JsonObject(); }
        catch { return new JsonObject(); }
    }

    static void Save(JsonObject d)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(State)!);
        // Writes a .tmp sibling and then moves it over the state file with overwrite, so the file
        // is replaced as a whole.
        File.WriteAllText(State + ".tmp", d.ToJsonString(), new UTF8Encoding(false));
        File.Move(State + ".tmp", State, true);
    }

    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// A missing latest reads as null, which Ver turns into [0], so it does not count as newer than
    /// a normal version.
    /// </summary>
    public static bool Newer(JsonObject? info) => info != null && Cmp(Str(info["latest"]), AppInfo.Version) > 0;

    public static bool Outdated(JsonObject? info) => info != null && Cmp(AppInfo.Version, Str(info["min_supported"]) ?? "0") < 0;

    public static string Latest(JsonObject? info) => Str(info!["latest"]) ?? "";

    /// <summary>
    /// Keeps releases that have an items array and a string version within (lo, hi], ordered newest
    /// first by Cmp. With lo 1.2 and hi 1.4, releases 1.3 and 1.4 are kept but 1.2 is not. A
    /// missing releases array gives an empty list.
    /// </summary>
    public static List<JsonObject> ReleasesBetween(JsonObject? info, string lo, string hi)
    {
        var arr = info?["releases"] as JsonArray ?? new JsonArray();
        return arr.OfType<JsonObject>().Where(r => r["items"] is JsonArray && Str(r["version"]) is { } v && Cmp(lo, v) < 0 && Cmp(v, hi) <= 0)
            .OrderByDescending(r => Str(r["version"]), Comparer<string>.Create(Cmp)).ToList();
    }

    /// <summary>
    /// A newer latest is announced until MarkAnnounced stores it as shown; after that, only a
    /// different latest is announced again.
    /// </summary>
    public static bool ShouldAnnounce(JsonObject? info) => Newer(info) && Str(Load()["shown"]) != Latest(info);

    public static void MarkAnnounced(JsonObject? info)
    {
        var d = Load();
        d["shown"] = Latest(info);
        Save(d);
    }

    /// <summary>
    /// Returns null when installed or when info is null. Otherwise it returns the highest release
    /// version below the running version, or "0" if there is none.
    /// </summary>
    public static string? DevChanges(JsonObject? info)
    {
        if (Util.Installed || info == null) return null;
        var arr = info["releases"] as JsonArray ?? new JsonArray();
        var newer = arr.OfType<JsonObject>().Select(r => Str(r["version"])!).Where(v => Cmp(v, AppInfo.Version) < 0).ToList();
        return newer.Count == 0 ? "0" : newer.Max(Comparer<string>.Create(Cmp));
    }

    /// <summary>
    /// Stores the running version as last_version, writing only when it changed. It returns the
    /// previous value only if it is older: last 1.3 with running 1.4 returns "1.3", while a first
    /// run or a downgrade returns null.
    /// </summary>
    public static string? AfterUpdate()
    {
        var d = Load();
        var last = Str(d["last_version"]);
        if (last != AppInfo.Version) { d["last_version"] = AppInfo.Version; Save(d); }
        return last != null && Cmp(last, AppInfo.Version) < 0 ? last : null;
    }

    public static bool CanSelfUpdate => Util.Installed;

    /// <summary>
    /// 새 버전을 받아 즉시 적용·재시작합니다.
    /// progress = (퍼센트 0~100, 총크기 byte)
    /// </summary>
    public static async Task<bool> DownloadAndRestart(Account acc, Action<int, long> progress)
    {
        // UpdateHeaders runs on the thread pool, away from the calling thread.
        var headers = await Task.Run(acc.UpdateHeaders);
        // Primary base first, then the remaining bases without repeating it.
        var order = new List<string> { AppInfo.ApiBase };
        order.AddRange(AppInfo.ApiBases.Where(b => b != AppInfo.ApiBase));
        UpdateManager? mgr = null;
        UpdateInfo? info = null;
        for (int i = 0; i < order.Count; i++)
        {
            mgr = new UpdateManager(new SimpleWebSource(order[i] + "/v1/updates/", new AuthDownloader(headers)));
            // The filter lets a failure on any base but the last be noted and retried with the
            // next base. A failure on the last base propagates to the caller. A check that finds
            // no update leaves info null, so the method returns false.
            try { info = await mgr.CheckForUpdatesAsync(); break; }
            catch (Exception ex) when (i + 1 < order.Count)
            {
                Account.Note($"[업데이트] 업데이트 목록을 받지 못해 다른 서버 주소로 다시 시도합니다 ({ex.GetType().Name})");
            }
        }
        if (info == null) return false;
        // Percent reports from the downloader are paired with the full release size for the
        // dialog's MB text.
        long total = info.TargetFullRelease.Size;
        progress(0, total);
        await mgr!.DownloadUpdatesAsync(info, p =>
            progress(p, total));
        // Runs before the call below, which ends this process.
        BeforeRestart?.Invoke();
        mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);   // Update.exe 가 종료/재기동 담당 (현재 프로세스가 여기서 종료됨)
        return true;
    }

    // 인증 헤더를 붙이려 기본 HttpClientFileDownloader 를 감싼다
    sealed class AuthDownloader : IFileDownloader
    {
        readonly IDictionary<string, string> extra;
        readonly HttpClientFileDownloader inner;
        public AuthDownloader(IDictionary<string, string> extra) { this.extra = extra; inner = new HttpClientFileDownloader(); }
        /// <summary>
        /// Copies the request's own headers and then writes the account headers over them, so the
        /// account value wins on a clash; the incoming dictionary is not modified.
        /// </summary>
        IDictionary<string, string> H(IDictionary<string, string>? h)
        {
            var m = h != null ? new Dictionary<string, string>(h) : new Dictionary<string, string>();
            foreach (var (k, v) in extra) m[k] = v;
            return m;
        }
        public Task DownloadFile(string url, string targetFile, Action<int> progress, IDictionary<string, string>? headers = null, double timeout = 30, CancellationToken cancelToken = default)
            => inner.DownloadFile(url, targetFile, progress, H(headers), timeout, cancelToken);
        public Task<byte[]> DownloadBytes(string url, IDictionary<string, string>? headers = null, double timeout = 30)
            => inner.DownloadBytes(url, H(headers), timeout);
        public Task<string> DownloadString(string url, IDictionary<string, string>? headers = null, double timeout = 30)
            => inner.DownloadString(url, H(headers), timeout);
    }
}
