/*
 * Builds themed modal windows and the dialogs that run inside them. NewDialog creates a window
 * with a body panel and a bottom button bar, and stores the bar in a weak table so Footer can find
 * it later. Every dialog here, including PandaPickDialog and SigWallRuleDialog, follows the same
 * steps: it fills the body, puts its buttons in the footer, then blocks on ShowDialog. Button
 * handlers store a result in a field or local and set DialogResult, which closes the window. Run
 * or the helper hands that value back only when DialogResult came back true. Dialogs also supplies
 * text-box input filters and option lists for combo boxes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NORVIVO;

// 팬더(하트 개수) 선택 dialog. sigs에 든 개수에는 칩을 붙인다.
// 결과: 체크된 id 목록 (null = 취소).
public sealed class PandaPickDialog
{
    /// <summary>
    /// Number of grid columns. The item at index idx goes to row idx / 6 and column idx % 6, so
    /// with 14 items the last one (idx 13) lands in row 2, column 1.
    /// </summary>
    private const int Cols = 6;
    private readonly Window w;
    /// <summary>
    /// Each item's id paired with its checkbox, in item order. The save handler reads checked
    /// states from here rather than walking the grid.
    /// </summary>
    private readonly List<(int Id, CheckBox Box)> boxes = new();
    /// <summary>
    /// Set only by the save handler, so Run yields null when the dialog is cancelled or closed
    /// another way.
    /// </summary>
    private List<int>? result;

    /// <summary>
    /// images is keyed by item name, isChecked holds the ids to pre-tick, and sigs holds the ids
    /// that get an extra chip next to their label.
    /// </summary>
    public PandaPickDialog(Window owner, List<(int Id, string Name)> items,
        Dictionary<string, byte[]> images, HashSet<int> isChecked, HashSet<int> sigs)
    {
        var (dlg, stack) = Dialogs.NewDialog(owner, UiParts.T.Label("wall_pick_title"), 760, true);
        w = dlg;

        UiParts.Add(stack, UiParts.Text(UiParts.T.Label("wall_pick_hint"), "Muted", wrap: true));

        var grid = new Grid();
        for (var c = 0; c < Cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        for (var idx = 0; idx < items.Count; idx++)
        {
            var (pid, name) = items[idx];
            var row = idx / Cols;
            var col = idx % Cols;
            // Rows are added as items reach them, because the row count depends on items.Count.
            // With 7 items, idx 6 gives row 1 and adds the second row.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The first column gets no left margin and the first row no top margin, so gaps appear
            // only between cells.
            var cell = new StackPanel { Margin = new Thickness(col == 0 ? 0 : UiParts.Gap, row == 0 ? 0 : UiParts.HalfGap, 0, 0) };

            // 썸네일
            FrameworkElement preview = new Border { Width = 72, Height = 72 };
            // Thumbnails are found by item name, not id. A missing entry or a failed decode keeps
            // the blank 72x72 Border, so every cell keeps the same size.
            if (images.TryGetValue(name, out var data))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image does not depend
                    // on the MemoryStream afterwards. Freeze then makes the bitmap read-only.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = new MemoryStream(data);
                    bi.EndInit();
                    bi.Freeze();
                    var img = new Image
                    {
                        Source = bi, Width = 72, Height = 72, Stretch = Stretch.Uniform,
                    };
                    RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                    preview = img;
                }
                catch { /* keep empty preview */ }
            }
            preview.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(preview);

            // The starting tick comes from isChecked; any id not in that set starts unchecked.
            var check = new CheckBox { IsChecked = isChecked.Contains(pid), VerticalAlignment = VerticalAlignment.Center };
            boxes.Add((pid, check));
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
            line.Children.Add(check);
            // The label is the id itself plus a count suffix, so id 50 shows as 50개.
            var lbl = UiParts.Text($"{pid}개");
            lbl.Margin = new Thickness(4, 0, 0, 0);
            lbl.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(lbl);
            if (sigs.Contains(pid))
            {
                var chip = UiParts.Chip(UiParts.T.Label("wall_pick_sig"));
                chip.Margin = new Thickness(4, 0, 0, 0);
                line.Children.Add(chip);
            }
            cell.Children.Add(line);
            Grid.SetRow(cell, row);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
        }
        UiParts.Add(stack, grid, UiParts.Gap);

        var footer = Dialogs.Footer(w);
        UiParts.Add(footer, UiParts.HBox(new FrameworkElement[]
        {
            UiParts.Btn(UiParts.T.Label("dlg_cancel"), null, () => w.DialogResult = false),
            UiParts.Btn(UiParts.T.Label("dlg_save"), "Primary", () =>
            {
                // Collects ids in item order from boxes whose IsChecked is exactly true, so an
                // indeterminate (null) state counts as unchecked. Saving with nothing ticked gives
                // an empty list, which is not the same as the null returned on cancel.
                result = boxes.Where(x => x.Box.IsChecked == true).Select(x => x.Id).ToList();
                w.DialogResult = true;
            }),
        }, null, 0), UiParts.Gap);
    }

    /// <summary>
    /// Blocks until the window closes, and returns result only when the save handler set
    /// DialogResult to true.
    /// </summary>
    public List<int>? Run() => w.ShowDialog() == true ? result : null;
}

