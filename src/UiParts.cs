/*
 * Builds the WPF pieces that the forms share: cards, titles, buttons, fields, chips, pills, dots,
 * horizontal rows and the app logo. Most colors and sizes are attached with SetResourceReference
 * to "C." and "S." keys, so a theme swap repaints pieces that are already on screen. Add and HBox
 * space items by changing their margins. Clicky gives a piece a hand cursor and a left-click
 * action. RuleChips and LogKind turn data into text and kind pairs or color kinds for these pieces
 * to use. PanelAdd forwards the extension-call form to Add.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace NORVIVO;

/// <summary>
/// 폼들이 공통으로 쓰는 조각들 — 카드, 버튼, 입력, 칩, 배지, 로그 줄.
/// </summary>
public static class UiParts
{
    /// <summary>
    /// Native entry point for setting a window attribute; TitleBar ignores the result code it
    /// returns.
    /// </summary>
    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// 타이틀바를 활성 테마에 맞춘다 — 다크 테마면 DWM 속성 20(다크 모드)을 켠다.
    /// </summary>
    public static void TitleBar(Window w)
    {
        // Any exception from creating the handle or from the native call is swallowed, so a
        // failure never stops the window from opening.
        try
        {
            // EnsureHandle creates the native window handle if none exists yet, so this can run
            // before the window is shown.
            nint h = new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle();
            // Only a theme named exactly "dark" turns the flag on; every other name gets the light
            // title bar.
            int dark = T.Name == "dark" ? 1 : 0;
            DwmSetWindowAttribute(h, 20, ref dark, sizeof(int));
        }
        catch { } // 그리기 속성일 뿐 — 못 되면 라이트 타이틀바로 뜬다.
    }

    /// <summary>
    /// Reads UiTheme.Current on every access, so each piece uses whichever theme is current when it
    /// is built.
    /// </summary>
    public static UiTheme T => UiTheme.Current;

    /// <summary>조각 사이 간격(Window.Gap).</summary>
    public static double Gap => T.Window.Gap;

    /// <summary>좁은 간격(테마의 Half).</summary>
    public static double HalfGap => T.Half;

    /// <summary>
    /// Looks styles up directly in the application-level resources, not through an element's tree,
    /// so every style key passed here must live there.
    /// </summary>
    static Style S(string key) => (Style)System.Windows.Application.Current.Resources[key];

    /// <summary>제목이 있는 카드. 본문 StackPanel을 돌려준다.</summary>
    public static (Border, StackPanel) Card(string? title = null, string? icon = null)
    {
        var body = new StackPanel();
        var card = new Border { Style = S("Card"), Child = body };
        // The title goes into a body that is still empty, so Add gives it no top spacing; later
        // items get spacing above them.
        if (title != null) Add(body, CardTitle(title, icon));
        return (card, body);
    }

    /// <summary>
    /// 카드·섹션 머리 — 아이콘이 있으면 둥근 아이콘 타일 뒤에 제목을 둔다.
    /// </summary>
    public static FrameworkElement CardTitle(string title, string? icon = null, bool now = false)
    {
        // The now flag switches the whole header, text and tile alike, to the "now" color set.
        var t = Text(title, now ? "NowTitle" : "CardTitle");
        if (icon == null) return t;
        var glyph = new TextBlock
        {
            Text = T.Icons[icon],
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Resource references, not fixed values, so the glyph's font and color follow a later
        // theme change.
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "F.Icon");
        glyph.SetResourceReference(TextBlock.ForegroundProperty, now ? "C.now_text" : "C.icon_text");
        var tile = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(8), Child = glyph, VerticalAlignment = VerticalAlignment.Center };
        tile.SetResourceReference(Border.BackgroundProperty, now ? "C.now_chip" : "C.icon_bg");
        // Tag = 제목 글자 — 호출한 쪽이 제목을 되찾을 수 있게.
        var head = (FrameworkElement)HBox([tile, t], 8, 2);
        // Tag holds the title TextBlock itself, so a caller can later change the text or style of
        // a header that has an icon.
        head.Tag = t;
        return head;
    }

    /// <summary>
    /// Only items after the first get spacing, added on top of the margin they already have. With
    /// an existing top margin of 4 and spacing 10, the new top margin is 14; with spacing null,
    /// HalfGap is used instead.
    /// </summary>
    public static T Add<T>(Panel p, T el, double? spacing = null) where T : FrameworkElement
    {
        if (p.Children.Count > 0)
        {
            var m = el.Margin;
            el.Margin = new Thickness(m.Left, m.Top + (spacing ?? HalfGap), m.Right, m.Bottom);
        }
        p.Children.Add(el);
        return el;
    }

    public static TextBlock Text(string text, string? style = null, bool wrap = false)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        if (style != null) t.Style = S(style);
        if (wrap) t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    public static Button Btn(string text, string? style = null, Action? onClick = null)
    {
        var b = new Button { Content = text };
        if (style != null) b.Style = S(style);
        // Parameterless action: the handler drops the sender and event arguments.
        if (onClick != null) b.Click += (_, _) => onClick();
        return b;
    }

    public static TextBox Field(string text = "", string style = "Field") =>
        new() { Text = text, Style = S(style) };

    /// <summary>색 칩 — kind가 비면 기본, "now"면 굵은 「지금」 칩, 그 밖은 chip_{kind}.</summary>
    public static Border Chip(string text, string kind = "")
    {
        // The color key is built from the kind. For kind "scene" the chip uses "C.chip_scene" for
        // the background and "C.chip_scene_text" for the text.
        string bg = kind switch { "" => "chip", "now" => "now_chip", _ => "chip_" + kind };
        string fg = kind switch { "" => "chip_text", "now" => "now_chip_text", _ => "chip_" + kind + "_text" };
        var t = new TextBlock { Text = text };
        if (kind == "now") t.FontWeight = FontWeights.Bold;
        t.SetResourceReference(TextBlock.ForegroundProperty, "C." + fg);
        t.SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
        var chip = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 3, 9, 3), Child = t, VerticalAlignment = VerticalAlignment.Center };
        chip.SetResourceReference(Border.BackgroundProperty, "C." + bg);
        return chip;
    }

    /// <summary>손 모양 커서와 왼쪽 클릭을 붙인다.</summary>
    public static T Clicky<T>(this T el, Action a) where T : FrameworkElement
    {
        el.Cursor = Cursors.Hand;
        el.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the bubbling event handled keeps a clickable parent from also firing. This
            // is how the ✕ inside a clickable CountPill removes without also running the pill's
            // click.
            e.Handled = true;
            a();
        };
        return el;
    }

    /// <summary>카운트 알약(높이 28) — onRemove가 있으면 ✕ 단추를 붙인다.</summary>
    public static Border CountPill(string text, bool hit = false, Action? onClick = null, Action? onRemove = null)
    {
        var label = new TextBlock { Text = text, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        label.SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
        label.SetResourceReference(TextBlock.ForegroundProperty, hit ? "C.accent_text" : "C.text");
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(label);
        if (onRemove != null)
        {
            var x = new TextBlock
            {
                Text = "✕",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            x.SetResourceReference(TextBlock.ForegroundProperty, hit ? "C.accent_soft" : "C.disabled_text");
            // The transparent background makes the whole round area respond to the mouse, not just
            // the glyph.
            var close = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Child = x,
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.Transparent,
                ToolTip = T.Label("group_remove_tip"),
                VerticalAlignment = VerticalAlignment.Center
            };
            close.MouseEnter += (_, _) =>
            {
                close.SetResourceReference(Border.BackgroundProperty, hit ? "C.accent_hover" : "C.button_hover");
                x.SetResourceReference(TextBlock.ForegroundProperty, hit ? "C.accent_text" : "C.accent");
            };
            close.MouseLeave += (_, _) =>
            {
                // Leaving sets a local transparent brush, which replaces the resource reference
                // set on enter until the next enter.
                close.Background = Brushes.Transparent;
                x.SetResourceReference(TextBlock.ForegroundProperty, hit ? "C.accent_soft" : "C.disabled_text");
            };
            row.Children.Add(Clicky(close, onRemove));
        }
        // The right padding drops to 8 when the ✕ is there, because the close button already
        // brings its own 6-unit left margin.
        var pill = new Border
        {
            Height = 28,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Child = row,
            Padding = new Thickness(12, 0, onRemove != null ? 8 : 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        pill.SetResourceReference(Border.BackgroundProperty, hit ? "C.accent" : "C.button");
        pill.SetResourceReference(Border.BorderBrushProperty, hit ? "C.accent" : "C.button_border");
        if (onClick != null) Clicky(pill, onClick);
        return pill;
    }

    /// <summary>추가 알약 — 점선 테두리의 둥근 단추.</summary>
    public static Grid AddPill(string text, Action onClick)
    {
        // A Rectangle is used because Border has no dashed stroke. The dash array counts in stroke
        // widths: 3 on, 2 off.
        var frame = new Rectangle { RadiusX = 14, RadiusY = 14, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 2 } };
        frame.SetResourceReference(Shape.FillProperty, "C.button");
        frame.SetResourceReference(Shape.StrokeProperty, "C.button_border");
        var t = new TextBlock { Text = text, FontWeight = FontWeights.Bold, Margin = new Thickness(11, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
        t.SetResourceReference(TextBlock.ForegroundProperty, "C.accent");
        // The Grid layers the frame behind the text. The frame stretches to the text's width plus
        // its 11-unit margins and the fixed height of 28.
        var g = new Grid { Height = 28, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(frame);
        g.Children.Add(t);
        g.MouseEnter += (_, _) => frame.SetResourceReference(Shape.FillProperty, "C.button_hover");
        g.MouseLeave += (_, _) => frame.SetResourceReference(Shape.FillProperty, "C.button");
        return Clicky(g, onClick);
    }

    /// <summary>순서 단추 — 꺼져 있으면 흐린 글자만.</summary>
    public static TextBlock OrdButton(string text, bool enabled, Action onClick)
    {
        // The transparent background lets the padding area receive hover and click as well.
        var t = new TextBlock
        {
            Text = text,
            FontSize = 11,
            Padding = new Thickness(1, 0, 1, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent
        };
        // An enabled button shows disabled_text until hovered; a disabled one shows dot_off and
        // returns before any hover or click handlers are attached.
        t.SetResourceReference(TextBlock.ForegroundProperty, enabled ? "C.disabled_text" : "C.dot_off");
        if (!enabled) return t;
        t.MouseEnter += (_, _) => t.SetResourceReference(TextBlock.ForegroundProperty, "C.accent");
        t.MouseLeave += (_, _) => t.SetResourceReference(TextBlock.ForegroundProperty, "C.disabled_text");
        return Clicky(t, onClick);
    }

    /// <summary>규칙 요약 칩들 — (글자, 종류).</summary>
    public static List<(string, string)> RuleChips(Rule r)
    {
        // With the "deck" feature off, the rule's deck is treated as absent. That also brings back
        // the "장면 그대로" chip below when there is no scene.
        DeckRef? deck = AppInfo.FeatureOn("deck") ? r.Deck : null;
        var chips = new List<(string, string)>();
        // The fallback chip appears only when there is neither a scene nor an active deck. A rule
        // with a deck but no scene shows just the deck chip.
        if (!string.IsNullOrEmpty(r.Scene)) chips.Add(("장면 " + r.Scene, "scene"));
        else if (deck == null) chips.Add(("장면 그대로", ""));
        if (deck != null) chips.Add(("스트림덱 " + deck.Name, "timeline"));
        if (r.Yycam != null) chips.Add(("YYCam " + r.Yycam.Name, "yycam"));
        if (!string.IsNullOrEmpty(r.Timeline) && AppInfo.FeatureOn("timeline")) chips.Add(("타임라인 「" + r.Timeline + "」", "timeline"));
        // Keep is a nullable bool, so only an explicit true counts.
        if (r.Keep == true && AppInfo.FeatureOn("keep")) chips.Add((T.Label("rule_keep_chip"), ""));
        return chips;
    }

    public static TextBlock Dot(string colorKey)
    {
        var d = new TextBlock { Text = "●", VerticalAlignment = VerticalAlignment.Center };
        d.SetResourceReference(TextBlock.ForegroundProperty, "C." + colorKey);
        d.SetResourceReference(TextBlock.FontSizeProperty, "S.Footer");
        return d;
    }

    /// <summary>
    /// 가로 줄 — 항목마다 Auto 칸. stretchAt 자리에 빈 * 칸을 끼우고, star 번째 항목은 * 칸
    /// (글자면 말줄임). null 항목은 건너뛴다.
    /// </summary>
    public static Grid HBox(IEnumerable<FrameworkElement?> items, double? spacing = null, int? stretchAt = null, int? star = null)
    {
        // Columns are counted apart from item positions because null items take no column and
        // stretch columns add one. Example: items [a, null, b] with stretchAt 1 give a in column
        // 0, a star column 1, and b in column 2 with spacing added to its left margin.
        var g = new Grid();
        var list = items.ToList();
        int col = 0;
        bool first = true;
        // The loop runs one past the last item so that a stretchAt equal to the item count adds a
        // trailing star column before the break.
        for (int i = 0; i <= list.Count; i++)
        {
            if (i == stretchAt)
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                col++;
            }
            if (i == list.Count) break;
            var el = list[i];
            if (el == null) continue;
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = i == star ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            // Spacing goes on the left margin of every placed item after the first; skipped nulls
            // don't count as the first item.
            if (!first)
            {
                var m = el.Margin;
                el.Margin = new Thickness(m.Left + (spacing ?? Gap), m.Top, m.Right, m.Bottom);
            }
            // Only a TextBlock in the star column gets an ellipsis; other element types are
            // stretched but not trimmed.
            if (i == star && el is TextBlock tb) tb.TextTrimming = TextTrimming.CharacterEllipsis;
            first = false;
            Grid.SetColumn(el, col++);
            g.Children.Add(el);
        }
        return g;
    }

    /// <summary>
    /// Returns the brush present right now, not a resource reference, so something painted with it
    /// keeps that color after a theme change.
    /// </summary>
    public static Brush Brush(string key) => (Brush)System.Windows.Application.Current.Resources["C." + key];

    /// <summary>상태 배지 — 색은 kind로 정한다.</summary>
    public static (Border, TextBlock) Pill(string text = "", string kind = "pill_off")
    {
        var t = new TextBlock { Text = text, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        t.SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
        var pill = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 3, 9, 3), Child = t, VerticalAlignment = VerticalAlignment.Center };
        SetPill(pill, t, kind);
        return (pill, t);
    }

    /// <summary>
    /// Kinds come in key pairs, background "C.{kind}" and text "C.{kind}_text". Calling this again
    /// on an existing pill switches its status colors.
    /// </summary>
    public static void SetPill(Border pill, TextBlock text, string kind)
    {
        pill.SetResourceReference(Border.BackgroundProperty, "C." + kind);
        text.SetResourceReference(TextBlock.ForegroundProperty, "C." + kind + "_text");
    }

    /// <summary>
    /// Maps a status dot key to a pill kind: "dot_on" gives "pill_ok", "dot_warn" gives
    /// "pill_warn", and any other key gives "pill_off".
    /// </summary>
    public static string PillOf(string dotKey) => dotKey switch
    {
        "dot_on" => "pill_ok",
        "dot_warn" => "pill_warn",
        _ => "pill_off"
    };

    /// <summary>
    /// Loads the image from the shared icons folder under Util.RepoRoot, creating a new bitmap on
    /// each call.
    /// </summary>
    public static Image Logo(double size = 40) => new()
    {
        Source = new BitmapImage(new Uri(System.IO.Path.Combine(Util.RepoRoot, "shared", "icons", "app.png"))),
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>로그 한 줄의 색 종류.</summary>
    public static string LogKind(string line)
    {
        // Trimming lets indented lines still match the leading markers. The first matching test
        // wins, so a line that starts with "▶" and also holds "⚠" is accent, not warn.
        var s = line.Trim();
        if (s.StartsWith("▶") || s.StartsWith("■") || s.StartsWith("▷") || s.Contains("◆ 연출 규칙") || s.Contains("◆ 시그벽꾸"))
            return "log_accent";
        if (s.Contains("⚠")) return "log_warn";
        // The "] ✔" test also catches success lines that have a bracketed prefix before the check
        // mark.
        if (s.StartsWith("✔") || s.Contains("] ✔")) return "log_ok";
        if (s.StartsWith(">>") || s.StartsWith("<<")) return "log_muted";
        return "log_text";
    }
}

/// <summary>panel.Add(el, gap: …) 꼴의 호출 — UiParts.Add 로 넘긴다.</summary>
public static class PanelAdd
{
    /// <summary>
    /// Extension form, so panels can call Add directly; gap is passed on as Add's spacing.
    /// </summary>
    public static T Add<T>(this Panel p, T el, double? gap = null) where T : FrameworkElement => UiParts.Add(p, el, gap);
}
