/*
 * Builds a modal dialog for developer settings: a switch and a version override saved as JSON at
 * DevPath, plus per-feature version overrides kept in the features block of shared/ui.json under
 * the repository root. The constructor reads the current values and adds one text field per
 * feature. Save checks every non-empty entry against Ver, writes the dev JSON, and rewrites
 * ui.json only when a feature value changed. If a callback is supplied, a test-broadcast button is
 * added and its result is shown in a message.
 */
namespace NORVIVO;

using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

using static AppInfo;
using static UiParts;

/// <summary>Developer options dialog.</summary>
public sealed class DevDialog
{
    private readonly Window w;
    private readonly Window owner;
    private readonly CheckBox bj;
    private readonly TextBox ver;
    private readonly Dictionary<string, TextBox> fields = new();
    /// <summary>
    /// Loaded once at construction; Save compares against these values to decide whether ui.json
    /// needs rewriting.
    /// </summary>
    private readonly Dictionary<string, string?> feats = LoadUiFeatures();
    private readonly TextBlock err;
    /// <summary>
    /// When non-null, the broadcast section is shown. A null result means "login needed", a
    /// positive count means sent, and zero or less means none.
    /// </summary>
    private readonly Func<int?>? sendTest;

    public DevDialog(Window owner, Func<int?>? sendTest = null)
    {
        this.owner = owner;
        this.sendTest = sendTest;
        var (dlg, sp) = Dialogs.NewDialog(owner, T.Label("dev_title"), 520, true);
        w = dlg;
        Add(sp, Text(T.Label("dev_intro"), "Muted", true));

        var dev = LoadDev();
        // Only a JSON true checks the switch; a missing key, false or the string "true" leaves it
        // unchecked.
        bj = new CheckBox { IsChecked = dev["bj_view"] as JsonValue is { } jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.True, Style = (Style)Application.Current.Resources["Switch"], VerticalAlignment = VerticalAlignment.Center };
        Add(sp, HBox([bj, Text(T.Label("dev_bj_view"), "Bold")], Gap, 2), Gap);
        Add(sp, Text(T.Label("dev_bj_view_hint"), "Muted", true), Gap);

        // A missing or non-string version gives an empty field.
        ver = Field((dev["version"] as JsonValue)?.TryGetValue(out string? v) == true ? v! : "");
        Add(sp, HBox([Text(T.Label("dev_version")), RuleDialog.WithPlaceholder(ver, T.Label("dev_version_hint").Replace("{v}", Version))], Gap, null, 1), Gap);

        Add(sp, CardTitle(T.Label("dev_features"), "rules"), Gap);
        Add(sp, Text(T.Label("dev_features_hint"), "Muted", true), Gap);
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        int row = 0;
        // One auto-height grid row per feature. Every row after the first gets a HalfGap top
        // margin.
        foreach (var (k, val) in feats)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Text(Name(k), null!); label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Thickness(0, row == 0 ? 0 : HalfGap, 0, 0);
            var tb = Field(val ?? "");
            var wrap = RuleDialog.WithPlaceholder(tb, T.Label("dev_closed"));
            wrap.Margin = new Thickness(Gap, row == 0 ? 0 : HalfGap, 0, 0);
            Grid.SetRow(label, row); Grid.SetRow(wrap, row); Grid.SetColumn(wrap, 1);
            grid.Children.Add(label); grid.Children.Add(wrap);
            // Keyed by feature name so Save can read each value back under the same key.
            fields[k] = tb;
            row++;
        }
        Add(sp, grid, Gap);
        err = Add(sp, Text("", "Error"));

        if (sendTest is not null)
        {
            Add(sp, CardTitle(T.Label("dev_bcast"), "rules"), Gap);
            Add(sp, Text(T.Label("dev_bcast_hint"), "Muted", true), Gap);
            Add(sp, HBox([UiParts.Btn(T.Label("dev_bcast_send"), "Small", SendBroadcast)], null, 1), Gap);
        }