// 하트 개수 조건 규칙 편집. rule == null 이면 새로 만든다 (기존 규칙을 직접 고치지 않음).
// 결과: null(취소) / ("save", rule) / ("delete", null).
public sealed class SigWallRuleDialog
{
    private readonly Window w;
    private readonly TextBox min;
    private readonly TextBox max;
    private readonly CheckBox caption;
    private readonly TextBlock err;
    /// <summary>
    /// Null until Save or the confirmed delete fills it in; Run returns it only when DialogResult
    /// is true.
    /// </summary>
    private (string Action, WallRule? Rule)? result;

    public SigWallRuleDialog(Window owner, WallRule? rule = null)
    {
        // A new rule starts at 1~100. An existing rule is only read for initial values, because
        // Build always creates a new WallRule.
        var r = rule ?? new WallRule { Min = 1, Max = 100 };
        var (dlg, stack) = Dialogs.NewDialog(owner, UiParts.T.Label("wall_rule_dialog_title"), 440, true);
        w = dlg;

        UiParts.Add(stack, UiParts.HBox(new FrameworkElement[] { Dialogs.GuideButton(w, "sig_wall_rule") }, null, 0));

        min = UiParts.Field(r.Min.ToString(), "Count");
        // A null Max shows as an empty field, and Build turns an empty field back into a null Max.
        max = UiParts.Field(r.Max?.ToString() ?? "", "Count");
        Dialogs.DigitsOnly(min);
        Dialogs.DigitsOnly(max);

        UiParts.Add(stack, UiParts.Text(UiParts.T.Label("wall_rule_count"), "Bold"));
        UiParts.Add(stack, UiParts.HBox(new FrameworkElement[]
        {
            min, UiParts.Text("~"), max, UiParts.Text("개"),
        }, UiParts.HalfGap, 4), UiParts.Gap);
        UiParts.Add(stack, UiParts.Text(UiParts.T.Label("wall_rule_count_hint"), "Muted", wrap: true), UiParts.Gap);

        UiParts.Add(stack, UiParts.Text(UiParts.T.Label("wall_rule_image"), "Bold"), UiParts.Gap);
        caption = new CheckBox { IsChecked = r.Caption, VerticalAlignment = VerticalAlignment.Center };
        UiParts.Add(stack, UiParts.HBox(new FrameworkElement[]
        {
            caption, UiParts.Text(UiParts.T.Label("wall_rule_caption")),
        }, 6.0, 2), UiParts.Gap);
        UiParts.Add(stack, UiParts.Text(UiParts.T.Label("wall_rule_caption_hint"), "Muted", wrap: true), UiParts.Gap);

        // Starts empty and shows the reason Build gives when Save fails validation.
        err = UiParts.Add(stack, UiParts.Text("", "Error", wrap: false), UiParts.Gap);

        // The delete button exists only when an existing rule was passed in. Otherwise del is
        // null, and the new-rule dialog gets no delete action.
        var del = rule != null
            ? UiParts.Btn(UiParts.T.Label("dlg_delete"), null, () =>
            {
                // Message returns true only when its primary delete button is pressed. Any other
                // way out returns here and leaves this dialog open as it was.
                if (!Dialogs.Message(w, UiParts.T.Label("dlg_delete"), UiParts.T.Label("wall_rule_delete_ask"),
                        true, UiParts.T.Label("dlg_delete"), UiParts.T.Label("dlg_cancel"))) return;
                result = ("delete", null);
                w.DialogResult = true;
            })
            : null;
        var footer = Dialogs.Footer(w);
        UiParts.Add(footer, UiParts.HBox(new FrameworkElement[]
        {
            del!,
            UiParts.Btn(UiParts.T.Label("dlg_cancel"), null, () => w.DialogResult = false),
            UiParts.Btn(UiParts.T.Label("dlg_save"), "Primary", Save),
        }, null, 1), UiParts.Gap);
    }

