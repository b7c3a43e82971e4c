/*
 * Starts and restarts OBS and the YYCam executable, reporting each step and failure in Korean
 * through a log callback from the caller. LaunchObs and LaunchYYCam refuse when the program is
 * already running or the executable can't be found. Otherwise they start it through the shell, and
 * ShellOpen turns start errors into text via FailReason. RestartObs allows only one restart at a
 * time using an interlocked flag. RestartObsNow then refuses during a live broadcast, posts
 * WM_CLOSE to the main windows that ObsMainWindows finds, polls for the process to exit, repairs
 * settings and launches again. AutoLaunch runs whichever launches the Config enables.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NORVIVO;

public static class Launcher
{
    /// <summary>
    /// Per-user uninstall entries, opened under HKCU and scanned by YYCamExe.
    /// </summary>
    private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// Upper bound of the one-second polling loop in RestartObsNow. The real wait can run about a
    /// second past it.
    /// </summary>
    private const int CloseWait = 60; // seconds
    private const uint WmClose = 0x0010;

    /// <summary>
    /// 0 means idle and 1 means a restart is running. It is set by Interlocked.Exchange and cleared
    /// in RestartObs's finally block.
    /// </summary>
    private static int restarting; // Interlocked flag: one [OBS 다시 켜기] at a time

    /// <summary>
    /// Fallback location under local application data, used when no uninstall entry points to an
    /// existing file.
    /// </summary>
    private static readonly string YYCamDefault = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "yycam pro", "YYCam Pro.exe");

    private delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc cb, nint lParam);
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint cmd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder s, int max);
    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint hwnd, uint msg, nint w, nint l);

    /// <summary>Korean Windows message for a launch failure code.</summary>
    public static string FailReason(int code) => code switch
    {
        2 or 3 => "실행 파일이 없습니다 (지웠거나 옮겼을 수 있음)",
        5 or 1223 => "권한 확인 창에서 취소했거나 실행 권한이 없어요",
        _ => $"Windows 오류 {code}",
    };

    /// <summary>
    /// Returns null on success, or a message on failure. A Win32 start error maps through
    /// FailReason, so code 2 gives the missing-file text. Any other exception returns its own
    /// Message. The working directory is the executable's folder.
    /// </summary>
    private static string? ShellOpen(string exe, string args = "")
    {
        try
        {
            Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
            return null;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return FailReason(ex.NativeErrorCode);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Portable installs get --portable. Otherwise there are no arguments, and LaunchObs trims the
    /// trailing space from its log line.
    /// </summary>
    public static string ObsArgs(bool portable) => portable ? "--portable" : "";

    /// <summary>Top-level visible OBS Studio main windows (title "OBS <version>").</summary>
    private static List<nint> ObsMainWindows()
    {
        // Snapshot of obs64 process ids. Windows of any other process are skipped.
        var pids = Process.GetProcessesByName("obs64").Select(p => (uint)p.Id).ToHashSet();
        var found = new List<nint>();
        // The callback always returns true, so enumeration visits every top-level window.
        EnumWindows((h, _) =>
        {
            GetWindowThreadProcessId(h, out var pid);
            if (!pids.Contains(pid)) return true;
            if (!IsWindowVisible(h)) return true;
            // GW_OWNER is 4. Owned windows such as dialogs are skipped, leaving only unowned
            // visible windows.
            if (GetWindow(h, 4 /* GW_OWNER */) != 0) return true;
            var sb = new StringBuilder(256);
            GetWindowText(h, sb, 256);
            // Titles are read into 256 characters and must start with "OBS " by ordinal
            // comparison.
            if (sb.ToString().StartsWith("OBS ", StringComparison.Ordinal)) found.Add(h);
            return true;
        }, 0);
        return found;
    }

    /// <summary>Restart OBS: ask its windows to close, wait for it to exit, launch again.</summary>
    public static bool RestartObs(Action<string> log)
    {
        // Exchange returns the old value. A second caller sees 1 and returns before entering the
        // try, so it never clears the flag held by the first caller.
        if (Interlocked.Exchange(ref restarting, 1) == 1)
        {
            log("[OBS 다시 켜기] 이미 OBS를 다시 켜는 중입니다");
            return false;
        }
        try
        {
            return RestartObsNow(log);
        }
        catch (Exception)
        {
            log("[OBS 다시 켜기] ⚠ OBS를 다시 켜지 못했습니다 — OBS를 직접 종료한 뒤 [OBS 실행]을 눌러 주세요");
            return false;
        }
        finally
        {
            // Runs even when RestartObsNow throws, so a failed restart does not block later ones.
            Volatile.Write(ref restarting, 0);
        }
    }

    private static bool RestartObsNow(Action<string> log)
    {
        // If OBS is not running, there is nothing to close and this becomes a plain launch.
        if (!ObsSetup.ObsRunning()) return LaunchObs(log);

        // Refuses while ObsSetup.ObsLive reports a live broadcast, so a restart never cuts the
        // stream.
        if (ObsSetup.ObsLive(true))
        {
            log("[OBS 다시 켜기] ⚠ 방송 중이라 OBS를 다시 켜지 않습니다 — 방송이 끝난 뒤에 다시 눌러 주세요");
            return false;
        }

        var windows = ObsMainWindows();
        if (windows.Count == 0)
        {
            log("[OBS 다시 켜기] ⚠ OBS 창을 찾지 못했습니다 — OBS를 직접 종료한 뒤 [OBS 실행]을 눌러 주세요");
            return false;
        }

        log("[OBS 다시 켜기] OBS를 닫는 중입니다 — 방송 중이면 OBS가 종료할지 묻습니다");
        // Count has a side effect: it posts to every window and counts the posts that succeed. The
        // restart aborts only if all of them fail.
        int posted = windows.Count(h => PostMessage(h, WmClose, 0, 0));
        if (posted == 0)
        {
            log("[OBS 다시 켜기] ⚠ OBS에 닫기 요청을 보내지 못했습니다 — OBS를 직접 종료한 뒤 [OBS 실행]을 눌러 주세요");
            return false;
        }

        var deadline = DateTime.Now.AddSeconds(CloseWait);
        while (ObsSetup.ObsRunning())
        {
            if (DateTime.Now > deadline)
            {
                log("[OBS 다시 켜기] ⚠ OBS가 닫히지 않았습니다 — OBS를 직접 종료한 뒤 [OBS 실행]을 눌러 주세요");
                return false;
            }
            Thread.Sleep(1000);
        }
        Thread.Sleep(1000); // let OBS release its files

        try
        {
            // Runs while OBS is closed. Only IO and access errors are logged here, and the
            // relaunch still happens. Other exceptions reach RestartObs's catch.
            ObsSetup.EnableIfOff(null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("[OBS 다시 켜기] ⚠ OBS 설정 파일을 고치지 못했습니다 — OBS는 다시 켭니다");
        }
        return LaunchObs(log);
    }

    /// <summary>Start OBS in the mode its install layout needs.</summary>
    public static bool LaunchObs(Action<string> log)
    {
        // RestartObsNow relies on this check, which is why it waits for the process to exit before
        // launching again.
        if (ObsSetup.ObsRunning())
        {
            log("[OBS 실행] OBS가 이미 실행 중입니다");
            return false;
        }
        var info = ObsSetup.Locate();
        string exe = info.Exe;
        // Locate may give an empty Exe. An empty path and a path to a file that no longer exists
        // are both refused.
        if (exe == "" || !File.Exists(exe))
        {
            log("[OBS 실행] ⚠ OBS 실행 파일을 찾지 못했습니다 — OBS Studio가 설치돼 있는지 확인해 주세요.");
            return false;
        }
        // Portable is compared with true, so null counts as not portable.
        string args = ObsArgs(info.Portable == true);
        log(("[OBS 실행] OBS를 실행합니다: " + exe + " " + args).TrimEnd());
        string? failure = ShellOpen(exe, args);
        if (failure is not null)
        {
            log("[OBS 실행] ⚠ 실행하지 못했습니다: " + failure);
            return false;
        }
        return true;
    }

    /// <summary>YYCam Pro.exe from its uninstall entry, else the default path; "" when absent.</summary>
    public static string YYCamExe()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(Uninstall);
            // A missing Uninstall key gives an empty list, so the loop is skipped.
            foreach (var name in key?.GetSubKeyNames() ?? [])
            {
                using var sub = key!.OpenSubKey(name);
                if ((string?)sub?.GetValue("DisplayName") != "YYCam Pro") continue;
                if (sub!.GetValue("UninstallString") is not string u) continue;
                string exe = Path.Combine(Path.GetDirectoryName(u.Trim('"'))!, "YYCam Pro.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        catch { }
        // Reached when no entry matches or a registry or path error was swallowed.
        return File.Exists(YYCamDefault) ? YYCamDefault : "";
    }

    public static bool LaunchYYCam(Action<string> log)
    {
        if (YYCam.Running())
        {
            log("[YYCam 실행] YYCam Pro가 이미 실행 중입니다");
            return false;
        }
        string exe = YYCamExe();
        if (exe == "")
        {
            log("[YYCam 실행] ⚠ YYCam Pro를 찾지 못했습니다 — 설치돼 있는지 확인해 주세요.");
            return false;
        }
        log("[YYCam 실행] YYCam Pro를 실행합니다: " + exe);
        string? failure = ShellOpen(exe);
        if (failure is not null)
        {
            log("[YYCam 실행] ⚠ 실행하지 못했습니다: " + failure);
            return false;
        }
        return true;
    }

    /// <summary>
    /// The launch results are ignored because each launch logs its own outcome.
    /// </summary>
    public static void AutoLaunch(Config cfg, Action<string> log)
    {
        if (cfg.AutoLaunchObs) LaunchObs(log);
        // The else belongs to the inner if. When the setting is on, a missing executable is logged
        // as skipped and otherwise LaunchYYCam runs. When the setting is off, nothing happens.
        if (cfg.AutoLaunchYycam)
        if (YYCamExe() == "") log("[YYCam 실행] YYCam Pro가 설치돼 있지 않아 자동 실행은 건너뜁니다");
        else LaunchYYCam(log);
    }
}
