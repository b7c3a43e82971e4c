/*
 * Builds the two release-note dialogs from the server's update info JSON. One offers an update
 * from the running version to the latest, and the other lists what changed since a previous
 * version. Both dialogs put a Hero band above a section holding a scrollable List, which turns
 * each release's items array into Item cards. The update dialog's primary button hands over to
 * Update. Update clears that same section and redraws it as an in-window download progress view,
 * then either lets the process restart or shows a failure message with an OK button.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace NORVIVO;

public static class UpdateWindow
{
    const double ListMaxH = 330;    // 변경 목록 최대 높이 — 넘치면 스크롤
    static double Pad => 24;        // 히어로/본문 여백

    /// <summary>
    /// Returns the node's string only when it is a JSON value holding a string; missing keys,
    /// numbers and objects give null, so callers fall back with ??.
    /// </summary>
    static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Appends a banded header to v, with the title left-aligned above the caller's sub element.
    /// The band's vertical padding is trimmed relative to Pad: with Pad 24 the top is 20 and the
    /// bottom is 18.
    /// </summary>
    static void Hero(StackPanel v, string title, FrameworkElement sub)
    {
        var p = new StackPanel();
        var hero = new Border { Padding = new Thickness(Pad, Pad - 4, Pad, Pad - 6), Child = p };
        hero.SetResourceReference(Border.BackgroundProperty, "G.sub");
        v.Children.Add(hero);
        var t = UiParts.Text(title, "HeroTitle"); t.HorizontalAlignment = HorizontalAlignment.Left;
        UiParts.Add(p, t);
        UiParts.Add(p, sub);
    }

    /// <summary>
    /// Renders one change entry as a card: a kind chip beside the bold title, then the description
    /// only when it is non-empty. The chip label comes from Updates.Kinds and its style from
    /// Updates.Chip. An unknown kind shows its raw text with an empty style, and a missing kind
    /// becomes an empty string.
    /// </summary>
    static Border Item(JsonObject it)
    {
        string kind = Str(it["kind"]) ?? "";
        var p = new StackPanel();
        p.Children.Add(UiParts.HBox(new FrameworkElement[] { UiParts.Chip(Updates.Kinds.GetValueOrDefault(kind, kind), Updates.Chip.GetValueOrDefault(kind, "")), UiParts.Text(Str(it["title"]) ?? "", "Bold") }, UiParts.HalfGap, 2));
        string? desc = Str(it["desc"]);
        if (desc is { Length: > 0 })
        {
            var d = UiParts.Text(desc, "Muted", wrap: true);
            d.Margin = new Thickness(0, 2, 0, 0);
            p.Children.Add(d);
        }
        var b = new Border
        {
            Child = p,
            Padding = new Thickness(UiParts.Gap + 2, UiParts.HalfGap + 2, UiParts.Gap + 2, UiParts.HalfGap + 2),
        };
        // Corner, border and colours are dynamic resource references, so the card follows theme
        // changes made after it is created.
        b.SetResourceReference(Border.CornerRadiusProperty, "W.RowRadius");
        b.SetResourceReference(Border.BorderThicknessProperty, "W.RowBorder");
        b.SetResourceReference(Border.BackgroundProperty, "C.row_bg");
        b.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
        return b;
    }

    /// <summary>
    /// Stacks the cards of every release in the order given; with byVersion each release is
    /// preceded by a header holding its version chip and date. The empty text is added only when no
    /// item was added at all, so releases whose items arrays are empty still count as empty.
    /// </summary>
    static ScrollViewer List(List<JsonObject> releases, bool byVersion, string empty)
    {
        var p = new StackPanel();
        int n = 0;
        foreach (var r in releases)
        {
            if (byVersion)
                UiParts.Add(p, UiParts.HBox(new FrameworkElement[] { UiParts.Chip(Str(r["version"]) ?? "", "hit"), UiParts.Text(Str(r["date"]) ?? "", "Muted") }, UiParts.HalfGap, 2));
            // The cast requires an items array on each release; Updates.ReleasesBetween keeps only
            // releases whose items is a JsonArray. Entries that are not objects are skipped and
            // not counted.
            foreach (var it in ((JsonArray)r["items"]!).OfType<JsonObject>()) { UiParts.Add(p, Item(it)); n++; }
        }
        if (n == 0) UiParts.Add(p, UiParts.Text(empty, "Muted", wrap: true));
        return new ScrollViewer { Content = p, MaxHeight = ListMaxH, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Shows the modal update offer with current and latest version chips, the release items
    /// between them, a note and Later/Update buttons. The note gains an extra line when
    /// Updates.Outdated reports the running version below min_supported. When canUpdate is false
    /// the update button stays visible but disabled, and an error line is added above the buttons.
    /// Blocks until the dialog closes.
    /// </summary>
    public static void ShowUpdate(Window? owner, JsonObject? info, bool canUpdate, Action<string> log)
    {
        var (w, v) = Dialogs.NewDialog(owner, "업데이트", 560, true);
        v.Margin = new Thickness(0);
        string latest = Updates.Latest(info);
        // The {v} placeholders in the labels are replaced with the running and latest versions.
        Hero(v, UiParts.T.Label("update_hero"), UiParts.HBox(new FrameworkElement[] { UiParts.Chip(UiParts.T.Label("update_now_ver").Replace("{v}", AppInfo.Version), ""), UiParts.Text("→", "Muted"), UiParts.Chip(UiParts.T.Label("update_new_ver").Replace("{v}", latest), "hit") }, UiParts.HalfGap, 3));
        var sec = LoginWindow.Section(v, new Thickness(Pad, Pad - 6, Pad, Pad - 4));
        double sp = UiParts.HalfGap + 2;
        UiParts.Add(sec, UiParts.Text(UiParts.T.Label("update_list"), "Bold"), sp);
        // Releases above the running version up to latest are listed without version headers. When
        // none have items, the server's notes text is shown instead, or the no-notes label if
        // notes is missing or empty.
        UiParts.Add(sec, List(Updates.ReleasesBetween(info, AppInfo.Version, latest), byVersion: false, empty: Str(info?["notes"])?.Length > 0 ? Str(info!["notes"])! : UiParts.T.Label("update_no_notes")), sp);
        UiParts.Add(sec, UiParts.Text(UiParts.T.Label("update_note") + (Updates.Outdated(info) ? "\n" + UiParts.T.Label("update_old") : ""), "Muted", wrap: true), sp);
        var go = UiParts.Btn(UiParts.T.Label("update_now"), "Primary", () => Update(w, sec, latest, log));
        go.IsEnabled = canUpdate;
        if (!canUpdate) UiParts.Add(sec, UiParts.Text(UiParts.T.Label("update_streaming"), "Error", wrap: true), sp);
        UiParts.Add(sec, UiParts.HBox(new FrameworkElement[] { UiParts.Btn(UiParts.T.Label("update_later"), null, () => { w.DialogResult = false; }), go }, null, 1), sp);
        w.ShowDialog();
    }

    // 창 안에서 바로 내려받아 적용 — 진행 막대는 WPF 기본 ProgressBar 대신 Grid 두 칸으로 그린다
    static void Update(Window w, StackPanel f, string latest, Action<string> log)
    {
        // Without the installed updater or a signed-in account, the download page under the API
        // base opens in the default browser and the dialog closes with true, leaving installation
        // to the user.
        if (!Updates.CanSelfUpdate || Account.Current is not {} acc)
        {
            Process.Start(new ProcessStartInfo(AppInfo.ApiBase + "/download") { UseShellExecute = true });
            w.DialogResult = true;
            return;
        }
        // From here the dialog's section is reused: its offer contents are replaced by the
        // progress view.
        f.Children.Clear();
        double sp = UiParts.HalfGap + 2;
        UiParts.Add(f, UiParts.Text(UiParts.T.Label("update_downloading").Replace("{v}", latest), "RuleName"), sp);
        // The bar is a two-column Grid whose star widths carry the done and remaining percent. The
        // track spans both columns and is added first, so the fill in column 0 draws over it.
        var bar = new Grid { Height = 10, Margin = new Thickness(0, UiParts.Gap, 0, 0) };
        var done = new ColumnDefinition { Width = new GridLength(0, GridUnitType.Star) };
        var rest = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
        bar.ColumnDefinitions.Add(done); bar.ColumnDefinitions.Add(rest);
        var fill = new Border { CornerRadius = new CornerRadius(5) };
        fill.SetResourceReference(Border.BackgroundProperty, "G.primary");
        var track = new Border { CornerRadius = new CornerRadius(5) };
        track.SetResourceReference(Border.BackgroundProperty, "C.row_line");
        Grid.SetColumnSpan(track, 2);
        bar.Children.Add(track); bar.Children.Add(fill);
        f.Children.Add(bar);
        var size = UiParts.Text("", "Muted");
        var pct = UiParts.Text("", "Muted");
        UiParts.Add(f, UiParts.HBox(new FrameworkElement[] { size, pct }, null, 1), sp);
        UiParts.Add(f, UiParts.Text(UiParts.T.Label("update_progress_note"), "Muted", wrap: true), sp);
        // Sets column weights to p and 100-p, so p=37 gives 37* and 63*. The size text uses whole
        // MB: a total of 52428800 bytes at 37% gives 19398656 bytes, shown as 18MB / 50MB. A total
        // of 0 leaves the size blank.
        void Show(int p, long total)
        {
            done.Width = new GridLength(p, GridUnitType.Star);
            rest.Width = new GridLength(100 - p, GridUnitType.Star);
            size.Text = total > 0 ? $"{total * p / 100 / 1048576}MB / {total / 1048576}MB" : "";
            pct.Text = $"{p}%";
        }
        // Starts at 0% with no size until the downloader reports its total.
        Show(0, 0);
        async Task Go()
        {
            try
            {
                // Progress callbacks may arrive on other threads, so each report is posted to the
                // window's dispatcher before it touches the controls.
                if (await Updates.DownloadAndRestart(acc, (p, total) =>
                    w.Dispatcher.BeginInvoke(() => Show(p, total))))
                    return;          // 이후 프로세스 종료
            }
            catch (Exception ex) { log($"[업데이트] ⚠ 내려받지 못함: {ex.Message}"); }
            // Reached when no update was found (false) or an exception was logged. The progress
            // view is then replaced by an error and an OK button that closes with false.
            f.Children.Clear();
            UiParts.Add(f, UiParts.Text(UiParts.T.Label("update_failed"), "Error", wrap: true), sp);
            UiParts.Add(f, UiParts.HBox(new FrameworkElement[] { UiParts.Btn(UiParts.T.Label("dlg_ok"), "Primary", () => { w.DialogResult = false; }) }, null, 0), sp);
        }
        // Not awaited: Update returns at once and the dialog keeps running its message loop while
        // Go downloads; download exceptions are caught inside Go.
        _ = Go();
    }

    /// <summary>
    /// Shows the post-update dialog with releases above prev up to the running version, newest
    /// first, each under its version and date header; OK closes with true.
    /// </summary>
    public static void ShowChanges(Window? owner, JsonObject? info, string prev)
    {
        var (w, v) = Dialogs.NewDialog(owner, UiParts.T.Label("changes_title"), 560, true);
        v.Margin = new Thickness(0);
        var sub = UiParts.Text(UiParts.T.Label("changes_sub").Replace("{v}", prev), "Muted", wrap: true);
        Hero(v, UiParts.T.Label("changes_hero").Replace("{v}", AppInfo.Version), sub);
        var sec = LoginWindow.Section(v, new Thickness(Pad, Pad - 6, Pad, Pad - 4));
        double sp = UiParts.HalfGap + 2;
        UiParts.Add(sec, List(Updates.ReleasesBetween(info, prev, AppInfo.Version), byVersion: true, empty: UiParts.T.Label("update_no_notes")), sp);
        UiParts.Add(sec, UiParts.HBox(new FrameworkElement[] { UiParts.Btn(UiParts.T.Label("dlg_ok"), "Primary", () => { w.DialogResult = true; }) }, null, 0), sp);
        w.ShowDialog();
    }

}
