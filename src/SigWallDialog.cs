/*
 * Builds a modal settings window for the wall card feature, writing each change straight into the
 * JSON object returned by getCfg and calling save right after. Switches, a font picker and a card
 * preview sit at the top. Below them, ShowRows rebuilds a signature row and one row per range rule
 * whenever the rules change. The users and images preview is fetched on a background task. Until
 * that task finishes, the rows show a loading note and the card preview uses a fallback count;
 * once it finishes, both are redrawn on the UI thread.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>IB du wall 카드 설정 창 (TUI 대응). 카드는 코드로 직접 그린다.</summary>
public sealed class SigWallDialog
{
    /// <summary>
    /// Thumbnails wrap after this many columns, so item index 10 lands in row 1, column 2.
    /// </summary>
    const int ThumbCols = 8;
    /// <summary>
    /// The preview card is 156px wide, and the caption font is Math.Round(16.5), which rounds half
    /// to even and gives 16.
    /// </summary>
    const double PreviewScale = 0.5; // 카드 미리보기 배율 (카드 312px 의 절반)
    const string PreviewBg = "#3B3B44";
    /// <summary>
    /// Applied on each side of the preview frame, so CardPreview adds it twice to the minimum
    /// width.
    /// </summary>
    const double PreviewPad = 12;

    readonly Window w;
    /// <summary>
    /// Read anew on every Cfg access, so each write goes to whatever object this returns at that
    /// moment.
    /// </summary>
    readonly Func<JsonObject> getCfg;
    readonly Action save;
    (JsonObject Users, Dictionary<string, byte[]> Images)? preview;
    /// <summary>
    /// Host whose Child is replaced wholesale by every ShowPreview call.
    /// </summary>
    readonly Border sample = new();
    /// <summary>
    /// Added to the window once; ShowRows only clears and refills its children.
    /// </summary>
    readonly StackPanel rows = new();
    /// <summary>
    /// Tells the rows whether a null preview still means loading or already means failure.
    /// </summary>
    bool loading = true;

    public SigWallDialog(Window owner, Func<JsonObject> getCfg, Action save)
    {
        this.getCfg = getCfg;
        this.save = save;
        var (nw, c) = Dialogs.NewDialog(owner, T.Label("wall_dialog_title"), 820);
        w = nw;
        c.Add(UiParts.HBox([Dialogs.GuideButton(w, "sig_wall")], null, 0));

        // Bool treats a missing key as on, so the wall switch starts checked unless the config
        // holds an explicit false.
        var onSw = new CheckBox { IsChecked = Bool(Cfg["sig_wall"]), Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        // There is no apply step: every switch writes its key and saves on each click.
        onSw.Click += (_, _) => { Cfg["sig_wall"] = onSw.IsChecked == true; save(); };
        var onText = new StackPanel();
        onText.Children.Add(UiParts.Text(T.Label("wall_enable"), "Bold"));
        var onHint = UiParts.Text(T.Label("wall_enable_hint"), "Muted", true);
        onHint.Margin = new Thickness(0, 2, 0, 0);
        onText.Children.Add(onHint);
        c.Add(RowBorder(UiParts.HBox([onSw, onText], spacing: UiParts.Gap, star: 1), false));

        var stackSw = new CheckBox { IsChecked = SigWall.StackOn(Cfg), Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        stackSw.Click += (_, _) => { Cfg["sig_wall_stack"] = stackSw.IsChecked == true; save(); };
        var stackText = new StackPanel();
        stackText.Children.Add(UiParts.Text(T.Label("wall_stack"), "Bold"));
        var stackHint = UiParts.Text(T.Label("wall_stack_hint"), "Muted", true);
        stackHint.Margin = new Thickness(0, 2, 0, 0);
        stackText.Children.Add(stackHint);
        c.Add(RowBorder(UiParts.HBox([stackSw, stackText], spacing: UiParts.Gap, star: 1), false));

        var onceSw = new CheckBox { IsChecked = SigWall.OnceOn(Cfg), Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        onceSw.Click += (_, _) => { Cfg["sig_wall_once"] = onceSw.IsChecked == true; save(); };
        var onceText = new StackPanel();
        onceText.Children.Add(UiParts.Text(T.Label("wall_once"), "Bold"));
        var onceHint = UiParts.Text(T.Label("wall_once_hint"), "Muted", true);
        onceHint.Margin = new Thickness(0, 2, 0, 0);
        onceText.Children.Add(onceHint);
        c.Add(RowBorder(UiParts.HBox([onceSw, onceText], spacing: UiParts.Gap, star: 1), false));

        var fonts = SigWall.Fonts();
        var jv = Cfg["sig_wall_font"] as JsonValue;
        // A stored font is honoured only if it is still in the font list; otherwise the combo
        // shows the default entry.
        var selFont = jv is not null && jv.TryGetValue<string>(out var fv) && fonts.Contains(fv) ? fv : null;
        // The default label is entry 0, which is how index 0 maps back to a null font in the
        // config.
        var font = Dialogs.Combo([T.Label("wall_font_default"), .. fonts], selFont ?? T.Label("wall_font_default"));
        font.ToolTip = T.Label("wall_font_hint");
        // Set while ItemsSource is replaced, because the reset selection would otherwise write a
        // null font and save it.
        var refill = false;
        font.SelectionChanged += (_, _) =>
        {
            if (refill)
                return;
            // Index 0 (default) and -1 (no selection) both clear the font key.
            Cfg["sig_wall_font"] = font.SelectedIndex <= 0 ? null : font.SelectedItem as string;
            save();
            ShowPreview();
        };
        var fontLabel = UiParts.Text(T.Label("wall_font"), "Bold");
        fontLabel.ToolTip = T.Label("wall_font_hint");
        var addFontBtn = UiParts.Btn(T.Label("wall_font_add"), "Small", () =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = T.Label("wall_font_pick"),
                Filter = "글꼴 (*.ttf *.otf *.woff *.woff2)|*.ttf;*.otf;*.woff;*.woff2",
            };
            if (dlg.ShowDialog(w) != true)
                return;
            string name;
            // Only the listed I/O and argument exceptions become a message box; any other
            // exception propagates out of the click handler.
            try { name = SigWall.AddFont(dlg.FileName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                Dialogs.Message(w, T.Label("wall_font_add"), T.Label("wall_font_bad").Replace("{err}", ex.Message));
                return;
            }
            refill = true;
            // The list is rebuilt with the default label first, so index 0 keeps meaning the
            // default font.
            font.ItemsSource = new[] { T.Label("wall_font_default") }.Concat(SigWall.Fonts()).ToList();
            refill = false;
            // This runs after refill is cleared, so it fires SelectionChanged, which stores the
            // font, saves and redraws the preview.
            font.SelectedItem = name; // 새로 고른 글꼴을 곧바로 적용한다
        });
        var folderBtn = UiParts.Btn(T.Label("wall_font_folder"), "Small", () =>
        {
            // Creates the folder first so the path handed to explorer exists.
            Directory.CreateDirectory(SigWall.UserFontDir);
            // Explorer is started by its full path under the Windows folder, and the folder goes
            // in through ArgumentList, so paths with spaces need no manual quoting.
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe")) { UseShellExecute = false };
            psi.ArgumentList.Add(SigWall.UserFontDir);
            // Only the process handle is released; the launched window keeps running.
            System.Diagnostics.Process.Start(psi)?.Dispose();
        });
        c.Add(UiParts.HBox([fontLabel, font, addFontBtn, folderBtn], UiParts.HalfGap, 4), gap: UiParts.Gap);

        // 미리보기 샘플. 크기는 미리보기 배율만큼 줄이고 비율을 그대로 유지한다.
        var sampleBox = new StackPanel();
        sampleBox.Children.Add(UiParts.Text(T.Label("wall_preview"), "Bold"));
        var sampleHint = UiParts.Text(T.Label("wall_preview_hint"), "Muted", true);
        sampleHint.Margin = new Thickness(0, 2, 0, 0);
        sampleBox.Children.Add(sampleHint);
        sample.VerticalAlignment = VerticalAlignment.Center;
        c.Add(RowBorder(UiParts.HBox([sample, sampleBox], spacing: UiParts.Gap, star: 1), false), gap: UiParts.Gap);

        var panda = new CheckBox { IsChecked = SigWall.PandaOn(Cfg), Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        panda.Click += (_, _) => { Cfg["sig_wall_panda"] = panda.IsChecked == true; save(); };
        var pandaText = new StackPanel();
        pandaText.Children.Add(UiParts.Text(T.Label("wall_panda"), "Bold"));
        var pandaHint = UiParts.Text(T.Label("wall_panda_hint"), "Muted", true);
        pandaHint.Margin = new Thickness(0, 2, 0, 0);
        pandaText.Children.Add(pandaHint);
        c.Add(RowBorder(UiParts.HBox([panda, pandaText], spacing: UiParts.Gap, star: 1), false), gap: UiParts.Gap);

        // 조건
        c.Add(UiParts.HBox([UiParts.CardTitle(T.Label("wall_rules_title"), "wall"),
            UiParts.Btn(T.Label("wall_pick"), "Small", Pick),
            UiParts.Btn(T.Label("wall_rule_add"), "SmallPrimary", AddRule)], UiParts.HalfGap, 1), gap: UiParts.Gap);
        c.Add(rows, gap: UiParts.Gap);
        c.Add(UiParts.Text(T.Label("wall_rules_note"), "Muted", true), gap: UiParts.Gap);

        var foot = Dialogs.Footer(w);
        // Closing sets DialogResult, which ends ShowDialog; nothing is applied here because every
        // control has already saved.
        foot.Add(UiParts.HBox([UiParts.Btn(T.Label("dlg_close"), "Primary", () => w.DialogResult = true)], null, 0), gap: UiParts.Gap);

        ShowRows(); // 로딩 안내부터 보여 주고, 미리보기(Users)는 비동기로
        ShowPreview();
        // The continuation runs on the UI synchronization context so it can touch controls. A
        // faulted or canceled task leaves preview null, and with loading cleared the rows then
        // show the failure text.
        Task.Run(SigWall.Preview).ContinueWith(t =>
        {
            preview = t.IsCompletedSuccessfully ? t.Result : null;
            loading = false;
            ShowRows();
            ShowPreview();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    JsonObject Cfg => getCfg();

    /// <summary>
    /// Only an explicit JSON false reads as false; a missing node, null, true, or a string such as
    /// "false" all read as true.
    /// </summary>
    static bool Bool(JsonNode? n) => n is not JsonValue v || v.GetValueKind() != System.Text.Json.JsonValueKind.False;

    /// <summary>
    /// If the key is missing or is not an array, an empty array is stored first, so callers can
    /// mutate the returned array and the change stays in the config.
    /// </summary>
    JsonArray Rules() => Cfg["sig_wall_rules"] as JsonArray ?? (JsonArray)(Cfg["sig_wall_rules"] = new JsonArray())!;

    /// <summary>
    /// Min defaults to 0 and Max stays null when absent; caption is on unless it is explicitly
    /// false.
    /// </summary>
    static WallRule ToRule(JsonNode? n) => new()
    {
        Min = (int?)n?["min"] ?? 0, Max = (int?)n?["max"],
        Caption = Bool(n?["caption"]),
    };

    /// <summary>
    /// All three keys are always written, so a null Max is stored as a JSON null rather than
    /// omitted.
    /// </summary>
    static JsonObject FromRule(WallRule r) => new() { ["min"] = r.Min, ["max"] = r.Max, ["caption"] = r.Caption };

    /// <summary>
    /// Hit rows get a 3px accent bar on the left and a highlight background; other rows take their
    /// thickness from the theme. Resource references let theme changes restyle existing rows.
    /// </summary>
    internal static Border RowBorder(FrameworkElement child, bool hit = false)
    {
        var b = new Border
        {
            Child = child,
            Padding = new Thickness(UiParts.Gap + 2, UiParts.HalfGap + 2, UiParts.HalfGap + 2, UiParts.HalfGap + 2),
        };
        b.SetResourceReference(Border.CornerRadiusProperty, "W.RowRadius");
        if (hit)
        {
            b.BorderThickness = new Thickness(3, 0, 0, 0);
            b.SetResourceReference(Border.BackgroundProperty, "C.row_hit");
            b.SetResourceReference(Border.BorderBrushProperty, "C.accent");
        }
        else
        {
            b.SetResourceReference(Border.BorderThicknessProperty, "W.RowBorder");
            b.SetResourceReference(Border.BackgroundProperty, "C.row_bg");
            b.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
        }
        return b;
    }

    /// <summary>½ 간격(HalfGap) 푹신한 줄. checks 가 주어지면 각 칸 아래에 시각 온/오프 체크를 둔다.</summary>
    static FrameworkElement Thumbs(IEnumerable<(string Caption, string Sig)> items,
        Dictionary<string, byte[]> images, double height,
        IList<(bool On, Action<bool> Set)>? checks = null)
    {
        // Rows and columns are added on demand as items arrive, each sized to its content.
        var grid = new Grid();
        var i = 0;
        foreach (var (caption, sig) in items)
        {
            // For example, item 9 goes to row 1, column 1.
            var r = i / ThumbCols;
            var col = i % ThumbCols;
            while (grid.RowDefinitions.Count <= r) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            while (grid.ColumnDefinitions.Count <= col) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The top and left margins are skipped on the first row and first column, so the grid
            // sits flush with its container.
            var cell = new StackPanel { Margin = new Thickness(col == 0 ? 0 : UiParts.HalfGap, r == 0 ? 0 : UiParts.HalfGap, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
            // A blank square of the same height keeps missing or undecodable images aligned with
            // the others.
            FrameworkElement pic = new Border { Width = height, Height = height };
            if (images.TryGetValue(sig, out var img))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, and Freeze then makes the
                    // bitmap immutable.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = new MemoryStream(img);
                    bmp.EndInit();
                    bmp.Freeze();
                    pic = new Image { Source = bmp, Height = height, Stretch = Stretch.Uniform };
                    RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
                }
                catch { }
            }
            pic.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(pic);
            var label = UiParts.Text(caption, "Muted", false);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.Margin = new Thickness(0, 2, 0, 0);
            if (checks is not null)
            {
                // checks is indexed in the same order as items, so callers must pass one entry per
                // item.
                var (on, set) = checks[i];
                var box = new CheckBox
                {
                    IsChecked = on,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = T.Label("wall_sig_check_hint"),
                };
                box.Click += (_, _) => set(box.IsChecked == true);
                var strip = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 0) };
                strip.Children.Add(box);
                label.Margin = new Thickness(4, 0, 0, 0);
                label.VerticalAlignment = VerticalAlignment.Center;
                strip.Children.Add(label);
                cell.Children.Add(strip);
            }
            else
                cell.Children.Add(label);
            Grid.SetRow(cell, r);
            Grid.SetColumn(cell, col);
            grid.Children.Add(cell);
            i++;
        }
        grid.HorizontalAlignment = HorizontalAlignment.Left;
        return grid;
    }

    /// <summary>
    /// For example, (0,0) gives the default heart label, (5,5) gives "5", and (5,9) gives "5~9".
    /// </summary>
    static string RangeText(int lo, int hi) => lo == 0 && hi == 0 ? T.Label("wall_default_heart") : lo == hi ? $"{lo}" : $"{lo}~{hi}";

    /// <summary>
    /// Appends one row to rows; a non-null tag adds a chip and selects the highlighted border.
    /// </summary>
    void Row(string name, string? sub, string? tag, FrameworkElement pics, bool check, Action<bool> onCheck, IEnumerable<FrameworkElement> ctrls)
    {
        var mid = new StackPanel { Width = T.Window.RuleLabelWidth + 20, VerticalAlignment = VerticalAlignment.Center };
        mid.Children.Add(UiParts.HBox([UiParts.Text(name, "RuleName"), tag is not null ? UiParts.Chip(tag, "hit") : null], UiParts.HalfGap, 2));
        var subText = UiParts.Text(sub!, "Muted", true);
        subText.Margin = new Thickness(0, 2, 0, 0);
        mid.Children.Add(subText);
        var cb = new CheckBox { IsChecked = check, VerticalAlignment = VerticalAlignment.Center, ToolTip = T.Label("wall_caption_hint") };
        cb.Click += (_, _) => onCheck(cb.IsChecked == true);
        var capText = UiParts.Text(T.Label("wall_caption"));
        capText.ToolTip = T.Label("wall_caption_hint");
        // Row layout order is name block, pictures, caption checkbox, then the caller's extra
        // controls.
        var line = new List<FrameworkElement> { mid, pics, UiParts.HBox([cb, capText], 6) };
        line.AddRange(ctrls);
        rows.Add(RowBorder(UiParts.HBox(line, UiParts.Gap, star: 1), tag is not null), gap: UiParts.HalfGap);
    }

    /// <summary>
    /// Draws the preview card for the lowest-numbered user entry that has an image. With no such
    /// entry, or before loading finishes, it uses the count 282 and no picture.
    /// </summary>
    void ShowPreview()
    {
        var userImages = preview?.Images ?? [];
        var root = preview?.Users;
        // Keys must be non-empty and all ASCII digits. If nothing matches, FirstOrDefault gives a
        // default tuple whose sig is null.
        var first = root is null ? default : SigWall.OneBj(root).Where(kv =>
            kv.Key.All(char.IsAsciiDigit) && kv.Key != "" &&
            kv.Value?["image"] is JsonValue v && v.TryGetValue<string>(out var s) && s != "")
            .Select(kv => (n: long.Parse(kv.Key), sig: (string)kv.Value!["image"]!))
            .OrderBy(x => x.n).FirstOrDefault();
        var n = first.sig is not null ? first.n : 282;
        var png = first.sig is not null && userImages.TryGetValue(first.sig, out var img) ? img : null;
        var jv = Cfg["sig_wall_font"] as JsonValue;
        // The stored font is checked against the current list again, so a font removed from disk
        // falls back to the default.
        var font = jv is not null && jv.TryGetValue<string>(out var fv) && SigWall.Fonts().Contains(fv) ? fv : null;
        sample.Child = CardPreview(png, Bool(Cfg["sig_wall_caption"]), font is null ? null : SigWall.FontPath(font), n);
    }

    /// <summary>글꼴 파일의 패밀리 이름으로 글꼴을 만든다. 읽지 못하면 기본 글꼴을 쓴다.</summary>
    static FontFamily PreviewFamily(string? path)
    {
        if (path is not null)
        {
            try
            {
                // Reads the family name out of the font file, preferring the Win32 name. It then
                // builds a FontFamily from the file's folder as base URI plus the "./#Family"
                // reference. Any failure falls back to Malgun Gothic.
                var glyph = new GlyphTypeface(new Uri(path));
                var fam = glyph.Win32FamilyNames.Values.FirstOrDefault() ?? glyph.FamilyNames.Values.First();
                return new FontFamily(new Uri(Path.GetDirectoryName(path) + Path.DirectorySeparatorChar), "./#" + fam);
            }
            catch { }
        }
        return new FontFamily("Malgun Gothic");
    }

    // 카드는 폭 312px, 캡션은 카드 아래에 가운데 맞춤하여 그린다.
    static FrameworkElement CardPreview(byte[]? image, bool caption, string? fontPath, long count)
    {
        const double scale = PreviewScale;
        var size = 312 * scale;

        var stack = new StackPanel();
        FrameworkElement pic = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)), // 카드 미리보기용 반투명 배경
        };
        if (image is not null)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(image);
                bmp.EndInit();
                bmp.Freeze();
                pic = new Image { Source = bmp, Width = size, Stretch = Stretch.Uniform };
                RenderOptions.SetBitmapScalingMode(pic, BitmapScalingMode.HighQuality);
            }
            catch { }
        }
        pic.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(pic);

        // box tracks the widest element, because the caption can be wider than the card.
        var box = size;
        if (caption)
        {
            var txt = $"{T.Label("wall_preview_nick")} {count}개";
            var ft = new FormattedText(txt, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface(PreviewFamily(fontPath), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), Math.Round(33 * scale), Brushes.White, 1);
            var geom = ft.BuildGeometry(new Point(0, 0));
            // For example, a 200px-wide caption gives box = max(156, 204) = 204.
            box = Math.Max(size, ft.WidthIncludingTrailingWhitespace + 8 * scale); // 미리보기가 잘리지 않도록 글자 폭까지 챙긴다

            // The badge is 21.45px tall at the 0.5 scale.
            var badge = new Grid { Height = 42.9 * scale, HorizontalAlignment = HorizontalAlignment.Center };
            // The outline is drawn first and the white fill on top from the same geometry, so only
            // the outer half of the 2px stroke shows around the glyphs.
            var outline = new System.Windows.Shapes.Path
            {
                Data = geom,
                Stroke = new SolidColorBrush(Color.FromArgb(230, 0, 0, 0)),
                StrokeThickness = 4 * scale,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var inner = new System.Windows.Shapes.Path { Data = geom, Fill = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
            badge.Children.Add(outline);
            badge.Children.Add(inner);
            stack.Children.Add(badge);
        }

        var visualGroup = new Border { Child = stack, Padding = new Thickness(PreviewPad), CornerRadius = new CornerRadius(10) };
        // With a 204px caption, the frame is at least 228px wide.
        visualGroup.MinWidth = box + PreviewPad * 2;
        visualGroup.Background = (Brush)new BrushConverter().ConvertFrom(PreviewBg)!;
        return visualGroup;
    }

    void ShowRows()
    {
        rows.Children.Clear();
        var root = preview?.Users;
        var userImages = preview?.Images ?? [];
        // Null when users are loaded; otherwise it holds the loading text or the failure text, and
        // it replaces every picture strip.
        var loadingText = root is not null ? null : loading ? T.Label("wall_sig_loading") : T.Label("wall_sig_fail");

        // 서명
        var sigs = root is null ? [] : SigWall.OneBj(root)
            .Where(kv => kv.Key.All(char.IsAsciiDigit) && kv.Key != "" &&
                         kv.Value?["image"] is JsonValue v && v.TryGetValue<string>(out var s) && s != "")
            .Select(kv => (n: long.Parse(kv.Key), sig: (string)kv.Value!["image"]!))
            .OrderBy(x => x.n).ToList();
        // off holds the signature numbers switched off. Each thumbnail checkbox passes its new
        // state to SetSigOff and saves.
        var off = SigWall.SigOff(Cfg);
        var sigPics = loadingText is not null ? UiParts.Text(loadingText, "Muted", true)
            : Thumbs(sigs.Select(x => (x.n.ToString(), x.sig)), userImages, 40, sigs.Select(x => (!off.Contains(x.n), new Action<bool>(on => { SigWall.SetSigOff(Cfg, x.n, on); save(); }))).ToList());
        // The signature row is always tagged, so it always gets the highlighted border. Its
        // caption checkbox controls the same key the card preview reads, which is why the preview
        // is redrawn.
        Row(T.Label("wall_sig_name"), root is not null ? T.Label("wall_sig_sub").Replace("{n}", sigs.Count.ToString()) : "", T.Label("wall_sig_always"),
            sigPics, Bool(Cfg["sig_wall_caption"]), on => { Cfg["sig_wall_caption"] = on; save(); ShowPreview(); },
            [UiParts.Text(T.Label("wall_sig_lock"), "Muted")]);

        // 조건
        var rulesList = Rules();
        for (var i = 0; i < rulesList.Count; i++)
        {
            // A per-iteration copy, so each button's closure keeps its own row index.
            var idx = i;
            var r = ToRule(rulesList[i]);
            FrameworkElement pics = loadingText is not null ? UiParts.Text(loadingText, "Muted", true)
                : Thumbs(SigWall.RuleImages(root, r).Select(x => (RangeText(x.Lo, x.Hi), x.Sig)), userImages, 46);
            var up = UiParts.Btn(T.Label("rule_up"), "Small", () => Move(idx, -1));
            var down = UiParts.Btn(T.Label("rule_down"), "Small", () => Move(idx, 1));
            // The first rule cannot move up and the last cannot move down; Move also checks bounds
            // itself.
            up.IsEnabled = idx > 0;
            down.IsEnabled = idx < rulesList.Count - 1;
            // The caption toggle writes into the live rules array by index and saves without
            // redrawing the rows.
            Row(r.Label, T.Label("wall_range_sub"), null, pics, r.Caption, on => { Rules()[idx]!["caption"] = on; save(); },
                [up, down, UiParts.Btn(T.Label("rule_edit"), "Small", () => Edit(idx))]);
        }
    }

    void Move(int i, int d)
    {
        var a = Rules();
        if (i + d < 0 || i + d >= a.Count)
            return;
        // DeepClone 없이 같은 JsonNode 를 두 칸에 넣으면 쓰기 시 "이미 부모가 있는" 예외가 나며 창 전체 갱신이 멈춘다
        var tmp = a[i]!.DeepClone();
        a[i] = a[i + d]!.DeepClone();
        a[i + d] = tmp;
        save();
        // The rows are rebuilt so that buttons and closures pick up the new indexes.
        ShowRows();
    }

    /// <summary>
    /// Opens the picker only when there are images to pick. Single-value rules (Max equal to Min)
    /// count as already used. Numeric keys that parse as int and carry an image count as nicknamed.
    /// </summary>
    void Pick()
    {
        var root = preview?.Users;
        var userImages = preview?.Images ?? [];
        var sigs = SigWall.OneImages(root);
        if (sigs.Count == 0)
        {
            Dialogs.Message(w, T.Label("wall_pick_title"), T.Label("wall_pick_none"));
            return;
        }
        var used = Rules().Select(ToRule).Where(r => r.Max == r.Min).Select(r => r.Min).ToHashSet();
        var nicked = SigWall.OneBj(root).Where(kv => kv.Key != "" && kv.Key.All(char.IsAsciiDigit)
            && int.TryParse(kv.Key, out _)
            && kv.Value?["image"] is JsonValue v && v.TryGetValue<string>(out var s) && s != "")
            .Select(kv => int.Parse(kv.Key)).ToHashSet();
        var picked = new PandaPickDialog(w, sigs, userImages, used, nicked).Run();
        if (picked is null)
            return;
        // The whole rules array is replaced with what PickRules returns, built from the existing
        // rules, the picked items and every available round.
        Cfg["sig_wall_rules"] = SigWall.PickRules(Rules(), picked, sigs.Select(x => x.Round));
        save();
        ShowRows();
    }

    void AddRule()
    {
        var nr = new SigWallRuleDialog(w).Run();
        // Only a "save" result adds a rule; any other result, including a cancelled dialog,
        // changes nothing.
        if (nr is ("save", var x))
        {
            Rules().Add(FromRule(x));
            save();
            ShowRows();
        }
    }

    void Edit(int i)
    {
        // A null result means cancel; "delete" removes the rule, and any other action replaces it
        // with the returned rule.
        var nr = new SigWallRuleDialog(w, ToRule(Rules()[i])).Run();
        if (nr is null)
            return;
        if (nr.Value.Action == "delete")
            Rules().RemoveAt(i);
        else
            Rules()[i] = FromRule(nr.Value.Rule);
        save();
        ShowRows();
    }

    /// <summary>
    /// Blocks until the window closes.
    /// </summary>
    public void Run() => w.ShowDialog();
}
