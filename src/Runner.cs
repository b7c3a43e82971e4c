using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary>
/// 메인 창 뒤의 감지 루프. OBS 가 준비되기를 기다려 연결하고, 알림 소스의 작은 스크린샷을 한 장씩
/// AlertSession 에 넣어 Controller 로 연출한다 (ReplayCheck.Replay 가 녹화로 되풀이하는 그 순서).
/// 위젯·채팅 읽기, 시그벽꾸·입장영상·두산선물도 여기서 잇는다. 창에는 UiState 를 통째로 새로 만들어
/// 내보내고(Published), UI 이벤트 check·widget·source·alert 를 Event 로 알린다.
/// 창의 명령(Command)은 큐에 넣어 루프 스레드에서 처리한다 — OBS 연결은 한 스레드에서만 쓴다.
/// </summary>
public sealed class Runner(Action<string> log)
{
    const double FrameEvery = 0.1;   // 스크린샷 간격 (초)
    const double StateEvery = 1.0;   // OBS·YYCam·스트림덱·시그벽 상태를 다시 보는 간격 (초)
    const double TestLen = 10;       // 수동 시험 한 번의 길이 (초)

    public event Action<UiState>? Published;
    public event Action<string, object>? Event;

    /// <summary>마지막으로 내보낸 상태. 내보낸 뒤에는 고치지 않는다.</summary>
    public UiState St { get; private set; } = new();

    readonly LoopState s = new();
    readonly ErrorLog errors = new(log);
    readonly ConcurrentQueue<string> commands = new();
    internal readonly ConcurrentQueue<GiftRuns.Event> runs = new();
    volatile Config cfg = Config.Load();
    volatile bool ready;
    Thread? thread;
    Timer? updates;
    readonly object publishLock = new();

    ObsConnection? obs;
    /// <summary>지금 OBS 연결의 요청 함수 (EnvCheck 의 점검이 쓰는 꼴). 연결이 없으면 null.</summary>
    internal Func<string, JsonObject, JsonObject>? Request;
    AlertSession? session;
    Controller? ctl;
    LiveAudio? audio;
    WidgetReader? widget;
    ChatReader? chat;
    string source = "";
    string? scene;
    string? bratetecBack;   // 두산 규칙이 장면을 바꿨으면 끝난 뒤 돌아갈 장면
    double nextState;

    /// <summary>숨은 브라우저는 창의 스레드(지금 스레드)에 만들고, 루프는 제 스레드에서 돈다.</summary>
    public void Start()
    {
        Entrance.Get(log);                                   // 입장 영상의 기록도 이 실행의 기록으로 (먼저 부른 쪽의 것을 쓴다)
        WidgetBrowser.Start(log);
        thread = new Thread(Loop) { IsBackground = true, Name = "Runner" };
        thread.Start();
        updates = new Timer(_ => CheckUpdate(), null, TimeSpan.Zero, Updates.CheckEvery);
    }

    public void Stop()
    {
        s.Exiting = true;
        updates?.Dispose();
        thread?.Join(3000);
    }

    public void Command(string cmd) => commands.Enqueue(cmd);

    /// <summary>설정이 바뀌었으니 다시 읽는다. 연출기는 지금 알림이 끝난 뒤 새 설정으로 바꾸고, 알림 소스는 다음 연결부터 따른다.</summary>
    public void Reload() { cfg = Resolved(Config.Load()); rebuild = true; deckDirty = true; }
    /// <summary>점검·연출기가 볼 알림 소스는 연결이 찾은 이름이다 (설정의 이름과 다를 수 있다).</summary>
    Config Resolved(Config c) { if (source != "") c.AlertSource = source; return c; }
    volatile bool rebuild;
    /// <summary>스트림덱 상태는 보관함을 읽고(처음에는 프로필 폴더까지 훑고) 세므로, 시작과 설정·버튼이 바뀐 뒤에만 다시 본다.</summary>
    volatile bool deckDirty = true;
    StreamDeck.State? deck;

    /// <summary>지금 상태를 베껴 고친 뒤 새 상태로 내보낸다.</summary>
    internal void Publish(Action<UiState> edit)
    {
        UiState next;
        // 업데이트 확인은 제 스레드에서 내보내므로, 베끼고 바꿔 끼우는 사이에 다른 쪽이 끼어들지 못하게 한다.
        lock (publishLock)
        {
            next = St.Copy();
            edit(next);
            St = next;
        }
        Published?.Invoke(next);
    }

