/*
 * Builds and runs a modal WPF dialog that edits one group of count rules: its name, an optional
 * scene, an optional camera entry and deck button, and the list of counts the group covers. The
 * counts list is the central state. The pick tab's tier table, the typed-input tab and the chip
 * row all change it, then redraw through ShowCounts and ShowTiers. A new tier table arrives
 * through SetTiers after DoReload, and sound previews come back through OnPreview, so the host
 * calls those two public methods on the UI thread with the new data. Run shows the window and
 * returns the outcome as a Result, or null when the window is closed without saving or deleting.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace NORVIVO;

/// <summary>
/// 그룹 만들기/편집. 탭 2개: (1) 구간 고르기 표 (2) 값 직접 입력. 채우면 그룹·장면·아이콘이 한 번에 붙는다.
/// </summary>
public sealed class GroupDialog
{
    /// <summary>
    /// In the shown code Action is either "save" or "delete". A delete carries no other values. A
    /// save carries null for the scene, camera or deck when none is chosen.
    /// </summary>
    public sealed record Result(
        string Action, string? Scene = null, JsonObject? Yycam = null,
        List<(long, long?)>? CountList = null, string? Name = null, JsonObject? Deck = null)
    {
        /// <summary>
        /// Never returns null, so callers can loop over a delete result, which has no CountList, as
        /// an empty list.
        /// </summary>
        public List<(long, long?)> Counts => CountList ?? [];
    }

    private readonly Window w;
    /// <summary>
    /// The whole rule array. Rules are read from it by index and never changed here; the caller
    /// applies the Result.
    /// </summary>
    private readonly JsonArray rules;
    /// <summary>
    /// Indexes into rules of the rules that make up the group being edited. An empty list means a
    /// new group, which also hides the delete button.
    /// </summary>
    private readonly List<int> idx;
    /// <summary>
    /// Index lists for every group in rules, from ConfigStore.GroupRules. Owner walks them to find
    /// which other group already covers a count.
    /// </summary>
    private readonly List<List<int>> groups;
    private readonly TextBox name;
    private readonly ComboBox scene;
    private readonly ComboBox yycam;
    /// <summary>
    /// Camera entries behind the yycam combo. Combo index i maps to yyItems[i - 1] because index 0
    /// is the "(없음)" entry.
    /// </summary>
    private readonly List<(string Text, YYCamRef Ref)> yyItems;
    /// <summary>
    /// Exists only when the deck feature is on. When it is null, Save falls back to keepDeck.
    /// </summary>
    private readonly ComboBox? deck;
    /// <summary>
    /// The deck parsed from the first rule, or null. It is passed to Dialogs.DeckItems so the list
    /// can include it.
    /// </summary>
    private readonly DeckRef? curDeck;
    /// <summary>
    /// Buttons behind the deck combo. As with the camera combo, combo index i maps to decks[i - 1].
    /// </summary>
    private readonly List<(string Text, DeckButton Btn)> decks = [];
    /// <summary>
    /// The second value from Dialogs.DeckItems. When it is false, ShowDeckHint shows the
    /// broken-library text ahead of any other hint.
    /// </summary>
    private bool deckRead = true;
    private readonly List<string> scenes;
    private readonly TextBlock deckHint;
    /// <summary>덱 기능이 꺼져 있어도 규칙에 있던 덱 값을 잃지 않게 그대로 붙잡아 둔다.</summary>
    private readonly JsonObject? keepDeck;
    private readonly Border tabPick;
    private readonly Border tabType;
    private readonly Button unusedBtn;
    private readonly FrameworkElement pickPage;
    private readonly FrameworkElement typePage;
    private readonly TextBox search;
    private readonly TextBox typed;
    private readonly TextBlock err;
    private readonly TextBlock footText;
    private readonly Button putBtn;
    /// <summary>
    /// Host callback behind the reload button. When it is null the button does nothing.
    /// </summary>
    private readonly Action? reload;

    /// <summary>구간표(List&lt;Tier&gt;), 받아 오는 중이면 문자열. 도는 동안 비우면 "없다"로 보여 사람이 또 누르게 된다.</summary>
    private object? tiers;

    /// <summary>
    /// Asks the host to prepare a preview file for a (min, max) key. The answer comes back through
    /// OnPreview.
    /// </summary>
    private readonly Action<(int Idx, int Slot)>? preview;
    /// <summary>
    /// Preview paths the host already has. Play uses one directly when the file still exists on
    /// disk.
    /// </summary>
    private readonly Dictionary<(int, int), string> previews;
    /// <summary>
    /// Ordered, duplicate-free list of (min, max) counts that Save writes out. Every edit path
    /// checks Contains before adding.
    /// </summary>
    private List<(long, long?)> counts = [];
    /// <summary>
    /// Rows checked in the tier table. ResetPicked rebuilds it from counts and Toggle changes it,
    /// but only PutPicked merges it into counts.
    /// </summary>
    private readonly HashSet<(long, long?)> picked = [];
    private readonly StackPanel chips = new();
    private readonly StackPanel list = new();
    /// <summary>
    /// When true, ShowTiers hides rows already covered by this group or by another group.
    /// </summary>
    private bool onlyUnused;

    /// <summary>지금 받아 오는 칸. 다른 칸을 누르면 이것만 버려진다.</summary>
    private (int Idx, int Slot)? loading;

    /// <summary>지금 소리내고 있는 칸.</summary>
    private (int Idx, int Slot)? playing;

    /// <summary>
    /// Created on the first Start and reused after that. The Closed handler closes it.
    /// </summary>
    private MediaPlayer? player;

    public GroupDialog(Window owner, JsonArray rules, List<int> idx, List<string> scenes, List<Tier> tiers,
                       Action? reload = null, List<(long, long?)>? preset = null,
                       Action<(int Idx, int Slot)>? preview = null,
                       Dictionary<(int, int), string>? previews = null)
    {
        this.rules = rules;
        this.idx = idx;
        this.reload = reload;
        this.preview = preview;
        this.previews = previews ?? [];
        this.tiers = tiers;
        this.scenes = scenes;
        // The first rule of the group supplies the starting name, scene, camera and deck. A new
        // group reads from an empty object, so every field starts blank.
        var rule = idx.Count > 0 ? rules[idx[0]]! : new JsonObject();

        // Starting counts come from the edited rules, or from preset for a new group. The Contains
        // check drops repeats and keeps first-seen order, so keys 10, 10, 20 give [10, 20].
        foreach (var k in idx.Count > 0 ? idx.Select(i => ConfigStore.CountKey(rules[i]!)) : preset ?? [])
            if (!counts.Contains(k)) counts.Add(k);
        groups = ConfigStore.GroupRules(rules);
        // Must run after counts is filled, because it checks only those counts that the tier table
        // has.
        ResetPicked();

        var (win, body) = Dialogs.NewDialog(owner, UiParts.T.Label("group_title"), 640, true);
        this.w = win;
        // Stops and releases any preview, so a sound does not keep playing after the dialog is
        // gone.
        w.Closed += (_, _) => { Stop(); player?.Close(); };

        // 맨 위 가이드 버튼.
        body.Add(UiParts.HBox([Dialogs.GuideButton(w, "group")], null, 0));

        // ─── 위쪽 폼 ───
        var g = new Grid();
        g.ColumnDefinitions.Add(new() { Width = new GridLength(80) });
        g.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

        this.name = UiParts.Field(ConfigStore.S(rule["group"]), "Field");
        Row(0, UiParts.T.Label("group_name"), RuleDialog.WithPlaceholder(name, UiParts.T.Label("group_name_ph")));

        var sc = ConfigStore.S(rule["scene"]);
        // Index 0 is the "keep scene" placeholder, which Save turns into null.
        var sceneItems = new[] { "(장면 그대로)" }.Concat(scenes).ToList();
        // A saved scene missing from the current scene list is appended, so reopening the dialog
        // keeps it selected instead of silently dropping it.
        if (sc != "" && !sceneItems.Contains(sc)) sceneItems.Add(sc);
        this.scene = Dialogs.Combo(sceneItems, sc == "" ? "(장면 그대로)" : sc);
        Row(1, UiParts.T.Label("group_scene"), scene);

        YYCamRef? curY = rule["yycam"] is JsonObject yj ? new YYCamRef { Tag = ConfigStore.S(yj["tag"]), Name = ConfigStore.S(yj["name"]) } : null;
        this.yyItems = Dialogs.YYCamItems(curY);
        this.yycam = Dialogs.Combo(new[] { "(없음)" }.Concat(yyItems.Select(x => x.Text)), "(없음)");
        // FindIndex gives -1 for no match, and curY null also gives -1, so +1 selects index 0,
        // "(없음)". A match at position 2 selects combo index 3.
        yycam.SelectedIndex = (curY == null ? -1 : yyItems.FindIndex(x => x.Ref.Tag == curY.Tag)) + 1;
        Row(2, UiParts.T.Label("group_yycam"), yycam);
        Row(3, "", UiParts.Text(UiParts.T.Label(yyItems.Count > 0 ? "rule_yycam_hint" : "rule_yycam_none"), "Muted", true));
        int next = 4;

        // Kept whatever the feature flag says, so Save can write the old deck back unchanged when
        // the deck row is not shown.
        keepDeck = rule["deck"] as JsonObject;   // 비켜 두는 칸을 붙잡아 둔다
        if (AppInfo.FeatureOn("deck"))
        {
            // Parsed through ConfigStore.ToRule only when the rule really has a deck object;
            // otherwise nothing is preselected.
            curDeck = rule["deck"] is JsonObject ? ConfigStore.ToRule(rule).Deck : null;
            deck = Dialogs.Combo(["(안 씀)"], "(안 씀)");
            FillDecks(curDeck?.Id);
            var deckBoxes = UiParts.HBox([deck, UiParts.Btn(UiParts.T.Label("deck_manage"), "Small", ManageDecks)], UiParts.HalfGap, star: 0);
            Row(next, UiParts.T.Label("group_deck"), deckBoxes);
            deckHint = UiParts.Text("", "Muted", true);
            Row(next + 1, "", deckHint);
            deck.SelectionChanged += (_, _) => ShowDeckHint();
            ShowDeckHint();
            // The deck block uses two rows, the combo and its hint, so every later row shifts down
            // by two.
            next += 2;
        }

        var line = new Border { Height = 1 };
        line.SetResourceReference(Border.BackgroundProperty, "C.row_line");
        Row(next, "", line, span: true);
        next++;

        var chipsBox = new Border
        {
            CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 10, 4, 4), Child = chips,
        };
        chipsBox.SetResourceReference(Border.BackgroundProperty, "C.field");
        chipsBox.SetResourceReference(Border.BorderBrushProperty, "C.button_border");
        Row(next, UiParts.T.Label("group_counts"), chipsBox);
        ((TextBlock)g.Children.OfType<TextBlock>().Last()).VerticalAlignment = VerticalAlignment.Center;

        //—— 구간 고르기 / 직접 입력
        this.tabPick = Tab(UiParts.T.Label("group_tab_pick"), () => ShowTab(0));
        this.tabType = Tab(UiParts.T.Label("group_tab_type"), () => ShowTab(1));
        tabType.Margin = new Thickness(6, 0, 0, 0);
        var tabRow = new StackPanel { Orientation = Orientation.Horizontal };
        tabRow.Children.Add(tabPick);
        tabRow.Children.Add(tabType);
        // The tab row sits one row below the counts chips. body.Add(g) then places the whole form
        // above the tab pages.
        Row(next + 1, "", tabRow);
        body.Add(g);

        // ─── 구간 고르기 본문 ───
        this.search = UiParts.Field("", "Field");
        search.SetResourceReference(Control.BackgroundProperty, "C.card");
        search.Height = 30;
        search.TextChanged += (_, _) => ShowTiers();

        this.unusedBtn = UiParts.Btn(UiParts.T.Label("group_unused"), "Small", ToggleUnused);
        var searchBar = new Grid();
        searchBar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        searchBar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        searchBar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var searchBox = RuleDialog.WithPlaceholder(search, UiParts.T.Label("group_search"));
        var reloadBtn = UiParts.Btn(UiParts.T.Label("group_reload"), "Small", DoReload);
        unusedBtn.Margin = new Thickness(8, 0, 0, 0);
        reloadBtn.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(unusedBtn, 1);
        Grid.SetColumn(reloadBtn, 2);
        searchBar.Children.Add(searchBox);
        searchBar.Children.Add(unusedBtn);
        searchBar.Children.Add(reloadBtn);

        var head = Section(searchBar, "C.field", new Thickness(10, 8, 10, 8), new Thickness(0, 0, 0, 1));
        head.CornerRadius = new CornerRadius(13, 13, 0, 0);

        var headRow = Section(Cells([
            Cell(new TextBlock(), 26), Cell(Head(UiParts.T.Label("group_head_image")), 34),
            Cell(Head(UiParts.T.Label("group_head_count")), 104),
            Head(UiParts.T.Label("group_head_sound")), Cell(Head(UiParts.T.Label("group_head_where")), 132)]),
            "C.row_bg", new Thickness(12, 6, 12, 6), new Thickness(0));

        var scroll = new ScrollViewer { Content = list, Height = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.SetResourceReference(Control.BackgroundProperty, "C.card");

        this.footText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        footText.SetResourceReference(TextBlock.FontSizeProperty, "S.Footer");
        footText.SetResourceReference(TextBlock.ForegroundProperty, "C.button_text");
        this.putBtn = UiParts.Btn(UiParts.T.Label("group_pick_put"), "SmallPrimary", PutPicked);
        var foot = Section(UiParts.HBox([footText, putBtn], 8, star: 0), "C.field", new Thickness(12, 8, 12, 8), new Thickness(0, 1, 0, 0));
        foot.CornerRadius = new CornerRadius(0, 0, 13, 13);

        var box = new StackPanel();
        box.Children.Add(head);
        box.Children.Add(headRow);
        box.Children.Add(scroll);
        box.Children.Add(foot);
        var boxBorder = new Border { CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1), Child = box };
        boxBorder.SetResourceReference(Border.BackgroundProperty, "C.card");
        boxBorder.SetResourceReference(Border.BorderBrushProperty, "C.button_border");

        var pickP = new StackPanel();
        pickP.Add(boxBorder);
        pickP.Add(UiParts.Text(UiParts.T.Label("group_pick_hint"), "Muted", true), UiParts.HalfGap);
        pickPage = pickP;

        // ─── 직접 입력 본문 ───
        this.typed = UiParts.Field("", "Field");
        // Enter in the typed box works like the add button.
        typed.KeyDown += (_, e) => { if (e.Key == Key.Enter) AddTyped(); };
        var typeP = new StackPanel();
        var typeRow = UiParts.HBox([RuleDialog.WithPlaceholder(typed, UiParts.T.Label("group_type_ph")),
                                    UiParts.Btn(UiParts.T.Label("group_type_add"), "Primary", AddTyped)],
                                   UiParts.HalfGap, star: 0);
        typeP.Add(typeRow);
        typeP.Add(UiParts.Text(UiParts.T.Label("group_type_hint"), "Muted", true), UiParts.HalfGap);
        typePage = typeP;

        // Both pages share one grid cell. ShowTab hides a page with Hidden, which still takes
        // layout space, so the area keeps the size of the larger page when tabs switch.
        var pages = new Grid();
        pages.Children.Add(pickPage);
        pages.Children.Add(typePage);
        body.Add(pages, 12);

        err = body.Add(UiParts.Text("", "Error", true));

        // A delete button appears only when editing existing rules; a new group has nothing to
        // delete.
        Button? trash = idx.Count > 0 ? UiParts.Btn(UiParts.T.Label("group_delete"), "Small", Delete) : null;
        if (trash != null)
        {
            trash.SetResourceReference(Control.ForegroundProperty, "C.error");
            trash.SetResourceReference(Control.BorderBrushProperty, "C.danger_line");
        }
        var foot2 = w.Footer();
        foot2.Add(UiParts.HBox([trash,
            UiParts.Btn(UiParts.T.Label("dlg_cancel"), "Small", () => w.DialogResult = false),
            UiParts.Btn(UiParts.T.Label("dlg_save"), "SmallPrimary", Save)], 8, 1), UiParts.Gap);

        ShowCounts();
        ShowTiers();
        // Here tiers is the constructor parameter, not the field. The pick tab opens first only
        // when a non-empty tier table was passed in; otherwise the typed tab opens.
        ShowTab(tiers != null && tiers.Count > 0 ? 0 : 1);

        // 폼 한 줄: 이름은 왼쪽 열, 값은 오른쪽 열(span이면 두 열 모두).
        void Row(int i, string label, FrameworkElement el, bool span = false)
        {
            // Adds row definitions until index i exists, so rows can be placed in any order. The
            // element goes in column 1 with a 12 px left margin, or spans both columns with none.
            // Every row after the first gets a 12 px top gap, and a non-empty label goes in column
            // 0.
            while (g.RowDefinitions.Count <= i)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            el.Margin = new Thickness(span ? 0 : 12, i == 0 ? 0 : 12, 0, 0);
            Grid.SetRow(el, i);
            if (span) Grid.SetColumnSpan(el, 2); else Grid.SetColumn(el, 1);
            g.Children.Add(el);
            if (label == "") return;
            var l = UiParts.Text(label, "Bold");
            l.SetResourceReference(TextBlock.ForegroundProperty, "C.button_text");
            l.Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0);
            Grid.SetRow(l, i);
            g.Children.Add(l);
        }
    }

    // ───────────────── 두 탭 ─────────────────

    private static Border Tab(string text, Action onClick)
    {
        var b = new Border
        {
            Child = new TextBlock { Text = text, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center },
            Height = 30, CornerRadius = new CornerRadius(15), BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        ((TextBlock)b.Child).SetResourceReference(TextBlock.FontSizeProperty, "S.Chip");
        // Every tab starts unselected; ShowTab then marks one.
        SetTab(b, false);
        return b.Clicky(onClick);
    }

    private static void SetTab(Border b, bool on)
    {
        b.SetResourceReference(Border.BackgroundProperty, on ? "C.accent_soft" : "C.button");
        b.SetResourceReference(Border.BorderBrushProperty, on ? "C.row_hit_line" : "C.button_border");
        ((TextBlock)b.Child).SetResourceReference(TextBlock.ForegroundProperty, on ? "C.chip_scene_text" : "C.button_text");
    }

    private static Border Section(UIElement child, string bg, Thickness pad, Thickness line)
    {
        var b = new Border { Child = child, Padding = pad, BorderThickness = line };
        b.SetResourceReference(Border.BackgroundProperty, bg);
        b.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
        return b;
    }

    private static TextBlock Head(string text)
    {
        var t = new TextBlock { Text = text, FontWeight = FontWeights.Bold };
        t.SetResourceReference(TextBlock.FontSizeProperty, "S.Footer");
        t.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
        return t;
    }

    /// <summary>
    /// A TextBlock takes the width directly, so long text trims. Other elements are wrapped in a
    /// fixed-width Grid and keep their own size, such as the 18 px mark box left-aligned in a 26 px
    /// column.
    /// </summary>
    private static FrameworkElement Cell(FrameworkElement el, double width)
    {
        if (el is TextBlock) { el.Width = width; return el; }
        var grid = new Grid { Width = width };
        grid.Children.Add(el);
        return grid;
    }

    /// <summary>
    /// The header row and every table row are built through Cells with the same widths, so their
    /// columns line up.
    /// </summary>
    private static Grid Cells(FrameworkElement[] items) => UiParts.HBox(items, 10, star: 3);

    private void ShowTab(int i)
    {
        pickPage.Visibility = i == 0 ? Visibility.Visible : Visibility.Hidden;
        typePage.Visibility = i == 1 ? Visibility.Visible : Visibility.Hidden;
        SetTab(tabPick, i == 0);
        SetTab(tabType, i == 1);
    }

    // ───────────────── 이 그룹이 치는 칸 ─────────────────

    private void ShowCounts()
    {
        // Rebuilt from scratch on every change. Each pill's remove action captures its own key, so
        // clicking it calls Remove for that count alone.
        chips.Children.Clear();
        if (counts.Count == 0)
        {
            var empty = UiParts.Text(UiParts.T.Label("group_counts_empty"), "Muted");
            empty.Margin = new Thickness(0, 0, 0, 6);
            chips.Children.Add(empty);
            return;
        }
        var wrap = new WrapPanel();
        foreach (var key in counts)
        {
            var pill = UiParts.CountPill(ConfigStore.CountText(key.Item1, key.Item2), false, null, () => Remove(key));
            pill.Margin = new Thickness(0, 0, 6, 6);
            wrap.Children.Add(pill);
        }
        chips.Children.Add(wrap);
    }

    /// <summary>이 숫자를 치는 다른 칸이 있으면 그 칸 이름.</summary>
    private string? Owner((long, long?) key)
    {
        // Rules listed in idx are skipped, so this group never counts as the owner of its own
        // counts. The returned name is read from the first rule of the owning group.
        foreach (var gi in groups)
            foreach (var gidx in gi)
                if (!idx.Contains(gidx) && ConfigStore.CountKey(rules[gidx]!) == key)
                    return ConfigStore.GroupName(rules[gi[0]]!);
        return null;
    }

    // ───────────────── 구간 고르기 ─────────────────

    /// <summary>받아 온 구간표의 칸 숫자들. 구간표가 없으면 빈 목록.</summary>
    private List<(long, long?)> TierKeys() =>
        tiers is List<Tier> l ? l.Select(t => ((long)t.Min, (long?)t.Max)).ToList() : [];

    /// <summary>지금 받아 온 장면에서 이 칸들을 찾아 체크. 못 찾은 숫자는 체크하지 않고 위 줄에만 남는다.</summary>
    private void ResetPicked()
    {
        picked.Clear();
        // Tiers are cast to the same (long, long?) shape as counts so the two compare directly.
        // picked becomes counts ∩ tier keys. A hand-typed count that no tier has stays in counts
        // but unchecked, and any checks not yet put are dropped.
        foreach (var k in TierKeys()) if (counts.Contains(k)) picked.Add(k);
    }

    private static TextBlock Small(string text, string color, bool bold = true)
    {
        var t = new TextBlock { Text = text, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        t.SetResourceReference(TextBlock.FontSizeProperty, "S.Footer");
        t.SetResourceReference(TextBlock.ForegroundProperty, "C." + color);
        return t;
    }

    /// <summary>소리 칸은 미리듣기 버튼과 파일 이름, 음성 칸은 TTS 표시, 나머지는 종류만 적는다.</summary>
    private FrameworkElement SoundCell(Tier t, (int, int) key, bool dim)
    {
        // 룰렛 방식이거나 꺼진 칸이면 뒤에 붙인다.
        var how = (t.Method == "roulette" ? " · 룰렛" : "") + (t.Open ? "" : " · 꺼짐");
        if (t.Type == "sound")
        {
            // The icon shows … while the preview is being fetched, ■ while it plays and ▶
            // otherwise. It is read from loading and playing, so it changes only when ShowTiers
            // redraws.
            var press = loading == key ? "…" : playing == key ? "■" : "▶";
            // The button is clickable only when a cached path exists or the host can be asked for
            // one.
            var can = preview != null || previews.ContainsKey(key);
            var icon = new TextBlock { Text = press, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            icon.SetResourceReference(TextBlock.ForegroundProperty, can ? "C.accent" : "C.disabled_text");
            var btn = new Border { Child = icon, Width = 24, Height = 24, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1),
                                   VerticalAlignment = VerticalAlignment.Center, ToolTip = UiParts.T.Label("group_play_tip") };
            btn.SetResourceReference(Border.BackgroundProperty, "C.card");
            btn.SetResourceReference(Border.BorderBrushProperty, "C.button_border");
            if (can)
            {
                btn.MouseEnter += (_, _) => btn.SetResourceReference(Border.BackgroundProperty, "C.button_hover");
                btn.MouseLeave += (_, _) => btn.SetResourceReference(Border.BackgroundProperty, "C.card");
                btn.Clicky(() => Play(key));
            }
            // A sound tier with no file is shown as the default alert sound, followed by the
            // roulette and off markers.
            var name = new TextBlock { Text = (t.File != "" ? t.File : "알림음") + how, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            if (dim) name.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
            return UiParts.HBox(new FrameworkElement[] { btn, name }, 6, star: 1);
        }
        if (t.Type == "voice")
        {
            var tag = Small(UiParts.T.Label("group_tts"), "chip_text");
            var pill = new Border
            {
                Child = tag, CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            pill.SetResourceReference(Border.BackgroundProperty, "C.chip");
            var name = new TextBlock { Text = UiParts.T.Label("group_no_sound") + how, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            name.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
            return UiParts.HBox(new FrameworkElement[] { pill, name }, 6, star: 1);
        }
        var t0 = new TextBlock { Text = Dialogs.TierKindText(t), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        t0.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");
        return t0;
    }

    /// <summary>
    /// 받아 온 칸 목록을 표로 그린다. 검색과 ‘비는 칸만’ 필터를 여기서 건다.
    /// </summary>
    private void ShowTiers()
    {
        list.Children.Clear();
        // tiers holds a string while a reload is running and null when no table was given. That is
        // how the message chooses between loading and no tiers.
        if (tiers is not List<Tier> all)
        {
            var msg = UiParts.Text(UiParts.T.Label(tiers is string ? "group_loading" : "group_no_tiers"), "Muted", true);
            msg.Margin = new Thickness(12);
            list.Children.Add(msg);
            ShowFoot();
            return;
        }
        // The table is always rebuilt in tier order. Only the search text and the unused filter
        // decide which rows are skipped.
        var q = search.Text.Trim();

        for (int i = 0; i < all.Count; i++)
        {
            var t = all[i];
            var key = ((long)t.Min, (long?)t.Max);
            var text = ConfigStore.CountText(t.Min, t.Max);
            var kind = Dialogs.TierKindText(t);
            // string.Contains is an ordinal substring match, tried on both the count text and the
            // tier kind text, so typing a kind name also filters.
            if (q != "" && !text.Contains(q) && !kind.Contains(q)) continue;

            bool inUse = counts.Contains(key);
            // A count already in this group is shown as "here", so the owner lookup runs only for
            // counts outside it.
            string? owner = inUse ? null : Owner(key);
            if (onlyUnused && (inUse || owner != null)) continue;

            bool check = picked.Contains(key);
            // A row owned by another group and not checked is dimmed. Once checked, it looks like
            // any other pick.
            bool midOwner = owner != null && !check;

            var mark = new TextBlock
            {
                Text = check ? "✓" : "", FontSize = 12, FontWeight = FontWeights.ExtraBold,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "C.accent_text");
            var markBox = new Border
            {
                Child = mark, Width = 18, Height = 18, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left,
            };
            markBox.SetResourceReference(Border.BackgroundProperty, check ? "C.accent" : owner != null ? "C.pill_off" : "C.card");
            markBox.SetResourceReference(Border.BorderBrushProperty, check ? "C.accent" : owner != null ? "C.disabled" : "C.button_border");

            var number = new TextBlock { Text = text, FontWeight = FontWeights.ExtraBold, VerticalAlignment = VerticalAlignment.Center };
            if (midOwner) number.SetResourceReference(TextBlock.ForegroundProperty, "C.muted");

            var where = Small(
                inUse ? UiParts.T.Label("group_here")
                : owner != null ? UiParts.T.Label("group_other").Replace("{name}", owner)
                : "—",
                inUse ? "chip_scene_text" : owner != null ? "log_warn" : "muted");

            var row = Section(Cells([
                Cell(markBox, 26), Cell(TierImage(t, i), 34),
                Cell(number, 104),
                SoundCell(t, ((int)key.Item1, (int)(key.Item2 ?? key.Item1)), midOwner),
                Cell(where, 132)]), check ? "C.row_hit" : "C.card",
                new Thickness(12, 7, 12, 7), new Thickness(0, 1, 0, 0));
            // Clicking anywhere on the row toggles its check.
            list.Children.Add(row.Clicky(() => Toggle(key)));
        }
        ShowFoot();
    }

    /// <summary>
    /// Fallback square colors, chosen by row position and cycling. Row 9 gets index 9 % 7 = 2.
    /// </summary>
    private static readonly string[] TierColors = ["#FF9EC2", "#F2558F", "#FF7AA8", "#C77DFF", "#9B8CFF", "#B9A8B3", "#FFB547"];

    private void ShowFoot()
    {
        // n is the number of tiers in the table and k the number checked, so both are 0 while
        // loading.
        int n = tiers is List<Tier> l ? l.Count : 0;
        footText.Text = UiParts.T.Label("group_pick_foot").Replace("{n}", n.ToString()).Replace("{k}", picked.Count.ToString());
        // Put is enabled only when there is a table to put from.
        putBtn.IsEnabled = n > 0;
        // Active styling is set by resource reference. The else branch clears those local values
        // so the button goes back to its style's look.
        if (onlyUnused)
        {
            unusedBtn.SetResourceReference(Control.BackgroundProperty, "C.accent_soft");
            unusedBtn.SetResourceReference(Control.ForegroundProperty, "C.chip_scene_text");
            unusedBtn.SetResourceReference(Control.BorderBrushProperty, "C.row_hit_line");
        }
        else { foreach (var pr in new DependencyProperty[] { Control.BackgroundProperty, Control.ForegroundProperty, Control.BorderBrushProperty }) unusedBtn.ClearValue(pr); }
    }

    /// <summary>장면이 준 이미지를 받아 하트 네모를 덮는다. 없으면 순서로 색을 넣는다. 같은 주소는 다시 받지 않는다.</summary>
    private static Border TierImage(Tier t, int n)
    {
        var face = new TextBlock
        {
            Text = "♥", FontSize = 15, FontWeight = FontWeights.ExtraBold, Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var b = new Border
        {
            Child = face, Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
            HorizontalAlignment = HorizontalAlignment.Left, Background = (Brush)new BrushConverter().ConvertFromString(TierColors[n % TierColors.Length])!,
        };
        // A tier without an image URL keeps the colored heart.
        string url = t.Image;
        if (url == "") return b;
        // The cache is static, so it is shared by every dialog. A stored null marks a failed URL,
        // which keeps the heart and is never fetched again.
        if (images.TryGetValue(url, out var hit))
        {
            if (hit != null) PutImage(b, hit);   // 받기에 실패했던 주소면 하트 그대로
            return b;
        }
        // 이미 받으러 간 주소면 이 네모도 더해 두고, 받아 온 값으로 함께 칠한다.
        if (loadingImages.TryGetValue(url, out var waiting)) { waiting.Add(new(b)); return b; }
        // The first request for a URL starts the list of waiting squares. Weak references let
        // squares thrown away by a redraw be collected before the download ends.
        loadingImages[url] = [new(b)];
        var disp = Application.Current.Dispatcher;
        // The download runs on the thread pool. The listed network and I/O errors leave data null,
        // which is then stored as a failure.
        _ = Task.Run(() =>
        {
            byte[]? data = null;
            try { data = SigWall.Fetch(url); } catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException) { }
            // Decoding and cache updates run on the UI dispatcher. In this code both dictionaries
            // are only touched on that thread, so they need no locking.
            disp.BeginInvoke(() =>
            {
                ImageSource? img = null;
                if (data is { Length: > 0 })
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the bitmap does not
                        // depend on the MemoryStream afterward.
                        bi.CacheOption = BitmapCacheOption.OnLoad;   // 스트림이 닫혀도 읽게
                        bi.StreamSource = new MemoryStream(data);
                        bi.EndInit();
                        // Frozen, so the one cached bitmap can back every square that shows this
                        // URL.
                        bi.Freeze();
                        img = bi;
                    }
                    catch (Exception e) when (e is NotSupportedException or IOException or ArgumentException or InvalidOperationException) { }
                }
                images[url] = img;   // 실패도 기억해 다시 받지 않는다
                // Takes every square waiting on this URL. Squares already collected fail
                // TryGetTarget and are skipped, and nothing is painted on failure.
                if (!loadingImages.Remove(url, out var targets)) targets = [];
                foreach (var w in targets) if (img != null && w.TryGetTarget(out var el)) PutImage(el, img);
            });
        });
        return b;
    }

    private static void PutImage(Border b, ImageSource img)
    {
        // Removes the heart glyph so only the image shows.
        b.Child = null;
        b.Background = new ImageBrush(img) { Stretch = Stretch.UniformToFill };
    }

    /// <summary>다른 그룹이 쓰는 숫자는 묻고 나서만 붙인다.</summary>
    private bool AskMove(List<(long, long?)> keys)
    {
        // Only counts new to this group and owned by another group need a question. All of them
        // are listed, but only the first owner is named. With none, it returns true without
        // asking.
        var owned = keys.Where(k => !counts.Contains(k)).Select(k => (k, Owner: Owner(k))).Where(x => x.Owner != null).ToList();
        if (owned.Count == 0) return true;
        var msg = UiParts.T.Label("group_move_ask")
                .Replace("{counts}", string.Join(", ", owned.Select(x => ConfigStore.CountText(x.k.Item1, x.k.Item2))))
                .Replace("{name}", owned[0].Owner);
        // Declining returns false, and every caller then leaves counts and picked as they were.
        return Dialogs.Message(w, UiParts.T.Label("group_move_title"), msg, true);
    }

    private void Toggle((long, long?) key)
    {
        // Unchecking never asks. Checking a count owned elsewhere asks first, and a declined
        // question leaves the row unchecked. counts does not change until PutPicked.
        if (!picked.Remove(key) && AskMove([key])) picked.Add(key);
        ShowTiers();
    }

    private void ToggleUnused()
    {
        onlyUnused = !onlyUnused;
        ShowTiers();
    }

    /// <summary>보이는 칸이 아니라 장면이 가진 구간 전부를 걸러 낸다 — 검색으로 가려진 칸이 고른 것까지 잘리면 안 된다.</summary>
    private void PutPicked()
    {
        var have = TierKeys().ToHashSet();
        // Tier counts that are unchecked are removed, and counts the table lacks are kept. Newly
        // picked tiers are appended in table order. With counts [10, 50], tiers 10, 20, 30 and
        // picked {20}: 10 goes, 50 stays and 20 is added, giving [50, 20].
        counts = counts.Where(c => !have.Contains(c) || picked.Contains(c)).ToList();
        foreach (var k in TierKeys()) if (picked.Contains(k) && !counts.Contains(k)) counts.Add(k);
        err.Text = "";
        ShowCounts();
        ShowTiers();
    }

    private void AddTyped()
    {
        // A single bad token rejects the whole input. The text is left in the box for correction.
        var (nums, bad) = ConfigStore.ParseCounts(typed.Text);
        if (bad.Count > 0) { err.Text = UiParts.T.Label("group_bad").Replace("{bad}", string.Join(", ", bad)); return; }
        var add = nums.Where(n => !counts.Contains(n)).ToList();
        // Declining the move question also keeps the text and adds nothing.
        if (add.Count > 0 && !AskMove(add)) return;
        // Checking Contains again drops repeats within the same input, so "10, 10" adds 10 once.
        foreach (var n in add) if (!counts.Contains(n)) counts.Add(n);
        // 이번에 넣은 칸은 장면에 있으면 체크도 걸어 둔다.
        var keys = TierKeys().ToHashSet();
        // Typed counts that the table has are also checked; otherwise the next PutPicked, which
        // Save runs, would remove them again.
        foreach (var n in add) if (keys.Contains(n)) picked.Add(n);
        typed.Text = "";
        err.Text = "";
        ShowCounts();
        ShowTiers();
    }

    private void Remove((long, long?) c)
    {
        counts.Remove(c);
        picked.Remove(c);
        ShowCounts();
        ShowTiers();
    }

    // ───────────────── 다시 불러오기 ─────────────────

    private void DoReload()
    {
        if (reload == null) return;
        // The string marks the table as loading, so ShowTiers shows the loading text until
        // SetTiers supplies a new table.
        tiers = "loading";
        ShowTiers();
        reload();
    }

    public void SetTiers(List<Tier> t)
    {
        tiers = t;
        // Because checks are rebuilt from counts, any checks made but not yet put are lost when a
        // new table arrives.
        ResetPicked();   // 받은 구간표에 맞춰 체크를 다시 건다
        ShowTiers();
    }

    /// <summary>미리듣기: 듣는 중이면 멈추고, 아니면 재생한다. 파일이 없을 때만 받아 오게 한다.</summary>
    private void Play((int, int) key)
    {
        // A second click on the row that is playing stops it.
        if (playing == key) { Stop(); ShowTiers(); return; }
        Stop();
        // A cached path is used only if the file is still on disk. Otherwise the host is asked,
        // and the row shows … until OnPreview answers.
        if (previews.TryGetValue(key, out var path) && System.IO.File.Exists(path)) Start(key, path);
        else if (preview != null) { loading = key; err.Text = ""; preview(key); }
        ShowTiers();
    }

    /// <summary>미리듣기 파일이 준비되면 불린다. 그새 다른 칸을 눌렀으면 버린다.</summary>
    public void OnPreview((int, int) key, string? path)
    {
        // Stop and clicks on other rows clear or replace loading. A late answer for a row that is
        // no longer waited on is therefore dropped.
        if (loading != key) return;
        loading = null;
        if (path != null) Start(key, path);
        else err.Text = UiParts.T.Label("group_play_fail");
        ShowTiers();
    }

    private void Start((int, int) key, string path)
    {
        // The player and its two handlers are created once. When a sound ends or fails, playing is
        // cleared and the table redrawn, so the icon goes back to ▶.
        if (player == null)
        {
            player = new MediaPlayer();
            player.MediaEnded += (_, _) => { if (playing != null) { playing = null; ShowTiers(); } };
            player.MediaFailed += (_, _) => { if (playing != null) { playing = null; ShowTiers(); } };
        }
        playing = key;
        // Open replaces whatever the shared player had loaded before.
        player.Open(new(path));
        player.Play();
    }

    private void Stop()
    {
        loading = null;
        // Stop also abandons a pending preview request, so closing the dialog or switching rows
        // ignores its late answer.
        if (player != null && playing != null) { playing = null; player.Stop(); }
    }

    private void Save()
    {
        // Runs PutPicked first, so checks not yet put are saved. The same call drops tier counts
        // that are unchecked.
        PutPicked();
        if (counts.Count == 0) { err.Text = UiParts.T.Label("group_empty"); return; }
        var sc = (scene.SelectedItem as string ?? "").Trim();
        // Placeholder entries map to null. The camera and deck combos use index - 1 into yyItems
        // and decks, and counts is copied into a new list.
        var data = new Result("save",
            sc is "" or "(장면 그대로)" ? null : sc,
            yycam.SelectedIndex > 0 ? new JsonObject { ["tag"] = yyItems[yycam.SelectedIndex - 1].Ref.Tag, ["name"] = yyItems[yycam.SelectedIndex - 1].Ref.Name } : null,
            [.. counts], name.Text.Trim(),
            deck?.SelectedIndex is > 0 and var di ? StreamDeck.DeckJson(StreamDeck.DeckOf(decks[di - 1].Btn)) : null);
        // With the deck feature off, the original deck object is cloned, because a JsonNode can
        // have only one parent and the original still belongs to rules.
        if (deck == null) data = data with { Deck = keepDeck?.DeepClone() as JsonObject };
        result = data;
        w.DialogResult = true;
    }

    // ───────────────── 덱 ─────────────────

    private void FillDecks(string? pickId, DeckButton? pick = null)
    {
        if (deck == null) return;
        decks.Clear();
        // Reloads the library each time, so buttons added or removed in the manage dialog show up.
        var (items, read) = Dialogs.DeckItems(curDeck);
        decks.AddRange(items);
        // 고른 버튼이 목록에 없으면 저장된 이름으로 따로 더한다.
        if (pick != null && !decks.Any(x => x.Btn.Id == pick.Id))
            decks.Add((UiParts.T.Label("group_deck_saved").Replace("{name}", pick.Name), pick));
        // Must be set before the combo changes selection, because SelectionChanged runs
        // ShowDeckHint, which reads it.
        deckRead = read;
        deck.ItemsSource = new[] { "(안 씀)" }.Concat(decks.Select(x => x.Text)).ToList();
        // Restores the previous choice by Id, or falls back to index 0, "(안 씀)", when that Id is
        // gone.
        deck.SelectedIndex = (pickId == null ? -1 : decks.FindIndex(x => x.Btn.Id == pickId)) + 1;
    }

    /// <summary>관리 창을 닫은 뒤에도 고르던 버튼을 다시 고른다.</summary>
    private void ManageDecks()
    {
        if (deck == null) return;
        int i = deck.SelectedIndex;
        // Remembered before the manage dialog opens, because FillDecks rebuilds decks and the old
        // indexes stop matching.
        var before = i > 0 ? decks[i - 1].Btn : null;
        // The list is refilled only when the manage dialog reports true; otherwise the combo is
        // left untouched.
        if (new DeckDialog(w, scenes).Run()) { FillDecks(before?.Id, before); ShowDeckHint(); }
    }

    private void ShowDeckHint()
    {
        // Only reached when deck exists: from its SelectionChanged, from the constructor's deck
        // block and from ManageDecks after its null check.
        int i = deck!.SelectedIndex;
        var d = i > 0 ? decks[i - 1].Btn : null;
        // Checked in order: an unreadable library first, then no buttons, then a chosen button
        // with skipped names (each listed once), then the plain hint.
        deckHint.Text = !deckRead ? UiParts.T.Label("deck_lib_broken")
                      : decks.Count == 0 ? UiParts.T.Label("group_deck_none")
                      : d is { Skipped.Count: > 0 }
                        ? UiParts.T.Label("group_deck_skip").Replace("{names}", string.Join(", ", d.Skipped.Distinct()))
                        : UiParts.T.Label("group_deck_hint");
    }

    private void Delete()
    {
        // The confirmation states how many rules the group has. Declining leaves the dialog open
        // and unchanged.
        if (!Dialogs.Message(w, UiParts.T.Label("group_delete"),
                UiParts.T.Label("group_delete_ask").Replace("{n}", idx.Count.ToString()), true,
                UiParts.T.Label("dlg_delete"), UiParts.T.Label("dlg_cancel"))) return;
        result = new Result("delete");
        w.DialogResult = true;
    }

    /// <summary>
    /// Set by Save or Delete just before DialogResult closes the window. Run returns it only when
    /// ShowDialog reports true.
    /// </summary>
    private Result? result;

    /// <summary>창을 연다(막힘). 저장하면 적용할 값 — 지우면 Action=delete, 닫으면 null.</summary>
    public Result? Run() => w.ShowDialog() == true ? result : null;


    /// <summary>받아 온 이미지. 실패(null)도 기억해 보이는 곳마다 다시 받지 않는다.</summary>
    private static readonly Dictionary<string, ImageSource?> images = [];

    /// <summary>지금 받아 오는 주소마다, 받으면 칠할 네모들.</summary>
    private static readonly Dictionary<string, List<System.WeakReference<Border>>> loadingImages = [];
}
