namespace NORVIVO;

using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>시작 메뉴·바탕화면·작업 표시줄 바로가기 정리.</summary>
public static class AppShortcuts
{
    // 예전 이름·실행 파일은 NORVIVO/NORVIVO.exe 였고, 지금은 WellaRio/WellaRio.exe 다.
    // 설치본에 남아 있는 예전 바로가기는 새 실행 파일로 되돌린다.
    private const string OldExe = "NORVIVO.exe";
    private const string NewExe = "WellaRio.exe";

    /// <summary>
    /// The special desktop folder and USERPROFILE\Desktop are usually the same path, so duplicates
    /// are dropped ignoring case.
    /// </summary>
    private static IEnumerable<string> Folders() =>
        new List<string>
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
            Path.Combine(Env("USERPROFILE"), "Desktop"),
            Path.Combine(Env("PUBLIC", @"C:\Users\Public"), "Desktop"),
            Path.Combine(Env("APPDATA"), @"Microsoft\Windows\Start Menu"),
            Path.Combine(Env("PROGRAMDATA", @"C:\ProgramData"),
                         @"Microsoft\Windows\Start Menu"),
            Path.Combine(Env("APPDATA"),
                         @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"),
        }.Where(f => f.Length > 0).Distinct(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Makes folder comparisons ignore case and trailing slashes, e.g. "C:\App\" becomes "c:\app";
    /// null becomes "".
    /// </summary>
    private static string Norm(string? dir) => (dir ?? "").TrimEnd('\\', '/').ToLowerInvariant();

    /// <summary>이 사본을 가리키는 바로가기 중 예전 실행 파일을 가리키는 것은 새 실행 파일로 고치고,
    /// 이름에 예전 이름이 붙은 것은 새 이름으로 바꾼다. 확실한 경우만 건드린다.</summary>
    public static void Fix(System.Action<string> log)
    {
        if (!Util.Installed) return;
        string self  = Norm(Util.RepoRoot);
        // Shortcuts may point at the update executable's folder as well, so both folders count as
        // this copy.
        string self2 = Norm(Path.GetDirectoryName(Util.UpdateExe));   // 업데이트 실행 파일이 있는 폴더
        string exe   = Path.Combine(Util.RepoRoot, NewExe);
        // Without the new executable in place no shortcut is changed.
        if (!File.Exists(exe)) return;

        dynamic sh;
        // The shell COM object is used through dynamic; if it cannot be created, the repair is
        // skipped without logging.
        try { sh = System.Activator.CreateInstance(System.Type.GetTypeFromProgID("WScript.Shell")!)!; }
        catch { return; }

        int repaired = 0, renamed = 0, failed = 0;
        // Overlapping folders can list the same file, and a renamed file must not be handled
        // twice.
        var done = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string folder in Folders())
        {
            if (!Directory.Exists(folder)) continue;
            List<string> links;
            try
            {
                // Depth is capped at 4 and inaccessible subfolders are skipped; an enumeration
                // error skips only that folder.
                links = Directory.EnumerateFiles(folder, "*.lnk",
                    new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
                                             MaxRecursionDepth = 4 }).ToList();
            }
            catch { continue; }

            // 작업 표시줄에 고정된 바로가기는 이름을 바꾸지 않는다.
            bool taskbar = folder.EndsWith(@"User Pinned\TaskBar", System.StringComparison.OrdinalIgnoreCase);
            foreach (string lnk in links)
            {
                if (!done.Add(lnk)) continue;   // 겹쳐 찾은 폴더(예: Public\Desktop)는 한 번만
                try
                {
                    dynamic s = sh.CreateShortcut(lnk);
                    string target = (string)(s.TargetPath ?? "");
                    string dir = Norm(Path.GetDirectoryName(target));
                    // Only shortcuts whose target folder exactly matches this copy are touched.
                    if (dir != self && dir != self2) continue;   // 다른 곳을 가리키는 건 남의 것이다

                    string name = Path.GetFileName(target);
                    if (name.Equals(OldExe, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // 예전 실행 파일을 가리키던 바로가기 → 새 실행 파일로 되돌린다.
                        s.TargetPath       = exe;
                        // Stored without a trailing backslash, matching how RepoRoot is normalized
                        // elsewhere.
                        s.WorkingDirectory = Util.RepoRoot.TrimEnd('\\');
                        string icon = (string)(s.IconLocation ?? "");
                        if (icon.Contains(OldExe, System.StringComparison.OrdinalIgnoreCase))
                            s.IconLocation = exe + ",0";     // 옛 아이콘 경로는 파일이 사라지자마자 빈 칸이 된다
                        s.Save();
                        repaired++;
                    }
                    else if (!name.Equals(NewExe, System.StringComparison.OrdinalIgnoreCase))
                        continue;   // 이 사본의 다른 실행 파일을 가리키는 바로가기는 그대로 둔다

                    // 바로가기 이름에 예전 이름이 남아 있으면 새 이름으로 바꾼다.
                    string subject = Path.GetFileNameWithoutExtension(lnk);
                    // Repaired shortcuts and ones already pointing at the new executable both
                    // reach this rename step.
                    if (!taskbar && subject.Contains("NORVIVO", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // E.g. "NORVIVO (2)" becomes "WellaRio (2)".
                        string fixedName = subject.Replace(OldExe, NewExe, System.StringComparison.OrdinalIgnoreCase)
                                                  .Replace("NORVIVO", "WellaRio", System.StringComparison.OrdinalIgnoreCase);
                        string renamedPath = Path.Combine(Path.GetDirectoryName(lnk)!, fixedName + ".lnk");
                        // An existing file with the new name is never overwritten; the old
                        // shortcut then keeps its name.
                        if (!File.Exists(renamedPath))
                        {
                            File.Move(lnk, renamedPath);
                            renamed++;
                        }
                    }
                }
                catch { failed++; }          // CreateShortcut 실패, 권한 문제 등 — 세어 두고 넘어간다
            }
        }
        // Nothing is logged when nothing was repaired, renamed or failed.
        if (repaired == 0 && renamed > 0 && failed == 0)
            log($"[바로가기] ✔ 예전 이름(NORVIVO)이 붙은 바로가기 {renamed}개의 이름을 IBAuto로 바꿈");
        else if (repaired > 0 || failed > 0)
            log($"[바로가기] ✔ 예전 실행 파일({OldExe})을 가리키던 바로가기 {repaired}개를 {NewExe}로 고침" +
                (failed > 0 ? $", 권한이 없어 못 고친 바로가기 {failed}개" : ""));
    }

    /// <summary>
    /// The fallback is used only when the variable is unset; a variable set to empty stays empty.
    /// </summary>
    internal static string Env(string key, string fallback = "") =>
        System.Environment.GetEnvironmentVariable(key) ?? fallback;
}
