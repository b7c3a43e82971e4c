/*
 * Deletes files under the data folders in two passes. The first pass removes every file older than
 * KeepDays, and if the rest still exceeds MaxMb, the second removes the oldest remaining files
 * until the total fits. Files named by the test manifest, and their paired widget records, are
 * skipped in both passes. Only the first pass's count and bytes are returned.
 */
using System.IO;

namespace NORVIVO;

/// <summary>하드디스크가 가득 차 프로그램이 멈추지 않도록 3일이 지난 기록을 지웁니다.</summary>
public static class Cleanup
{
    public const int KeepDays = 3; // 기준(3일)
    const int MaxMb = 1024;
    public static (int n, long bytes) CleanOldRecords(Action<string> log)
    {
        // The cutoff uses local time, so a run at noon removes anything last written before noon
        // three days earlier.
        var limit = DateTime.Now.AddDays(-KeepDays);
        var protected_ = ProtectedFiles();
        int n = 0, fail = 0;
        long freed = 0;
        foreach (var folder in Folders)
        {
            var dir = Path.Combine(Util.DataDir, folder);
            if (Directory.Exists(dir))
                foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    if (protected_.Contains(f.FullName)) continue;
                    // A file that cannot be read or deleted counts as a failure and is reported
                    // rather than thrown.
                    try { if (f.LastWriteTime < limit) { var len = f.Length; f.Delete(); n++; freed += len; } }
                    catch { fail++; }
                }
        }
        if (n > 0 || fail > 0) log($"[기록 정리] {KeepDays}일 지난 기록 {n}개 삭제 ({Util.F(freed / 1048576.0, 1)}MB)" + (fail > 0 ? $", 사용 중이라 못 지운 파일 {fail}개" : ""));
        else log($"[기록 정리] {KeepDays}일 지난 기록 없음");

        // 기록이 1GB를 넘으면 오래된 것부터 3일 안의 것도 지웁니다
        var files = Folders.SelectMany(f => { var d = Path.Combine(Util.DataDir, f); return Directory.Exists(d) ? new DirectoryInfo(d).EnumerateFiles("*", SearchOption.AllDirectories).Where(f => !protected_.Contains(f.FullName)) : []; }).ToList();
        // Lengths are read again here, and a file that has vanished counts as zero.
        long total = files.Sum(f => { try { return f.Length; } catch { return 0L; } });
        int n2 = 0; long freed2 = 0;
        // Oldest UTC write time goes first, with ties broken by full path so the order is stable.
        foreach (var f in files.OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.FullName, StringComparer.Ordinal))
        {
            // Cap is MaxMb MB; deletion stops as soon as the total fits.
            if (total <= MaxMb * 1024L * 1024) break;
            // A failed deletion leaves the total unchanged and the loop moves to the next file.
            try { long len = f.Length; f.Delete(); total -= len; n2++; freed2 += len; } catch { }
        }
        if (n2 > 0) log($"[기록 정리] 기록이 {MaxMb}MB를 넘어 오래된 기록 {n2}개 삭제 ({Util.F(freed2 / 1048576.0, 1)}MB)");
        return (n, freed);
    }

    /// <summary>검증 기준(manifest.json)이 쓰는 녹화·소리 파일과 같은 이름의 위젯 기록은 지우지 않습니다.</summary>
    static HashSet<string> ProtectedFiles()
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A missing or malformed manifest leaves the set empty, so no file is protected.
            var manifest = File.ReadAllText(Path.Combine(Util.RepoRoot, "shared", "expected", "manifest.json"));
            foreach (var c in (System.Text.Json.Nodes.JsonNode.Parse(manifest)?["cases"]?.AsArray() ?? []))
            {
                foreach (var key in new[] { "recording", "audio" })
                    if ((string?)c?[key] is { } p) paths.Add(Path.GetFullPath(Path.Combine(Util.RepoRoot, p)));
                // Also protects the widget record paired with each recording, in the same folder,
                // with obs_ws_ replaced by widget_ and .jsonl.gz by .jsonl.
                if ((string?)c?["recording"] is { } rec)
                    paths.Add(Path.GetFullPath(Path.Combine(Util.RepoRoot, Path.GetDirectoryName(rec) ?? "", Path.GetFileName(rec).Replace("obs_ws_", "widget_").Replace(".jsonl.gz", ".jsonl"))));
            }
        }
        catch { }
        return paths;
    }

    static readonly string[] Folders = ["recordings", "results", "alert_images", "logs"];
}
