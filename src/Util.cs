/*
 * Shared helpers: one long-lived HttpClient with per-call timeouts, number and timestamp
 * formatting that matches Python output, and path discovery. RepoRoot walks up from the executable
 * to the folder holding shared/ui.json. Installed looks for Update.exe in that folder's parent,
 * and that check selects where user data lives.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace NORVIVO;

public static class Util
{
    // 공유 pooled client — 호출부마다 설정을 바꾸지 않을 것. 절대 Dispose 하지 않음
    public static readonly HttpClient Web = MakeWeb();
    static HttpClient MakeWeb()
    {
        var h = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };     // Send 의 CTS 가 호출별로 시간 제한
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return h;
    }

    /// <summary>
    /// Formats Unix seconds as local HH:mm:ss plus milliseconds. The fraction is rounded to
    /// microseconds, carried into the seconds if it reaches a full second, and then truncated to
    /// milliseconds. For example, 12.9999996 rounds to 1000000 µs and prints as second 13 with
    /// .000.
    /// </summary>
    public static string Ts(double t)
    {
        double fl = Math.Floor(t);
        long us = (long)Math.Round((t - fl) * 1_000_000, MidpointRounding.ToEven);   // numpy/Python round() 와 동일 규칙
        long sec = (long)fl;
        if (us >= 1_000_000) { sec++; us -= 1_000_000; }
        var dt = DateTimeOffset.FromUnixTimeSeconds(sec).ToLocalTime();
        return $"{dt:HH:mm:ss}.{us / 1000:D3}";
    }

    /// <summary>python json.dumps 가 float 를 쓰는 방식: 정수값도 ".0" 을 붙이고, 왕복 가능한 표기(R)를 쓴다</summary>
    public static string PyFloat(double v)
    {
        string s = v.ToString("R", CultureInfo.InvariantCulture);
        // 5 becomes "5.0", 0.1 stays "0.1", and 1E+20 keeps its exponent unchanged.
        return s.Contains('.') || s.Contains('E') ? s : s + ".0";
    }

    public static string F(double v, int digits) => v.ToString("F" + digits, CultureInfo.InvariantCulture);

    public static double Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>
    /// Blocks until the whole response body is read or the timeout cancels the request. Both
    /// cancellation and a non-success status end in an exception.
    /// </summary>
    public static HttpResponseMessage Send(HttpRequestMessage req, int seconds)
    {
        using var cts = new CancellationTokenSource(seconds * 1000);
        return Web.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token)
                  .GetAwaiter().GetResult().EnsureSuccessStatusCode();
    }

    public static string RepoRoot
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "shared", "ui.json"))) d = d.Parent;
            // Throws when no ancestor folder holds shared/ui.json, which also makes Installed,
            // UpdateExe and UserRoot throw.
            return d?.FullName ?? throw new InvalidOperationException("shared/ui.json 을 찾을 수 없습니다.");
        }
    }

    public static bool Installed => File.Exists(UpdateExe);

    /// <summary>RepoRoot 상위 폴더의 Update.exe — 업데이트 적용을 위임하는 런처</summary>
    public static string UpdateExe
    {
        get
        {
            var up = new DirectoryInfo(RepoRoot).Parent;
            return up == null ? "" : Path.Combine(up.FullName, "Update.exe");
        }
    }

    /// <summary>
    /// Installed copies keep user data under roaming app data; otherwise it sits inside the
    /// repository tree.
    /// </summary>
    public static string UserRoot => Installed
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppInfo.Id)
        : RepoRoot;

    public static string DataDir => Path.Combine(UserRoot, "data");
}
