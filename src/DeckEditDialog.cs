using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static NORVIVO.UiParts;

namespace NORVIVO;

// One library button on its own: its name and its steps (a scene to
// switch to, a delay, or keys to press).
public sealed class DeckEditDialog
{
    // Columns shared by every step's row, so the rows line up under each
    // other while the editor column the type asks for still gets the
    // dialog's width.
    private const double StepWidth = 96, DelayWidth = 80;

    private readonly Window w;
    private readonly LibButton? orig;
    private readonly List<string> scenes;
    private readonly List<Draft> steps;
    private readonly TextBox name;
    private readonly TextBlock err;
    private LibButton? result;

    // A step as the dialog holds it: the editor writes into it as the
    // player changes the scene, the delay or the keys.
    private sealed class Draft { public string Type = ""; public string Scene = ""; public string Text = ""; public List<List<int>> Keys = []; }

    private readonly StackPanel rows = new();

    public DeckEditDialog(Window owner, LibButton? b, List<string> scenes)
    {
        orig = b;
        this.scenes = scenes;
        // Delays are held as the seconds text the player edits, and key lists are copied, so
        // editing never changes the original button until Save builds a new one.
        steps = (b?.Steps ?? [])
            .Select(s => new Draft { Type = s.Type, Scene = s.Scene ?? "",
                                     Text = s.Ms is { } v ? StreamDeck.SecText(v) : "",
                                     Keys = [.. (s.Keys ?? []).Select(k => k.ToList())] })
            .ToList();
        (w, var root) = Dialogs.NewDialog(owner, T.Label("deck_edit_title"), 560, true);

        // The name, then the step rows.
        var g = new Grid();
        // The label column takes its own width; the field column takes the rest.
        g.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        name = Field(b?.Name ?? "");
        Row(0, T.Label("deck_name"), RuleDialog.WithPlaceholder(name, T.Label("deck_name_ph")));
        Row(1, T.Label("deck_steps"), Text(T.Label("deck_steps_hint"), "Muted", true));
        Add(root, g);
        Add(root, rows, Gap);
        Add(root, HBox([
            Btn(T.Label("deck_add_scene"), "Small", () => AddStep(new() { Type = "scene" })),
            Btn(T.Label("deck_add_delay"), "Small", () => AddStep(new() { Type = "delay", Text = "1" })),
            Btn(T.Label("deck_add_keys"), "Small", () => AddStep(new() { Type = "keys" }))],
            HalfGap, star: 3), Gap);

        err = Add(root, Text("", "Error", true), Gap);
        Add(Dialogs.Footer(w), HBox([Btn(T.Label("dlg_cancel"), "Small", () => w.DialogResult = false),
                                     Btn(T.Label("dlg_save"), "SmallPrimary", Save)], spacing: 8), Gap);
        ShowSteps();

        // Focus is set once the window has loaded, since before then the field can't take it.
        w.Loaded += (_, _) => name.Focus();

        void Row(int i, string label, FrameworkElement el)
        {
            // Rows are added up to the index asked for, so Row can be called in any order.
            while (g.RowDefinitions.Count <= i)
                g.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var l = Text(label, "Bold", false);
            l.SetResourceReference(TextBlock.ForegroundProperty, "C.button_text");
            l.Margin = new(0, i == 0 ? 0 : Gap, 0, 0);
            el.Margin = new(Gap, i == 0 ? 0 : Gap, 0, 0);
            Grid.SetRow(l, i); Grid.SetRow(el, i); Grid.SetColumn(el, 1);
            g.Children.Add(l); g.Children.Add(el);
        }
    }

    private void ShowSteps()
    {
        rows.Children.Clear();
        for (var i = 0; i < steps.Count; i++)
        {
            // The index is copied so each button's lambda keeps its own step instead of the loop's
            // last value.
            var at = i;
            var s = steps[i];
            var label = Text(T.Label("deck_step_" + s.Type));
            label.Width = StepWidth;
            label.VerticalAlignment = VerticalAlignment.Center;
            var row = DeckDialog.RowOf([label, Editor(s),
                OrdButton(T.Label("rule_up"), at > 0, () => Move(at, -1)),
                OrdButton(T.Label("rule_down"), at < steps.Count - 1, () => Move(at, 1)),
                OrdButton("✕", true, () => Remove(at))], 1);
            row.Margin = new(0, i == 0 ? 0 : HalfGap, 0, 0);
            rows.Children.Add(row);
        }
    }

