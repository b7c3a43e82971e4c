/*
 * Builds and runs a modal dialog for creating, editing or deleting a BratetecRule with a name, an
 * end count, an optional scene and a sound that is none, a stored file or a named source. The
 * constructor lays out the controls, then fetches media sources in the background and refills the
 * source combo when they arrive. ShowKind shows the rows that fit the chosen sound kind, and Pick
 * copies a chosen file in through StoreSound. Save validates through Build, and Run returns
 * ("save", rule), ("delete", null) or null.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static NORVIVO.UiParts;
using static NORVIVO.Bratetec;


namespace NORVIVO;

public sealed class BratetecRuleDialog
{
    /// <summary>
    /// The order must match the three labels given to the kind combo, because the selected index is
    /// used directly as an index into this array.
    /// </summary>
    private static readonly string[] Kinds = ["none", "file", "source"];
    private readonly Window w;

    private readonly TextBox name;
    private readonly TextBox count;
    private readonly ComboBox scene;
    private readonly ComboBox kind;
    private readonly ComboBox source;
    private readonly TextBlock fileLabel;
    private readonly TextBlock status;
    private readonly TextBlock err;
    private readonly FrameworkElement fileRow;

    /// <summary>
    /// Holds the value StoreSound returned, not the raw picked path; Pick resolves its folder
    /// through SoundPath.
    /// </summary>
    private string? file;
    /// <summary>
    /// The rule's original source name, used only to seed the combo before it has been filled.
    /// </summary>
    private readonly string? sourceCur;
    private List<string>? sources;
    /// <summary>
    /// Stays true until the media-source task finishes, so ShowKind shows the loading message
    /// meanwhile.
    /// </summary>
    private bool loading = true;
    /// <summary>
    /// Null until Save or delete sets it; Run hands it out only when DialogResult is true.
    /// </summary>
    private (string act, BratetecRule? rule)? result;

    public BratetecRuleDialog(Window owner, BratetecRule? rule, List<string> scenes)
    {
        // A new rule starts with an empty name, count 100, no scene and no sound.
        var cur = rule ?? new BratetecRule("", 100, null, null);
        file = cur.Sound?.File;
        sourceCur = cur.Sound?.Source;
        (w, var p) = Dialogs.NewDialog(owner, T.Label("bratetec_rule_title"), 480d, true);
        p.Add(HBox([Dialogs.GuideButton(w, "bratetec")], null, 0));

        name = Field(cur.Name);
        count = Field(cur.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), "Count");
        Dialogs.DigitsOnly(count);
        p.Add(Text(T.Label("bratetec_name"), "Bold"));
        p.Add(name, Gap);
        p.Add(Text(T.Label("bratetec_count"), "Bold"), Gap);
        p.Add(HBox([Text("1 ~"), count, Text("개")], HalfGap, 3), Gap);
        p.Add(Text(T.Label("bratetec_count_hint"), "Muted", true), Gap);
        p.Add(Text(T.Label("bratetec_scene"), "Bold"), Gap);
        // The first entry is a placeholder that stands for a null Scene; Build maps it back to
        // null.
        var sceneList = new List<string> { "(장면 그대로)" };
        sceneList.AddRange(scenes);
        // A saved scene missing from the list is appended so it stays selected and survives a save
        // instead of falling back to the placeholder.
        if (cur.Scene != null && !scenes.Contains(cur.Scene)) sceneList.Add(cur.Scene);
        scene = p.Add(Dialogs.Combo(sceneList, cur.Scene ?? "(장면 그대로)", false), Gap);

        p.Add(Text(T.Label("bratetec_sound"), "Bold"), Gap);
        // No sound selects the none label, a set File selects the file label, and anything else
        // selects the source label.
        kind = p.Add(Dialogs.Combo(
        [
            T.Label("bratetec_sound_none"), T.Label("bratetec_sound_file"), T.Label("bratetec_sound_source")
        ], cur.Sound is null ? T.Label("bratetec_sound_none") : cur.Sound.File != null ? T.Label("bratetec_sound_file") : T.Label("bratetec_sound_source"), false), Gap);
        kind.SelectionChanged += (_, _) => ShowKind();
        fileLabel = Text("", "Muted");
        fileLabel.VerticalAlignment = VerticalAlignment.Center;
        fileRow = p.Add(HBox([fileLabel, Btn(T.Label("bratetec_file_pick"), "Small", Pick)], HalfGap, 1), Gap);
        source = p.Add(new ComboBox(), Gap);
        status = p.Add(Text(T.Label("bratetec_loading"), "Muted", true), Gap);
        p.Add(Text(T.Label("bratetec_sound_hint"), "Muted", true), Gap);
        err = p.Add(Text("", "Error"), Gap);

        // The delete button exists only when an existing rule is edited; otherwise HBox receives
        // null.
        var delete = rule is null ? null : Btn(T.Label("dlg_delete"), null, () =>
        {
            if (!Dialogs.Message(w, T.Label("dlg_delete"), T.Label("bratetec_delete_ask"), true, T.Label("dlg_delete"), T.Label("dlg_cancel")))
                return;
            result = ("delete", (BratetecRule?)null);
            w.DialogResult = true;
        });
        Dialogs.Footer(w).Add(HBox([delete, Btn(T.Label("dlg_cancel"), null, () => w.DialogResult = false),
            Btn(T.Label("dlg_save"), "Primary", Save)], null, 1), Gap);
        // The first fill runs before loading ends, so an existing source shows at once through
        // sourceCur.
        FillSources();
        ShowKind();
        // The continuation runs on the UI context because it touches controls; a failed fetch
        // leaves sources null, which ShowKind reports as the no-OBS message.
        _ = Task.Run(Entrance.MediaSources).ContinueWith(t =>
        {
            sources = t.IsCompletedSuccessfully ? t.Result : null;
            loading = false;
            FillSources();
            ShowKind();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void FillSources()
    {
        // After the combo has been filled once, the user's current selection is kept; on the first
        // call, with no items and no ItemsSource, sourceCur is used.
        var cur = source.Items.Count > 0 || source.ItemsSource != null ? source.SelectedItem as string : sourceCur;
        var list = new List<string>(sources ?? []);
        // A selected source stays available even when the fetched list lacks it or the fetch
        // failed.
        if (cur != null && !list.Contains(cur)) list.Add(cur);
        source.ItemsSource = list;
        if (cur != null) source.SelectedItem = cur;
    }

    private void ShowKind()
    {
        // A SelectedIndex of -1 is clamped to 0, so no selection counts as none.
        var k = Kinds[Math.Max(0, kind.SelectedIndex)];
        fileLabel.Text = file != null ? Path.GetFileName(file) : T.Label("bratetec_file_none");
        fileRow.Visibility = k == "file" ? Visibility.Visible : Visibility.Collapsed;
        source.Visibility = k == "source" ? Visibility.Visible : Visibility.Collapsed;
        status.Text = loading ? T.Label("bratetec_loading") : sources == null ? T.Label("bratetec_no_obs") : "";
        // The status shows only in source mode and only when there is a message; after a
        // successful load the text is empty.
        status.Visibility = k == "source" && status.Text != "" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Pick()
    {
        // Gives a filter such as "label (*.a *.b)|*.a;*.b".
        var filter = string.Join(";", Bratetec.SoundExt.Select(e => "*" + e));
        Microsoft.Win32.OpenFileDialog d = new()
        {
            Title = T.Label("bratetec_file_pick"), Filter = $"{T.Label("bratetec_sound")} ({string.Join(" ", Bratetec.SoundExt.Select(e => "*" + e))})|{filter}",
            InitialDirectory = file is null ? Directory.Exists(Bratetec.SoundDir) ? Bratetec.SoundDir : "" : Path.GetDirectoryName(Bratetec.SoundPath(file)) ?? "",
        };
        if (d.ShowDialog(w) != true) return;
        // Only IO and access errors are caught; the message is shown and file keeps its earlier
        // value.
        try { file = Bratetec.StoreSound(d.FileName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            err.Text = "음원 파일을 복사하지 못했어요: " + ex.Message;
            return;
        }
        err.Text = "";
        ShowKind();
    }

    /// <summary>
    /// Returns an error message string when input is invalid, otherwise the built BratetecRule; Save
    /// tells them apart by type.
    /// </summary>
    private object? Build()
    {
        var nm = name.Text.Trim();
        if (nm == "") return "이름을 넣어 주세요.";
        // DigitsOnly leaves only digits here, so parsing fails only on a value too large for int.
        if (count.Text == "") return "끝 개수는 2개 이상이에요.";
        if (!int.TryParse(count.Text, out int n)) return "끝 개수가 너무 커요.";
        if (n < 2) return "끝 개수는 2개 이상이에요.";
        var t = Kinds[Math.Max(0, kind.SelectedIndex)];
        if (t == "file" && file is null) return "음원 파일을 골라 주세요.";
        if (t == "source" && source.SelectedItem is not string) return "OBS 소스를 골라 주세요.";
        // Only the field for the chosen kind is filled, so a picked file is not saved when source
        // is selected.
        Sound? sound = t == "file" ? new Sound(file, null)
            : t == "source" ? new Sound(null, (string)source.SelectedItem!) : null;
        var sc = scene.SelectedItem as string ?? "(장면 그대로)";
            return new BratetecRule(nm, n, sc == "(장면 그대로)" ? null : sc, sound);
    }

    private void Save()
    {
        var built = Build();
        // A string means a validation message, and the dialog stays open so the input can be
        // corrected.
        if (built is string e)
        {
            err.Text = e;
            return;
        }
        result = ("save", (BratetecRule)built!);
        w.DialogResult = true;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled or closed without saving or deleting.
    /// </summary>
    public (string act, BratetecRule? rule)? Run() => w.ShowDialog() == true ? result : null;
}
