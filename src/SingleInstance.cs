/*
 * Keeps the app to one running copy per session and supports restarting it. Acquire claims a named
 * mutex. A second copy instead looks for the first copy's window by title, brings it forward and
 * returns false; if that window belongs to a process whose name starts with python, it first shows
 * a message box. Relaunch starts a new copy with --after and the current process id. WaitExit
 * reads that flag in the new copy and waits up to 20 seconds for the old process to exit.
 */
using System.Windows;

namespace NORVIVO;

public static class SingleInstance
{
    private const int SwRestore = 9;

    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session.
    /// </summary>
    private static readonly string MutexName = $@"Local\{AppInfo.Id}.SingleInstance";
    /// <summary>
    /// Held in a static field so the handle stays open for the life of the process. Later copies
    /// see createdNew false only while this handle exists.
    /// </summary>
    private static Mutex? mutex;

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern IntPtr FindWindow(string? cls, string? title);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int cmd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hwnd, string text, string caption, uint type);

    // --after <pid>: 업데이트 후 이어서 띄우는 새 프로세스. 앞선 인스턴스가 끝날 때까지 기다린다.
    public static void WaitExit(string[] args)
    {
        var i = Array.IndexOf(args, "--after");
        // Returns without waiting if the flag is missing, is the last argument, or is followed by
        // a non-number.
        if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out var pid)) return;
        try
        {
            using var p = System.Diagnostics.Process.GetProcessById(pid);
            // Waits at most 20 seconds, then carries on whether or not the old process has ended.
            p.WaitForExit(20_000);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                                  or System.ComponentModel.Win32Exception)
        {
            // 이미 끝났거나 접근 권한 없음 — 대기 불필요.
        }
    }

    public static void Relaunch()
    {
        // Skips the executable path at index 0, keeping only the real arguments.
        var args = Environment.GetCommandLineArgs().Skip(1).ToList();
        var i = args.IndexOf("--after");
        // Drops an earlier --after and its value so they do not pile up. Math.Min handles --after
        // as the last argument: for [x, --after], i is 1 and only one entry is removed.
        if (i >= 0) args.RemoveRange(i, Math.Min(2, args.Count - i));
        var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory,
        };
        // ArgumentList passes each argument separately, so arguments containing spaces are kept
        // whole.
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add("--after");
        psi.ArgumentList.Add(Environment.ProcessId.ToString());
        // A start failure is swallowed; the caller's shutdown of this copy is not affected.
        try { System.Diagnostics.Process.Start(psi); }
        catch (System.ComponentModel.Win32Exception) { /* 시작 실패 — 현재 인스턴스는 그대로 종료 */ }
    }

    // 중복 실행 방지. 이미 떠 있으면 그 창을 앞으로 가져오고 false.
    public static bool Acquire(string? windowTitle = null, string appLabel = "C#판")
    {
        windowTitle ??= AppInfo.WindowTitle;
        // The first copy sees createdNew true. Passing false means the mutex is never owned, so
        // only the open handle matters.
        mutex = new Mutex(false, MutexName, out var createdNew);
        if (createdNew) return true;

        // 창이 아직 안 떴을 수 있으니(기동 중) 잠깐 기다렸다가 찾는다.
        IntPtr existing = IntPtr.Zero;
        // Tries up to 30 times, 100 ms apart, giving about 3 seconds for the other copy's window
        // to appear.
        for (var i = 0; i < 30 && existing == IntPtr.Zero; i++)
        {
            existing = FindWindow(null, windowTitle);
            if (existing == IntPtr.Zero) Thread.Sleep(100);
        }

        // 기존 창이 Python판이면 메시지박스로 안내하고 이쪽은 그대로 종료한다.
        var otherIsPython = false;
        if (existing != IntPtr.Zero)
        {
            GetWindowThreadProcessId(existing, out var pid);
            // Compares the process name case-insensitively. If the lookup fails, the flag stays
            // false.
            try { otherIsPython = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName
                .ToLowerInvariant().StartsWith("python"); } catch { }
        }

        if (otherIsPython)
            MessageBoxW(IntPtr.Zero,
                $"{AppInfo.Name} {"Python판"}이 이미 실행 중이에요.\n\n" +
                $"두 앱을 동시에 켜면 장면 전환·음악 일시정지가 엉킬 수 있어 {appLabel}은 실행하지 않아요.\n" +
                $"{"Python판"} 창을 닫은 뒤 다시 실행해 주세요.",
                AppInfo.Name, 0x40 | 0x10000 | 0x40000);
        if (existing != IntPtr.Zero)
        {
            // A minimized window is restored before being brought to the foreground.
            if (IsIconic(existing)) ShowWindow(existing, SwRestore);
            SetForegroundWindow(existing);
        }
        // Returns false for every second copy, even when no window was found.
        return false;
    }
}