    // 입력값 → 규칙. 문제면 사유, 정상이면 WallRule.
    private object Build()
    {
        // Checks run in order: empty start, overflow, below 1, end overflow, end before start.
        // Only the first failing check's message is shown.
        if (min.Text == "") return "하트 개수를 입력해 주세요.";
        // The field only ever holds digits, so beside an empty string the one parse failure is a
        // number beyond int range.
        if (!int.TryParse(min.Text, out int m)) return "하트 개수가 너무 커요.";
        // Zero is rejected here; a minus sign cannot get into the field, so zero is the only value
        // below 1 that can reach this check.
        if (m < 1) return "하트 개수는 1개부터예요.";
        int? mx = null;
        // The end count is optional; an empty field leaves mx null. A value beyond int range gets
        // its own message.
        if (max.Text != "") { if (!int.TryParse(max.Text, out int x)) return "끝 개수가 너무 커요."; mx = x; }
        // Equal bounds pass, so 5~5 is accepted, while 10~5 is rejected.
        if (mx is { } hi && hi < m) return "끝 개수가 시작보다 작아요.";
        // Caption is true only when the box is checked; an indeterminate state counts as false.
        return new WallRule { Min = m, Max = mx, Caption = caption.IsChecked == true };
    }

    /// <summary>
    /// On a validation failure the reason appears in err and the dialog stays open. On success the
    /// new rule is stored and the window closes.
    /// </summary>
    private void Save()
    {
        var built = Build();
        if (built is string reason) { err.Text = reason; return; }
        result = ("save", (WallRule)built);
        w.DialogResult = true;
    }

    /// <summary>
    /// Returns ("save", rule) or ("delete", null) after a confirmed action, and null on cancel or
    /// when the window is closed.
    /// </summary>
    public (string Action, WallRule? Rule)? Run() => w.ShowDialog() == true ? result : null;
}

