/*
 * A background thread polls, about every 20 ms, the peak meters of the sessions on the default
 * render device whose process name matches. It appends their maximum to a bounded, locked list
 * that Peaks filters by time. It can also write one CSV row per session with a non-zero value.
 * RecordedAudio reads that CSV back for replay. Dispose stops the loop and closes the file under
 * the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NORVIVO;

/// <summary>프로세스 이름으로 WASAPI 오디오 세션을 찾아 소리 크기를 모으고, 요청받은 시각 구간의 값을 돌려준다.
/// 바구니에는 최근 6000개 값만 남긴다.
///
/// 소리를 쓰지 않는 동안(Paused)에는 측정을 쉬고 바구니에 아무것도 쌓지 않으니,
/// 그 구간을 물으면 빈 목록이 돌아간다.</summary>
public sealed class LiveAudio : IAudioPeaks, IDisposable
{
    private readonly string processName;
    private readonly StreamWriter? rec;
    private readonly Thread thread;

    /// <summary>
    /// Samples are appended in loop order as (Util.Now seconds, peak), oldest first, and read or
    /// written only under gate.
    /// </summary>
    private readonly LinkedList<(double T, double Peak)> buf = new();
    /// <summary>
    /// Also serializes every use of rec, so RecWrite and Dispose never touch the writer at the same
    /// time.
    /// </summary>
    private readonly object gate = new();
    private volatile bool stop;
    /// <summary>
    /// Set from other threads and read by the loop without locking, hence volatile.
    /// </summary>
    public volatile bool Paused;
    private readonly System.Action<string>? log;
    private readonly ErrorLog? errors;
    /// <summary>
    /// recOff is set after the first write failure and closed is set by Dispose; both are read and
    /// written under gate.
    /// </summary>
    private bool recOff, closed;

    public LiveAudio(string processName, string? recordPath, System.Action<string>? log = null)
    {
        this.log = log;
        if (log is not null) errors = new ErrorLog(log);
        // Lowercased and stripped of its extension to match the lowercased Process.ProcessName;
        // "Game.EXE" becomes "game".
        this.processName = Path.GetFileNameWithoutExtension(processName).ToLowerInvariant();
        if (recordPath is not null)
        {
            // Overwrites any existing file. The header fixes the columns RecordedAudio reads:
            // epoch at index 1, process at 2, peak at 4.
            rec = new StreamWriter(recordPath, false, new UTF8Encoding(true));
            rec.WriteLine("time,epoch,process,pid,peak");
        }
        // A background thread does not keep the process alive if Dispose is never called.
        thread = new Thread(Run) { IsBackground = true, Name = "LiveAudio" };
        thread.Start();
    }

    private void Run()
    {
        NAudio.CoreAudioApi.MMDeviceEnumerator? en = null;
        var sess  = new List<(int Pid, NAudio.CoreAudioApi.AudioMeterInformation Meter)>();
        NAudio.CoreAudioApi.MMDevice? dev = null;
        // Matched session controls are kept until the next rescan so their meters stay usable;
        // Release disposes them together with the device.
        var held = new List<NAudio.CoreAudioApi.AudioSessionControl>();
        void Release()
        {
            foreach (var s in held) try { s.Dispose(); } catch { }
            held.Clear();
            try { dev?.Dispose(); } catch { }
            dev = null;
        }
        // Caches pid to lowercase name, with "" when the process can't be read, so a session whose
        // process is gone never matches.
        var pidName = new Dictionary<int, string>();
        // Times are in seconds; starting at zero makes the first unpaused pass rescan at once.
        double rescan = 0, pidClear = 0, recFlush = 0;
        try { while (!stop)
        {
            try
            {
            double now = Util.Now();
            if (Paused)                 // 소리를 쓰지 않는 동안은 묵힌다 (위 설명)
            {
                Thread.Sleep(200);
                continue;
            }
            en ??= new NAudio.CoreAudioApi.MMDeviceEnumerator();

            // 세션 찾기는 비싸니 1초마다, 오디오 장치가 바뀌었을 수 있으니 매번 새로
            if (now - rescan > 1.0)
            {
                sess.Clear();
                Release();          // 붙잡고 있던 세션 제어를 놓아줘야 오디오가 끝난 채널이 남지 않는다
                if (now - pidClear > 60) { pidName.Clear(); pidClear = now; }   // 끝난 프로세스의 혹시 모를 PID 재사용 차단
                try
                {
                    dev = en.GetDefaultAudioEndpoint(
                        NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                    var mgr = dev.AudioSessionManager;
                    var sessions = mgr.Sessions;
                    for (int i = 0; i < sessions.Count; i++)
                    {
                        var s = sessions[i];
                        int pid = (int)s.GetProcessID;
                        if (!pidName.TryGetValue(pid, out string? nm))
                        {
                            try { using var p = Process.GetProcessById(pid); nm = p.ProcessName.ToLowerInvariant(); }
                            catch { nm = ""; }
                            pidName[pid] = nm;
                        }
                        if (nm == processName) { sess.Add((pid, s.AudioMeterInformation)); held.Add(s); }
                        else s.Dispose();
                    }
                }
                catch { /* 아직 소리가 안 나는 중이면 세션이 없을 수 있음 */ }
                // Updated even when the lookup failed, so retries happen once a second rather than
                // every tick.
                rescan = now;
            }

            // Stays 0 when no session matches, so a zero sample is still appended for this moment.
            double peak = 0;
            foreach (var (pid, meter) in sess)
            {
                double v;
                try { v = meter.MasterPeakValue; }
                catch { continue; }            // 세션이 끝났으면 다음에 찾을 때 빠진다
                peak = Math.Max(peak, v);
                // Only non-zero values are recorded, so silent stretches have no CSV rows.
                if (rec is not null && v > 0)
                    RecWrite(string.Create(CultureInfo.InvariantCulture,
                        $"{Util.Ts(now)},{now:F3},{processName}.exe,{pid},{v:F4}"));
            }
            lock (gate)
            {
                buf.AddLast((now, peak));
                while (buf.Count > 6000) buf.RemoveFirst();   // 최근 6000개만
            }
            if (rec is not null && now - recFlush >= 1.0)     // 기록 파일은 1초마다 비운다
            {
                RecWrite(null);
                recFlush = now;
            }
            // Subtracts the work time; for example, 5 ms of work gives a 15 ms sleep, and work
            // over 20 ms gives 0.
            Thread.Sleep((int)Math.Max(0, 20 - (Util.Now() - now) * 1000));   // 20ms 간격
            }
            catch (Exception ex)
            {
                errors?.Report("소리 크기 측정", ex);
                sess.Clear();
                Release();     // 세션을 다시 찾게
                // Zero forces a fresh session search on the next pass after this one-second pause.
                rescan = 0;
                Thread.Sleep(1000);
            }
        } }
        finally { Release(); try { en?.Dispose(); } catch { } }
    }

    /// <summary>기록 파일 오류가 나도 측정은 멈추지 않는다.</summary>
    private void RecWrite(string? line)
    {
        lock (gate)
        {
            // The closed check keeps a late flush from the loop from touching the writer after
            // Dispose.
            if (closed || recOff || rec is null) return;
            // A null line means flush rather than write.
            try { if (line is not null) rec.WriteLine(line); else rec.Flush(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                recOff = true;
                log?.Invoke($"[{Util.Ts(Util.Now())}] ⚠ 소리 크기 기록 파일을 쓰지 못해 기록을 끔 (측정은 계속): {e.Message}");
            }
        }
    }

    /// <summary>
    /// Both ends are inclusive; this returns a copy, empty when no sample falls in range.
    /// </summary>
    public List<(double T, double Peak)> Peaks(double t0, double t1)
    {
        lock (gate) return buf.Where(x => x.T >= t0 && x.T <= t1).ToList();
    }

    public void Dispose()
    {
        stop = true;
        // Waits at most 500 ms; the loop may still be running, which is why closed is set under
        // gate.
        thread.Join(500);
        lock (gate)
        {
            closed = true;
            try { rec?.Dispose(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { log?.Invoke($"[{Util.Ts(Util.Now())}] ⚠ 소리 크기 기록 파일을 닫지 못함 (끝부분이 빠질 수 있음): {e.Message}"); }
        }
    }
}

/// <summary>소리 크기 기록 파일(csv)을 소리 장치 대신 읽어 쓰기 위한 것.</summary>
public sealed class RecordedAudio : IAudioPeaks
{
    private readonly List<(double T, double Peak)> rows = new();

    public RecordedAudio(string path, string processName)
    {
        // Skip(1) drops the header. Column 2 holds "name.exe" in files LiveAudio writes, so
        // processName must include the extension; a malformed number makes double.Parse throw.
        foreach (var ln in File.ReadLines(path).Skip(1))
        {
            var f = ln.Split(',');
            if (f.Length < 5 || !f[2].Equals(processName, StringComparison.OrdinalIgnoreCase)) continue;
            rows.Add((double.Parse(f[1], CultureInfo.InvariantCulture),
                      double.Parse(f[4], CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Rows from several pids at the same moment stay separate, not merged into a maximum as
    /// LiveAudio does.
    /// </summary>
    public List<(double T, double Peak)> Peaks(double t0, double t1) =>
        rows.Where(x => x.T >= t0 && x.T <= t1).ToList();
}
