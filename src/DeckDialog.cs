/*
 * Shows the player's library of saved buttons, as read from StreamDeck, and lets them create,
 * edit, delete and import entries in a modal window. Every change goes through Store, which turns
 * library and file errors into messages, marks the dialog as changed, and rebuilds the rows from a
 * fresh read of the library. New and Edit hand the work to DeckEditDialog and store whatever it
 * returns. Imports come from a chosen profile file or, when StreamDeck.Installed() is true, from
 * StreamDeck.Buttons. Run reports whether any store succeeded.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using static NORVIVO.UiParts;

namespace NORVIVO;

public sealed class DeckDialog
{
    private readonly Window w;
    private readonly List<string> scenes;
    private bool changed;

    // The library's rows: the panel rebuilt whenever something changes.
    private readonly StackPanel rows = new();

    public DeckDialog(Window owner, List<string> scenes)
    {
        // ToList copies the list, so the caller's later changes to its own list don't reach the
        // edit dialogs opened from here.
        this.scenes = scenes.ToList();
        (w, var root) = Dialogs.NewDialog(owner, T.Label("deck_title"), 600, true);

        Add(root, Text(T.Label("deck_intro"), "Muted", true));
        var moved = StreamDeck.MovedFile();
        if (moved is not null)
            Add(root, Text(T.Label("deck_lib_moved").Replace("{file}", moved), "Error", true), Gap);
        Add(root, HBox([Btn(T.Label("deck_new"), "Small", New),
                        Btn(T.Label("deck_import_file"), "Small", ImportFile),
                        StreamDeck.Installed()
                            ? Btn(T.Label("deck_import_deck"), "Small", ImportDeck) : null],
                       HalfGap, star: 3), Gap);
        Add(root, rows, Gap);

        // Closing sets DialogResult to true, which ends ShowDialog, but Run ignores that result
        // and returns changed instead.
        Add(Dialogs.Footer(w), HBox([Btn(T.Label("dlg_close"), "SmallPrimary",
                                         () => w.DialogResult = true)]), Gap);

        ShowRows();
    }

    // One library button's row, in the signal wall dialog's row shape.
    internal static Border RowOf(IEnumerable<FrameworkElement> items, int star)
        => SigWallDialog.RowBorder(HBox(items, Gap, null, star), false);

    /// <summary>
    /// Maps a button's Source to its label key: a Source outside these three keys would throw
    /// KeyNotFoundException while the rows are built.
    /// </summary>
    private static readonly Dictionary<string, string> SrcLabel = new()
    { ["deck"] = "deck_src_deck", ["file"] = "deck_src_file", ["mine"] = "deck_src_mine" };

    // Rebuild the list: each row a player's library button, with tidy
    // buttons to change or delete it.
    private void ShowRows()
    {
        // Clearing first is what lets every Store call rebuild the whole list from the library
        // rather than patch single rows.
        rows.Children.Clear();
        List<LibButton> all;
        try { all = StreamDeck.ReadLibrary().Buttons; }
        // A broken library blocks every save, so the list says so where a
        // player sees it; the edit buttons don't, they'd fail the same way.
        catch (StreamDeck.LibraryUnreadable) { rows.Children.Add(Text(T.Label("deck_lib_broken"), "Error", true)); return; }
        if (all.Count == 0)
            rows.Children.Add(Text(T.Label("deck_empty"), "Muted", true));
        foreach (var b in all)
        {
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(Text(b.Name, "RuleName", false));
            var lines = new List<string>
                { T.Label(SrcLabel[b.Source]), StreamDeck.Summary(b.Steps) };
            if (b.Where != "") lines.Add(b.Where);
            var meta = Text(string.Join(" · ", lines), "Muted", true);
            meta.Margin = new(0, 2, 0, 0);
            info.Children.Add(meta);
            var row = RowOf([info,
                             Btn(T.Label("deck_edit"), "Small", () => Edit(b)),
                             Btn(T.Label("deck_delete"), "Small", () => Delete(b))],
                            0);
            // Only the first row gets no top margin; each later row is spaced HalfGap below the
            // one before it.
            row.Margin = new(0, rows.Children.Count == 0 ? 0 : HalfGap, 0, 0);
            rows.Children.Add(row);
        }
    }

    // Every library change goes through here, so a failed write shows its
    // own words instead of crashing.
    private bool Store(Action fn)
    {
        // Other exception types are not caught here, and on a caught failure changed and the rows
        // are left as they were.
        try { fn(); }
        catch (StreamDeck.LibraryUnreadable)
        { Dialogs.Message(w, T.Label("deck_title"), T.Label("deck_lib_broken")); return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Dialogs.Message(w, T.Label("deck_title"), T.Label("deck_save_failed")); return false; }
        changed = true;
        ShowRows();
        return true;
    }

    private void New()
    {
        var b = new DeckEditDialog(w, null, scenes).Run();
        // Run returns null when the player cancels, so nothing is written.
        if (b is not null) Store(() => StreamDeck.SaveButton(b));
    }

    private void Edit(LibButton old)
    {
        var b = new DeckEditDialog(w, old, scenes).Run();
        // DeckEditDialog keeps orig's Id, so this save replaces the existing entry instead of
        // adding a new one.
        if (b is not null) Store(() => StreamDeck.SaveButton(b));
    }

    private void Delete(LibButton b)
    {
        // The delete runs only when the player confirms; the question names the button.
        if (Dialogs.Message(w, T.Label("deck_delete"),
                            T.Label("deck_delete_ask").Replace("{name}", b.Name),
                            true, T.Label("deck_delete"), T.Label("dlg_cancel")))
            Store(() => StreamDeck.DeleteButton(b.Id));
    }

    private void Import(List<DeckButton> found, string source)
    {
        (int added, int updated, int kept) got = default;
        // got is set only inside the lambda, so if Store fails it stays default and nothing is
        // reported.
        if (!Store(() => got = StreamDeck.ImportButtons(found, source))) return;
        var said = T.Label("deck_imported").Replace("{added}", got.added.ToString())
                    .Replace("{updated}", got.updated.ToString());
        // For example, added 2, updated 1 and kept 0 gives only the imported sentence, while kept
        // 3 appends the kept sentence with that count.
        if (got.kept > 0)
            said += " " + T.Label("deck_import_kept").Replace("{kept}", got.kept.ToString());
        Dialogs.Message(w, T.Label("deck_title"), said);
    }

    private void ImportFile()
    {
        var f = new OpenFileDialog
        {
            Title = T.Label("deck_file_pick"),
            Filter = T.Label("deck_file_filter") + "|*.streamDeckProfile;*.streamDeckProfilesBackup",
        };
        if (f.ShowDialog(w) != true) return;
        List<DeckButton> found;
        // Any of these read failures gets the same bad-import message; other exceptions propagate.
        try { found = StreamDeck.FileButtons(f.FileName); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                     or InvalidDataException or NotSupportedException or ArgumentException)
        { Dialogs.Message(w, T.Label("deck_title"), T.Label("deck_import_bad")); return; }
        if (found.Count == 0)
        { Dialogs.Message(w, T.Label("deck_title"), T.Label("deck_import_none")); return; }
        Import(found, "file");
    }

    private void ImportDeck()
    {
        // Asks first, because importing again from the deck may overwrite entries already in the
        // library.
        if (!Dialogs.Message(w, T.Label("deck_import_deck"),
                             T.Label("deck_reimport_ask"),
                             true, T.Label("deck_import_deck"), T.Label("dlg_cancel"))) return;
        var found = StreamDeck.Buttons(null);
        if (found.Count == 0)
        { Dialogs.Message(w, T.Label("deck_title"), T.Label("deck_deck_none")); return; }
        Import(found, "deck");
    }

    /// <summary>
    /// ShowDialog blocks until the window closes, so changed reflects every store made while it was
    /// open.
    /// </summary>
    public bool Run() { w.ShowDialog(); return changed; }
}
