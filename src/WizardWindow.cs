/*
 * Drives a five-step first-run setup window whose layout is built in code, with steps fixed by
 * Order and the current step held in i. Each step's done flag and status text come from State,
 * which reads the main window's status, its rule list and any check results and alerts gathered
 * here. Refresh redraws the step list on the left and the navigation buttons, and ShowPage redraws
 * the right-hand page for step i. OnEvent takes check results, widget or source changes and
 * alerts, then redraws. Skip and the final Next both write a flag file, after which IsDone returns
 * true.
 */
namespace NORVIVO {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json.Nodes;
    using System.Windows;
    using System.Windows.Controls;

    public sealed class WizardWindow {
        private readonly MainWindow main;
        public readonly Window W;
        private readonly StackPanel steps;
        private readonly StackPanel extra;
        private readonly TextBlock title;
        private readonly TextBlock body;
        private readonly Button prev;
        private readonly Button next;
        /// <summary>
        /// Index into Order for the step on screen; Go keeps it within 0..Order.Length-1.
        /// </summary>
        private int i;
        /// <summary>
        /// Null means no check result yet, which lets the source page start a check on its own;
        /// otherwise it holds display lines, and State counts those starting with ⚠ as warnings.
        /// </summary>
        private List<string> checkLines;
        /// <summary>
        /// Set while a requested check has not answered yet, so ShowPage does not send a second
        /// check command; cleared when the check event arrives.
        /// </summary>
        private bool checking;

        /// <summary>
        /// Only the existence of this file is tested by IsDone; its contents are never read back
        /// here.
        /// </summary>
        private static readonly string Flag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppInfo.Id, "setup_done.json");

        /// <summary>
        /// Rebuilt on every access, so titles and bodies come from whatever UiParts.T returns at
        /// that moment, using the keys wiz_&lt;step&gt;_title and wiz_&lt;step&gt;_body.
        /// </summary>
        private static Dictionary<string, (string, string)> Texts =>
            Order.ToDictionary(k => k, k => (UiParts.T.Label("wiz_" + k + "_title"), UiParts.T.Label("wiz_" + k + "_body")));

        /// <summary>
        /// Sets both the display order and the index i; the last key, "test", is handled by the
        /// default branch of State.
        /// </summary>
        private static readonly string[] Order = { "obs", "source", "yycam", "rules", "test" };

