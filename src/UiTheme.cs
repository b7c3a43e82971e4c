/*
 * Holds the app's appearance and settings, read from shared/ui.json under the repository root.
 * Snake_case JSON names bind to these properties, and each initializer is the default when the
 * file omits that entry. Current loads the file once and sets the active theme name to
 * theme_default. Use then picks a theme and writes brushes, gradients, fonts, sizes, radii,
 * thicknesses and a shadow effect into a WPF ResourceDictionary under prefixed keys. It then
 * redraws title bars on the application's open windows and raises the static Changed event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace NORVIVO;

// 앱 외형의 단일 출처 — 색·그라데이션·폰트·간격·라벨·도움말은 shared/ui.json 에서 읽는다.
// 여기의 값은 파일에 항목이 없을 때 쓰는 기본값이다.
public sealed class UiTheme
{
    /// <summary>
    /// SnakeCaseLower maps ThemeOrder to theme_order and ApiBaseFallback to api_base_fallback, so
    /// the file's lowercase underscore keys bind to these PascalCase properties.
    /// </summary>
    static readonly JsonSerializerOptions Opt = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public AppCfg App { get; set; } = new();
    public UpdateCfg Update { get; set; } = new();
    public Dictionary<string, string> Features { get; set; } = new();
    public WindowCfg Window { get; set; } = new();
    /// <summary>
    /// The outer key is the theme name, and the inner map goes from color key to a string that
    /// ColorConverter parses; ApplyTo turns every inner key into a C.{key} brush.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Themes { get; set; } = new();
    public Dictionary<string, StyleCfg> Styles { get; set; } = new();
    /// <summary>
    /// Use accepts only names listed here and falls back to ThemeDefault for anything else.
    /// </summary>
    public List<string> ThemeOrder { get; set; } = new();
    public string ThemeDefault { get; set; } = "rose";
    public FontsCfg Fonts { get; set; } = new();
    public ButtonsCfg Buttons { get; set; } = new();
    public Dictionary<string, string> Icons { get; set; } = new();
    public Dictionary<string, string> Labels { get; set; } = new();
    public List<HelpItem> Help { get; set; } = new();
    public Dictionary<string, Guide> Guides { get; set; } = new();
    /// <summary>
    /// The private setter keeps JSON from setting Name, so it stays "rose" until Init or Use
    /// assigns it.
    /// </summary>
    public string Name { get; private set; } = "rose";

    /// <summary>
    /// These are plain indexer lookups, so the active Name needs entries in both Themes and Styles,
    /// or first use throws KeyNotFoundException.
    /// </summary>
    public Dictionary<string, string> Colors => Themes[Name];
    public StyleCfg Style => Styles[Name];

    public sealed class Guide
    {
        public string Title { get; set; } = "";
        public string? Intro { get; set; }
        public List<GuideSection> Sections { get; set; } = new();
    }

    public sealed class GuideSection
    {
        public string Title { get; set; } = "";
        public string? Intro { get; set; }
        public List<string>? Steps { get; set; }
        public List<string>? Bullets { get; set; }
        public List<List<string>>? Examples { get; set; }
        public string? Image { get; set; }
    }

    public sealed class HelpItem
    {
        public string Q { get; set; } = "";
        public string A { get; set; } = "";
        public string Action { get; set; } = "";
    }

    public sealed class AppCfg
    {
        public string Name { get; set; } = "NORVIVO";
        public string FullName { get; set; } = "Auto Signature Management & Control System";
        public string Id { get; set; } = "NORVIVO";
        public string Tagline { get; set; } = "";
        public string Version { get; set; } = "0.0.0";
        public string ApiBase { get; set; } = "";
        /// <summary>
        /// ApiBases puts ApiBase first, then these entries, and drops empty strings; an empty
        /// ApiBase with fallbacks ["a","b"] yields ["a","b"].
        /// </summary>
        public List<string> ApiBaseFallback { get; set; } = new();
        public bool BroadcastLogs { get; set; } = false;
        /// <summary>api_base 다음에 api_base_fallback 을 차례로 — 파일에는 쓰지 않는다.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public List<string> ApiBases => [.. ApiBaseFallback.Prepend(ApiBase).Where(b => b != "")];
    }

    public sealed class UpdateCfg
    {
        /// <summary>
        /// The default pattern accepts three dot-separated digit groups such as 1.2.3, but rejects
        /// 1.2 or v1.2.3.
        /// </summary>
        public string VersionPattern { get; set; } = @"^\d+\.\d+\.\d+$";
    }

    public sealed class WindowCfg
    {
        public string Title { get; set; } = "{name}";
        public double Width { get; set; } = 1180;
        public double Height { get; set; } = 780;
        public double MinWidth { get; set; } = 960;
        public double MinHeight { get; set; } = 600;
        public double Margin { get; set; } = 14;
        public double Gap { get; set; } = 10;
        public double SideWidth { get; set; } = 290;
        public double RuleLabelWidth { get; set; } = 150;
        public int RecentCount { get; set; } = 5;
        public int LogMaxLines { get; set; } = 5000;
        public double CardRadius { get; set; } = 16;
        public double NowBodyHeight { get; set; } = 136;
        public double CountWidth { get; set; } = 90;
    }

    public sealed class StyleCfg
    {
        public string Font { get; set; } = "Pretendard";
        public double CardRadius { get; set; } = 16;
        public double ButtonRadius { get; set; } = 10;
        public double FieldRadius { get; set; } = 10;
        public double RowRadius { get; set; } = 12;
        public double CardBorder { get; set; } = 1;
        public double PrimaryDepth { get; set; } = 0;
        public double ShadowBlur { get; set; } = 0;
        public double ShadowY { get; set; } = 0;
    }

    public sealed class FontsCfg
    {
        public string UiFamily { get; set; } = "Malgun Gothic";
        public string IconFamily { get; set; } = "Segoe MDL2 Assets";
        public double UiSize { get; set; } = 13;
        public double ModeSize { get; set; } = 12;
        public double LogSize { get; set; } = 12;
        public double FooterSize { get; set; } = 11;
        public double TitleSize { get; set; } = 17;
        public double BrandSize { get; set; } = 15;
        public double TaglineSize { get; set; } = 10;
        public double CardTitleSize { get; set; } = 13;
        public double NowCountSize { get; set; } = 18;
        public double NowNickSize { get; set; } = 28;
        public string LogFamily { get; set; } = "Consolas, Malgun Gothic";
    }

    public sealed class ButtonsCfg
    {
        public double Width { get; set; } = 110;
        public double Height { get; set; } = 34;
        public double SmallHeight { get; set; } = 28;
        public double Radius { get; set; } = 8;
    }

    /// <summary>
    /// The event is static and is raised only after Use has rewritten the resources and title bars,
    /// so handlers see the new theme already in place.
    /// </summary>
    public static event Action? Changed;

    static UiTheme? current;

    // 저장소 루트의 shared/ui.json.
    public static string PathOf => Path.Combine(Util.RepoRoot, "shared", "ui.json");

    /// <summary>
    /// The trailing separator makes the Uri a folder, so relative font references resolve inside
    /// shared/fonts rather than replacing the last segment.
    /// </summary>
    static string FontsDir => Path.Combine(Util.RepoRoot, "shared", "fonts") + Path.DirectorySeparatorChar;
    /// <summary>
    /// Load runs on the first access only; if it throws, current stays null and the next access
    /// tries the file again.
    /// </summary>
    public static UiTheme Current => current ??= Init(Load());

    static UiTheme Init(UiTheme theme)
    {
        // 처음에는 theme_default 테마를 쓴다.
        theme.Name = theme.ThemeDefault;
        return theme;
    }

    /// <summary>
    /// Load rereads the file on every call and leaves current untouched, so a direct call returns a
    /// separate instance whose Name is still "rose".
    /// </summary>
    public static UiTheme Load() => JsonSerializer.Deserialize<UiTheme>(File.ReadAllText(PathOf), Opt)!;

    // 창 제목줄 색은 창 생성 때 박히므로, 테마 변경 시 열린 모든 창에 다시 새겨 넣는다.
    public string Use(string? name, ResourceDictionary res)
    {
        // With theme_order ["rose","mint"], Use("mint") selects mint, while Use(null) or
        // Use("dark") selects ThemeDefault; the returned Name tells callers what was actually
        // applied.
        Name = name != null && ThemeOrder.Contains(name) ? name : ThemeDefault;
        ApplyTo(res);
        // Without a WPF Application the window loop is skipped, but the resources are still
        // applied and Changed still fires.
        if (System.Windows.Application.Current is not null)
            foreach (Window w in System.Windows.Application.Current.Windows) UiParts.TitleBar(w);
        Changed?.Invoke();
        return Name;
    }

    /// <summary>
    /// An unparseable color string throws here.
    /// </summary>
    static Color ColorOf(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    /// <summary>
    /// Each call builds a new brush.
    /// </summary>
    public Brush Brush(string key) => new SolidColorBrush(ColorOf(Colors[key]));
    /// <summary>
    /// The gradient runs diagonally from the top-left (0,0) to the bottom-right (1,1) of the filled
    /// area.
    /// </summary>
    public Brush Grad(string from, string to) => new LinearGradientBrush(ColorOf(Colors[from]), ColorOf(Colors[to]), new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
    /// <summary>
    /// A missing label returns its own key, so the UI shows the key instead of failing.
    /// </summary>
    public string Label(string key) => Labels.TryGetValue(key, out var s) ? s : key;
    /// <summary>
    /// Half is floored: Gap 10 gives 5, and Gap 7 gives 3.
    /// </summary>
    public double Half => Math.Floor(Window.Gap / 2);

    // 로컬 폰트 — shared/fonts 폴더에서 찾고, 없으면 fallback 패밀리로.
    static FontFamily FontOf(string family, string fallback) => new FontFamily(new Uri(FontsDir), "./#" + family + ", " + fallback);

    /// <summary>
    /// Every resource is set by assignment, so reapplying for another theme overwrites the same
    /// keys in place.
    /// </summary>
    public void ApplyTo(ResourceDictionary res)
    {
        foreach (var key in Colors.Keys) res["C." + key] = Brush(key);
        // Each gradient needs both named colors in the active theme; a missing one throws before
        // the later resources are written.
        res["G.logo"] = Grad("logo_from", "logo_to");
        res["G.bg"] = Grad("bg_from", "bg_to");
        res["G.primary"] = Grad("primary_from", "primary_to");
        res["G.primary_hover"] = Grad("accent_hover", "primary_to");
        res["G.now"] = Grad("now_from", "now_to");
        res["G.now_count"] = Grad("now_count_from", "now_count_to");
        res["G.now_fill"] = Grad("now_fill", "now_fill_to");
        res["G.sub"] = Grad("icon_bg", "chip_yycam");
        var s = Style;
        // The theme's font is looked up among files in shared/fonts, with Fonts.UiFamily as the
        // system fallback; F.Footer asks for Pretendard whatever the theme says.
        res["F.Ui"] = FontOf(s.Font, Fonts.UiFamily);
        res["F.Footer"] = FontOf("Pretendard", Fonts.UiFamily);
        // LogFamily는 폴백 스택 원문이라 Uri가 아닌 이름으로 건다.
        res["F.Log"] = new FontFamily(Fonts.LogFamily);
        res["F.Icon"] = new FontFamily(Fonts.IconFamily);
        // Derived sizes are offsets from the base sizes: UiSize 13 gives S.Ui2 15 and S.Ui3 16,
        // and NowNickSize 28 gives S.NowEmpty 22.
        res["S.Ui"] = Fonts.UiSize; res["S.Ui2"] = Fonts.UiSize + 2; res["S.Ui3"] = Fonts.UiSize + 3;
        res["S.Mode"] = Fonts.ModeSize; res["S.Log"] = Fonts.LogSize; res["S.Footer"] = Fonts.FooterSize; res["S.Chip"] = Fonts.FooterSize + 1;
        res["S.Title"] = Fonts.TitleSize; res["S.HeroTitle"] = Fonts.TitleSize + 2; res["S.Brand"] = Fonts.BrandSize + 3;
        res["S.Tagline"] = Fonts.TaglineSize; res["S.CardTitle"] = Fonts.CardTitleSize;
        res["S.NowCount"] = Fonts.NowCountSize; res["S.NowNick"] = Fonts.NowNickSize; res["S.NowEmpty"] = Fonts.NowNickSize - 6;
        // With Height 34, B.BigHeight is 40 and B.SegHeight is 28.
        res["B.Width"] = Buttons.Width; res["B.Height"] = Buttons.Height; res["B.BigHeight"] = Buttons.Height + 6; res["B.SegHeight"] = Buttons.Height - 6; res["B.SmallHeight"] = Buttons.SmallHeight;
        // 둥근 정도는 버튼 높이에 맞춰 클램프해 도출한다.
        var btnR = Math.Min(s.ButtonRadius, Math.Floor((Buttons.Height - 2) / 2));
        var smallR = Math.Min(btnR, Math.Floor((Buttons.SmallHeight - 2) / 2));
        var segR = Math.Min(btnR, Math.Floor((Buttons.Height - 6) / 2));
        res["B.Radius"] = new CornerRadius(btnR);
        res["B.SmallRadius"] = new CornerRadius(smallR);
        res["B.SegRadius"] = new CornerRadius(segR);
        // The frame radius is the segment radius plus 4, so 14 when segR is 10.
        res["B.SegFrameRadius"] = new CornerRadius(segR + 4);
        res["B.PrimaryBorder"] = new Thickness(0, 0, 0, s.PrimaryDepth);
        res["W.CardRadius"] = new CornerRadius(s.CardRadius); res["W.NowRadius"] = new CornerRadius(s.CardRadius + 2);
        res["W.FieldRadius"] = new CornerRadius(s.FieldRadius); res["W.RowRadius"] = new CornerRadius(s.RowRadius);
        // RowBorder is 1 for any positive CardBorder, whatever its width, and 0 otherwise.
        res["W.CardBorder"] = new Thickness(s.CardBorder); res["W.RowBorder"] = new Thickness(s.CardBorder > 0 ? 1 : 0);
        // 테마 그림자 — 0(없음)은 null로 둔다.
        if (s.ShadowBlur > 0)
        {
            // The alpha of card_shadow becomes Opacity, so a color with alpha 128 gives about 0.5;
            // Direction 270 points the shadow straight down, offset by ShadowY.
            var shadow = ColorOf(Colors["card_shadow"]);
            res["E.CardShadow"] = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = s.ShadowBlur, ShadowDepth = s.ShadowY, Direction = 270, Color = Color.FromRgb(shadow.R, shadow.G, shadow.B), Opacity = shadow.A / 255.0 };
        }
        else
            res["E.CardShadow"] = null;
        res["W.Margin"] = new Thickness(Window.Margin);
        res["W.GapRight"] = new Thickness(0, 0, Window.Gap, 0); res["W.GapLeft"] = new Thickness(Window.Gap, 0, 0, 0); res["W.GapRight2"] = new Thickness(0, 0, Window.Gap * 2, 0); res["W.GapTop"] = new Thickness(0, Window.Gap, 0, 0); res["W.GapBottom"] = new Thickness(0, 0, 0, Window.Gap);
        // With Gap 10, card padding is 16 left and right and 14 top and bottom.
        res["W.CardPadding"] = new Thickness(Window.Gap + 6, Window.Gap + 4, Window.Gap + 6, Window.Gap + 4);
        // With the default Gap of 10, Half is 5, so the row gap is 8.
        res["W.CardRowGap"] = new Thickness(0, Half + 3, 0, 0);
        res["W.HalfGapRight"] = new Thickness(0, 0, Half, 0); res["W.HalfGapTop"] = new Thickness(0, Half, 0, 0); res["W.HalfGapBottom"] = new Thickness(0, 0, 0, Half);
        res["W.SideWidth"] = Window.SideWidth; res["W.RuleLabelWidth"] = Window.RuleLabelWidth; res["W.HalfGapLeft"] = new Thickness(Half, 0, 0, 0);
        res["W.NowBodyHeight"] = Window.NowBodyHeight;
        res["W.CountWidth"] = Window.CountWidth;
    }
}