        var foot = Dialogs.Footer(w);
        Add(foot, HBox([UiParts.Btn(T.Label("dlg_cancel"), null, () => w.DialogResult = false), UiParts.Btn(T.Label("dlg_save"), "Primary", Save)], null, 0), Gap);
    }

    public void Run() => w.ShowDialog();

    /// <summary>
    /// Falls back to the raw key when no "feature_" label exists.
    /// </summary>
    private static string Name(string k) => T.Labels.TryGetValue("feature_" + k, out var l) ? l : k;

    private void Save()
    {
        List<(string Name, string Val)> v = [(T.Label("dev_version"), ver.Text.Trim())];
        v.AddRange(fields.Select(kv => (Name(kv.Key), kv.Value.Text.Trim())));
        // Empty values pass, meaning no override. Any other value must match Ver, and every
        // failing name is listed while nothing is written.
        var bad = v.Where(x => x.Val != "" && !Ver.IsMatch(x.Val)).Select(x => x.Name).ToList();
        if (bad.Count > 0) { err.Text = T.Label("dev_bad_version").Replace("{name}", string.Join(", ", bad)); return; }
        var dev = new JsonObject { ["bj_view"] = bj.IsChecked == true };
        // An empty version omits the key, so the file then holds only bj_view.
        if (ver.Text.Trim() != "") dev["version"] = ver.Text.Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(DevPath)!);
        File.WriteAllText(DevPath, dev.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Blank fields become null, which FeaturesBlock writes as JSON null.
        var newFeats = fields.ToDictionary(kv => kv.Key, kv => { var t = kv.Value.Text.Trim(); return t == "" ? null : t; });
        // The fields hold the same keys as feats, so with no edits ui.json is left untouched.
        if (newFeats.Any(kv => feats.GetValueOrDefault(kv.Key) != kv.Value)) SaveFeatures(newFeats);
        // Setting DialogResult closes the modal window before the confirmation appears over the
        // owner.
        w.DialogResult = true;
        Dialogs.Message(owner, T.Label("dev_title"), T.Label("dev_saved"));
    }

    private void SendBroadcast()
    {
        int? n;
        try
        {
            // Any exception is reported with its message, and the dialog stays open.
            n = sendTest!();
        }
        catch (Exception e) { Dialogs.Message(w, T.Label("dev_bcast"), T.Label("dev_bcast_fail").Replace("{err}", e.Message)); return; }
        Dialogs.Message(w, T.Label("dev_bcast"), n is null ? T.Label("dev_bcast_login") : n > 0 ? T.Label("dev_bcast_done").Replace("{n}", n.ToString()) : T.Label("dev_bcast_none"));
    }

    /// <summary>Feature overrides as a JSON block; a null value is written as JSON null.</summary>
    private static string FeaturesBlock(Dictionary<string, string?> features) =>
        "\"features\": {\n" + string.Join(",\n", features.Select(kv => "    \"" + kv.Key + "\": " + (kv.Value is null ? "null" : System.Text.Json.JsonSerializer.Serialize(kv.Value)))) + "\n  }";

    private static void SaveFeatures(Dictionary<string, string?> features)
    {
        string path = Path.Combine(Util.RepoRoot, "shared", "ui.json");
        string src = File.ReadAllText(path);
        // Line endings are normalised to \n for matching, then the file's original style is
        // restored on write.
        string nl = src.Contains("\r\n") ? "\r\n" : "\n";
        // The pattern lazily matches from "features": { to the first newline followed by two
        // spaces and a brace, and only the first match is replaced. FeaturesBlock ends with the
        // same "\n  }", so later saves match again. Without a match, the text is written back
        // unchanged.
        string dst = new System.Text.RegularExpressions.Regex("\"features\": \\{.*?\\n  \\}", System.Text.RegularExpressions.RegexOptions.Singleline)
            .Replace(src.Replace("\r\n", "\n"), _ => FeaturesBlock(features), 1);
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(path, dst.Replace("\n", nl), new System.Text.UTF8Encoding(false));
    }
}
