/*
 * Builds and runs a modal form for creating or editing a heart-count Rule. The constructor lays
 * out labelled rows in a two-column grid and fills every control from the given rule, or from a
 * new closed range when no rule is given. Save calls Build, which checks the text fields and
 * returns either a message for the error line or a new Rule that also carries over fields the form
 * cannot edit. Delete and Save store a command tuple in result and close with DialogResult true,
 * and Run returns that tuple only in that case.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>하트 개수 조건을 고르는 팝업. rule이 있으면 수정, 없으면 새로 만들기.
/// Build()의 결과가 문자열이면 오류 메시지, Rule이면 성공.</summary>
public sealed class RuleDialog
{
    /// <summary>
    /// editTimeline receives the current timeline name (null for none) and returns the refreshed
    /// name list plus the name to select; count is used only when no rule is given.
    /// </summary>
    public RuleDialog(Window owner, Rule? rule, List<string> scenes, List<string> timelineNames, Func<string?, (List<string>, string)> editTimeline, int? count = null)
    {
        this.editTimeline = editTimeline; orig = rule;
        // 새로 만들 때는 그 개수(없거나 0이면 101)로 닫힌 구간을 만든다
        int Count = count is int n && n != 0 ? n : 101; rule ??= new Rule { Min = Count, Max = Count };
        (w, var root) = Dialogs.NewDialog(owner, T.Label("rule_dialog_title"), 520);
        Add(root, UiParts.HBox(new[] { Dialogs.GuideButton(w, "rule") }, null, 0));            // —해설 보기 (규칙 다이얼로그)
        grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });       // 라벨열
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });   // 내용열
        name = UiParts.Field(rule.Name ?? "");
        Row(0, "이름", WithPlaceholder(name, "비우면 개수로 표시 (예: 101개)"));

        // 개수 행: [정확히▾ | 구간▾ | 이상▾] [1] ~ [3] (구간일 때만) 개
        kind = Dialogs.Combo(new[] { "정확히", "구간", "이상" }, ""); kind.MinWidth = 80;
        // Index 0 is exact, 1 is range and 2 is at-least. A null Max selects at-least, Min 1 with
        // Max 3 selects range, and Min = Max = 4 selects exact.
        kind.SelectedIndex = rule.Max == null ? 2 : rule.Max == rule.Min ? 0 : 1;
        min = UiParts.Field(rule.Min.ToString(), "Count");
        max = UiParts.Field(rule.Max?.ToString() ?? "", "Count");
        Dialogs.DigitsOnly(min); Dialogs.DigitsOnly(max);
        tilde = UiParts.Text("~");
        kind.SelectionChanged += (_, _) => KindChanged();
        Row(1, "하트 개수", UiParts.HBox(new FrameworkElement[] { kind, min, tilde, max, UiParts.Text("개") }, UiParts.HalfGap, 5));

        var scenesX = Enumerable.Concat(new[] { "(장면 그대로)" }, scenes).ToList();
        // A saved scene that is missing from the supplied list is appended, so opening and saving
        // keeps it instead of resetting to the passthrough entry.
        if (!string.IsNullOrEmpty(rule.Scene) && !scenesX.Contains(rule.Scene)) scenesX.Add(rule.Scene);
        scene = Dialogs.Combo(scenesX, string.IsNullOrEmpty(rule.Scene) ? "(장면 그대로)" : rule.Scene);
        Row(2, "", scene);                                                              // 곡의 장면을 덮어쓴다

        timeline = new ComboBox();
        FillTimelines(timelineNames, rule.Timeline);
        // When the feature is off the combo is never shown, but Build still reads its selection,
        // so an existing timeline is kept.
        if (AppInfo.FeatureOn("timeline"))
            Row(3, "타임라인", UiParts.HBox(new FrameworkElement[] { timeline, UiParts.Btn(T.Label("timeline_edit"), null, OpenTimeline) }, star: 0));   // +타임라인 편집

        yyItems = Dialogs.YYCamItems(rule.Yycam);
        yycam = Dialogs.Combo(new[] { "(없음)" }.Concat(yyItems.Select(x => x.Name)), "(없음)");
        // Entries are matched by Tag. A null rule camera or no match gives -1, which maps to index
        // 0, the none entry; a match at position 2 gives SelectedIndex 3, and Build then reads
        // yyItems[3 - 1].
        int yyn = rule.Yycam == null ? -1 : yyItems.FindIndex(x => x.Ref.Tag == rule.Yycam.Tag);   // 목록에서 못 찾으면 없음
        yycam.SelectedIndex = yyn + 1;
        Row(4, "", yycam);
        Row(5, "", UiParts.Text(T.Label(yyItems.Count > 0 ? "rule_yycam_hint" : "rule_yycam_none"), "Muted", true));

        off = rule.Off == true;                                                              // 끄면 규칙을 목록에서 빼므로 체크 전에 잡아 둔다
        keep = new CheckBox { IsChecked = rule.Keep == true, VerticalAlignment = VerticalAlignment.Center };
        var keepText = UiParts.Text(T.Label("rule_keep"));
        keepText.Cursor = Cursors.Hand;
        keepText.MouseLeftButtonUp += (_, _) => keep.IsChecked = keep.IsChecked != true;         // 글자 클릭으로도 켠다
        if (AppInfo.FeatureOn("keep"))
        {
            Row(6, "", UiParts.HBox(new FrameworkElement[] { keep, keepText }, 6, 2));
            Row(7, "", UiParts.Text(T.Label("rule_keep_hint"), "Muted", true));
        }

        Add(root, grid);
        err = Add(root, UiParts.Text("", "Error"));

        var footer = Dialogs.Footer(w);
        // [삭제…] — 편집시에만
        var del = orig != null ? UiParts.Btn(T.Label("dlg_delete"), null, () =>
        {
            if (!Dialogs.Message(w, T.Label("dlg_delete"), T.Label("rule_delete_ask"), true, T.Label("dlg_delete"), T.Label("dlg_cancel"))) return;
            // Delete closes with a null Rule, and the cmd string tells the caller which action was
            // chosen.
            result = ("delete", null); w.DialogResult = true;
        }) : null;
        Add(footer, UiParts.HBox(new FrameworkElement?[] { del, UiParts.Btn(T.Label("dlg_cancel"), null, () => w.DialogResult = false), UiParts.Btn(T.Label("dlg_save"), "Primary", Save) }, null, 1), UiParts.Gap);
        // The SelectionChanged handler was attached after SelectedIndex was set, so this call
        // applies the initial visibility of the end field and the tilde.
        KindChanged();
    }

    // ---- 현재 타임라인 이름을 반영해 '타임라인 편집'을 연다 ----
    private void OpenTimeline()
    {
        var cur = timeline.SelectedItem as string;
        // The callback may rename or remove timelines, so the list is rebuilt from what it
        // returns.
        var (names, sel) = editTimeline(cur == "(없음)" ? null : cur);
        FillTimelines(names, sel);
    }
    private void FillTimelines(List<string> names, string? current)
    {
        timeline.ItemsSource = Enumerable.Concat(new[] { "(없음)" }, names).ToList();
        // A name that is not in the list falls back to none, and Build would then save no
        // timeline.
        timeline.SelectedItem = current != null && names.Contains(current) ? current : "(없음)";
    }

    /// <summary>이름칸의 PlaceholderText 대응 — 빈 칸에 흐리게 안내를 얹는다</summary>
    internal static Grid WithPlaceholder(TextBox box, string hint)
    {
        var ph = UiParts.Text(hint, "Muted"); ph.Margin = new Thickness(8, 0, 0, 0); ph.IsHitTestVisible = false;
        // Sync runs once right away so a prefilled name hides the hint from the start, and hit
        // testing is off so clicks reach the box underneath.
        void Sync() => ph.Visibility = box.Text == "" ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Sync(); Sync();
        var g = new Grid();
        g.Children.Add(box); g.Children.Add(ph);
        return g;
    }

    private Window w;
    private TextBox name, min, max;
    private ComboBox kind, scene, timeline, yycam;
    private CheckBox keep;
    private bool off;
    private Rule orig;
    private List<(string Name, YYCamRef Ref)> yyItems;
    private TextBlock tilde, err;
    private Grid grid;
    private Func<string?, (List<string>, string)> editTimeline;
    private (string cmd, Rule?)? result;

    private void Row(int i, string label, FrameworkElement el)
    {
        while (grid.RowDefinitions.Count <= i) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = UiParts.Text(label);
        l.Margin = new Thickness(0, i == 0 ? 0 : UiParts.Gap, 0, 0);                          // 행 사이 — 라벨과 내용을 같은 여유로
        el.Margin = new Thickness(UiParts.Gap, i == 0 ? 0 : UiParts.Gap, 0, 0);
        Grid.SetRow(l, i); Grid.SetRow(el, i); Grid.SetColumn(el, 1);
        grid.Children.Add(l); grid.Children.Add(el);
    }

    private void KindChanged()
    {
        var vis = kind.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;       // 구간만 끝 칸
        tilde.Visibility = max.Visibility = vis;
    }

    /// <summary>폼을 읽고 검증한다 — 오류 메시지(string) 또는 새 Rule</summary>
    private object Build()
    {
        if (min.Text == "") return "하트 개수를 입력해 주세요.";
        // Empty text is caught first, so any other TryParse failure is reported as a number that
        // is too large.
        if (!int.TryParse(min.Text, out int a)) return "하트 개수가 너무 커요."; int? b;
        if (kind.SelectedIndex == 1) { if (max.Text == "") return "구간의 끝 개수를 입력해 주세요."; if (!int.TryParse(max.Text, out int x)) return "구간의 끝 개수가 너무 커요."; b = x; if (b < a) return "구간의 끝 개수가 시작보다 작아요."; }
        else b = kind.SelectedIndex == 0 ? a : (int?)null;
        var sc = (scene.SelectedItem as string ?? "").Trim();
        var tl = timeline.SelectedItem as string;
        Rule r = new Rule
        {
            Name = name.Text.Trim() == "" ? null : name.Text.Trim(),
            Min = a, Max = b,
            Scene = sc == "" || sc == "(장면 그대로)" ? null : sc,
            Timeline = tl == null || tl == "(없음)" ? null : tl,
            Yycam = yycam.SelectedIndex > 0 ? yyItems[yycam.SelectedIndex - 1].Ref : null,
            Keep = keep.IsChecked == true ? true : null,
            Off = off ? true : null
        };
        r.Deck = orig?.Deck;   // Deck은 이 폼에 컨트롤이 없어 편집할 수 없다 — 편집 중 사라지지 않도록 보존
        // Group is copied only when the old rule had one and the group keys computed from the old
        // and new rules are equal; otherwise the new rule is saved without a group.
        if (!string.IsNullOrEmpty(orig?.Group) && ConfigStore.GroupKey(ConfigStore.FromRule(r)) == ConfigStore.GroupKey(ConfigStore.FromRule(orig))) r.Group = orig.Group;
        return r;                                    // 편집 전에 묶였고 묶음 키가 같으면 묶음도 그대로 보존
    }

    private void Save()
    {
        var built = Build();
        // On an error the dialog stays open and only the message line changes.
        if (built is string s) { err.Text = s; return; }   // 오류
        result = ("save", (Rule)built); w.DialogResult = true;
    }

    /// <summary>저장/삭제로 닫으면 결과를, 취소로 닫으면 null을 돌려준다</summary>
    public (string cmd, Rule?)? Run() => w.ShowDialog() == true ? result : null;
}