    void Tell(string kind, object data) => Event?.Invoke(kind, data);

    /// <summary>UiState.Status — 멈춰 두면 paused, 아니면 OBS 연결 전 waiting, 연결되면 detecting.</summary>
    string Status() => s.Paused ? "paused" : Request == null ? "waiting" : "detecting";

    /// <summary>끝난 알림 — UI 이벤트 alert 와 최근 알림 목록.</summary>
    internal void Finished(Alert a)
    {
        var (nick, count) = a.Donor ?? ("?", "?");
        var info = new AlertInfo(Util.Ts(a.Start), nick, count, a.Rule);
        s.ReactSeen = Util.Now();
        widget?.Shown();
        Publish(st => st.Recent = [.. st.Recent.Append(info).TakeLast(UiTheme.Current.Window.RecentCount)]);
        Tell("alert", info);
    }

    /// <summary>새 버전 확인 — 웹 서비스의 새 버전 정보를 받아 넘긴다.</summary>
    void CheckUpdate()
    {
        try { Releases(Account.Current?.Releases(), null); }
        catch (Exception e) when (e is OfflineException or ApiError) { Releases(null, Account.Why(e)); }
    }

    /// <summary>받은 새 버전 정보 — UiState.Update 에 싣고, 아직 알리지 않은 새 버전이면 UI 이벤트 update 로 알린다.</summary>
    internal void Releases(JsonObject? info, string? error)
    {
        Publish(st => st.Update = new JsonObject
        {
            ["current"] = AppInfo.Version, ["latest"] = info != null ? Updates.Latest(info) : null,
            ["updateAvailable"] = Updates.Newer(info), ["error"] = error,
        });
        if (!Updates.ShouldAnnounce(info)) return;
        log($"[{Util.Ts(Util.Now())}] 새 버전 {Updates.Latest(info)}이 있습니다");
        Tell("update", info!);
    }

    void Loop()
    {
        try
        {
            var status = ObsSetup.Ensure(log, () => ready = true);
            if (status == "restart_needed") Publish(st => st.ObsRestart = true);
            Launcher.AutoLaunch(cfg, log);
        }
        catch (Exception e) { errors.Report("OBS 준비", e); }
        while (!s.Exiting)
        {
            try
            {
                RunCommands();
                if (obs == null && ready)
                    try { Connect(); }
                    catch { Disconnect(); throw; }                   // 반쯤 이은 연결은 버리고 다음 바퀴에 다시
                if (obs == null) { Waiting(); Thread.Sleep(1000); continue; }
                Step(Util.Now());
            }
            catch (ObsGoneException e)
            {
                log($"[{Util.Ts(Util.Now())}] ⚠ OBS 연결이 끊겼습니다 ({e.Message}) — 다시 연결을 기다립니다");
                Disconnect();
                ready = false;
            }
            catch (Exception e)
            {
                errors.Report("감지 루프", e);
                Thread.Sleep(1000);
            }
            Thread.Sleep(TimeSpan.FromSeconds(FrameEvery));
        }
        OnEnd("exit", Util.Now());
        Disconnect();
    }

    /// <summary>OBS 를 기다리는 동안 — 실행 여부·세이프 모드·송출 중인지.</summary>
    void Waiting()
    {
        bool running = ObsSetup.ObsRunning();
        bool safe = ObsSetup.SafeModeNow(running), live = ObsSetup.ObsLive(running);
        // 끊긴 뒤 다시 열렸는지는 여기서 본다 — ObsSetup.Ensure 의 준비 알림은 처음 한 번뿐이다.
        if (running && !ready)
            try { ready = ObsSetup.PortOpen((int)ObsConnection.LoadObsConfig()["server_port"]!, 300); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NullReferenceException) { }
        Publish(st => { st.Status = Status(); st.ObsRunning = running; st.ObsSafe = safe; st.ObsLive = live; });
    }

