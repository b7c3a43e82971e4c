/*
 * Builds and runs a modal dialog for the entrance settings: an enable switch, a choice of target,
 * and one row per rank with a video selector and a test button. Every user change is written into
 * the "entrance" object of the config returned by getCfg and then persisted through save. The
 * video lists start with only the "none" entry and any saved video, then are refilled once the
 * media sources load in the background. A filling flag keeps that programmatic refilling from
 * being saved back as if the user had picked something.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace NORVIVO;

public sealed class EntranceDialog
{
	private static readonly string[] Ranks = {"1", "2", "3"};
	private readonly Window w;
	private readonly Func<JsonObject> getCfg;
	private readonly Action save;
	private readonly Dictionary<string, ComboBox> combos = new();
	private readonly ComboBox target;
	private readonly TextBlock status;
	private readonly Dictionary<string, FrameworkElement> rows = new();
	private List<string>? sources;
	private bool filling;
	/// <summary>
	/// Stays true until the background load of sources finishes, whether it succeeds or fails, so
	/// the status line can tell "still loading" from "no sources".
	/// </summary>
	private bool loading = true;

	public EntranceDialog(Window owner, Func<JsonObject> getCfg, Action save)
	{
		this.getCfg = getCfg;
		this.save = save;
		var (dialog, body) = Dialogs.NewDialog(owner, UiParts.T.Label("entr_dialog_title"), 560, true);
		w = dialog;
		UiParts.Add(body, UiParts.HBox(new FrameworkElement[] {Dialogs.GuideButton(w, "entrance")}, null, 0, null), null);

		var settings = Entrance.Settings(getCfg());
		var on = new CheckBox
		{
			IsChecked = settings.On,
			Style = (Style)Application.Current.Resources["Switch"],
			VerticalAlignment = VerticalAlignment.Center
		};
		on.Click += (_, _) => Put("on", on.IsChecked ?? false);
		var labels = new StackPanel();
		labels.Children.Add(UiParts.Text(UiParts.T.Label("entr_enable"), "Bold", false));
		var hint = UiParts.Text(UiParts.T.Label("entr_enable_hint"), "Muted", true);
		hint.Margin = new Thickness(0, 2, 0, 0);
		labels.Children.Add(hint);
		UiParts.Add(body, SigWallDialog.RowBorder(UiParts.HBox(new FrameworkElement[] {on, labels}, UiParts.Gap, null, 1), false), null);

		target = Dialogs.Combo(new[] {UiParts.T.Label("entr_target_king"), UiParts.T.Label("entr_target_top3")},
			settings.Target == "top3" ? UiParts.T.Label("entr_target_top3") : UiParts.T.Label("entr_target_king"), false);
		target.SelectionChanged += (_, _) =>
		{
			// SelectedIndex is -1 when nothing is selected; clamping to 0 stores the first target
			// instead of indexing out of range.
			Put("target", Entrance.Targets[Math.Max(0, target.SelectedIndex)]);
			ShowEnabled();
		};
		UiParts.Add(body, UiParts.HBox(new FrameworkElement[] {UiParts.Text(UiParts.T.Label("entr_target"), "Bold", false), target}, UiParts.HalfGap, 2, null), UiParts.Gap);

		foreach (string rank in Ranks)
		{
			var videoCombo = new ComboBox();
			videoCombo.SelectionChanged += (_, _) => SetVideo(rank);
			// int.Parse cannot fail here because every rank comes from the fixed digit strings in
			// Ranks.
			var test = UiParts.Btn(UiParts.T.Label("entr_test"), "Small", () => { Entrance.Get(_ => { }).Test(int.Parse(rank)); });
			test.ToolTip = UiParts.T.Label("entr_test_hint");
			combos[rank] = videoCombo;
			var label = UiParts.Text(UiParts.T.Label("entr_rank_" + rank), "Bold", false);
			label.Width = UiParts.T.Window.RuleLabelWidth;
			label.VerticalAlignment = VerticalAlignment.Center;
			rows[rank] = (FrameworkElement)UiParts.Add(body, UiParts.HBox(new FrameworkElement[] {label, videoCombo, test}, UiParts.HalfGap, null, 1), UiParts.Gap);
		}
		status = UiParts.Add(body, UiParts.Text(UiParts.T.Label("entr_loading"), "Muted", true), UiParts.Gap);
		UiParts.Add(body, UiParts.Text(UiParts.T.Label("entr_note"), "Muted", true), UiParts.Gap);
		var footer = Dialogs.Footer(w);
		UiParts.Add(footer, UiParts.HBox(new FrameworkElement[] {UiParts.Btn(UiParts.T.Label("dlg_close"), "Primary", () => w.DialogResult = true)}, null, 0, null), UiParts.Gap);
		Fill();
		ShowEnabled();
		// The continuation is scheduled on the UI synchronization context so Fill can touch the
		// combo boxes; a faulted load leaves sources null, which Fill reports as the no-sources
		// status.
		Task.Run(Entrance.MediaSources).ContinueWith(result =>
		{
			sources = result.IsCompletedSuccessfully ? result.Result : null;
			loading = false;
			Fill();
		}, TaskScheduler.FromCurrentSynchronizationContext());
	}

	/// <summary>Returns the entrance section of the config, creating it if missing.</summary>
	private JsonObject Entr()
	{
		var cfg = getCfg();
		// Replaces a missing section, or one that is not an object, with an empty object stored
		// back in the config.
		if (cfg["entrance"] is not JsonObject entr) cfg["entrance"] = entr = new JsonObject();
		return entr;
	}

	private void Put(string key, JsonNode? value)
	{
		Entr()[key] = value;
		save();
	}

	private void SetVideo(string rank)
	{
		// Setting ItemsSource or SelectedItem in Fill raises SelectionChanged; without this guard
		// each refill would rewrite and save the config.
		if (filling) return;
		var entr = Entr();
		if (entr["videos"] is not JsonObject videos) entr["videos"] = videos = new JsonObject();
		// Index 0 is the "none" entry and -1 means no selection; both store null for that rank.
		videos[rank] = combos[rank].SelectedIndex <= 0 ? null : combos[rank].SelectedItem as string;
		save();
	}

	private void Fill()
	{
		filling = true;
		var videos = Entrance.Settings(getCfg()).Videos;
		foreach (string rank in Ranks)
		{
			string? current = videos[rank];
			var items = new List<string> {UiParts.T.Label("entr_none")};
			items.AddRange(sources ?? new());
			// A saved video that the current sources do not list is still appended, so it stays
			// selected and is not lost when sources are missing or changed.
			if (current != null && !items.Contains(current)) items.Add(current);
			combos[rank].ItemsSource = items;
			combos[rank].SelectedItem = current ?? UiParts.T.Label("entr_none");
		}
		filling = false;
		status.Text = loading ? UiParts.T.Label("entr_loading") : sources == null ? UiParts.T.Label("entr_no_obs") : "";
		status.Visibility = status.Text == "" ? Visibility.Collapsed : Visibility.Visible;
	}

	private void ShowEnabled()
	{
		bool top3 = target.SelectedIndex == 1;
		foreach (var rank in new[] {"2", "3"}) rows[rank].IsEnabled = top3;
	}

	public void Run() => w.ShowDialog();
}
