using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>
/// 메인 창 — 상태 배지, 지금 연출 중인 알림, 최근 알림, 할 일, 연출 규칙, 기록. 다른 창처럼 UiParts 로 코드에서 짓는다.
/// 뒤에서는 Runner 가 감지 루프를 돌고, 창은 그 상태(St)를 보여 주고 명령을 보낸다.
/// </summary>
public sealed class MainWindow : Window
{
    public WizardWindow? Wizard { get; set; }
    public Runner Runner { get; }
    /// <summary>감지 루프가 마지막으로 내보낸 상태.</summary>
    public UiState St => Runner.St;

    readonly SavedConfig saved = new();
    public JsonObject Cfg => saved.Cfg;
    public string LastSaveError => saved.LastSaveError;

    /// <summary>이번 실행의 기록 파일 (LogUpload 가 csharp_*.log 를 읽는다).</summary>
    public static readonly string LogPath = Path.Combine(Util.DataDir, "logs", $"csharp_{DateTime.Now:yyyyMMdd_HHmmss}.log");
    static readonly object logLock = new();

    /// <summary>기록 파일에만 한 줄 — 창이 뜨기 전(로그인 중)의 기록도 여기로.</summary>
    public static void Write(string line)
    {
        // The lock keeps appends from different threads whole and in order. LogPath is fixed when
        // the type loads, so one run writes one file.
        lock (logLock)
        {
            try
            {
                // The directory is created on every write, which also covers a logs folder removed
                // while the app runs. Only IO and access errors are swallowed; any other exception
                // reaches the caller.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    readonly (Border, TextBlock) obsPill = Pill(), widgetPill = Pill(), yyPill = Pill(), deckPill = Pill(), wallPill = Pill();
    readonly StackPanel now = new(), recent = new(), todo = new(), rules = new();
    readonly ListBox log = new() { BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent };
    readonly CheckBox mode = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly TextBox testCount = Field("101", "Count");
    readonly Button pause = Btn("■ 일시정지", "Small");
    double? widgetWaitSince;
    GroupDialog? group;                                   // 열려 있는 그룹 창 — 다시 불러온 구간표·미리 듣기 파일을 받는다

    public MainWindow()
    {
        Title = AppInfo.WindowTitle;
        Width = T.Window.Width; Height = T.Window.Height;
        MinWidth = T.Window.MinWidth; MinHeight = T.Window.MinHeight;
        SetResourceReference(BackgroundProperty, "G.bg");
        SetResourceReference(ForegroundProperty, "C.text");
        SetResourceReference(FontFamilyProperty, "F.Ui");
        SetResourceReference(FontSizeProperty, "S.Ui");
        mode.Style = (Style)Application.Current.Resources["Switch"];
        Runner = new Runner(Log);

        var root = new DockPanel();
        root.SetResourceReference(MarginProperty, "W.Margin");
        Content = root;

        var head = new StackPanel();
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var brand = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(Text(AppInfo.Name, "Title"));
        if (T.App.Tagline != "") brand.Children.Add(Text(T.App.Tagline, "Muted"));
        // The switch shows real mode only when dry_run is the JSON value false; a missing, null,
        // true or non-boolean value leaves it in test mode.
        mode.IsChecked = Cfg["dry_run"] is JsonValue dv && dv.GetValueKind() == System.Text.Json.JsonValueKind.False;
        mode.Click += (_, _) => SetMode(mode.IsChecked == true);
        var themes = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var name in T.ThemeOrder)
            themes.Children.Add(Btn(T.Label("theme_" + name), "Small", () => SetTheme(name)));
        head.Add(HBox([Logo(36), brand, Text("실전 모드", "Bold"), mode, themes], Gap, 2));
        head.Add(HBox([obsPill.Item1, widgetPill.Item1, yyPill.Item1, deckPill.Item1, wallPill.Item1, Btn(T.Label("wall_clear"), "Small", ClearWall)], HalfGap, 6), Gap);
        var menu = head.Add(new WrapPanel(), Gap);
        foreach (var b in Menu()) menu.Children.Add(b);

        var body = new Grid { Margin = new Thickness(0, Gap, 0, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(T.Window.SideWidth) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(body);

        var side = new StackPanel { Margin = new Thickness(0, 0, Gap, 0) };
        var (nowCard, nowBody) = Card();
        nowCard.SetResourceReference(Border.BackgroundProperty, "G.now");
        nowBody.Children.Add(now);
        nowBody.Add(HBox([pause, testCount, Btn("▷ 수동 시험", "Small", () => Runner.Command("test " + testCount.Text))], HalfGap, 3), Gap);
        // The command depends on the status at click time: resume when paused, pause otherwise.
        pause.Click += (_, _) => Runner.Command(St.Status == "paused" ? "resume" : "pause");
        side.Add(nowCard);
        side.Add(Wrap(todo, null), Gap);
        side.Add(Wrap(recent, "최근 알림"), Gap);
        body.Children.Add(new ScrollViewer { Content = side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var main = new Grid();
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        Grid.SetColumn(main, 1);
        body.Children.Add(main);
        main.Children.Add(Fill(CardTitle("연출 규칙", "rules"), new ScrollViewer { Content = rules, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        log.SetResourceReference(FontFamilyProperty, "F.Log");
        log.SetResourceReference(FontSizeProperty, "S.Log");
        var logCard = Fill(CardTitle("기록"), log);
        logCard.Margin = new Thickness(0, Gap, 0, 0);
        Grid.SetRow(logCard, 1);
        main.Children.Add(logCard);

        // Runner raises these on its own loop thread, so all UI work is marshalled; several
        // publishes queued together each render whatever St holds when they run.
        Runner.Published += _ => Dispatcher.BeginInvoke(Render);
        Runner.Event += (kind, data) => Dispatcher.BeginInvoke(() =>
        {
            // Each kind carries its own payload type, and the casts for update and tiers throw on
            // any other shape. Tiers and preview events are dropped while no group dialog is open.
            if (kind == "update") Announce((JsonObject)data);
            else if (kind == "tiers") group?.SetTiers((List<Tier>)data);
            else if (kind == "preview" && data is ValueTuple<(int, int), string?> p) group?.OnPreview(p.Item1, p.Item2);
            else Wizard?.OnEvent(kind, data);
        });
        Account.Note = Log;
        SettingsSync.Log = Log;
        Updates.BeforeRestart = () => { Runner.Stop(); Log($"[{Util.Ts(Util.Now())}] 앱 종료 (업데이트)"); };
        UiTheme.Changed += RenderRules;
        // Closing the main window always shuts the whole application down, even while the wizard
        // or another window is open.
        Closed += (_, _) => Exit();
        RenderRules();
        Render();
        // The runner starts only once the window has loaded, so its first publishes have controls
        // to render into. Housekeeping runs on the thread pool because it touches files and
        // uploads logs.
        Loaded += (_, _) => { Runner.Start(); Task.Run(Housekeeping); ShowChanges(); };
        // 상태가 그대로여도 할 일(위젯 기다린 시간)은 흘러간다.
        new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => RenderTodo(), Dispatcher).Start();
    }

    /// <summary>내용이 카드의 남은 높이를 채우는 카드 (스크롤하는 규칙·기록 칸).</summary>
    static Border Fill(FrameworkElement title, FrameworkElement content)
    {
        DockPanel.SetDock(title, Dock.Top);
        content.Margin = new Thickness(0, HalfGap, 0, 0);
        return new Border { Style = (Style)Application.Current.Resources["Card"], Child = new DockPanel { Children = { title, content } } };
    }

    static Border Wrap(StackPanel inner, string? title)
    {
        var (card, body) = Card(title);
        body.Children.Add(inner);
        return card;
    }

    /// <summary>기능 단추들 — 기능 키(AppInfo.FeatureOn)가 꺼진 것은 뺀다.</summary>
    IEnumerable<UIElement> Menu()
    {
        Button B(string label, Action a) { var b = Btn(label, "Small", a); b.Margin = new Thickness(0, 0, HalfGap, HalfGap); return b; }
        yield return B(T.Label("help_title"), () => { if (new HelpDialog(this).Run() is { } id) DoAction(id); });
        yield return B(T.Label("account"), ShowAccount);
        yield return B(T.Label("support_title"), () => new SupportDialog(this).Run());
        yield return B(T.Label("wizard_title"), ShowWizard);
        yield return B(T.Label("wall_dialog_title"), () => new SigWallDialog(this, () => Cfg, SaveCfg).Run());
        if (AppInfo.FeatureOn("entrance")) yield return B(T.Label("entr_dialog_title"), () => new EntranceDialog(this, () => Cfg, SaveCfg).Run());
        if (AppInfo.FeatureOn("bratetec")) yield return B(T.Label("bratetec_dialog_title"), () => new BratetecDialog(this, () => Cfg, SaveCfg, St.Scenes).Run());
        yield return B(T.Label("view_title"), () => new ViewDialog(this, () => Cfg, SaveCfg).Run());
        // The developer button appears only in a copy that is not installed.
        if (!Util.Installed)
            yield return B(T.Label("dev_title"), () => new DevDialog(this, () => Account.Current is { } a ? LogUpload.SendBroadcast(a, LogPath, true) : null).Run());
    }

    /// <summary>시작 때 한 번 — 오래된 기록 정리, 바로가기 고치기, 시스템 점검, 지난 기록 보내기.</summary>
    void Housekeeping()
    {
        try
        {
            // Any exception skips the remaining steps and is logged once.
            Cleanup.CleanOldRecords(Log);
            AppShortcuts.Fix(Log);
            ObsShortcuts.Restore(Log);
            ObsShortcuts.CheckRunning(Log);
            EnvCheck.CheckSystem(Log);
            // Logs are uploaded only when an account is signed in.
            if (Account.Current is { } acc)
            {
                LogUpload.SendProblemLogs(acc, LogPath);
                LogUpload.SendBroadcastLogs(acc, LogPath);
            }
        }
        catch (Exception e) { Log($"[{Util.Ts(Util.Now())}] ⚠ 시작 정리 중 오류: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>새 버전으로 처음 켰으면 바뀐 점을 보여 준다.</summary>
    void ShowChanges()
    {
        // A non-null result only on the first run after an update, carrying the previous version.
        if (Updates.AfterUpdate() is not { } prev) return;
        Task.Run(() =>
        {
            // Offline and API errors give null release notes, so the changes window still opens.
            try { return Account.Current?.Releases(); }
            catch (Exception e) when (e is OfflineException or ApiError) { return null; }
        }).ContinueWith(t => Dispatcher.BeginInvoke(() => UpdateWindow.ShowChanges(this, t.Result, prev)));
    }

    /// <summary>새 버전 알림 — 한 번 보여 주면 같은 버전은 다시 알리지 않는다. 방송 중에는 업데이트 단추를 끈다.</summary>
    void Announce(JsonObject info)
    {
        // It is marked before showing, so a repeat event while the dialog is open is not announced
        // again.
        if (!Updates.ShouldAnnounce(info)) return;
        Updates.MarkAnnounced(info);
        // The update button is enabled only while not streaming.
        UpdateWindow.ShowUpdate(this, info, !St.Streaming, Log);
    }

    // ───────────────── 기록 ─────────────────

    /// <summary>한 줄 기록 — 파일에 쓰고 창의 기록 칸에 색을 입혀 붙인다. 아무 스레드에서나 부른다.</summary>
    public void Log(string line)
    {
        Write(line);
        // The file line is written at once on the calling thread, so file order matches call order
        // even when the UI list lags behind.
        Dispatcher.BeginInvoke(() =>
        {
            var t = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap };
            t.SetResourceReference(TextBlock.ForegroundProperty, "C." + LogKind(line));
            // Once the list grows past LogMaxLines, the oldest lines are removed first.
            log.Items.Add(t);
            while (log.Items.Count > T.Window.LogMaxLines) log.Items.RemoveAt(0);
            log.ScrollIntoView(t);
        });
    }

    // ───────────────── 상태 ─────────────────

    void Render()
    {
        // St is read once so every pill and card in this pass comes from the same published state.
        var st = St;
        Status(obsPill, st.Status switch { "detecting" => "dot_on", "paused" => "dot_warn", _ => st.ObsRunning == true ? "dot_warn" : "dot_off" },
               st.Status switch { "detecting" => "OBS 연결됨", "paused" => "감지 일시정지", _ => st.ObsRunning == true ? "OBS 기다리는 중" : "OBS 꺼짐" });
        Status(widgetPill, st.Widget == true ? "dot_on" : st.Widget == false ? "dot_warn" : "dot_off",
               st.Widget == true ? "위젯 연동" : st.Widget == false ? "위젯 안 됨 (글자 인식)" : "위젯 -");
        Status(yyPill, st.YYCam is { Running: true } ? "dot_on" : st.YYCam is { Installed: true } ? "dot_warn" : "dot_off",
               st.YYCam is { Running: true } ? "YYCam 실행 중" : st.YYCam is { Installed: true } ? "YYCam 꺼짐" : "YYCam 없음");
        Status(deckPill, st.Deck is { Installed: true } ? "dot_on" : "dot_off", st.Deck is { } d ? $"스트림덱 버튼 {d.Buttons}개" : "스트림덱 -");
        Status(wallPill, st.Wall > 0 ? "dot_on" : "dot_off", $"시그벽 카드 {st.Wall}장" + (st.WallSigs is int n ? $" · 시그 {n}개" : ""));

        now.Children.Clear();
        now.Add(CardTitle(st.Playing != null ? "지금 연출 중" : "지금", null, true));
        if (st.Playing is { } p)
        {
            var nick = Text(p.Nick, "Bold");
            nick.SetResourceReference(TextBlock.FontSizeProperty, "S.NowNick");
            nick.SetResourceReference(TextBlock.ForegroundProperty, "C.now_text");
            now.Add(nick, Gap);
            now.Add(HBox([Chip($"하트 {p.Count}개", "now"), p.Rule != "" ? Chip("규칙 「" + p.Rule + "」", "now") : null], HalfGap, 2));
        }
        else
        {
            var idle = Text(st.Status switch { "paused" => "일시정지", "waiting" => "OBS를 기다리는 중", _ => "알림을 기다리는 중" });
            idle.SetResourceReference(TextBlock.FontSizeProperty, "S.NowEmpty");
            idle.SetResourceReference(TextBlock.ForegroundProperty, "C.now_text");
            now.Add(idle, Gap);
        }
        pause.Content = st.Status == "paused" ? "▶ 다시 감지" : "■ 일시정지";
        // The rule list is rebuilt only when the playing rule differs from the one last
        // highlighted, not on every publish.
        if (st.Playing?.Rule != lit) RenderRules();                  // 연출 중인 규칙의 배지에 불을 켜고 끈다

        recent.Children.Clear();
        if (st.Recent.Count == 0) recent.Add(Text("아직 없음", "Muted"));
        // Items are shown in the reverse of their stored order. Each Time must have at least 8
        // characters for the slice.
        foreach (var a in Enumerable.Reverse(st.Recent))
            recent.Add(Text($"{a.Time[..8]}  {a.Nick}  하트 {a.Count}개" + (a.Rule != "" ? "  → 「" + a.Rule + "」" : ""), null, true));
        RenderTodo();
        if (Wizard != null) Wizard.Refresh();
    }

    /// <summary>상태 배지 하나 — 점 색(dot_on·dot_warn·dot_off)에 맞는 배지 색.</summary>
    static void Status((Border, TextBlock) pill, string dot, string text)
    {
        SetPill(pill.Item1, pill.Item2, PillOf(dot));
        pill.Item2.Text = text;
    }

    /// <summary>할 일 카드 — EnvCheck.TodoOf 가 고른 한 가지와 그 단추.</summary>
    void RenderTodo()
    {
        var st = St;
        double t = Util.Now();
        widgetWaitSince = st.Status == "detecting" && st.Widget != true ? widgetWaitSince ?? t : null;
        todo.Children.Clear();
        todo.Add(CardTitle("할 일"));
        // Rules() is cached, so this once-a-second call does not reread the config.
        if (EnvCheck.TodoOf(st, Rules().Count, t - (widgetWaitSince ?? t)) is not { } item)
        {
            todo.Add(Text("✔ " + T.Label("check_ok"), "Muted", true));
            return;
        }
        var (id, btn) = item;
        todo.Add(Text(T.Label(id), null, true));
        // An empty btn means the item has no button.
        if (btn != "") todo.Add(HBox([Btn(T.Label(HelpDialog.Actions[btn]), "SmallPrimary", () => DoAction(btn))], null, 1));
    }

    /// <summary>도움말·할 일 카드의 단추 id (HelpDialog.Actions) 를 실행한다.</summary>
    void DoAction(string id)
    {
        // Ids not listed here do nothing.
        switch (id)
        {
            case "check": Log($"[{Util.Ts(Util.Now())}] [점검] OBS 설정을 다시 살펴봅니다"); Runner.Command("check"); break;
            case "launch_obs": case "restart_obs": case "reset": Runner.Command(id); break;
            case "account": case "import": ShowAccount(); break;
            case "uninstall": Uninstall(); break;
        }
    }

    void ShowAccount()
    {
        // 로그아웃하면 새로 띄운 창이 로그인부터 다시 한다.
        if (!LoginWindow.ShowAccount(this)) return;
        // The new instance is launched before this window closes, and Close then runs Exit, which
        // shuts the app down.
        SingleInstance.Relaunch();
        Close();
    }

    public void ShowWizard()
    {
        // While Wizard is set, the existing window is brought forward instead of opening a second
        // one.
        if (Wizard != null) { Wizard.W.Activate(); return; }
        Wizard = new WizardWindow(this);
        Wizard.Show();
    }

    // ───────────────── 설정 ─────────────────

    /// <summary>고른 프로필의 규칙. 설정이 바뀔 때(Changed)만 다시 읽는다 — 할 일 카드가 1초마다 묻는다.</summary>
    public List<Rule> Rules() => activeRules ??= saved.Rules();
    List<Rule>? activeRules;

    /// <summary>설정에 apply 를 적용해 저장한다. 저장하지 못하면 null, 까닭은 LastSaveError.</summary>
    public int? ApplySettings(Func<JsonObject, int> apply)
    {
        var n = saved.Apply(apply);
        // Changed runs only when the save succeeded.
        if (n != null) Changed();
        return n;
    }

    public bool SetSendReports(bool on) => saved.SetSendReports(on);

    /// <summary>창들이 Cfg 를 고친 뒤 부른다 — 저장하지 못하면 알린다.</summary>
    void SaveCfg()
    {
        // Changed runs even when saving failed, so in-memory edits still reach the runner and the
        // UI for this run, just not the disk.
        if (!saved.Save()) Dialogs.Message(this, T.Label("settings_title"), LastSaveError);
        Changed();
    }

    void Changed()
    {
        activeRules = null;
        Runner.Reload();
        RenderRules();
        RenderTodo();
    }

    void SetMode(bool real)
    {
        // The click has already flipped the switch, so a failed save flips it back.
        if (ApplySettings(c => { c["dry_run"] = !real; return 0; }) == null)
        {
            mode.IsChecked = !real;
            Dialogs.Message(this, "모드", LastSaveError);
            return;
        }
        Log($"[{Util.Ts(Util.Now())}] " + (real ? "▶ 실전 모드 — 장면·음악·YYCam을 실제로 움직입니다" : "■ 시험 모드 — 동작을 기록만 하고 보내지 않습니다"));
    }

    void SetTheme(string name)
    {
        // The theme is applied to the resources before saving and stays applied for this run even
        // if the save fails. The saved value is the name T.Use returns.
        var used = T.Use(name, Application.Current.Resources);
        if (ApplySettings(c => { c["theme"] = used; return 0; }) == null) Dialogs.Message(this, "테마", LastSaveError);
    }

    /// <summary>시그벽의 [비우기] — 물어본 뒤 OBS 의 카드를 모두 지운다.</summary>
    void ClearWall()
    {
        if (Dialogs.Message(this, T.Label("wall_clear"), T.Label("wall_clear_ask"), true, T.Label("wall_clear"), T.Label("dlg_cancel")))
            SigWall.Get(Log).Clear();
    }

    // ───────────────── 연출 규칙 ─────────────────

    string? lit;                                          // 규칙 칸이 불을 켠 규칙 (연출 중인 규칙)

    void RenderRules()
    {
        rules.Children.Clear();
        // The profile picker appears only when there are two or more profiles.
        var profiles = (Cfg["profiles"] as JsonArray ?? []).OfType<JsonObject>().Select(p => ConfigStore.S(p["name"])).ToList();
        if (profiles.Count > 1)
        {
            // A saved profile name that is not in the list shows the first profile instead.
            var pick = Dialogs.Combo(profiles, ConfigStore.S(Cfg["profile"]) is var cur && profiles.Contains(cur) ? cur : profiles[0]);
            // A successful change runs Changed, which rebuilds this panel and its picker.
            pick.SelectionChanged += (_, _) => ApplySettings(c => { c["profile"] = pick.SelectedItem as string; return 0; });
            rules.Add(HBox([Text("프로필", "Muted"), pick], HalfGap, 2));
        }
        var list = saved.RulesJson();
        // hit and lit are set together so Render can tell when the highlight no longer matches.
        string? hit = lit = St.Playing?.Rule;
        // Each group is a list of indexes into list; its first index supplies the group name and
        // the chips.
        foreach (var g in ConfigStore.GroupRules(list))
        {
            var first = list[g[0]]!;
            var name = Text(ConfigStore.GroupName(first), "RuleName").Clicky(() => EditGroup(g));
            var pills = new WrapPanel();
            foreach (var i in g)
            {
                var r = ConfigStore.ToRule(list[i]!);
                // A foreach variable is fresh on every pass, so each pill edits or removes its own
                // index.
                var pill = CountPill(ConfigStore.CountText(r.Min, r.Max), r.Label == hit, () => EditRule(i), () => RemoveRule(i));
                pill.Margin = new Thickness(0, 0, 6, 6);
                pills.Children.Add(pill);
            }
            var add = AddPill("+", () => EditGroup(g));
            add.Margin = new Thickness(0, 0, 6, 6);
            pills.Children.Add(add);
            var chips = new WrapPanel();
            foreach (var (text, kind) in RuleChips(ConfigStore.ToRule(first)))
            {
                var c = Chip(text, kind);
                c.Margin = new Thickness(0, 0, 6, 0);
                chips.Children.Add(c);
            }
            var info = new StackPanel();
            info.Children.Add(pills);
            info.Children.Add(chips);
            var row = new Border { Padding = new Thickness(Gap, HalfGap, Gap, HalfGap), BorderThickness = new Thickness(1), Child = HBox([name, info], Gap, null, 1) };
            row.SetResourceReference(Border.BackgroundProperty, "C.row_bg");
            row.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
            row.SetResourceReference(Border.CornerRadiusProperty, "W.RowRadius");
            rules.Add(row, HalfGap);
        }
        if (list.Count == 0) rules.Add(Text("아직 규칙이 없습니다 — 규칙을 더해 후원마다 장면을 바꿔 보세요.", "Muted", true));
        var buttons = new List<FrameworkElement> { Btn(T.Label("rules_add"), "Primary", AddGroup) };
        if (AppInfo.FeatureOn("deck")) buttons.Add(Btn(T.Label("deck_manage"), null, () => { if (new DeckDialog(this, St.Scenes).Run()) Changed(); }));
        rules.Add(HBox(buttons, HalfGap, buttons.Count), Gap);
    }

    /// <summary>
    /// An empty index list makes EditGroup create a new group.
    /// </summary>
    public void AddGroup() => EditGroup([]);

    void EditGroup(List<int> idx)
    {
        var list = saved.RulesJson();
        // group stays set while the dialog is open so tier and preview events from the runner
        // reach it. It is cleared once Run returns.
        group = new GroupDialog(this, list, idx, St.Scenes, St.Tiers ?? [], () => Runner.Command("tiers"),
                                preview: k => Runner.Command($"preview {k.Idx} {k.Slot}"));
        var res = group.Run();
        group = null;
        if (res is not { } r) return;
        ConfigStore.ApplyGroup(list, idx, r.Action, r.Counts, r.Name, r.Scene, r.Yycam, r.Deck);
        SaveCfg();
    }

    void EditRule(int i)
    {
        var list = saved.RulesJson();
        if (new RuleDialog(this, ConfigStore.ToRule(list[i]!), St.Scenes, TimelineNames(), EditTimeline).Run() is not { } res) return;
        var (cmd, rule) = res;
        // rule is required to be non-null for any result other than delete.
        if (cmd == "delete") list.RemoveAt(i);
        else list[i] = ConfigStore.FromRule(rule!);
        SaveCfg();
    }

    void RemoveRule(int i)
    {
        if (!Dialogs.Message(this, T.Label("dlg_delete"), T.Label("rule_delete_ask"), true, T.Label("dlg_delete"), T.Label("dlg_cancel"))) return;
        // The index comes from the last render; every save runs Changed and rebuilds the rules, so
        // indexes do not go stale.
        saved.RulesJson().RemoveAt(i);
        SaveCfg();
    }

    List<string> TimelineNames() => (Cfg["timelines"] as JsonArray ?? []).OfType<JsonObject>().Select(t => ConfigStore.S(t["name"])).ToList();

    /// <summary>규칙 창의 '타임라인 편집' — 고른 타임라인(null 이면 새 것)을 열고, 바뀐 이름 목록과 고를 이름을 돌려준다.</summary>
    (List<string>, string) EditTimeline(string? name)
    {
        // A missing or non-array timelines value is replaced by a new empty array.
        if (Cfg["timelines"] is not JsonArray tls) Cfg["timelines"] = tls = [];
        var src = tls.OfType<JsonObject>().FirstOrDefault(t => ConfigStore.S(t["name"]) == name);
        var res = new TimelineDialog(this, src, St.Scenes, TimelineNames()).Run();
        if (res is { Action: "save", Timeline: { } tl })
        {
            // An edited timeline replaces the old one in place, keeping its position.
            if (src != null) tls[tls.IndexOf(src)] = tl; else tls.Add(tl);
            name = ConfigStore.S(tl["name"]);
            SaveCfg();
        }
        else if (res is { Action: "delete" } && src != null)
        {
            tls.Remove(src);
            name = null;
            SaveCfg();
        }
        // The name is empty after a delete or when nothing was saved for a new timeline.
        return (TimelineNames(), name ?? "");
    }

    // ───────────────── 끝내기 ─────────────────

    /// <summary>계정 창의 '프로그램 제거' — 설치판이면 Velopack 의 제거 프로그램을 띄우고 끝낸다.</summary>
    public void Uninstall()
    {
        if (!Dialogs.Message(this, T.Label("uninstall_title"), T.Label("uninstall_note"), true, T.Label("uninstall_button"), T.Label("dlg_cancel"))) return;
        // Only an installed copy can be removed; otherwise the request is just logged.
        if (!Util.Installed) { Log($"[{Util.Ts(Util.Now())}] [제거] ⚠ 설치판이 아니라 제거할 것이 없습니다"); return; }
        // Close runs Exit, which stops the runner and shuts the app down after the uninstaller has
        // started.
        Process.Start(new ProcessStartInfo(Util.UpdateExe, "uninstall") { UseShellExecute = false });
        Close();
    }

    void Exit()
    {
        // The runner is stopped before the final log line and the shutdown.
        Runner.Stop();
        Log($"[{Util.Ts(Util.Now())}] 앱 종료");
        Application.Current.Shutdown();
    }
}
