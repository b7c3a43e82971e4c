using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NORVIVO;

// 팬더(하트 개수) 선택 dialog. sigs에 든 개수에는 칩을 붙인다.
// 결과: 체크된 id 목록 (null = 취소).
public sealed class PandaPickDialog
{
    /// <summary>
    /// Items fill the grid row by row, six per row; index 7 lands in row 1, column 1.
    /// </summary>
    private const int Cols = 6;
    private readonly Window w;
    private readonly List<(int Id, CheckBox Box)> boxes = new();
    private List<int>? result;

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
            // Rows are added on demand, so the grid only ever has as many rows as the item count
            // needs: 13 items give three rows.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // The first column and first row get no leading margin, so gaps appear only between
            // cells.
            var cell = new StackPanel { Margin = new Thickness(col == 0 ? 0 : UiParts.Gap, row == 0 ? 0 : UiParts.HalfGap, 0, 0) };

            // 썸네일
            FrameworkElement preview = new Border { Width = 72, Height = 72 };
            // Images are looked up by name, not id; an item with no matching entry keeps the blank
            // 72x72 border.
            if (images.TryGetValue(name, out var data))
            {
                try
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the bitmap does not
                    // depend on the stream afterwards.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = new MemoryStream(data);
                    bi.EndInit();
                    // Freezing makes the bitmap read-only so it can be shared and rendered without
                    // change tracking.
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

            var check = new CheckBox { IsChecked = isChecked.Contains(pid), VerticalAlignment = VerticalAlignment.Center };
            // Each box is stored with its id so Save can read the checked ids back in display
            // order.
            boxes.Add((pid, check));
            var line = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
            line.Children.Add(check);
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
                // The result is set only on Save; closing or cancelling leaves it null and Run
                // returns null.
                result = boxes.Where(x => x.Box.IsChecked == true).Select(x => x.Id).ToList();
                w.DialogResult = true;
            }),
        }, null, 0), UiParts.Gap);
    }

    /// <summary>
    /// Run blocks until the dialog closes and returns a list only when DialogResult is true.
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
    private (string Action, WallRule? Rule)? result;

    public SigWallRuleDialog(Window owner, WallRule? rule = null)
    {
        // A new rule starts at 1 to 100 hearts; the passed rule object itself is never changed
        // here.
        var r = rule ?? new WallRule { Min = 1, Max = 100 };
        var (dlg, stack) = Dialogs.NewDialog(owner, UiParts.T.Label("wall_rule_dialog_title"), 440, true);
        w = dlg;

        UiParts.Add(stack, UiParts.HBox(new FrameworkElement[] { Dialogs.GuideButton(w, "sig_wall_rule") }, null, 0));

        min = UiParts.Field(r.Min.ToString(), "Count");
        // A null Max is shown as an empty field, which Build reads back as no upper bound.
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

        err = UiParts.Add(stack, UiParts.Text("", "Error", wrap: false), UiParts.Gap);

        // The delete button exists only when editing an existing rule.
        var del = rule != null
            ? UiParts.Btn(UiParts.T.Label("dlg_delete"), null, () =>
            {
                if (!Dialogs.Message(w, UiParts.T.Label("dlg_delete"), UiParts.T.Label("wall_rule_delete_ask"),
                        true, UiParts.T.Label("dlg_delete"), UiParts.T.Label("dlg_cancel"))) return;
                // Delete carries no rule, so callers must check Action before using Rule.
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
        if (min.Text == "") return "하트 개수를 입력해 주세요.";
        // The field only ever holds digits, so an empty string is the one parse failure checked; a
        // number beyond int range would still throw here.
        int m = int.Parse(min.Text);
        if (m < 1) return "하트 개수는 1개부터예요.";
        int? mx = max.Text == "" ? null : int.Parse(max.Text);
        // Max equal to Min is allowed and matches exactly one count.
        if (mx is { } hi && hi < m) return "끝 개수가 시작보다 작아요.";
        return new WallRule { Min = m, Max = mx, Caption = caption.IsChecked == true };
    }

    private void Save()
    {
        var built = Build();
        // On a validation error the reason is shown and the dialog stays open.
        if (built is string reason) { err.Text = reason; return; }
        result = ("save", (WallRule)built);
        w.DialogResult = true;
    }

    public (string Action, WallRule? Rule)? Run() => w.ShowDialog() == true ? result : null;
}