        public static bool IsDone() => File.Exists(Flag);
        public static void MarkDone() {
            Directory.CreateDirectory(Path.GetDirectoryName(Flag)!);
            // Records the local finish time; relaxed escaping writes non-ASCII characters
            // unescaped.
            File.WriteAllText(Flag, new JsonObject { ["done_at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }
                .ToJsonString(new System.Text.Json.JsonSerializerOptions {
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                }));
        }

        /// <summary>
        /// Collects every alert received while this window exists; the test page lists only the
        /// last eight.
        /// </summary>
        private readonly List<AlertInfo> alerts = new();

        public WizardWindow(MainWindow main) {
            this.main = main;
            W = new Window {
                Title = UiParts.T.Label("wizard_title"),
                Width = 980, Height = 600,
                Owner = main,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false
            };
            // Resource references rather than fixed values, so a theme change restyles the open
            // window.
            W.SetResourceReference(Control.BackgroundProperty, "C.background");
            W.SetResourceReference(Control.ForegroundProperty, "C.text");
            W.SetResourceReference(Control.FontFamilyProperty, "F.Ui");
            W.SetResourceReference(Control.FontSizeProperty, "S.Ui");
            UiParts.TitleBar(W);

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            steps = new StackPanel { Margin = new Thickness(16, 16, 14, 16) };
            var left = new Border { Child = steps, BorderThickness = new Thickness(0, 0, 1, 0) };
            left.SetResourceReference(Border.BackgroundProperty, "C.card");
            left.SetResourceReference(Border.BorderBrushProperty, "C.card_border");
            grid.Children.Add(left);

            var right = new DockPanel { Margin = new Thickness(22, 18, 22, 18) };
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            // Kept as fields because Refresh toggles prev and relabels next on each redraw.
            prev = UiParts.Btn(UiParts.T.Label("wizard_prev"), null, () => Go(-1));
            next = UiParts.Btn(UiParts.T.Label("wizard_next"), "Primary", () => Go(1));
            // Skip calls Finish directly, so setup is marked done even with unfinished steps.
            var nav = UiParts.HBox(new FrameworkElement[] {
                UiParts.Btn(UiParts.T.Label("wizard_skip"), null, Finish), prev, next }, null, 1);
            // Nav is docked bottom and head top before extra is added, so extra, as the last
            // child, fills the remaining space.
            DockPanel.SetDock(nav, Dock.Bottom);
            right.Children.Add(nav);

            var head = new StackPanel();
            DockPanel.SetDock(head, Dock.Top);
            title = UiParts.Add(head, UiParts.Text("", "Title"));
            body = UiParts.Add(head, UiParts.Text("", "Muted", true), UiParts.Gap);
            body.SetResourceReference(TextBlock.FontSizeProperty, "S.Ui");
            right.Children.Add(head);

            extra = new StackPanel { Margin = new Thickness(0, UiParts.Gap, 0, UiParts.Gap) };
            right.Children.Add(extra);

            W.Content = grid;
            // Drops the main window's reference to this wizard once it closes.
            W.Closed += (_, _) => main.Wizard = null;
            // Only the step list is built here; the page itself is filled when Show calls
            // ShowPage.
            Refresh();
        }

        /// <summary>
        /// Returns (done, status text) for one step key; both the step list and the page header use
        /// it.
        /// </summary>
        private (bool, string) State(string key) {
            var st = main.St;
            switch (key) {
                case "obs":
                    // OBS counts as connected only while the status is "detecting" or "paused".
                    return (st.Status is "detecting" or "paused",
                            st.Status is "detecting" or "paused" ? "연결됨 · " + st.ObsVersion : UiParts.T.Label("wiz_obs_wait"));
                case "source":
                    if (st.Status == "waiting") return (false, UiParts.T.Label("wiz_source_wait"));
                    if (st.Source == false) return (false, UiParts.T.Label("todo_source"));
                    // Example: a check reporting two items gives two ⚠ lines, so warn is 2 and the
                    // step stays not done with "⚠ 2건".
                    int warn = (checkLines ?? new List<string>()).Count(x => x.StartsWith("⚠"));
                    // Tested after waiting and an explicit Source == false; a null Source falls
                    // through to this widget test.
                    if (st.Widget != true) return (false, "아직 연결 안 됨 (글자 인식으로 읽는 중)");
                    return (warn == 0, warn == 0 ? "위젯 연동됨" : $"위젯 연동됨 · ⚠ {warn}건 확인 필요");
                case "yycam": {
                        var y = st.YYCam;
                        // When ok is true, y is non-null, so the hotkey count can be read.
                        bool ok = y is { Running: true };
                        return (ok, ok ? $"실행 중 · 단축키 {y!.Hotkeys.Count}개" : "실행 안 됨 (건너뛸 수 있음)");
                    }
                case "rules": {
                        var n = main.Rules().Count;
                        return (n > 0, $"규칙 {n}개");
                    }
                default: {
                        bool ok = alerts.Count > 0;
                        return (ok, ok ? $"후원 {alerts.Count}건 감지" : "아직 없음");
                    }
            }
        }

        public void Refresh() {
            steps.Children.Clear();
            for (int n = 0; n < Order.Length; n++) {
                var (done, state) = State(Order[n]);
                bool now = n == i;
                // The current step never shows a check mark; with i = 1 and step 0 done, step 0
                // shows ✓ in step_done colour and step 1 shows "2" in step_now colour.
                bool d = done && !now;
                string col = d ? "step_done" : now ? "step_now" : "dot_off";
                var big = new TextBlock {
                    Text = d ? "✓" : (n + 1).ToString(),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                big.SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
                // A finished step gets a filled dot with accent-coloured text; other dots stay
                // hollow on the card colour.
                big.SetResourceReference(TextBlock.ForegroundProperty, d ? "C.accent_text" : "C." + col);
                var dot = new Border {
                    Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(2),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = big
                };
                dot.SetResourceReference(Border.BorderBrushProperty, "C." + col);
                dot.SetResourceReference(Border.BackgroundProperty, d ? "C." + col : "C.card");
                var label = UiParts.Text(Texts[Order[n]].Item1, "Bold");
                label.SetResourceReference(TextBlock.ForegroundProperty, now ? "C.step_now" : "C.text");
                var group = new StackPanel { Margin = new Thickness(UiParts.Gap + 2, 0, 0, 0) };
                group.Children.Add(label);
                UiParts.Add(group, UiParts.Text(state, "Muted", true), 2);
                var row = new DockPanel();
                row.Children.Add(dot);
                row.Children.Add(group);
                UiParts.Add(steps, row, UiParts.Gap + 4);
            }
            prev.IsEnabled = i > 0;
            // On the last step the Next button reads wizard_done, and Go then finishes instead of
            // moving.
            next.Content = UiParts.T.Label(i == Order.Length - 1 ? "wizard_done" : "wizard_next");
        }

        private void ShowPage() {
            string key = Order[i];
            title.Text = Texts[key].Item1;
            body.Text = Texts[key].Item2;
            extra.Children.Clear();
            var (done, state) = State(key);
            var stateText = UiParts.Text((done ? "✔ " : "• ") + state, "Bold");
            stateText.SetResourceReference(TextBlock.ForegroundProperty, done ? "C.step_done" : "C.muted");
            if (key == "source") {
                UiParts.Add(extra, UiParts.HBox(new FrameworkElement[] { UiParts.Btn(UiParts.T.Label("wizard_check"), "Primary", RunCheck), stateText }, null, 2));
                // Earlier results are shown if present; otherwise a check starts once, only when
                // connected, with no result and none pending, so RunCheck's waiting branch cannot
                // call back into this page.
                if (checkLines is { Count: > 0 })
                    UiParts.Add(extra, UiParts.Text(string.Join("\n\n", checkLines), null, true), UiParts.Gap);
                else if (main.St.Status != "waiting" && checkLines == null && !checking)
                    RunCheck();
            } else if (key == "rules") {
                UiParts.Add(extra, UiParts.HBox(new FrameworkElement[] { UiParts.Btn(UiParts.T.Label("rules_add"), "Primary", AddGroup), stateText }, null, 2));
            } else if (key == "test") {
                UiParts.Add(extra, stateText);
                // Each line shows the first eight characters of Time, the nick, the heart count
                // and the matched rule when one is set.
                foreach (var a in alerts.TakeLast(8))
                    UiParts.Add(extra, UiParts.Text(
                        $"{a.Time[..8]}  {a.Nick}  하트 {a.Count}개" + (a.Rule != "" ? "  → 규칙 「" + a.Rule + "」" : "")),
                        UiParts.Gap);
            } else {
                UiParts.Add(extra, stateText);
            }
        }

        private void Go(int d) {
            // Next on the last step closes the wizard through Finish.
            if (d > 0 && i == Order.Length - 1) { Finish(); return; }
            // Clamps the move; for example Prev from step 0 stays at 0.
            i = Math.Max(0, Math.Min(Order.Length - 1, i + d));
            Refresh();
            ShowPage();
        }

        private void Finish() { MarkDone(); W.Close(); }

        private void RunCheck() {
            // While waiting, a hint replaces results without sending a command; the non-null
            // checkLines stops automatic reruns until a widget or source event clears it.
            if (main.St.Status == "waiting") {
                checkLines = new List<string> { UiParts.T.Label("need_obs_check") };
                ShowPage();
                return;
            }
            checking = true;
            // The result comes back later through OnEvent("check"), which clears checking.
            main.Runner.Command("check");
        }

        private void AddGroup() {
            // Redraws afterwards so the rules step picks up the new rule count.
            main.AddGroup();
            Refresh();
            ShowPage();
        }

        public void OnEvent(string kind, object data) {
            if (kind == "check") {
                var items = (List<EnvCheck.CheckItem>)data;
                // An empty result becomes a single ✔ line, so State sees zero warnings and marks
                // the source step done.
                checkLines = items.Count > 0
                    ? items.Select(x => "⚠ " + x.Text).ToList()
                    : new List<string> { "✔ " + UiParts.T.Label("check_ok") };
                checking = false;
            } else if (kind == "widget" || kind == "source") {
                // A widget or source change (also the connection coming up) drops the old check
                // result or waiting hint. The next ShowPage of the source page then runs a fresh
                // check automatically.
                checkLines = null;
            } else if (kind == "alert") {
                alerts.Add((AlertInfo)data);
            }
            // The step list is always redrawn; the page is rebuilt on check or alert events, or
            // while the current step depends on connection status, which leaves the rules page as
            // it is.
            Refresh();
            if (kind == "check" || kind == "alert" ||
                Order[i] is "obs" or "source" or "yycam")
                ShowPage();
        }

        /// <summary>
        /// Fills the page for step i before the window first appears.
        /// </summary>
        public void Show() { ShowPage(); W.Show(); W.Activate(); }
    }
}
