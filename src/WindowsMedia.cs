/*
 * Pauses whatever is playing on Windows and later restores it, through three paths: system media
 * transport control sessions, an iTunes COM object when an iTunes process exists, and muting the
 * per-process audio sessions of listed player executables on the default render device.
 * PausePlaying returns a MediaInfo for each item it paused, muted or only listed, and Resume takes
 * that list back, replaying non-muted entries by App id and unmuting muted entries by process id.
 * Every native wait is capped at TimeoutMs and falls back to an empty list, null or false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using Windows.Foundation;
using Windows.Media.Control;

namespace NORVIVO;

// SMTC(글로벌 미디어 세션)로 재생 감지·일시정지·복귀.
// 기기 무음 방식은 스피커 출력에 잡히는 채팅 알림·타임톡까지 끊어서,
// 재생 중인 세션들만 멈추고 풀어낸다.
public sealed class WindowsMedia : IMedia
{
    // iTunes.Application COM 보조 폴백 — 일부 PC에서
    // SMTC 세션 등록이 지연되거나 누락되는 경우 대비. 프로세스가
    // 없으면 생성자를 부르지 않아 앱이 뜨지 않는다.
    public const string ITunes = "iTunes";
    /// <summary>
    /// Applies to each wait on an async call and to each background call run through InCom; a
    /// timeout yields the fallback instead of blocking longer.
    /// </summary>
    private const int TimeoutMs = 2000;
    private const string ITunesCom = "iTunes.Application"; // ProgID, 내부용

    /// <summary>
    /// Each thread starts with a null manager, so Sessions requests one on its first use on that
    /// thread; a timed-out request leaves it null and the next call retries.
    /// </summary>
    [ThreadStatic]
    private static GlobalSystemMediaTransportControlsSessionManager manager;
    private static readonly string[] PandaMarks = { "pandahp.kr", "pandalive.co.kr" };
    public const string PandaPage = "팬더티비 페이지";
    private static readonly string[] MuteApps =
    {
        "potplayermini64.exe", "potplayermini.exe", "potplayer64.exe", "potplayer.exe",
        "gom.exe", "gomaudio.exe", "kmplayer.exe", "kmplayer64x.exe",
        "vlc.exe", "foobar2000.exe", "aimp.exe", "winamp.exe", "musicbee.exe",
        "mpc-hc64.exe", "mpc-hc.exe", "mpc-be64.exe", "mpc-be.exe",
        "alsong.exe", "bugs.exe", "genie.exe", "flo.exe",
    };

    // 호출마다 iTunes COM 연결 1개를 만들고 해제한다. 실패는 조용히 넘겨
    // 앱 동작을 막지 않는다.
    private static void WithITunes(Action<dynamic> action)
    {
        // Checking for a running process first avoids creating the COM object.
        if (Process.GetProcessesByName(ITunes).Length == 0) return;
        dynamic it = null;
        try
        {
            var t = Type.GetTypeFromProgID(ITunesCom);
            if (t == null) return;
            it = Activator.CreateInstance(t);
            if (it != null) action(it);
        }
        catch { }
        finally
        {
            // Runs even when the action throws, so the COM reference is released on every path.
            if (it != null) try { Marshal.FinalReleaseComObject(it); } catch { }
        }
    }

    private static MediaInfo ITunesInfo(dynamic it)
    {
        string title = "";
        try
        {
            dynamic tr = it.CurrentTrack;
            if (tr != null)
            {
                // Empty parts are dropped, so artist "" with name "Song" gives "Song", while both
                // present give "Artist - Song".
                title = string.Join(" - ", new[] { (string)tr.Artist, (string)tr.Name }
                    .Where(x => !string.IsNullOrEmpty(x)));
            }
        }
        catch { }
        // PlayerState is read outside the try, so a failure here reaches WithITunes's catch and no
        // entry is added.
        return new MediaInfo { App = ITunes, Title = title, Playing = (int)it.PlayerState == 1 /* ITPlayerStatePlaying */ };
    }

    // SMTC 콜들은 같은 MTA 스레드에서 부른다 — UI 워밍업이 1초에서 끊는 바람에
    // 멀티스레드에서 같은 핸들을 건드려 네이티브 크래시가 났다.
    private static T Wait<T>(IAsyncOperation<T> op, T fallback)
    {
        var t = op.AsTask();
        // On timeout the caller gets the fallback, and the pending operation's result is never
        // read.
        return t.Wait(TimeoutMs) ? t.Result : fallback;
    }

    private static List<GlobalSystemMediaTransportControlsSession> Sessions()
    {
        manager ??= Wait(GlobalSystemMediaTransportControlsSessionManager.RequestAsync(), null);
        // Without a manager, callers see no sessions rather than an exception.
        return manager?.GetSessions().ToList() ?? new();
    }

    private static MediaInfo Describe(GlobalSystemMediaTransportControlsSession s)
    {
        var title = "";
        try
        {
            var props = Wait(s.TryGetMediaPropertiesAsync(), null);
            if (props != null) title = string.Join(" - ", new[] { props.Artist, props.Title }
                .Where(x => !string.IsNullOrEmpty(x)));
        }
        catch { }
        // A title containing either mark is replaced with PandaPage and flagged, which
        // PausePlaying and Resume use to leave that session alone.
        var panda = PandaMarks.Any(m => title.ToLowerInvariant().Contains(m));
        return new MediaInfo
        {
            App = s.SourceAppUserModelId,
            Title = panda ? PandaPage : title,
            Playing = s.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
            Panda = panda,
        };
    }

    // 실행 파일명(.exe 제외)이 세션의 AppUserModelId에 들어 있으면 같은 앱으로 본다.
    private static bool SameApp(string exe, string appId)
    {
        var probe = exe.ToLowerInvariant();
        if (probe.EndsWith(".exe"))
            probe = probe[..^4];
        // For example, "VLC.exe" becomes "vlc" and matches an app id "org.VideoLAN.VLC"; spaces
        // are removed from the app id first, and an empty probe never matches.
        return !string.IsNullOrEmpty(probe) && (appId ?? "").ToLowerInvariant().Replace(" ", "").Contains(probe);
    }

    // NAudio는 MTA 스레드를 요구하고, UI 스레드는 STA다.
    // 그래서 오디오 작업은 백그라운드 스레드(Task.Run)에서 한다.
    private static List<MediaInfo> InCom(Func<List<MediaInfo>> fn)
    {
        var t = Task.Run(fn);
        // On timeout an empty list is returned while the task continues on the thread pool.
        return t.Wait(TimeoutMs) ? t.Result : new();
    }

    /// <summary>
    /// With pids null it selects listed, active, unmuted players not covered by a skipped app id;
    /// with pids given it selects only sessions with those ids that are currently muted.
    /// </summary>
    private static void MuteSessions(List<string> skip, HashSet<int> pids, Action<string, int, SimpleAudioVolume> act)
    {
        using var enumerator = new MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        var sessions = device.AudioSessionManager.Sessions;
        for (var i = 0; i < sessions.Count; i++)
        {
            using var s = sessions[i];
            var pid = (int)s.GetProcessID;
            string name;
            // Sessions whose process cannot be looked up are skipped.
            try { using var p = Process.GetProcessById(pid); name = p.ProcessName + ".exe"; }
            catch { continue; }
            if (pid == 0) continue; // 시스템 소리 세션
            var vol = s.SimpleAudioVolume;
            if (pids != null)
            {
                if (pids.Contains(pid) && vol.Mute) act(name, pid, vol);
            }
            else if (MuteApps.Contains(name.ToLowerInvariant())
                     && !skip.Any(a => SameApp(name, a))
                     && s.State == NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive
                     && !vol.Mute)
            {
                act(name, pid, vol);
            }
        }
    }

    private static List<string> SkipApps() => Sessions().Select(s => s.SourceAppUserModelId).ToList();

    private static List<MediaInfo> ByPid(List<(string, int, bool)> got)
    {
        var infos = new List<MediaInfo>();
        foreach (var (name, pid, ok) in got)
        {
            // Sessions sharing a process id merge into one entry whose Ok is true only if every
            // session succeeded.
            var d = infos.FirstOrDefault(x => x.Pid == pid);
            if (d == null) infos.Add(new MediaInfo { App = name, Title = "", Playing = true, Mute = true, Pid = pid, Ok = ok });
            else d.Ok &= ok;
        }
        return infos;
    }

    public List<MediaInfo> MuteTargets()
    {
        // Read on the calling thread, before InCom moves work to the thread pool, because the SMTC
        // manager is kept per thread.
        var skip = SkipApps();
        return InCom(() =>
        {
            var got = new List<(string, int, bool)>();
            // The action only records each match, so this lists what would be muted without
            // changing anything.
            MuteSessions(skip, null, (n, pid, _) => got.Add((n, pid, true)));
            return ByPid(got);
        });
    }

    private static List<MediaInfo> MuteAll(List<string> skip)
    {
        // The list lives out here, so sessions muted before the wait gives up are still returned
        // for Resume to unmute; after it gives up (late), nothing more is muted.
        var got = new List<(string, int, bool)>();
        var late = false;
        InCom(() =>
        {
            MuteSessions(skip, null, (n, pid, v) =>
            {
                lock (got)
                {
                    if (late) return;
                    v.Mute = true;
                    // Ok is read back from the session after setting it, so it shows whether the
                    // mute took effect.
                    got.Add((n, pid, v.Mute));
                }
            });
            return new();
        });
        // Setting late under the same lock makes any callback that arrives after a timeout return
        // without muting.
        lock (got) { late = true; return ByPid(got); }
    }

    private static List<MediaInfo> Unmute(List<MediaInfo> muted)
    {
        var pids = muted.Select(d => d.Pid).ToHashSet();
        return InCom(() =>
        {
            var got = new List<(string, int, bool)>();
            MuteSessions(new(), pids, (n, pid, v) =>
            {
                v.Mute = false;
                // Ok is true when the session reads as unmuted after the change.
                got.Add((n, pid, !v.Mute));
            });
            return ByPid(got);
        });
    }

    public List<MediaInfo> ListSessions()
    {
        var list = Sessions().Select(Describe).ToList();
        WithITunes(it => list.Add((MediaInfo)ITunesInfo(it)));
        return list;
    }

    public List<MediaInfo> PausePlaying()
    {
        var paused = new List<MediaInfo>();
        foreach (var s in Sessions())
        {
            var d = Describe(s);
            if (!d.Playing) continue;
            // 팬더티비 페이지 재생은 정지시키지 않고 목록에만 올린다.
            d.Ok = !d.Panda && Wait(s.TryPauseAsync(), false);
            paused.Add(d);
        }
        WithITunes(it =>
        {
            var d = (MediaInfo)ITunesInfo(it);
            if (!d.Playing) return;
            it.Pause();
            // Success is judged by reading the player state again after Pause.
            d.Ok = (int)it.PlayerState != 1;
            paused.Add(d);
        });
        // Apps with an SMTC session are skipped so media already paused above is not also muted;
        // any failure here only drops the muted entries.
        try { paused.AddRange(MuteAll(SkipApps())); }
        catch { }
        return paused;
    }

    public List<MediaInfo> Resume(List<MediaInfo> paused)
    {
        var muted = paused.Where(d => d.Mute).ToList();
        // 팬더티비 페이지는 계속 틀어두는 게 이미 시작 상태라, 그 세션은
        // 다시 플레이 신호를 보내지 않는다(이중 재생 방지).
        var done = new List<MediaInfo>();
        // Non-muted entries are matched by App id, so every stopped session with that id is
        // replayed.
        var ids = paused.Where(d => !d.Mute).Select(d => d.App).ToHashSet();
        foreach (var s in Sessions())
        {
            var d = Describe(s);
            // Sessions already playing are skipped so a play request is not sent twice.
            if (!ids.Contains(d.App) || d.Playing || d.Panda) continue;
            d.Ok = Wait(s.TryPlayAsync(), false);
            done.Add(d);
        }
        if (ids.Contains(ITunes))
        {
            WithITunes(it =>
            {
                var d = (MediaInfo)ITunesInfo(it);
                if (d.Playing) return;
                it.Play();
                // Ok comes from re-reading the player state after Play.
                d.Ok = (int)it.PlayerState == 1;
                done.Add(d);
            });
        }
        // Unmute failures are swallowed, so the entries already replayed are still returned.
        if (muted.Count > 0) try { done.AddRange(Unmute(muted)); } catch { }
        return done;
    }
}
