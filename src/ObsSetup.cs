/*
 * Finds the OBS Studio settings folder, makes sure the obs-websocket server is switched on in its
 * config.json, and then checks the local port, optionally starting a background thread that waits
 * for OBS to come up and calls onReady. Ensure runs first and stores the folder, config path and
 * port in static fields. EnableIfOff, SafeModeNow and ObsLive read those fields later, and until
 * Ensure runs they fall back to an empty list, false, or true when OBS is running. Separate
 * helpers read the newest OBS log: the start of it for safe mode and the end of it for streaming
 * lines. Another helper matches OBS's established TCP connections against the stream server of the
 * current profile.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>OBS Studio 설정 파일로 WebSocket 서버를 자동으로 켭니다 (obs-websocket 5.x 기준).</summary>
public static class ObsSetup
{
    /// <summary>
    /// In seconds, because Watch compares it with TotalSeconds. The warning therefore prints 600 /
    /// 60 = 10 minutes.
    /// </summary>
    private const int WaitWarn = 600; // 이 시간 동안 서버가 안 열리면 경고

    /// <summary>
    /// Result of Locate. Portable is null when it could not be determined, and Version is null when
    /// the exe is empty, missing or unreadable.
    /// </summary>
    public sealed class ObsInfo
    {
        public string ConfigDir = "";
        public string Exe = "";
        public bool? Portable;
        public string Source = "";
        public bool Running;
        public Version Version;

        /// <summary>
        /// Path of the obs-websocket config.json under the settings folder; it is only built here,
        /// nothing checks that it exists.
        /// </summary>
        public string WsConfig => Path.Combine(ConfigDir, "plugin_config", "obs-websocket", "config.json");
    }

    private static readonly string DefaultDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-studio");
    private static readonly string StateDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id);
    /// <summary>
    /// Written only when a running OBS is found, so later calls made while OBS is closed can reuse
    /// that location.
    /// </summary>
    private static readonly string StatePath = Path.Combine(StateDir, "obs_location.json");
    /// <summary>
    /// The presence of any of these files in the install root counts as portable mode.
    /// </summary>
    private static readonly string[] PortableMarkers =
        ["portable_mode", "obs_portable_mode", "portable_mode.txt", "obs_portable_mode.txt"];
    /// <summary>
    /// Only major.minor is compared against this, so 28.0.x and 28.1 both pass.
    /// </summary>
    private static readonly Version MinVersion = new(28, 0);

    /// <summary>여기서 마지막으로 찾은 OBS 설정 폴더</summary>
    private static string? lastConfigDir;
    /// <summary>여기서 config.json을 읽고 쓴 경로</summary>
    private static string? lastWsConfig;
    /// <summary>마지막으로 확인한 WebSocket 포트</summary>
    private static int lastPort = 4455;
    /// <summary>
    /// Makes the read-modify-write in EnableIfOff atomic between the caller's thread and the
    /// watcher thread.
    /// </summary>
    private static readonly object enableLock = new();

    // iphlpapi.dll에서 TCP 접속 목록 함수를 직접 씁니다
    [System.Runtime.InteropServices.DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(nint table, ref int size,
        bool order, int af, int tableClass, int reserved);

    /// <summary>설정 파일에서 서버 사용이 꺼져 있으면 다시 켭니다. 바꾼 내용 목록을 돌려줍니다.</summary>
    public static List<string> EnableIfOff(string? path = null)
    {
        // With no argument this uses the path Ensure stored; before Ensure has run it returns an
        // empty list.
        path ??= lastWsConfig;
        if (path == null)
            return [];
        lock (enableLock)
        {
            var cfg = ReadWs(path);
            // A missing file gives a null cfg, so the check is not true and WriteEnabled creates
            // the file.
            if ((bool?)cfg?["server_enabled"] == true)
                return [];
            return WriteEnabled(path, cfg);
        }
    }

    /// <summary>OBS가 실제로 쓸 설정 경로를 찾습니다.
    /// 직접 지정(shared/config.json obs_config_dir) → 실행 중인 OBS → 지난번에 찾은 위치 → 레지스트리 설치 폴더 → 기본 위치</summary>
    public static ObsInfo Locate()
    {
        // Queried before the manual check so that a manual folder can still report the running
        // exe.
        var running = RunningObs();
        string? manual = null;
        // Any failure loading the shared config counts as having no manual folder.
        try { manual = Config.Load().ObsConfigDir; } catch { }
        if (!string.IsNullOrEmpty(manual))
            return Make(manual, running.Count > 0 ? running[0].Exe : "",
                        null, "직접 지정 (shared/config.json obs_config_dir)", running.Count > 0);

        if (running.Count > 0)
        {
            // When several obs64.exe processes run, only the first is used.
            var (exe, cmd) = running[0];
            var root = InstallRoot(exe);
            var portable = IsPortable(root, cmd);
            var info = Make(ConfigDirFor(root, portable), exe, portable, "실행 중인 OBS", true);
            // 실행 중인 OBS가 기준 (예전 값은 덮어씀)
            try
            {
                // Overwrites any earlier saved location. A write failure is ignored, and the
                // located info is still returned.
                Directory.CreateDirectory(StateDir);
                File.WriteAllText(StatePath, new JsonObject
                {
                    ["config_dir"] = info.ConfigDir,
                    ["exe"] = exe,
                    ["portable"] = portable,
                }.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 기록할 수 없으면 그대로 쓰기만
            }
            return info;
        }

        try
        {
            // Any failure here (missing file, bad JSON, missing key) falls through to the registry
            // step; Directory.Exists(null) is false.
            var st = JsonNode.Parse(File.ReadAllText(StatePath));
            var cd = (string?)st!["config_dir"];
            if (Directory.Exists(cd))
                return Make(cd!, (string?)st["exe"] ?? "", (bool?)st["portable"],
                            "지난번에 찾은 위치", false);
        }
        catch
        {
        }

        var reg = RegistryRoot();
        if (reg != "")
        {
            // There is no command line here, so only the marker files decide portable mode.
            var portable = IsPortable(reg);
            return Make(ConfigDirFor(reg, portable),
                        Path.Combine(reg, "bin", "64bit", "obs64.exe"), portable, "레지스트리 설치 폴더", false);
        }

        return Make(DefaultDir, "", false, "기본 위치", false);
    }

    /// <summary>실행 중인 OBS의 (실행 파일 경로, 명령줄) 목록. obs64.exe 프로세스를 찾습니다.</summary>
    internal static List<(string Exe, string Cmd)> RunningObs()
    {
        var found = new List<(string, string)>();
        try
        {
            // WMI query for obs64.exe. Any exception leaves the list empty, and Locate then treats
            // OBS as not running.
            using var query = new System.Management.ManagementObjectSearcher(
                "SELECT ExecutablePath, CommandLine FROM Win32_Process WHERE Name='obs64.exe'");
            foreach (System.Management.ManagementObject mo in query.Get())
                found.Add(((string?)mo["ExecutablePath"] ?? "", (string?)mo["CommandLine"] ?? ""));
        }
        catch
        {
        }
        return found;
    }

    /// <summary>
    /// Checks by process name only; Watch polls this every second.
    /// </summary>
    public static bool ObsRunning() => Process.GetProcessesByName("obs64").Length > 0;

    /// <summary>
    /// Walks up three folder levels, e.g. obs-studio\bin\64bit\obs64.exe gives the obs-studio
    /// folder.
    /// </summary>
    private static string InstallRoot(string exe) =>
        exe == "" ? "" : Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exe)!)!)!;

    private static bool IsPortable(string root, string cmd = "")
    {
        // Lowercased and split on spaces, so "--portable" or "-p" matches only as a whole token.
        var low = cmd.ToLowerInvariant();
        var args = low.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Contains("--portable") || args.Contains("-p"))
            return true;
        // With an empty root no file check is made.
        return root != "" && PortableMarkers.Any(m => File.Exists(Path.Combine(root, m)));
    }

    /// <summary>
    /// Portable installs keep their settings under the root; every other case uses the AppData
    /// folder whatever the root is.
    /// </summary>
    private static string ConfigDirFor(string root, bool portable) =>
        portable ? Path.Combine(root, "config", "obs-studio") : DefaultDir;

    private static Version? FileVer(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // Uses only major, minor and build; the revision part is dropped.
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart);
        }
        catch
        {
            return null;
        }
    }

    private static string RegistryRoot()
    {
        // Tries the 64-bit registry view before the 32-bit one. The key's default value counts
        // only if it names an existing folder.
        foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64,
                                     Microsoft.Win32.RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\OBS Studio");
                if (key?.GetValue("") is string s && Directory.Exists(s))
                    return s;
            }
            catch
            {
            }
        }
        return "";
    }

    /// <summary>
    /// Reads the file version only when the exe path exists, so FileVer is not called on empty
    /// paths.
    /// </summary>
    private static ObsInfo Make(string dir, string exe, bool? portable, string source, bool running) =>
        new()
        {
            ConfigDir = dir,
            Exe = exe,
            Portable = portable,
            Source = source,
            Running = running,
            Version = exe != "" && File.Exists(exe) ? FileVer(exe) : null,
        };

    /// <summary>
    /// Runs the whole Locate chain again, including the WMI query and possibly rewriting the state
    /// file.
    /// </summary>
    public static string WsConfigPath() => Locate().WsConfig;

    /// <summary>포트가 열려 있는지 (연결해 봅니다. 1초 제한)</summary>
    public static bool PortOpen(int port, int timeoutMs = 1000)
    {
        try
        {
            using var client = new TcpClient();
            var task = client.ConnectAsync("127.0.0.1", port);
            // Wait returns false on timeout. A connection fault inside the time limit makes Wait
            // throw, and the catch turns that into false.
            if (task.Wait(timeoutMs))
                return client.Connected;
            // 제한 시간 초과 — 나중에 나는 예외는 관찰만 해 둠
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is absent. Parse errors, or JSON that is not an object, propagate
    /// to the caller.
    /// </summary>
    private static JsonObject? ReadWs(string path) =>
        File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : null;

    private static List<string> WriteEnabled(string path, JsonObject? cfg)
    {
        var fixes = new List<string>();
        // A missing file starts as an empty object, which the defaults below then fill.
        cfg ??= [];
        // 설정 파일에 있으면 건드리지 않고, 없을 때만 넣음
        foreach (var (k, v) in new (string, JsonNode)[]
                 {
                     ("alerts_enabled", false), ("auth_required", true),
                     ("first_load", false), ("server_enabled", true),
                     ("server_password", ""), ("server_port", 4455),
                 })
        {
            if (!cfg.ContainsKey(k))
                cfg[k] = v.DeepClone();
        }
        // 처음 한 번만 백업
        var bak = path + "." + AppInfo.Id.ToLowerInvariant() + "-backup";
        if (File.Exists(path) && !File.Exists(bak))
            File.Copy(path, bak);
        // After the defaults this is non-true only if the file itself held false or a non-boolean
        // value.
        if ((bool?)cfg["server_enabled"] != true)
        {
            cfg["server_enabled"] = true;
            fixes.Add("서버 사용 켬");
        }
        // A freshly created file gets auth_required true and an empty password from the defaults,
        // so it always receives a generated password. The password is 16 characters drawn from 62
        // with a cryptographic random source.
        if ((bool?)cfg["auth_required"] != false && string.IsNullOrEmpty((string?)cfg["server_password"]))
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            cfg["server_password"] = new string(Enumerable.Range(0, 16)
                .Select(_ => chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)])
                .ToArray());
            cfg["auth_required"] = true;
            fixes.Add("비밀번호 새로 만듦");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a .tmp file and moves it over config.json, so the config is replaced in one
        // step instead of being written in place.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, cfg.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, true);
        // Lists only the two changes made; defaults that were inserted are not reported.
        return fixes;
    }

    /// <summary>OBS WebSocket 서버가 켜져 있도록 설정을 확인합니다.</summary>
    /// <param name="log">기록 콜백 (한 줄)</param>
    /// <param name="onReady">OBS가 실행 중이고 포트가 열려 있을 때 (확인 스레드에서 호출)</param>
    /// <param name="watch">false면 감시 스레드는 띄우지 않음 (설정 창이 대신 감시)</param>
    /// <returns>"ready" | "enabled_obs_off" | "restart_needed" | "not_installed" | "unsupported_version"</returns>
    public static string Ensure(Action<string> log, Action? onReady = null, bool watch = true)
    {
        var info = Locate();
        var ver = info.Version?.ToString() ?? "알 수 없음";
        var portableStr = info.Portable == true ? "예"
            : info.Portable == false ? "아니오" : "알 수 없음";
        log($"[OBS 찾기] {info.Source} / 실행 파일: {(info.Exe == "" ? "못 찾음" : info.Exe)} / 버전: {ver} / 포터블: {portableStr}");
        log("[OBS 찾기] 설정 폴더: " + info.ConfigDir);

        // Skipped when the version is unknown, so an unreadable exe never blocks setup.
        if (info.Version != null && new Version(info.Version.Major, info.Version.Minor) < MinVersion)
        {
            log($"⚠ OBS {ver}는 지원하지 않습니다. OBS Studio 28 이상으로 업데이트해 주세요 (내장 WebSocket 5.x 필요).");
            return "unsupported_version";
        }

        if (!Directory.Exists(info.ConfigDir))
        {
            log("⚠ OBS Studio 설정 폴더가 없습니다. OBS Studio를 설치하고 한 번 실행해 주세요. " +
                "다른 위치에 있다면 shared/config.json 의 obs_config_dir 에 지정할 수 있습니다.");
            return "not_installed";
        }

        var path = info.WsConfig;
        var cfg = ReadWs(path);
        // Falls back to 4455 when the key or the file is missing. The three fields below are what
        // the later static helpers read.
        var port = (int?)cfg?["server_port"] ?? 4455;
        lastConfigDir = info.ConfigDir;
        lastWsConfig = path;
        lastPort = port;
        var running = info.Running;
        var enabled = (bool?)cfg?["server_enabled"] == true;
        // The port is probed only when OBS is running; otherwise it is reported as closed.
        var portOpen = running && PortOpen(port);
        log($"[OBS WebSocket 확인] OBS 실행 중: {(running ? "예" : "아니오")} / " +
            $"설정 파일 서버 사용: {(enabled ? "켜짐" : "꺼짐")} / 포트 {port}: {(portOpen ? "열림" : "닫힘")}");

        // Ready only when the file has the server enabled and the port actually answers. onReady
        // then runs on the caller's thread, not on a watcher.
        if (enabled && portOpen)
        {
            log("✔ OBS WebSocket 서버 준비 완료");
            onReady?.Invoke();
            return "ready";
        }

        // EnableIfOff reads the file again under the lock instead of using cfg.
        if (!enabled)
            log($"✔ 설정 파일 변경: {string.Join(", ", EnableIfOff(path))} ({path})");

        string status;
        // If OBS is not running, the edited file takes effect at its next start; a running OBS has
        // to be restarted.
        if (!running)
        {
            log(!enabled
                ? "✔ WebSocket 서버를 켜 두었습니다. OBS Studio를 실행하면 바로 적용됩니다."
                : "✔ WebSocket 서버 설정은 이미 켜져 있습니다. OBS Studio를 실행하면 연결됩니다.");
            status = "enabled_obs_off";
        }
        else
        {
            log("⚠ OBS가 실행 중이라 바로 적용되지 않습니다. OBS Studio를 종료했다가 다시 실행해 주세요.");
            status = "restart_needed";
        }

        if (watch)
        {
            // Background thread, so it does not keep the process alive. Errors end up in the log
            // instead of ending the process.
            var th = new Thread(() =>
            {
                try { Watch(log, path, port, running, onReady); }
                catch (Exception ex) { log($"⚠ OBS 준비 확인 중 오류: {ex.Message}"); }
            }) { IsBackground = true, Name = "ObsSetupWatch" };
            th.Start();
        }
        return status;
    }

    private static void Watch(Action<string> log, string path, int port, bool wasRunning, Action? onReady)
    {
        // First phase: while the OBS that was running stays up and the port stays closed, it polls
        // once a second. The loop ends when OBS exits or the port opens.
        while (wasRunning && ObsRunning() && !PortOpen(port))
            Thread.Sleep(1000);
        if (wasRunning && !ObsRunning())
        {
            // Gives OBS a moment after exiting before the config is checked and enabled again if
            // needed.
            Thread.Sleep(1000);
            if (EnableIfOff(path).Count > 0)
                log("✔ OBS가 종료하면서 설정을 '꺼짐'으로 되돌려서 다시 켰습니다. 이제 OBS Studio를 실행해 주세요.");
            else
                log("✔ OBS가 종료됐고 설정은 '켜짐'으로 유지됐습니다. 이제 OBS Studio를 실행해 주세요.");
        }

        // Second phase, which waits with no limit for OBS to run with the port open. The warning
        // is logged once after WaitWarn seconds, and polling then slows to every 3 seconds.
        var started = DateTime.Now;
        var warned = false;
        while (true)
        {
            if (ObsRunning() && PortOpen(port))
            {
                log("✔ OBS WebSocket 서버 연결 확인 — 준비 완료. 이제 감지를 시작할 수 있습니다.");
                if (onReady != null)
                {
                    // Waits 2 seconds after the port opens before calling onReady on this watcher
                    // thread.
                    Thread.Sleep(2000);
                    onReady();
                }
                return;
            }
            if (!warned && (DateTime.Now - started).TotalSeconds >= WaitWarn)
            {
                warned = true;
                log($"⚠ {WaitWarn / 60}분 동안 OBS WebSocket 서버가 열리지 않았습니다. " +
                    "OBS의 도구 → WebSocket 서버 설정을 확인해 주세요. (계속 기다리다가 열리면 바로 연결합니다)");
            }
            Thread.Sleep(warned ? 3000 : 1000);
        }
    }

    // ------------------------------------------------------------------ 세이프 모드

    private static readonly string[] SafeLines = ["Safe Mode enabled.", "[Safe Mode] Safe mode launch selected"];
    /// <summary>
    /// Only this first 64 KB of the newest log is searched for the safe-mode lines, with an ordinal
    /// substring match.
    /// </summary>
    private const int SafeRead = 64 * 1024; // 로그 맨 앞에서 읽는 양

    /// <summary>로그 본문에 세이프 모드 줄이 있는지</summary>
    public static bool LogSafeMode(string text) =>
        SafeLines.Any(text.Contains);

    /// <summary>가장 최근에 바뀐 로그가 세이프 모드인지. 파일을 못 읽으면 False.</summary>
    public static bool ObsSafeMode(string configDir)
    {
        try
        {
            // The newest .txt log by last write time decides; no folder or no logs means false.
            var logs = new DirectoryInfo(Path.Combine(configDir, "logs"));
            if (!logs.Exists) return false;
            var latest = logs.GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (latest == null) return false;
            // Shared read, write and delete access let OBS keep writing or rotating the log while
            // it is read.
            using var fs = new FileStream(latest.FullName, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete);
            var buf = new byte[SafeRead];
            // Loops because Read may return fewer bytes than requested. It stops at 64 KB or end
            // of file.
            int n = 0, k;
            while (n < buf.Length && (k = fs.Read(buf, n, buf.Length - n)) > 0) n += k;
            return LogSafeMode(System.Text.Encoding.UTF8.GetString(buf, 0, n));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>OBS가 실행 중이고 WebSocket 포트가 닫혀 있을 때 마지막 설정 폴더의 로그가 세이프 모드인지</summary>
    public static bool SafeModeNow(bool running)
    {
        // Checks the log only when OBS is running, Ensure has recorded a folder, and the stored
        // port does not answer within 300 ms.
        if (running)
        {
            var dir = lastConfigDir;
            if (dir != null && !PortOpen(lastPort, 300))
                return ObsSafeMode(dir);
        }
        return false;
    }

    // ------------------------------------------------------------------ 스트리밍 상태

    private const int LiveRead = 8 * 1024 * 1024; // 로그 끝에서 읽는 양
    /// <summary>
    /// Matched as raw bytes so the 8 MB tail is never decoded. LastIndexOf gives -1 for absent
    /// markers: no markers gives -1 &gt; -1, false; start at byte 100 and stop at byte 50 gives
    /// true.
    /// </summary>
    private static readonly byte[] StreamStart = "==== Streaming Start"u8.ToArray();
    private static readonly byte[] StreamStop = "==== Streaming Stop"u8.ToArray();

    /// <summary>마지막 스트리밍 시작 줄이 마지막 정지 줄보다 뒤에 있으면 스트리밍 중</summary>
    public static bool LogStreaming(ReadOnlySpan<byte> data) =>
        data.LastIndexOf(StreamStart) > data.LastIndexOf(StreamStop);

    /// <summary>가장 최근 로그의 끝부분(최대 8MB)으로 스트리밍 중인지 판정합니다.
    /// 로그가 없거나 못 읽으면, 또는 잘라 읽은 부분에 시작·정지 줄이 하나도 없으면 null.</summary>
    public static bool? ObsStreaming(string configDir)
    {
        try
        {
            var logs = new DirectoryInfo(Path.Combine(configDir, "logs"));
            if (!logs.Exists) return null;
            var latest = logs.GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (latest == null) return null;
            using var fs = new FileStream(latest.FullName, FileMode.Open, FileAccess.Read,
                                          FileShare.Read | FileShare.Write | FileShare.Delete);
            // Seeks to the last 8 MB, or to the start for smaller files; buf is then sized to the
            // remaining length.
            fs.Seek(Math.Max(0L, fs.Length - LiveRead), SeekOrigin.Begin);
            var buf = new byte[fs.Length - fs.Position];
            int n = 0, k;
            while (n < buf.Length && (k = fs.Read(buf, n, buf.Length - n)) > 0) n += k;
            var data = buf.AsSpan(0, n);
            // null only for a cut-off tail without markers; a whole file without markers gives
            // false from LogStreaming.
            if (fs.Length > LiveRead && data.IndexOf(StreamStart) < 0 && data.IndexOf(StreamStop) < 0)
                return null;
            return LogStreaming(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>OBS가 송출 중일 수 있는지. 실행 중이 아니면 false.
    /// WebSocket 포트가 열려 있거나 설정 폴더를 모르면 true, 그 밖에는 로그와 송출 연결이 모두 "아님"일 때만 false.</summary>
    public static bool ObsLive(bool running)
    {
        // Order: not running means false. An unknown folder or an open port means true. Otherwise
        // only a log saying not streaming and no stream connection give false, and null from
        // either counts as live.
        if (!running) return false;
        var dir = lastConfigDir;
        if (dir == null || PortOpen(lastPort, 300)) return true;
        if (ObsStreaming(dir) != false) return true;
        return ObsStreamConnected(dir) != false;
    }

    /// <summary>ini 본문의 [Basic] 섹션에서 ProfileDir 값. 없거나 비어 있으면 null.</summary>
    public static string? ProfileDir(string iniText)
    {
        string? section = null;
        foreach (var raw in iniText.Split('\n'))
        {
            // Strips a UTF-8 byte order mark so that a header on the first line is still
            // recognised.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // Text between the brackets; any later section header replaces it.
                section = line[1..^1];
            }
            else if (section == "Basic" && line.StartsWith("ProfileDir=", StringComparison.Ordinal))
            {
                // The first ProfileDir= line in [Basic] decides; one with an empty value gives
                // null and stops the search.
                var value = line["ProfileDir=".Length..].Trim();
                return value == "" ? null : value;
            }
        }
        return null;
    }

    /// <summary>송출 프로토콜별 기본 포트</summary>
    private static readonly Dictionary<string, int> StreamPorts = new()
    {
        ["rtmp"] = 1935,
        ["rtmps"] = 443,
        ["https"] = 443,
        ["http"] = 80,
    };
    /// <summary>다른 연결과 겹치기 쉬운 포트 (여기서는 IP까지 맞아야 송출 연결로 봄)</summary>
    private static readonly int[] SharedPorts = [443, 80];

    /// <summary>service.json 내용에서 송출 서버 (호스트, 포트). 알 수 없으면 null.</summary>
    public static (string Host, int Port)? StreamTarget(JsonNode? service)
    {
        // Needs settings.server to be a string containing "://"; services stored without such a
        // URL give null.
        if ((service as JsonObject)?["settings"] is not JsonObject settings
            || settings["server"] is not JsonValue server
            || !server.TryGetValue<string>(out var url)
            || !url.Contains("://"))
            return null;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (!StreamPorts.TryGetValue(uri.Scheme.ToLowerInvariant(), out var defaultPort)
            || string.IsNullOrEmpty(uri.DnsSafeHost))
            return null;
        return (uri.DnsSafeHost.ToLowerInvariant(), uri.IsDefaultPort || uri.Port <= 0 ? defaultPort : uri.Port);
    }

    /// <summary>user.ini → global.ini 에서 현재 프로필을 찾아 그 프로필의 송출 서버를 돌려줌</summary>
    private static (string Host, int Port)? StreamTargetOf(string configDir)
    {
        // Checks user.ini before global.ini. A missing file moves on, but any other read failure
        // ends with null.
        foreach (var name in new[] { "user.ini", "global.ini" })
        {
            string? profile;
            try
            {
                profile = ProfileDir(File.ReadAllText(Path.Combine(configDir, name)));
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                continue;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
            if (profile == null)
                continue;
            try
            {
                // The first profile found decides, even if its service.json is missing or
                // unreadable; the next ini is then not tried.
                return StreamTarget(JsonNode.Parse(File.ReadAllText(
                    Path.Combine(configDir, "basic", "profiles", profile, "service.json"))));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Maps IPv4-mapped IPv6 addresses to dotted IPv4 form, so DNS results and table entries
    /// compare as equal strings.
    /// </summary>
    private static string NormIp(IPAddress ip) =>
        (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();

    private const int ResolveTtl = 60; // 초

    /// <summary>(호스트, 포트) : (확인 시각, IP 목록)</summary>
    private static readonly Dictionary<(string Host, int Port), (DateTime At, HashSet<string> Ips)> resolved = new();

    /// <summary>호스트의 IP 목록 (잠깐 보관). 확인에 실패하면 null.</summary>
    private static HashSet<string>? Resolve(string host, int port)
    {
        // The cache is read under the lock, but DNS runs outside it. Two simultaneous misses may
        // both resolve and the last write wins; failed lookups are not cached.
        lock (resolved)
        {
            if (resolved.TryGetValue((host, port), out var hit)
                && (DateTime.UtcNow - hit.At).TotalSeconds < ResolveTtl)
                return hit.Ips;
        }
        HashSet<string> ips;
        try
        {
            ips = Dns.GetHostAddresses(host).Select(NormIp).ToHashSet();
        }
        catch (Exception ex) when (ex is SocketException or ArgumentException)
        {
            return null;
        }
        lock (resolved)
            resolved[(host, port)] = (DateTime.UtcNow, ips);
        return ips;
    }

    /// <summary>주어진 프로세스들의 ESTABLISHED TCP 연결의 원격 (IP, 포트) 목록. IPv4와 IPv6 표를 모두 봅니다.
    /// 표를 읽지 못하면 null.</summary>
    private static List<(string Ip, int Port)>? TcpRemote(HashSet<int> pids)
    {
        // Connections from both the IPv4 and the IPv6 table go into one list; any failure in
        // either table makes the whole result null.
        var result = new List<(string Ip, int Port)>();
        // (주소 체계, 행 크기, 원격 주소 위치, 원격 포트 위치, 상태 위치, pid 위치, 주소 길이)
        foreach (var (af, rowSize, addrOff, portOff, stateOff, pidOff, addrLen) in new[]
                 {
                     (2, 24, 12, 16, 0, 20, 4),    // AF_INET
                     (23, 56, 24, 44, 48, 52, 16), // AF_INET6
                 })
        {
            var size = 0;
            // The first call passes no buffer, only to learn the required size in size.
            GetExtendedTcpTable(IntPtr.Zero, ref size, false, af, 5, 0); // 5: TCP_TABLE_OWNER_PID_ALL
            byte[]? table = null;
            for (var attempt = 0; attempt < 3 && table == null; attempt++)
            {
                // Adds 4096 bytes of slack because the table can grow between calls. On 122 the
                // loop retries with the updated size, up to 3 attempts.
                size += 4096;
                var buf = Marshal.AllocHGlobal(size);
                try
                {
                    var rc = GetExtendedTcpTable(buf, ref size, false, af, 5, 0);
                    if (rc == 0)
                    {
                        table = new byte[size];
                        Marshal.Copy(buf, table, 0, size);
                    }
                    else if (rc != 122) // ERROR_INSUFFICIENT_BUFFER
                    {
                        return null;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            if (table == null)
                return null;

            // The table starts with a 4-byte row count, and rows follow at offset 4, rowSize bytes
            // each.
            var count = BitConverter.ToInt32(table, 0);
            for (var r = 0; r < count; r++)
            {
                var off = 4 + r * rowSize;
                // A count that runs past the copied bytes makes the whole result null.
                if (off + rowSize > table.Length)
                    return null;
                // 5: MIB_TCP_STATE_ESTAB
                if (BitConverter.ToInt32(table, off + stateOff) == 5
                    && pids.Contains(BitConverter.ToInt32(table, off + pidOff)))
                {
                    var raw = BitConverter.ToInt32(table, off + portOff);
                    // The port sits in network byte order in the low 16 bits. Port 1935 (0x078F)
                    // reads as raw 0x8F07, and swapping the two bytes gives 0x078F again.
                    var port = (raw & 0xFF) << 8 | raw >> 8 & 0xFF;
                    // Takes 4 or 16 address bytes, depending on the table, straight into
                    // IPAddress.
                    result.Add((NormIp(new IPAddress(table.AsSpan(off + addrOff, addrLen))), port));
                }
            }
        }
        return result;
    }

    /// <summary>OBS 프로세스가 현재 프로필의 송출 서버에 연결돼 있는지. 판단할 수 없으면 null.</summary>
    public static bool? ObsStreamConnected(string configDir)
    {
        if (StreamTargetOf(configDir) is not { } target)
            return null;
        var ips = Resolve(target.Host, target.Port);
        // Includes every obs64 process, not only the one Locate used.
        var pids = Process.GetProcessesByName("obs64").Select(p => p.Id).ToHashSet();
        if (ips == null || ips.Count == 0 || pids.Count == 0)
            return null;
        var remotes = TcpRemote(pids);
        if (remotes == null)
            return null;
        // The remote port must match. For 443 and 80 the remote IP must also be one of the
        // resolved addresses; for other ports, e.g. rtmp on 1935, the port alone is enough.
        return remotes.Any(c => c.Port == target.Port
                                && (ips.Contains(c.Ip) || !SharedPorts.Contains(target.Port)));
    }
}
