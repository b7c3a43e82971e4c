/*
 * Runs a modal editor for one timeline. It loads the source JSON, or a fresh default, into a
 * TimelineModel and hosts a TimelineCanvas for mouse editing, plus a detail row for typing the
 * selected block's value, start and length. The canvas reports selection through Selected, which
 * fills the detail row while the updating flag is set. Edits come back through ApplyValue and
 * ApplyTimes and redraw the canvas. Length edits go through LengthChanged, which trims blocks to
 * fit. Run returns a save with JSON, a delete with null, or null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using Microsoft.Win32;

namespace NORVIVO
{
    /// <summary>
    /// 타임라인 편집기 — 가로축이 시간인 연출 편집 창.
    /// </summary>
    public sealed class TimelineDialog
    {
        /// <summary>칸 조작 안내.</summary>
        public const string Hint =
            "빈 곳을 두 번 누르면 칸 추가 · 칸을 끌어서 옮기고 양 끝을 끌어서 길이 조절 · "
            + "Delete 키로 삭제 · 음원 파형은 다음 단계에서 붙어요";

        private readonly Window w;
        private readonly TimelineModel tl;
        /// <summary>
        /// Names of other timelines for the duplicate-name check. The timeline being edited is
        /// excluded at construction.
        /// </summary>
        private readonly List<string> existing;
        private readonly TimelineCanvas canvas;
        private readonly TextBox name, length;
        // 칸 상세 편집줄 — 캔버스에서 고른 칸의 값·시작·길이를 자릿수 입력으로 고친다.
        // 값 칸은 종류에 맞는 하나만 보인다 — 장면은 선택지(드롭다운), 신호캠은 자유 입력, 일시정지는 고칠 값이 없다(안내만).
        private readonly List<string> sceneNames;
        private readonly TextBox valueEdit;
        private readonly ComboBox valueCombo;
        private readonly TextBlock valueFixed, noneText;
        private readonly TextBox start, dur;
        private readonly TextBlock err;
        private readonly Grid propRow;
        /// <summary>
        /// Set while Selected writes into the detail controls, so the change events they raise do
        /// not write back into the block.
        /// </summary>
        private bool updating;
        /// <summary>
        /// Filled only by Save or a confirmed delete. Run ignores it unless the dialog result is
        /// true.
        /// </summary>
        private (string Action, JsonObject? Timeline)? result;

        /// <summary>목록에서 누른 타임라인(없으면 새 타임라인). 저장하면 tl 을, 지우면 null 을 돌려준다.</summary>
        public TimelineDialog(Window owner, JsonObject? src, List<string> scenes, List<string> existingNames)
        {
            // Without a source, a fresh timeline is built from the store's default, so the dialog
            // always edits a model.
            tl = src != null ? TimelineModel.From(src) : TimelineModel.From(ConfigStore.NewTimeline("새 타임라인"));
            // Excluding the edited timeline's own name lets it be saved again without renaming.
            existing = existingNames.Where(n => n != (src != null ? ConfigStore.S(src["name"]) : null)).ToList();

            (w, var panel) = Dialogs.NewDialog(owner, UiParts.T.Label("timeline_title"), 1100, false);
            w.ResizeMode = ResizeMode.CanResize;  // 타임라인이 크니 창도 키워 본다
            name = UiParts.Field(tl.Name, "Field");
            name.MinWidth = 160;
            length = UiParts.Field(TimelineCanvas.Fmt(tl.Length), "Count");
            Dialogs.DecimalOnly(length);
            // The length applies when the field loses focus, not on each keystroke, so a
            // half-typed number does not trim blocks.
            length.LostFocus += (_, _) => LengthChanged();

            var preview = UiParts.Btn(UiParts.T.Label("timeline_preview"));
            preview.IsEnabled = false;                     // 자리만 미리 보여 준다
            UiParts.Add(panel, UiParts.HBox(new FrameworkElement[] {
                UiParts.Text("이름"), name, UiParts.Text("길이(초)"), length,
                UiParts.Btn(UiParts.T.Label("timeline_audio"), onClick: PickAudio),
                preview, Dialogs.GuideButton(w, "timeline"),
            }, null, 4));

            // Selected is the canvas callback, so every selection change and drag step refreshes
            // the detail row.
            canvas = new TimelineCanvas(tl, scenes, Selected);
            UiParts.Add(panel, canvas, UiParts.Gap);
            var (card, box) = UiParts.Card();              // 칸 상세 편집줄
            // The combo starts with the scene names and is refilled on each selection.
            valueCombo = Dialogs.Combo(scenes, "");        // 보통은 장면
            sceneNames = scenes;
            valueCombo.MinWidth = 160;
            valueEdit = UiParts.Field("", "Field");
            valueEdit.MinWidth = 160;
            valueFixed = UiParts.Text("일시정지 (끝나면 다시 재생)");
            start = UiParts.Field("", "Count");
            dur = UiParts.Field("", "Count");
            Dialogs.DecimalOnly(start);
            Dialogs.DecimalOnly(dur);
            // SelectedItem can be null while the item list is being replaced, hence the type
            // check.
            valueCombo.SelectionChanged += (_, _) => { if (valueCombo.SelectedItem is string s) ApplyValue(s); };
            valueEdit.TextChanged += (_, _) => ApplyValue(valueEdit.Text);
            start.LostFocus += (_, _) => ApplyTimes();
            dur.LostFocus += (_, _) => ApplyTimes();
            noneText = UiParts.Add(box, UiParts.Text("칸을 고르면 여기서 값·시작·길이를 고칠 수 있어요", "Muted"));
            propRow = UiParts.Add(box, UiParts.HBox(new FrameworkElement[] {
                UiParts.Text("선택한 칸", "Muted"), valueCombo, valueEdit, valueFixed,
                UiParts.Text("시작"), start, UiParts.Text("길이"), dur,
                UiParts.Btn(UiParts.T.Label("timeline_delete_block"), onClick: () => canvas.DeleteSelected()),
            }, null, 8));
            UiParts.Add(panel, card, UiParts.Gap);
            UiParts.Add(panel, UiParts.Text(Hint, "Muted", wrap: true), UiParts.Gap);
            err = UiParts.Add(panel, UiParts.Text("", "Error"));
            // 지우기는 한 번 더 확인한다
            var deleteBtn = src != null ? UiParts.Btn(UiParts.T.Label("dlg_delete"), onClick: () =>
            {
                if (!Dialogs.Message(w, UiParts.T.Label("dlg_delete"), UiParts.T.Label("timeline_delete_ask"),
                        danger: true, primary: UiParts.T.Label("dlg_delete"), secondary: UiParts.T.Label("dlg_cancel")))
                    return;
                result = ("delete", null);
                w.DialogResult = true;
            }) : null;
            UiParts.Add(panel, UiParts.HBox(new FrameworkElement[] { deleteBtn, UiParts.Btn(UiParts.T.Label("dlg_cancel"), onClick: () => { w.DialogResult = false; }),
                UiParts.Btn(UiParts.T.Label("dlg_save"), "Primary", Save) }, null, 1), UiParts.Gap);
            // Starts with nothing selected, so only the hint line shows.
            Selected(null);
        }

        /// <summary>고른 칸의 종류에 맞는 값 칸만 보이고, 값·위치가 보인다.</summary>
        private void Selected((string Track, TimelineModel.Block Block)? sel)
        {
            // With no selection, only the hint line is shown and no field is touched.
            noneText.Visibility = sel == null ? Visibility.Visible : Visibility.Collapsed;
            propRow.Visibility = sel == null ? Visibility.Collapsed : Visibility.Visible;
            if (sel == null) return;
            var (track, block) = sel.Value;
            updating = true;
            // Exactly one value control is visible: the scene list for scenes, the text box for
            // the yycam track, or the fixed pause label for music.
            valueCombo.Visibility = track == "scene" ? Visibility.Visible : Visibility.Collapsed;
            valueEdit.Visibility = track == "yycam" ? Visibility.Visible : Visibility.Collapsed;
            valueFixed.Visibility = track == "music" ? Visibility.Visible : Visibility.Collapsed;
            var choices = sceneNames.ToList();
            // A value not among the current scene names is appended, so the combo can still show
            // it instead of going blank.
            if (block.Value != "" && !choices.Contains(block.Value)) choices.Add(block.Value);  // 고칠 값이 목록에 없어도 그대로 보인다
            valueCombo.ItemsSource = choices;
            valueCombo.SelectedItem = block.Value;
            // Updating is still set here, so the TextChanged this raises is ignored by ApplyValue.
            if (valueEdit.Text != block.Value) valueEdit.Text = block.Value;
            start.Text = TimelineCanvas.Fmt(block.Start);
            // Rounding to one decimal before formatting makes float differences such as 2.3 − 0.1
            // display as 2.2.
            dur.Text = TimelineCanvas.Fmt(Math.Round(block.End - block.Start, 1));
            updating = false;
        }

        /// <summary>값 칸(드롭다운·입력)에서 바뀐 값을 선택한 칸에 저장 — 일시정지에는 고칠 값이 없다.</summary>
        private void ApplyValue(string text)
        {
            // Does nothing while filling, with no selection, on the music track, or for blank
            // text, so a block value never becomes empty.
            if (updating || canvas.Sel is not { } sel || sel.Track == "music" || text.Trim() == "") return;
            sel.Block.Value = text.Trim();
            canvas.InvalidateVisual();
        }

        /// <summary>
        /// Invariant culture makes the dot the decimal separator whatever the system locale is.
        /// </summary>
        private static double? Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

        /// <summary>칸 상세 편집줄의 시작·길이를 선택한 칸에 옮긴다.</summary>
        private void ApplyTimes()
        {
            // If either field fails to parse, nothing happens and the block stays as it was.
            if (canvas.Sel is not { } sel || Num(start.Text) is not { } s || Num(dur.Text) is not { } d) return;
            var length = tl.Length;
            // The start is clamped to [0, length − 0.2], the duration is at least 0.2, and the end
            // is capped at the length. With length 30, start 29.9 and length 5 give 29.8 to 30.
            var a = Math.Min(Math.Max(0, TimelineCanvas.SnapT(s)), TimelineCanvas.SnapT(length - 0.2));
            sel.Block.Start = a;
            sel.Block.End = Math.Min(length, TimelineCanvas.SnapT(a + Math.Max(0.2, d)));
            // Running Selected again writes the clamped values back into the fields.
            Selected(canvas.Sel);
            canvas.InvalidateVisual();
        }

        /// <summary>길이가 바뀌면 칸이 밖으로 벗어나지 않게 맞춘다.</summary>
        private void LengthChanged()
        {
            if (Num(length.Text) is not { } v) return;
            // The value is snapped, then clamped to between 1 and 600 seconds.
            tl.Length = Math.Min(600, Math.Max(1, TimelineCanvas.SnapT(v)));
            foreach (var (t, _) in TimelineModel.Tracks)
            {
                // Blocks starting within 0.1s of the new end are dropped, and the rest have their
                // ends cut to it. At length 10, a block starting at 9.95 is removed and one from
                // 9.5 to 12 becomes 9.5 to 10.
                tl.Blocks[t].RemoveAll(b => b.Start >= tl.Length - 0.1);
                foreach (var b in tl.Blocks[t]) b.End = Math.Min(b.End, tl.Length);
            }
            // The selection is cleared because the selected block may have just been removed.
            canvas.Select(null);
        }

        /// <summary>음원 선택 → 저장해 두고 그 결과를 기억한다.</summary>
        private void PickAudio()
        {
            var dlg = new OpenFileDialog { Title = UiParts.T.Label("timeline_audio"),
                Filter = "음원 (*.mp3;*.wav;*.m4a;*.ogg)|*.mp3;*.wav;*.m4a;*.ogg" };
            // The picker opens in the sound folder only if that folder exists.
            if (Directory.Exists(Bratetec.SoundDir)) dlg.InitialDirectory = Bratetec.SoundDir;
            if (dlg.ShowDialog(w) != true) return;
            // Only file and access errors are caught and shown, and in that case the previous
            // audio stays.
            try { tl.Audio = Bratetec.StoreSound(dlg.FileName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { err.Text = "음원 파일을 복사하지 못했어요: " + ex.Message; return; }
            err.Text = "";
            canvas.InvalidateVisual();
        }

        private void Save()
        {
            // A non-null result from CheckName is the message shown, and the dialog stays open.
            if (ConfigStore.CheckName(name.Text, existing) is { } problem) { err.Text = problem; return; }
            // LengthChanged runs again, so a length typed but not yet applied by leaving the field
            // takes effect before saving.
            LengthChanged();
            tl.Name = name.Text.Trim();
            result = ("save", tl.ToJson());
            w.DialogResult = true;
        }

        /// <summary>
        /// Cancel, the close box or any other false result returns null.
        /// </summary>
        public (string Action, JsonObject? Timeline)? Run() => w.ShowDialog() == true ? result : null;
    }
}