    internal void Connect()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Util.DataDir, "recordings")).FullName;
        var stamp = DateTime.Now.ToString("HHmmss");
        var record = Path.Combine(dir, $"obs_ws_{stamp}.jsonl");
        obs = new ObsConnection(record);
        Request = (type, data) => obs.Request(type, data, "check").Item3;
        obs.EventHandlers.Add(OnObsEvent);
        var c = cfg;
        var version = (string?)obs.Request("GetVersion").Item3["responseData"]?["obsVersion"] ?? "";
        log($"[{Util.Ts(Util.Now())}] ✔ OBS {version} 연결됨 (기록: {record})");
        source = EnvCheck.ResolveAlertSource(obs, Config.Load().AlertSource, log);    // 지난 연결이 찾은 이름이 아니라 설정의 이름에서
        Resolved(c);
        EnvCheck.CheckObs(obs, c, log);
        EnvCheck.FillRuleScenes(obs, c, source, log);
        scene = obs.CurrentScene();
        var scenes = Scenes();

        var widgets = WidgetReader.FindWidgets(obs);
        var input = Request("GetInputSettings", new JsonObject { ["inputName"] = source });
        var alertUrl = (string?)input["responseData"]?["inputSettings"]?["url"];
        if (EnvCheck.WidgetKind(alertUrl ?? "") != "alert") alertUrl = widgets["alert"].Select(w => w.Url).FirstOrDefault();
        ChatReader.AlertUrl = alertUrl;
        ChatReader.ChatUrl = widgets["chat"].Select(w => w.Url).FirstOrDefault();
        if (alertUrl != null)
        {
            widget = new WidgetReader(alertUrl, Path.Combine(dir, $"widget_{stamp}.jsonl"), log);
            widget.OnGift = (d, offset) => chat?.AddGift(d, alertUrl, offset);
            widget.Start();
            var entrance = Entrance.Get(log);
            entrance.Busy = () => s.EntBusy;
            entrance.React = () => s.EntReact;
            chat = new ChatReader(ChatReader.ChatUrl ?? "", widget.Write, OnSpon, log,
                onFan: entrance.OnFan, onBj: entrance.SetBj, onRun: runs.Enqueue).Start();
        }

        audio = new LiveAudio(c.AlertAudioProcess, null, log);
        session = new AlertSession(big => widget != null ? widget.ReadForOcr(WinOcr.ReadAlertText, big, session!.Cur?.Start) : WinOcr.ReadAlertText(big),
            Finished, () => widget?.ReadDom());
        double thr = c.SoundThreshold;
        session.Det.Loud = (a, b) => AlertRules.LoudIn(audio.Peaks(a, b), thr);
        ctl = NewController();
        s.ScenesDirty = false;
        s.TiersRead = false;
        s.WidgetOn = null;
        bool sourceOk = input["requestStatus"]?["result"]?.GetValue<bool>() == true;
        Publish(st => { st.Status = Status(); st.ObsVersion = version; st.ObsRunning = true; st.ObsSafe = false;
                        st.ObsRestart = false; st.Scenes = scenes; st.Source = sourceOk; });
        Tell("source", sourceOk);
    }

    /// <summary>OBS 장면 이름들 — OBS 가 아래에서 위로 주므로 뒤집어 OBS 화면의 순서로.</summary>
    List<string> Scenes() => (Request!("GetSceneList", new JsonObject())["responseData"]?["scenes"] as JsonArray ?? [])
        .Select(x => (string?)x?["sceneName"] ?? "").Where(n => n != "").Reverse().ToList();

    Controller NewController() => new(cfg, new ObsScenes(obs!), audio!, new WindowsMedia(), log, _ => { }, Util.Now,
        p => s.Playing = p, cnt => widget?.SoundLenFor(cnt));

    internal void Disconnect()
    {
        chat?.Dispose(); chat = null;
        widget?.Dispose(); widget = null;
        audio?.Dispose(); audio = null;
        obs?.Dispose(); obs = null;
        Request = null; session = null; ctl = null;
        Publish(st => { st.Status = Status(); st.Playing = null; });
    }

    void OnObsEvent(string type, JsonObject data)
    {
        if (type == "CurrentProgramSceneChanged") scene = (string?)data["sceneName"];
        else if (type == "InputActiveStateChanged" && (string?)data["inputName"] == source) s.Active = data["videoActive"]?.GetValue<bool>() == true;
        else if (type is "SceneListChanged" or "SceneNameChanged") s.ScenesDirty = true;
    }

    /// <summary>루프 한 바퀴 — ReplayCheck.Replay 와 같은 순서: 화면 → 시작·끝 → 큰 캡처로 글자 → 후원자 → 연출.</summary>
    internal void Step(double now)
    {
        if (now >= nextState) { nextState = now + StateEvery; State(now); }
        if (s.Bratetec != null && s.Bratetec.Poll(now))
        {
            s.Bratetec.Stop(now); s.Bratetec = null;
            if (bratetecBack != null) { obs!.SetScene(bratetecBack); bratetecBack = null; }
        }
        while (runs.TryDequeue(out var e)) OnRun(e, now);
        if (s.TestUntil is { } until && now >= until) { s.TestUntil = null; s.Lock = null; ctl!.OnEnd("수동 시험 끝", now); }
        if (rebuild && session!.Cur == null && s.TestUntil == null) { rebuild = false; ctl = NewController(); }
        if (!Equals(St.Playing, s.Playing)) Publish(st => st.Playing = s.Playing);
        if (s.TestUntil != null) { ctl!.Poll(null, now); return; }   // 수동 시험은 감지 없이 연출 단계만 돈다
        if (s.Paused || !s.Active) return;
        var (_, _, img) = obs!.Screenshot(source, 200, 150);
        foreach (var ev in session!.Frame(now, img))
        {
            if (ev.Kind == "start") { s.ReactAt = now; ctl!.OnStart(session.Cur, now); }
            if (ev.Kind == "end") ctl!.OnEnd(ev.Reason, now);
        }
        var due = session.DueJobs(now).OrderBy(j => j.Due).ToList();
        if (due.Count > 0) session.OcrResult(due[0], obs.Screenshot(source).Item3, now, widget?.ReadBy == "위젯" ? "위젯" : "");
        foreach (var x in session.Tick(now)) ctl!.OnAssigned(x, now);
        ctl!.Poll(session.Cur, now);
        s.EntReact = session.Cur != null;
        s.EntBusy = Entrance.IsBusy(s.EntReact, widget?.Waiting() == true, now, s.ReactAt, s.ReactSeen);
    }

    /// <summary>1초마다 — 송출·위젯·YYCam·스트림덱·시그벽 상태를 새로 내보낸다.</summary>
    void State(double now)
    {
        var r = Request!;
        // 소스가 없거나 물을 수 없으면 보이지 않는 것으로 친다 — 스크린샷을 찍지 않는다.
        s.Active = r("GetSourceActive", new JsonObject { ["sourceName"] = source })["responseData"]?["videoActive"]?.GetValue<bool>() == true;
        bool live = r("GetStreamStatus", new JsonObject())["responseData"]?["outputActive"]?.GetValue<bool>() == true;
        if (s.SeenStream && live != s.Streaming)
        {
            log($"[{Util.Ts(now)}] " + (live ? "● 방송 시작" : "○ 방송 중지"));
            if (live) Entrance.Get(log).NewBroadcast();
        }
        s.Streaming = live; s.SeenStream = true;
        bool? widgetOn = widget?.Connected;
        if (widgetOn != s.WidgetOn) { s.WidgetOn = widgetOn; Tell("widget", widgetOn ?? false); }
        List<Tier>? tiers = null;
        if (widgetOn == true && !s.TiersRead) { tiers = widget!.ReadTiers(); s.TiersRead = tiers != null; }
        List<string>? scenes = null;
        if (s.ScenesDirty)
        {
            s.ScenesDirty = false;
            scenes = Scenes();
        }
        var yy = YYCam.Status();
        if (deckDirty) { deckDirty = false; deck = StreamDeck.Status(); }
        int wall = SigWall.CardCount();
        int? sigs = SigWall.SigCount();
        Publish(st =>
        {
            st.Status = Status();
            st.Widget = widgetOn; st.Active = s.Active; st.Streaming = s.Streaming; st.ObsLive = s.Streaming;
            st.YYCam = yy; st.Deck = deck; st.Wall = wall; st.WallSigs = sigs;
            st.Lock = s.Lock; st.Playing = s.Playing;
            if (tiers != null) st.Tiers = tiers;
            if (scenes != null) st.Scenes = scenes;
        });
    }

    /// <summary>채팅 위젯의 후원 — 시그벽꾸 카드.</summary>
    void OnSpon(string nick, long coin, string url)
    {
        var c = cfg;
        SigWall.Get(log).Add(nick, coin, url, c.MainScene ?? scene ?? "", EnvCheck.RuleScenes(c));
    }

    /// <summary>두산선물 구간이 끝나면 맞는 규칙의 음원을 튼다.</summary>
    void OnRun(GiftRuns.Event e, double now)
    {
        if (e.Phase != "end" || s.Bratetec != null) return;
        if (Bratetec.Match(Bratetec.Rules(), e.First, e.Last) is not { } rule) return;
        log($"[{Util.Ts(now)}] ◆ 두산 규칙 「{rule.Name}」 — {e.Nick} {e.First}~{e.Last}");
        if (!string.IsNullOrEmpty(rule.Scene) && !cfg.DryRun) { bratetecBack = obs!.CurrentScene(); obs.SetScene(rule.Scene); }
        s.Bratetec = new Bratetec.Play(obs!, log, rule.Sound, now, cfg.DryRun);
    }

    void OnEnd(string reason, double now)
    {
        try { ctl?.OnEnd(reason, now); }
        catch (Exception e) { log($"[{Util.Ts(now)}] ⚠ 연출 정리 중 오류: {e.Message}"); }
    }

    /// <summary>창이 보낸 명령을 처리한다 (루프 스레드).</summary>
    internal void RunCommands()
    {
        while (commands.TryDequeue(out var cmd))
        {
            double now = Util.Now();
            var parts = cmd.Split(' ', 2);
            switch (parts[0])
            {
                case "check":
                    var items = new List<EnvCheck.CheckItem>();
                    if (Request is { } r) EnvCheck.CheckObs(r, cfg, log, items);
                    else
                    {
                        items.Add(new(UiTheme.Current.Label("need_obs_check"), "launch_obs"));
                        log($"[{Util.Ts(now)}] ⚠ {items[0].Text}");
                    }
                    Tell("check", items);
                    break;
                case "launch_obs":
                    Task.Run(() => Launcher.LaunchObs(log));
                    break;
                case "restart_obs":
                    Task.Run(() => Launcher.RestartObs(log));
                    break;
                case "reset":
                    log($"[{Util.Ts(now)}] ↺ 감지를 처음부터 다시 시작합니다");
                    OnEnd("reset", now);
                    if (obs != null) Disconnect();
                    break;
                case "pause":
                    s.Paused = true;
                    OnEnd("일시정지", now);
                    log($"[{Util.Ts(now)}] ■ 감지 일시정지");
                    Publish(st => st.Status = Status());
                    break;
                case "resume":
                    s.Paused = false;
                    log($"[{Util.Ts(now)}] ▶ 감지 다시 시작");
                    Publish(st => st.Status = Status());
                    break;
                case "tiers":                                        // 그룹 창의 '다시 불러오기'
                    var tiers = widget?.ReadTiers() ?? [];
                    Publish(st => st.Tiers = tiers);
                    Tell("tiers", tiers);
                    break;
                case "preview" when parts.Length > 1:                // 그룹 창의 미리 듣기 — 받는 데 오래 걸려 루프 밖에서
                    var range = parts[1].Split(' ').Select(int.Parse).ToArray();
                    var w = widget;
                    Task.Run(() =>
                    {
                        string? path = null;
                        w?.SaveSounds([(range[0], range[1])], (name, data) => path = Bratetec.PutPreview(name, data), true);
                        Tell("preview", ((range[0], range[1]), path));
                    });
                    break;
                case "test" when ctl != null && parts.Length > 1:
                    var a = new Alert { No = 0, Start = now, StartReason = "test", Donor = ("수동 시험", parts[1]), DonorSource = "수동 시험" };
                    log($"[{Util.Ts(now)}] ▷ 수동 시험: 하트 {parts[1]}개");
                    OnEnd("수동 시험", now);
                    ctl.OnStart(a, now);
                    ctl.OnAssigned(new AlertSession.Assigned(a, "수동 시험", parts[1]), now);
                    s.TestUntil = now + TestLen;
                    s.Lock = "수동 시험";
                    break;
                case "test":
                    log($"[{Util.Ts(now)}] ⚠ OBS에 연결되어야 수동 시험을 할 수 있습니다");
                    break;
            }
        }
    }
}