/// <summary>
/// 대화창 도구 — 테마를 입힌 모달 창(본문 + 아래 단추줄), 알림·선택 상자, 해설 단추, 콤보·숫자 입력,
/// YYCam·위젯 칸·스트림덱 선택지.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// Inner padding of the body, also used as the footer's left and right padding.
    /// </summary>
    private const double Pad = 18;
    /// <summary>
    /// Maps each window made by NewDialog to its footer panel. ConditionalWeakTable holds no strong
    /// reference to the window, so an entry goes away together with its window.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, StackPanel> footers = new();

    /// <summary>
    /// 테마를 입힌 모달 창. 작업 표시줄에 안 보이고 크기는 고정, 높이는 내용에 맞춘다.
    /// scroll 이면 본문이 화면보다 길 때 본문만 스크롤한다. 아래 단추줄은 Footer(w).
    /// </summary>
    public static (Window, StackPanel) NewDialog(Window? owner, string title, double width, bool scroll = true)
    {
        // Height follows the content but is capped at 92% of the work area; on a 1040-pixel work
        // area the cap is about 957.
        var w = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height * 0.92,
            Owner = owner, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        // Resource references keep following the theme keys, so the window picks up new brushes
        // and fonts if those resources are replaced.
        w.SetResourceReference(Control.BackgroundProperty, "C.background");
        w.SetResourceReference(Control.ForegroundProperty, "C.text");
        w.SetResourceReference(Control.FontFamilyProperty, "F.Ui");
        w.SetResourceReference(Control.FontSizeProperty, "S.Ui");
        UiParts.TitleBar(w);

        var body = new StackPanel { Margin = new Thickness(Pad) };
        var foot = new StackPanel();
        // Only a top border is drawn, which separates the button bar from the body.
        var bar = new Border { Child = foot, Padding = new Thickness(Pad, UiParts.Gap, Pad, UiParts.Gap), BorderThickness = new Thickness(0, 1, 0, 0) };
        bar.SetResourceReference(Border.BackgroundProperty, "C.card");
        bar.SetResourceReference(Border.BorderBrushProperty, "C.card_border");
        DockPanel.SetDock(bar, Dock.Bottom);
        var root = new DockPanel();
        // The bar is added first and docked to the bottom. The body is added last, so the
        // DockPanel's last child fills the remaining space; in the other order the body would dock
        // left.
        root.Children.Add(bar);
        // With scroll, only the body scrolls once MaxHeight is reached, and the footer stays
        // visible.
        root.Children.Add(scroll ? new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } : body);
        w.Content = root;
        // AddOrUpdate lets Footer look this panel up later from the window alone.
        footers.AddOrUpdate(w, foot);
        return (w, body);
    }

    /// <summary>NewDialog 로 만든 창의 아래 단추줄.</summary>
    public static StackPanel Footer(this Window w) => footers.TryGetValue(w, out var f) ? f : throw new InvalidOperationException("NewDialog 로 만든 창이 아닙니다");

    /// <summary>
    /// 알림 상자. danger 면 단추 둘(primary·secondary)을 두고 primary 를 누를 때만 true,
    /// 아니면 확인 단추 하나.
    /// </summary>
    public static bool Message(Window? owner, string title, string text, bool danger = false, string? primary = null, string? secondary = null)
    {
        var (w, body) = NewDialog(owner, title, 420);
        UiParts.Add(body, UiParts.Text(text, null, true));
        // Set to true only by the primary button, so closing the window any other way returns
        // false.
        bool ok = false;
        var yes = UiParts.Btn(primary ?? UiParts.T.Label("dlg_ok"), "Primary", () => { ok = true; w.DialogResult = true; });
        // IsDefault lets Enter press the primary button.
        yes.IsDefault = true;
        var no = danger ? UiParts.Btn(secondary ?? UiParts.T.Label("dlg_cancel"), null, () => w.DialogResult = false) : null;
        // IsCancel lets Esc close the window through the secondary button. That button exists only
        // in danger mode.
        if (no != null) no.IsCancel = true;
        UiParts.Add(Footer(w), UiParts.HBox([no, yes], null, 0));
        w.ShowDialog();
        return ok;
    }

    /// <summary>선택지 하나를 고르는 상자. 고른 id, 취소하면 null.</summary>
    public static string? Choose(Window owner, string title, string text, IEnumerable<(string Id, string Label)> options)
    {
        var (w, body) = NewDialog(owner, title, 420);
        UiParts.Add(body, UiParts.Text(text, null, true));
        string? picked = null;
        // Each option becomes a body button in the given order. Clicking one records its id and
        // closes the window. With no options, only cancel remains and the result is null.
        foreach (var (id, label) in options)
        {
            var b = UiParts.Btn(label, null, () => { picked = id; w.DialogResult = true; });
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            UiParts.Add(body, b, UiParts.HalfGap);
        }
        var cancel = UiParts.Btn(UiParts.T.Label("dlg_cancel"), null, () => w.DialogResult = false);
        cancel.IsCancel = true;
        UiParts.Add(Footer(w), UiParts.HBox([cancel], null, 0));
        w.ShowDialog();
        return picked;
    }

    /// <summary>해설 보기 단추 — 누르면 T.Guides[key] 를 띄운다.</summary>
    public static FrameworkElement GuideButton(Window w, string key)
        => UiParts.Btn(UiParts.T.Label("guide_open"), "Link", () => ShowGuide(w, key));

    private static void ShowGuide(Window owner, string key)
    {
        // An unknown key shows a short notice instead of an empty guide window.
        if (!UiParts.T.Guides.TryGetValue(key, out var g)) { Message(owner, UiParts.T.Label("guide_open"), UiParts.T.Label("guide_none")); return; }
        var (w, body) = NewDialog(owner, g.Title, 560);
        if (g.Intro != null) UiParts.Add(body, UiParts.Text(g.Intro, "Muted", true));
        foreach (var sec in g.Sections)
        {
            UiParts.Add(body, UiParts.Text(sec.Title, "Bold", true), UiParts.Gap);
            if (sec.Intro != null) UiParts.Add(body, UiParts.Text(sec.Intro, null, true));
            // Step numbering restarts at 1 for each section.
            int n = 1;
            // Null Steps, Bullets or Examples lists are treated as empty and skipped.
            foreach (var step in sec.Steps ?? []) UiParts.Add(body, UiParts.Text($"{n++}. {step}", null, true));
            foreach (var b in sec.Bullets ?? []) UiParts.Add(body, UiParts.Text("• " + b, null, true));
            // Each example becomes one horizontal row of chips, one chip per entry.
            foreach (var ex in sec.Examples ?? []) UiParts.Add(body, UiParts.HBox([.. ex.Select(x => UiParts.Chip(x))], UiParts.HalfGap));
        }
        var close = UiParts.Btn(UiParts.T.Label("dlg_close"), "Primary", () => w.DialogResult = true);
        close.IsCancel = true;
        UiParts.Add(Footer(w), UiParts.HBox([close], null, 0));
        w.ShowDialog();
    }

    /// <summary>고를 것들로 채운 콤보. selected 를 고른 채로 — 직접 적는 콤보면 목록에 없어도 글자로 둔다.</summary>
    public static ComboBox Combo(IEnumerable<string> items, string? selected, bool editable = false)
    {
        // If selected is not in the list, SelectedItem stays null and nothing is selected in a
        // non-editable combo.
        var c = new ComboBox { ItemsSource = items.ToList(), IsEditable = editable, SelectedItem = selected };
        // An editable combo still shows an unlisted value as text. With items A and B and selected
        // C, the box shows C.
        if (editable && c.SelectedItem == null) c.Text = selected ?? "";
        return c;
    }

    /// <summary>숫자만 받는 칸 (붙여넣기도 거른다).</summary>
    public static void DigitsOnly(TextBox box) => Filter(box, s => s.All(char.IsAsciiDigit));

    /// <summary>숫자와 소수점 하나만 받는 칸.</summary>
    public static void DecimalOnly(TextBox box) => Filter(box, s => s.All(c => char.IsAsciiDigit(c) || c == '.') && s.Count(c => c == '.') <= 1);

    /// <summary>입력이 끝난 뒤의 글자가 ok 를 지키지 못하면 그 입력을 막는다.</summary>
    private static void Filter(TextBox box, Func<string, bool> ok)
    {
        // Builds the text that would result: the current selection is removed and the new text is
        // inserted at its start. For 123 with the 2 selected, typing 9 gives 193, which is then
        // checked.
        string After(string add) => box.Text.Remove(box.SelectionStart, box.SelectionLength).Insert(box.SelectionStart, add);
        // Marking the event handled drops the keystroke, so the text never holds a failing value.
        box.PreviewTextInput += (_, e) => e.Handled = !ok(After(e.Text));
        DataObject.AddPastingHandler(box, (_, e) =>
        {
            // A paste that is not text, or that would break the rule, is cancelled as a whole
            // rather than partly filtered.
            if (e.DataObject.GetData(DataFormats.UnicodeText) is not string s || !ok(After(s))) e.CancelCommand();
        });
        // 빈칸은 글자 입력으로 오지 않는다.
        box.PreviewKeyDown += (_, e) => { if (e.Key == Key.Space) e.Handled = true; };
    }

    /// <summary>YYCam 장면 선택지. 지금 고른 것이 YYCam 목록에서 사라졌어도 남겨 둔다.</summary>
    public static List<(string, YYCamRef)> YYCamItems(YYCamRef? cur)
    {
        // The label adds the keys in parentheses when Keys is not empty. Each item carries a new
        // YYCamRef built from the choice's Tag and Name.
        var items = YYCam.Choices().Select(c => (c.Keys != "" ? $"{c.Name} ({c.Keys})" : c.Name, new YYCamRef { Tag = c.Tag, Name = c.Name })).ToList();
        // Matching is by Tag, not name. If the current Tag is absent from the list, it is appended
        // under a label made from the yycam_missing template with {name} replaced.
        if (cur != null && !items.Any(x => x.Item2.Tag == cur.Tag))
            items.Add((UiParts.T.Label("yycam_missing").Replace("{name}", cur.Name), cur));
        return items;
    }

    /// <summary>위젯 칸의 알림 종류 글씨 (라벨 tier_{type}, 없으면 종류 이름 그대로).</summary>
    public static string TierKindText(Tier t)
    {
        // An empty type maps to none, so the label key becomes tier_none. A type with no label is
        // shown as its raw name.
        var type = t.Type == "" ? "none" : t.Type;
        return UiParts.T.Labels.TryGetValue("tier_" + type, out var s) ? s : type;
    }

    /// <summary>
    /// 스트림덱 보관함의 버튼들. 지금 고른 버튼이 보관함에 없으면 저장된 이름으로 더한다.
    /// 보관함을 읽지 못하면 read=false.
    /// </summary>
    public static (List<(string Text, DeckButton Btn)>, bool read) DeckItems(DeckRef? cur)
    {
        var items = new List<(string Text, DeckButton Btn)>();
        bool read = true;
        // A LibraryUnreadable failure leaves the list empty and sets read to false. The current
        // button can still be added below.
        try
        {
            foreach (var b in StreamDeck.ReadLibrary().Buttons)
                items.Add((b.Where != "" ? $"{b.Name} · {b.Where}" : b.Name, new DeckButton(b.Id, b.Name, b.Where, "", b.Steps, b.Skipped)));
        }
        catch (StreamDeck.LibraryUnreadable) { read = false; }
        // Matching is by Id. A missing current button is rebuilt from its saved name and steps,
        // with empty Where, empty Image and no Skipped entries.
        if (cur != null && !items.Any(x => x.Btn.Id == cur.Id))
            items.Add((UiParts.T.Label("group_deck_saved").Replace("{name}", cur.Name), new DeckButton(cur.Id, cur.Name, "", "", cur.Steps, [])));
        return (items, read);
    }
}
