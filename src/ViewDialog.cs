/*
 * Builds a modal dialog that edits the "alert_view" section of a JSON config, which holds an
 * on/off switch and a list of scene names to hide. Every read goes through View(), which creates
 * and normalizes that section on the current config object. Each change writes the section back,
 * calls the save callback, then calls ShowRows() to rebuild the list, refill the scene picker and
 * enable or disable the rules box.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>“智能隐藏”对话框：登记的场景里，弹窗上的提醒按钮不出现。</summary>
public sealed class ViewDialog
{
    private readonly Window w;
    /// <summary>
    /// Called on every access instead of being cached, so edits land on whatever config object it
    /// currently returns.
    /// </summary>
    private readonly Func<JsonObject> getCfg;   // 每次取最新的配置对象
    private readonly Action save;               // 保存改动
    private readonly StackPanel rows = new(), box = new();
    private readonly CheckBox on;
    private readonly Button addBtn;
    private readonly ComboBox scene = new();

    public ViewDialog(Window owner, Func<JsonObject> getCfg, Action save)
    {
        this.getCfg = getCfg;
        this.save = save;
        (w, var c) = Dialogs.NewDialog(owner, T.Label("view_title"), 560, true);

        c.Add(UiParts.HBox(new FrameworkElement[] { Dialogs.GuideButton(w, "view") }, null, 0));
        // Reading "on" with ! and GetValue<bool> works because View() has just rewritten it as a
        // bool.
        on = new CheckBox { IsChecked = View()["on"]!.GetValue<bool>(), Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        on.Click += (_, _) => SetOn();
        var onText = new StackPanel();
        onText.Children.Add(UiParts.Text(T.Label("view_enable"), "Bold"));
        var onHint = UiParts.Text(T.Label("view_enable_hint"), "Muted", true);
        onHint.Margin = new Thickness(0, 2, 0, 0);
        onText.Children.Add(onHint);
        c.Add(SigWallDialog.RowBorder(UiParts.HBox(new FrameworkElement[] { on, onText }, UiParts.Gap, null, 1)));
        addBtn = UiParts.Btn(T.Label("view_add"), "SmallPrimary", AddScene);
        box.Add(UiParts.CardTitle(T.Label("view_hide"), "rules"));
        box.Add(UiParts.Text(T.Label("view_hide_hint"), "Muted", true), UiParts.HalfGap);
        box.Add(UiParts.HBox(new FrameworkElement[] { scene, addBtn }, UiParts.HalfGap, null, 0), UiParts.HalfGap);
        box.Add(rows, UiParts.HalfGap);
        c.Add(box, UiParts.Gap);
        c.Add(UiParts.Text(T.Label("view_note"), "Muted", true), UiParts.Gap);

        Dialogs.Footer(w).Add(UiParts.HBox(new FrameworkElement[] { UiParts.Btn(T.Label("dlg_close"), "Primary", () => w.DialogResult = true) }, null, 0), UiParts.Gap);
        // Runs last because it sets state on scene, addBtn and box, which must already exist.
        ShowRows();
    }

    /// <summary>智能隐藏的配置：开关 + 隐藏的场景列表。</summary>
    private JsonObject View()
    {
        var cfg = getCfg();
        // A missing or non-object section is replaced by an empty object that is attached to the
        // config.
        if (cfg["alert_view"] is not JsonObject v) cfg["alert_view"] = v = new JsonObject();
        // Anything but a bool true becomes false, so the string "true" is stored as false.
        v["on"] = v["on"] is JsonValue jv && jv.TryGetValue<bool>(out var b) && b;
        // Rewrites "hide" as a fresh array that keeps only non-empty strings.
        v["hide"] = new JsonArray(Hide(v).Select(x => (JsonNode)x).ToArray());
        return v;
    }

    /// <summary>
    /// A non-array value gives an empty list, and numbers, nulls and empty strings are dropped, so
    /// ["a", 3, ""] gives ["a"].
    /// </summary>
    private static List<string> Hide(JsonObject v) => v["hide"] is JsonArray h
        ? h.Select(x => x is JsonValue j && j.TryGetValue<string>(out var s) ? s : null).Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList()
        : new List<string>();

    /// <summary>能选的场景：各配置规则的场景 + Bratetec 规则的场景（去重，跳过已登记）。</summary>
    private List<string> Scenes()
    {
        var cfg = getCfg();
        var hide = Hide(View());
        // If "profiles" is not an array, no profile scenes are used, and a profile without a rules
        // array counts as having none.
        var all = (cfg["profiles"] is JsonArray ps ? ps.OfType<JsonObject>().SelectMany(p => (p["rules"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                  : Enumerable.Empty<JsonObject>()).Select(r => r["scene"] is JsonValue j && j.TryGetValue<string>(out var s) ? s : null)
                  .Concat(Bratetec.Rules(cfg).Select(r => r.Scene));
        var list = new List<string>();
        // Keeps first-seen order and skips empty, repeated and already hidden names. For example,
        // profile scenes A, B, A plus Bratetec scene B, with A hidden, give [B].
        foreach (var s in all) if (!string.IsNullOrEmpty(s) && !list.Contains(s!) && !hide.Contains(s!)) list.Add(s!);
        return list;
    }

    private void SetOn()
    {
        View()["on"] = on.IsChecked == true;
        save();
        ShowRows();
    }

    private void PutHide(List<string> hide)
    {
        View()["hide"] = new JsonArray(hide.Select(x => (JsonNode)x).ToArray());
        save();
        ShowRows();
    }

    private void AddScene()
    {
        // Checking against Scenes() again keeps out the placeholder entry and names already in the
        // list.
        if (scene.SelectedItem is string pick && Scenes().Contains(pick)) PutHide(Hide(View()).Append(pick).ToList());
    }

    /// <summary>
    /// Drops every entry equal to s, not just the first.
    /// </summary>
    private void Remove(string s) => PutHide(Hide(View()).Where(x => x != s).ToList());

    private void ShowRows()
    {
        rows.Children.Clear();
        var hide = Hide(View());
        if (hide.Count == 0)
        {
            UiParts.Add(rows, UiParts.Text(T.Label("view_empty"), "Muted", true));
        }
        for (int i = 0; i < hide.Count; i++)
        {
            var s = hide[i];
            var nm = UiParts.Text(s, "RuleName");
            nm.VerticalAlignment = VerticalAlignment.Center;
            var row = UiParts.HBox(new FrameworkElement[] { nm, UiParts.Btn(T.Label("view_remove"), "Small", () => Remove(s)) }, UiParts.Gap, null, 0);
            UiParts.Add(rows, SigWallDialog.RowBorder(row), i == 0 ? 0 : UiParts.HalfGap);
        }
        var sc = Scenes();
        // With nothing to pick, a single placeholder item is shown, and the next line disables the
        // picker and add button.
        scene.ItemsSource = sc.Count > 0 ? sc : new List<string> { T.Label("view_no_scene") };
        scene.SelectedIndex = 0;
        scene.IsEnabled = addBtn.IsEnabled = sc.Count > 0;
        // Turning the switch off only greys out the box, and the stored hide list stays unchanged.
        box.IsEnabled = View()["on"]!.GetValue<bool>();
    }

    public void Run() => w.ShowDialog();
}