    // The editor a step's type asks for.
    private FrameworkElement Editor(Draft s)
    {
        if (s.Type == "scene")
        {
            var names = scenes.ToList();
            // A saved scene that is no longer in the list is still offered, so opening the editor
            // doesn't blank it.
            if (s.Scene != "" && !names.Contains(s.Scene)) names.Add(s.Scene);
            var scene = Dialogs.Combo(names, s.Scene, true);
            // The combo is editable, so typed text is caught too, not just a picked item.
            scene.AddHandler(TextBoxBase.TextChangedEvent,
                             new TextChangedEventHandler((_, _) => s.Scene = scene.Text));
            scene.SelectionChanged += (_, _) =>
            { if (scene.SelectedItem is string n) s.Scene = n; };
            return scene;
        }
        if (s.Type == "delay")
        {
            var tb = Field(s.Text);
            tb.Width = DelayWidth;
            tb.TextChanged += (_, _) => s.Text = tb.Text;
            var seconds = Text(T.Label("deck_sec"));
            seconds.VerticalAlignment = VerticalAlignment.Center;
            return HBox([tb, seconds], 6, star: 2);
        }
        // Anything that isn't a scene or a delay gets the key editor, matching Save, which turns
        // every other type into a keys step.
        return new KeyButton(s.Keys, keys => s.Keys = keys).Button;
    }

    private void AddStep(Draft d) { steps.Add(d); ShowSteps(); }

    private void Move(int i, int d) { (steps[i], steps[i + d]) = (steps[i + d], steps[i]); ShowSteps(); }

    private void Remove(int i) { steps.RemoveAt(i); ShowSteps(); }

    // Take the steps as they stand, check the whole thing, and keep it.
    private void Save()
    {
        // Each step is rebuilt from its draft; delay text becomes milliseconds here and keys are
        // copied again.
        var built = steps.Select(s => s.Type switch
        {
            "scene" => new DeckStep { Type = "scene", Scene = s.Scene.Trim() },
            "delay" => new DeckStep { Type = "delay", Ms = StreamDeck.SecToMs(s.Text) },
            _ => new DeckStep { Type = "keys", Keys = s.Keys.Select(k => k.ToList()).ToList() },
        }).ToList();
        // On a failed check the dialog stays open and shows the message, with {n} filled from the
        // check's number.
        if (StreamDeck.CheckButton(name.Text, built) is var bad && bad != null)
        { err.Text = T.Label(bad.Value.key).Replace("{n}", bad.Value.num.ToString()); return; }
        // An edited button keeps its id, source, place and skipped list; a new one gets a fresh id
        // and the source "mine".
        result = new LibButton(orig?.Id ?? StreamDeck.NewId(), name.Text.Trim(),
                               orig?.Source ?? "mine", orig?.Where ?? "", built,
                               orig?.Skipped.ToList() ?? []);
        w.DialogResult = true;
    }

    public LibButton? Run() => w.ShowDialog() != true ? null : result;

    // A keys step's button: press it to choose, take what's held. One key at
    // a time.
    private sealed class KeyButton
    {
        public readonly Button Button;
        private List<List<int>> keys;
        private readonly Action<List<List<int>>> onSet;
        private bool waiting;

        public KeyButton(List<List<int>> keys, Action<List<List<int>>> onSet)
        {
            this.keys = keys;
            this.onSet = onSet;
            Button = Btn("", "Small", Start);
            Button.PreviewKeyDown += OnKey;
            Button.LostKeyboardFocus += (_, _) => { if (waiting) Stop(); };
            ShowKeys();
        }

        private void ShowKeys() => Button.Content = keys.Count > 0
            ? StreamDeck.KeysText(keys) : T.Label("deck_key_press");
        /// <summary>
        /// The button takes focus so the next key press reaches OnKey.
        /// </summary>
        private void Start() { waiting = true; Button.Content = T.Label("deck_key_wait"); Button.Focus(); }
        private void Stop() { waiting = false; ShowKeys(); }

        private static readonly Key[] ModKeys = [Key.LeftCtrl, Key.RightCtrl, Key.LeftShift, Key.RightShift,
            Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin];

        private void OnKey(object sender, KeyEventArgs e)
        {
            if (!waiting) return;
            e.Handled = true; // and keep WPF out of it: Alt and F10 count as keys here
            // F10 and Alt arrive with their own keys; these are the real ones
            var key = e.Key == Key.System ? e.SystemKey : e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            if (key == Key.Tab) { e.Handled = false; return; }      // Tab moves on, as everywhere else
            if (key == Key.Escape) { Stop(); return; }              // Escape leaves, keeps what's there
            var vk = KeyInterop.VirtualKeyFromKey(key);
            // Keys with no virtual key code are ignored too, and waiting goes on.
            if (ModKeys.Contains(key) || vk <= 0) return;           // a bare Ctrl or Shift isn't a key to press
            var m = Keyboard.Modifiers;
            var win = Keyboard.IsKeyDown(Key.LWin) || Keyboard.IsKeyDown(Key.RWin); // the Windows key, held
            // Modifier bits: Alt 1, Ctrl 2, Shift 4, Windows 8; so Ctrl+Shift with a key gives 6.
            var mods = (m.HasFlag(ModifierKeys.Control) ? 2 : 0) | (m.HasFlag(ModifierKeys.Alt) ? 1 : 0)
                     | (m.HasFlag(ModifierKeys.Shift) ? 4 : 0) | (win ? 8 : 0);
            // Each capture replaces the whole combination with this single chord.
            keys = [[mods, vk]];
            Stop();
            onSet(keys);
        }
    }
}
