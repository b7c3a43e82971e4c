/*
 * Finds Windows shortcuts under the desktop, Start Menu and pinned-taskbar folders whose target
 * file is obs64.exe, and removes the --remote-debugging-port option from their arguments. Each
 * shortcut is read and written through the late-bound WScript.Shell COM object. Restore runs only
 * while a backup JSON file exists in LocalApplicationData. It rewrites writable shortcuts directly
 * and puts the rest into batched PowerShell scripts that start with the runas verb. It then
 * rescans to count what was restored, and it deletes the backup only when nothing failed, so a
 * later launch retries.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORVIVO;

/// <summary>OBS 바로가기 정리 (예전 버전에서 남은 연동 옵션 `--remote-debugging-port` 를 빼내고 되돌림)</summary>
public static class ObsShortcuts
{
    /// <summary>
    /// Matches the bare option or the option with an =value up to the next whitespace, e.g.
    /// "--remote-debugging-port=9222".
    /// </summary>
    private static readonly Regex OptionRe = new(@"--remote-debugging-port(?:=\S*)?");
    /// <summary>
    /// Cap on the base64 length of one elevated script, also reused below as the per-process wait
    /// in milliseconds (30 seconds).
    /// </summary>
    private const int EncodedMax = 30000;

    /// <summary>
    /// A JSON object keyed by shortcut path; whether this file exists is what makes Restore do any
    /// work.
    /// </summary>
    private static string Backup => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "obs_shortcuts_backup.json");

    internal static string Env(string k, string d = "") => Environment.GetEnvironmentVariable(k) ?? d;

    private static string[] Folders()
    {
        var appdata = Env("APPDATA");
        var programdata = Env("PROGRAMDATA", @"C:\ProgramData");
        var userprofile = Env("USERPROFILE");
        var publicd = Env("PUBLIC", @"C:\Users\Public");
        return new[]
        {
            Path.Combine(userprofile, "Desktop"),
            Path.Combine(publicd, "Desktop"),
            Path.Combine(appdata, @"Microsoft\Windows\Start Menu"),
            Path.Combine(programdata, @"Microsoft\Windows\Start Menu"),
            Path.Combine(appdata, @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"),
        };
    }

    private static object Shell() => Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;

    /// <summary>바로가기로 켜지는 OBS 실행 파일(64비트만)의 (바로가기 경로, 인자) 들</summary>
    public static List<(string Path, string Args)> FindShortcuts()
    {
        // dynamic is needed because the COM object is late-bound; CreateShortcut on an existing
        // .lnk loads its stored target and arguments.
        dynamic shell = Shell();
        var found = new List<(string, string)>();
        // A file reached twice, compared case-insensitively, is read only once, which also keeps
        // the paths distinct for the dictionary Restore builds.
        var seen = new HashSet<string>();
        foreach (var folder in Folders())
        {
            if (!Directory.Exists(folder)) continue;
            IEnumerable<string> files;
            try
            {
                // ToList forces enumeration inside the try, so an error from a folder skips that
                // whole folder; the lowercase sort gives a stable order.
                files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .Where(p => p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.ToLowerInvariant(), StringComparer.Ordinal)
                    .ToList();
            }
            catch { continue; }
            foreach (var path in files)
            {
                if (!seen.Add(path.ToLowerInvariant())) continue;
                try
                {
                    dynamic? link = shell.CreateShortcut(path);
                    // Only the file name is compared, so obs64.exe in any folder matches.
                    if (!string.Equals(Path.GetFileName((string)(link.TargetPath ?? "")), "obs64.exe", StringComparison.OrdinalIgnoreCase))
                        continue;
                    found.Add((path, (string)(link.Arguments ?? "")));
                }
                catch { } // 깨진 바로가기는 건너뜁니다
            }
        }
        return found;
    }

    private static bool Writable(string path)
    {
        // The open only probes for write access and the handle closes at once; false sends the
        // shortcut to the elevated path.
        try { using var fs = File.Open(path, FileMode.Open, FileAccess.ReadWrite); return true; }
        catch { return false; }
    }

    /// <summary>옵션을 뺀 인자 — 백업에 옵션 없는 원래 인자가 있으면 그것을 그대로</summary>
    public static string RestoredArgs(string path, string args)
    {
        // The indexer yields null for a path that has no entry, and a non-string value fails the
        // cast or TryGetValue.
        var backup = LoadBackup()[path] as JsonValue;
        if (backup != null && backup.TryGetValue<string>(out var b) && !OptionRe.IsMatch(b))
        {
            return b;
        }
        // E.g. "--a --remote-debugging-port=9222 --b" becomes "--a  --b", and the whitespace
        // collapse then gives "--a --b".
        var cleaned = OptionRe.Replace(args ?? "", "");
        cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
        return cleaned;
    }

    private static JsonObject LoadBackup()
    {
        try
        {
            // A missing file, invalid JSON or a non-object root all give an empty object, so
            // callers fall back to regex cleaning.
            if (JsonNode.Parse(File.ReadAllText(Backup)) is JsonObject o) return o;
            return new JsonObject();
        }
        catch { return new JsonObject(); }
    }

    /// <summary>
    /// The text travels as base64 of UTF-16 and is decoded inside PowerShell, so quotes, $ or
    /// non-ASCII characters in paths cannot break the generated line.
    /// </summary>
    private static string PsQuote(string s) =>
        "[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" +
        Convert.ToBase64String(Encoding.Unicode.GetBytes(s)) + "'))";

    /// <summary>
    /// -EncodedCommand takes base64 of UTF-16LE, which is what Encoding.Unicode produces.
    /// </summary>
    internal static string Encoded(string script) => Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

    /// <summary>보호된 폴더의 바로가기를 한 번의 권한 확인으로 되돌립니다 (바로가기별로 창을 띄우지 않음)</summary>
    private static bool RunElevated(List<(string Path, string Args)> items)
    {
        var exe = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        var chunks = new List<List<string>>();
        var current = new List<string>();
        foreach (var (path, args) in items)
        {
            var line = $"$l = $sh.CreateShortcut({PsQuote(path)}); $l.Arguments = {PsQuote(args)}; $l.Save()";
            // Measures the chunk with its header plus this line; if that would pass the cap, the
            // current chunk is closed first. The Count check keeps a lone oversized line from
            // leaving an empty chunk.
            if (current.Count > 0 && Encoded(string.Join("\r\n", current.Prepend("$sh = New-Object -ComObject WScript.Shell").Append(line)) + "\r\n").Length > EncodedMax)
            {
                chunks.Add(current);
                current = new List<string>();
            }
            current.Add(line);
        }
        if (current.Count > 0) chunks.Add(current);
        var ok = true;
        foreach (var chunk in chunks)
        {
            var encoded = Encoded(string.Join("\r\n", chunk.Prepend("$sh = New-Object -ComObject WScript.Shell"))
                                  + "\r\n");
            // A chunk still over the cap (a single huge line) is skipped and marks failure, but
            // later chunks still run.
            if (encoded.Length > EncodedMax) { ok = false; continue; }
            var psi = new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden", "-EncodedCommand", encoded })
                psi.ArgumentList.Add(a);
            try
            {
                using var proc = Process.Start(psi);
                // ok only records that the process started; whether shortcuts actually changed is
                // settled by Restore's rescan.
                proc?.WaitForExit(EncodedMax);
                ok &= proc != null;
            }
            catch (System.ComponentModel.Win32Exception)
            { // 권한 확인 창에서 취소
                // Remaining chunks are not started once the user declines.
                return false;
            }
        }
        return ok;
    }

    private static string Place(string path)
    {
        // The first match wins and gives a Korean label for the log, e.g. a path under "...\Start
        // Menu\Programs\..." gives the Start Menu label.
        var lower = path.ToLowerInvariant();
        if (lower.Contains("user pinned")) return "작업 표시줄";
        if (lower.Contains("start menu")) return "시작 메뉴";
        if (lower.Contains("desktop")) return "바탕화면";
        return Path.GetFileName(path);
    }

    public static int Restore(Action<string> log)
    {
        if (!File.Exists(Backup)) return 0;
        List<(string Path, string Args)> found;
        try { found = FindShortcuts(); }
        catch (Exception ex)
        {
            log($"[OBS 바로가기] ⚠ 바로가기를 확인하지 못했습니다 ({ex.GetType().Name})");
            return 0;
        }
        var affected = found.Where(x => OptionRe.IsMatch(x.Args)).ToList();
        // When no shortcut still carries the option, the backup is no longer needed.
        if (affected.Count == 0)
        {
            File.Delete(Backup);
            return 0;
        }
        var elevating = new List<(string, string)>();
        dynamic shell = Shell();
        foreach (var (path, args) in affected)
        {
            if (Writable(path))
            {
                dynamic? link = shell.CreateShortcut(path);
                link.Arguments = RestoredArgs(path, args);
                link.Save();
            }
            else
            {
                elevating.Add((path, RestoredArgs(path, args)));
            }
        }
        if (elevating.Count > 0)
        {
            log($"[OBS 바로가기] 바로가기 {elevating.Count}개는 관리자 권한이 필요합니다 — Windows 권한 확인 창에서 '예'를 눌러 주세요");
            // The result is ignored here; the rescan below decides success.
            RunElevated(elevating);
        }
        var now = FindShortcuts().ToDictionary(x => x.Path, x => x.Args);
        // A shortcut missing from the rescan counts as restored, since its default "" has no
        // option.
        var restored = affected.Where(x => !OptionRe.IsMatch(now.GetValueOrDefault(x.Path, ""))).Select(x => x.Path).ToList();
        var failed = affected.Count - restored.Count;
        if (restored.Count > 0)
        {
            log($"[OBS 바로가기] ✔ 바로가기 {restored.Count}개에서 예전 연동 옵션을 뺐습니다 ({string.Join(", ", restored.Select(Place))})" +
                " — 이제 OBS를 평소처럼 켜면 됩니다");
        }
        if (failed > 0)
        {
            log($"[OBS 바로가기] ⚠ 바로가기 {failed}개는 되돌리지 못했습니다 (권한 확인을 거절했거나 실패) — 다음에 {AppInfo.Name}를 켤 때 다시 묻습니다");
        }
        else
        {
            // The backup is deleted only on full success, so failed shortcuts are retried with the
            // stored original arguments.
            File.Delete(Backup);
        }
        return restored.Count;
    }

    /// <summary>OBS가 예전 옵션으로 켜진 채 있으면 경고 (이미 켜진 OBS에는 적용되지 않습니다)</summary>
    public static bool CheckRunning(Action<string> log)
    {
        // Item2 of each entry from ObsSetup.RunningObs is tested for the option; null counts as no
        // match.
        var running = ObsSetup.RunningObs().Any(r => OptionRe.IsMatch(r.Item2 ?? ""));
        if (!running) return false;
        log("[OBS 연동] ⚠ OBS가 예전 연동 옵션(디버깅 포트)으로 켜져 있습니다 → 보안을 위해 방송이 끝난 뒤 OBS를 껐다가 다시 실행해 주세요.\n" +
            "     (이제 이 옵션은 쓰지 않습니다. 바로가기에서도 뺐으니 평소처럼 켜면 됩니다)");
        return true;
    }
}
