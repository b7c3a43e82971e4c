/*
 * Builds a modal help dialog that lists the question-and-answer items from UiParts.T.Help as
 * collapsible rows, each answer opening or closing when its question is clicked. An answer can
 * carry an action button. Clicking it stores that item's action id and closes the dialog with a
 * true result, so Run returns the id. Closing any other way makes Run return null. HelpText fills
 * placeholders in the answer text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORVIVO;

public sealed class HelpDialog
{
    // Action id -> the main window's control name; the dialog returns the id.
    public static readonly Dictionary<string, string> Actions = new()
    {
        ["check"] = "act_check",
        ["launch_obs"] = "act_launch_obs",
        ["restart_obs"] = "act_restart_obs",
        ["reset"] = "act_reset",
        ["account"] = "act_account",
        ["import"] = "act_import",
        ["uninstall"] = "act_uninstall",
    };

    private readonly Window w;
    /// <summary>
    /// Set only by an action button, and read by Run only after ShowDialog returns true.
    /// </summary>
    private string? picked;

    /// <summary>
    /// Marker shown before each question: ▼ when the answer is open, ▶ when it is collapsed.
    /// </summary>
    private static string Fold(bool open) => open ? "▼" : "▶";

    public HelpDialog(Window owner)
    {
        var d = Dialogs.NewDialog(owner, UiParts.T.Label("help_title"), 560, true);
        w = d.Item1;
        var main = d.Item2;
        UiParts.Add(main, UiParts.Text(UiParts.T.Label("help_intro"), "Muted", true), UiParts.Gap);
        // Counts rows so that only the first row is drawn without a top divider line.
        int n = 0;
        foreach (var item in UiParts.T.Help)
        {
            var head = new StackPanel();
            var q = UiParts.Add(head, UiParts.Text(Fold(false) + " " + item.Q, "Bold", true));
            q.Cursor = Cursors.Hand;

            var body = new StackPanel { Visibility = Visibility.Collapsed };
            UiParts.Add(body, UiParts.Text(HelpText(item.A), "Muted", true), UiParts.HalfGap);
            if (item.Action != "")
            {
                // Copied to a local so the button's handler keeps this item's id.
                var id = item.Action;
                UiParts.Add(body, UiParts.HBox(new FrameworkElement[]
                {
                    UiParts.Btn(UiParts.T.Label(Actions[id]), "Small", () =>
                    {
                        picked = id;
                        // Setting DialogResult closes the dialog, and true makes Run return
                        // picked.
                        w.DialogResult = true;
                    }),
                }, null, 1), UiParts.HalfGap);
            }
            UiParts.Add(head, body);

            // Kept so the header text can be rebuilt with a new marker each time it is toggled.
            var question = item.Q;
            q.MouseLeftButtonUp += (_, _) =>
            {
                // The new state is the opposite of the current visibility, so each click flips the
                // answer open or shut.
                bool open = body.Visibility != Visibility.Visible;
                body.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                q.Text = Fold(open) + " " + question;
            };

            var row = new Border
            {
                Child = head,
                Padding = new Thickness(0, UiParts.HalfGap, 0, UiParts.HalfGap),
                BorderThickness = new Thickness(0, n++ != 0 ? 1 : 0, 0, 0),
            };
            row.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
            UiParts.Add(main, row, UiParts.Gap);
        }

        var f = Dialogs.Footer(w);
        UiParts.Add(f, UiParts.HBox(new FrameworkElement[]
        {
            UiParts.Btn(UiParts.T.Label("dlg_close"), "Primary", () => w.DialogResult = false),
        }, null, 0), UiParts.Gap);
    }

    /// <summary>
    /// Replaces {key}, {name} and {id}, in that order, so a text like "Press {key}" shows the label
    /// text for the reset hotkey.
    /// </summary>
    public static string HelpText(string text) =>
        text.Replace("{key}", UiParts.T.Label("reset_hotkey")).Replace("{name}", AppInfo.Name).Replace("{id}", AppInfo.Id);

    /// <summary>
    /// ShowDialog returns a nullable bool. Both false (from Close) and null give a null result
    /// here.
    /// </summary>
    public string? Run() => w.ShowDialog() == true ? picked : null;
}
