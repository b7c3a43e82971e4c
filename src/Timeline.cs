/*
 * Holds a timeline as three named tracks of timed blocks plus an optional audio path, with JSON
 * load and save, and draws and edits it on a custom canvas. TimelineCanvas maps seconds to pixels
 * from its current width and the model length, and renders a ruler, an audio row and one row per
 * track. A press hit-tests the block under the pointer and stores a drag snapshot. Moves apply the
 * offset to that snapshot with 0.1-second snapping and length clamps, and release ends the drag.
 * Each selection change and drag step goes to the onSelect callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>타임라인 데이터 모델 — 트랙별 블록과 음원, JSON 저장·불러오기.</summary>
public sealed class TimelineModel
{
    /// <summary>
    /// The order of this array sets the vertical order of the rows and the index that TrackRect and
    /// Hit use. Its keys are also the Blocks dictionary keys and the JSON track names.
    /// </summary>
    public static readonly (string Key, string Title)[] Tracks =
        { ("scene", "OBS 장면"), ("yycam", "YYCam"), ("music", "배경음악") };

    public sealed class Block
    {
        public double Start;
        public double End;
        public string Value = "";
    }

    public string Name = "새 타임라인";
    public double Length = 30;
    /// <summary>
    /// Each track key gets an empty list up front, so indexing Blocks by a key from Tracks never
    /// fails, even for a model loaded from JSON that lacks some tracks.
    /// </summary>
    public Dictionary<string, List<Block>> Blocks = Tracks.ToDictionary(t => t.Key, _ => new List<Block>());
    public string? Audio;

    /// <summary>
    /// Absent fields fall back: length to 30, start and end to 0, and an absent or non-array track
    /// to an empty list. Blocks keep the order they had in the JSON.
    /// </summary>
    public static TimelineModel From(JsonObject o)
    {
        var tl = new TimelineModel { Name = ConfigStore.S(o["name"]),
                                     Length = (double?)o["length"] ?? 30,
                                     Audio = (string?)o["audio"] };
        foreach (var (key, _) in Tracks)
        {
            var arr = (o["tracks"]?[key] as JsonArray) ?? new JsonArray();
            foreach (var node in arr)
                tl.Blocks[key].Add(new Block { Start = (double?)node!["start"] ?? 0,
                                               End = (double?)node!["end"] ?? 0,
                                               Value = ConfigStore.S(node!["value"]) });
        }
        return tl;
    }

    public JsonObject ToJson()
    {
        var tracks = new JsonObject();
        foreach (var (key, _) in Tracks)
            tracks[key] = new JsonArray(Blocks[key].OrderBy(b => b.Start).Select(b =>
                (JsonNode)new JsonObject { ["start"] = b.Start, ["end"] = b.End, ["value"] = b.Value }).ToArray());
        return new JsonObject { ["name"] = Name, ["length"] = Length, ["audio"] = Audio, ["tracks"] = tracks };
    }
}

/// <summary>타임라인 편집창 — 눈금·음원 행·3트랙 + 블록 조작(빈 곳 더블클릭으로 추가,
/// 끌어서 옮기기·양끝 늘이기, Delete로 지우기).</summary>
public sealed class TimelineCanvas : FrameworkElement
{
    /// <summary>
    /// Pixel layout: label column width, ruler, audio row and track heights, and the gap between
    /// rows. Edge is the grab width at each block end that turns a drag into a resize.
    /// </summary>
    public const double LeftW = 96, RulerH = 22, AudioH = 56, TrackH = 40, TrackGap = 8, Edge = 6;
    /// <summary>
    /// Times in seconds: the snap grid, the shortest block a drag may leave, the length of a
    /// double-click block, and the longest timeline.
    /// </summary>
    public const double Snap = 0.1, MinLen = 0.2, NewLen = 2.0, MaxLen = 600.0;
    private static readonly Dictionary<string, string> DefaultValue =
        new() { ["yycam"] = "효과", ["music"] = "일시정지" };

    // ---- 모델 단위(0.1초 격자 · 기본 블록 · 화소→초 변환) ----
    /// <summary>0.1초 단위로 맞출게요.</summary>
    public static double SnapT(double x) => Math.Round(Math.Round(x / Snap) * Snap, 1);

    /// <summary>잘 읽히는 최소 50px 안의 눈금 간격.</summary>
    private static double RulerStep(double pps) =>
        new[] { 0.5, 1, 2, 4, 5, 10, 15, 30, 60, 120 }.FirstOrDefault(s => s * pps >= 50, 120);

    /// <summary>표시용 숫자(소수 한 자리까지 · 불필요한 0 떼기).</summary>
    public static string Fmt(double x) => x.ToString("0.#", CultureInfo.InvariantCulture);

    // ---- 캔버스 본체 ----
    private readonly TimelineModel tl;
    /// <summary>
    /// Scene names used for new blocks on the scene track. The first name becomes the default
    /// value.
    /// </summary>
    private readonly List<string> scenes;
    /// <summary>
    /// Called with the new selection, or null, on every select and on each drag step.
    /// </summary>
    private readonly Action<(string Track, TimelineModel.Block Block)?> onSelect;

    public (string Track, TimelineModel.Block Block)? Sel;
    /// <summary>
    /// Drag snapshot: the mode, the time in seconds under the pointer at press (Px), and the
    /// block's start and end at that moment. Each move is measured from this snapshot, so snapping
    /// errors do not build up.
    /// </summary>
    private (string Mode, double Px, double S, double E)? drag;

    public TimelineCanvas(TimelineModel tl, List<string> scenes,
                          Action<(string Track, TimelineModel.Block Block)?> onSelect)
    {
        this.tl = tl; this.scenes = scenes; this.onSelect = onSelect;
        // Leaves room for the ruler, the audio row and each track with its gap, plus 4px at top
        // and bottom: 230px for three tracks.
        MinHeight = 4 + RulerH + AudioH + (TrackH + TrackGap) * TimelineModel.Tracks.Length + 4;
        Focusable = true;
        FocusVisualStyle = null;            // 점선 대신 선택 테두리를 보여요
        UiTheme.Changed += InvalidateVisual;       // 다크·라이트·설정색 바꿀 때 다시 그려요
        // Unsubscribing on Unloaded keeps the static event from holding this canvas after it
        // leaves the tree.
        Unloaded += (_, _) => UiTheme.Changed -= InvalidateVisual;
    }

    /// <summary>
    /// Pixels per second: the drawable width divided by the length, never below 1. For example,
    /// 1000px wide and 30s give (1000 − 96 − 10) / 30 ≈ 29.8.
    /// </summary>
    private double Pps => Math.Max(1, (ActualWidth - LeftW - 10) / Math.Max(tl.Length, 1));
    private double XOf(double t) => LeftW + t * Pps;
    /// <summary>
    /// Inverse of XOf. A point left of the label edge gives a negative time, which callers clamp.
    /// </summary>
    private double TOf(double x) => (x - LeftW) / Pps;

    /// <summary>i번째 트랙 영역(-1 = 음원 행).</summary>
    private Rect TrackRect(int i) => i < 0
        ? new Rect(LeftW, RulerH, Math.Max(0, ActualWidth - LeftW - 10), AudioH)
        : new Rect(LeftW, RulerH + AudioH + TrackGap + (TrackH + TrackGap) * i,
                   Math.Max(0, ActualWidth - LeftW - 10), TrackH);

    /// <summary>
    /// The block is drawn 1px in from each end and 5px from the row's top and bottom. It is at
    /// least 4px wide, so very short blocks stay clickable.
    /// </summary>
    private Rect BlockRect(int i, TimelineModel.Block b)
    {
        var tr = TrackRect(i);
        return new Rect(XOf(b.Start) + 1, tr.Top + 5,
                        Math.Max(4, (b.End - b.Start) * Pps - 2), tr.Height - 10);
    }

    /// <summary>화소 위치 → (트랙 번호, 블록, 편집 방식). 가장 위의 블록에 닿아요.</summary>
    private (int? Track, TimelineModel.Block? Block, string? Mode) Hit(Point p)
    {
        // Only track rows are tested, so the ruler and audio row return no track. The left edge is
        // not tested, so a point over the label column still resolves to that row.
        for (var i = 0; i < TimelineModel.Tracks.Length; i++)
        {
            var tr = TrackRect(i);
            if (p.Y < tr.Top || p.Y > tr.Bottom || p.X > tr.Right) continue;
            var key = TimelineModel.Tracks[i].Key;
            // Walks from the end of the list, which OnRender draws last, so the topmost block wins
            // where blocks overlap.
            for (var k = tl.Blocks[key].Count - 1; k >= 0; k--)
            {
                var b = tl.Blocks[key][k];
                var r = BlockRect(i, b);
                // The left end is tested first. On a block 12px wide or less, a point within 6px
                // of both ends therefore resizes the left end.
                if (r.Contains(p))
                    return (i, b, p.X - r.Left <= Edge ? "left" : r.Right - p.X <= Edge ? "right" : "move");
            }
            // A point inside a row but on no block still returns the track index, which a double
            // click uses to add a block.
            return (i, null, null);
        }
        return (null, null, null);
    }

    private FormattedText Txt(string s, double size, Brush brush, bool bold = false)
    {
        // Passing the DPI lays the text out for the current monitor scale.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        return new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(T.Fonts.UiFamily), FontStyles.Normal,
                         bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, brush, dpi);
    }

    private static void DrawCentered(DrawingContext dc, FormattedText ft, Rect r) =>
        dc.DrawText(ft, new Point(r.Left + (r.Width - ft.Width) / 2, r.Top + (r.Height - ft.Height) / 2));

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area makes empty regions hit-testable, so mouse events
        // arrive even where nothing else is drawn.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        var rFont = T.Fonts.FooterSize;
        // RulerStep picks the first step whose ticks land at least 50px apart, with 120 as the
        // fallback. At 20px/s, steps 0.5, 1 and 2 are too tight, so 4 (80px) is chosen.
        var step = RulerStep(Pps);
        var rulerBrush = UiParts.Brush("ruler");
        var rulerPen = new Pen(rulerBrush, 1);

        double t = 0;
        // The small tolerance keeps the last tick, at the full length, from being skipped when
        // repeated addition drifts just above it.
        while (t <= tl.Length + 1e-6)
        {
            var x = XOf(t);
            dc.DrawLine(rulerPen, new Point(x, 16), new Point(x, RulerH));
            DrawCentered(dc, Txt($"{Fmt(t)}초", rFont, rulerBrush), new Rect(x - 30, 0, 60, 16));
            t += step;
        }

        // Row -1 is the audio row. It is drawn first and shows a message instead of blocks.
        var rows = new List<(int I, string Title)> { (-1, "음원") };
        for (var i = 0; i < TimelineModel.Tracks.Length; i++)
            rows.Add((i, TimelineModel.Tracks[i].Title));
        foreach (var (i, title) in rows)
        {
            var tr = TrackRect(i);
            var lab = Txt(title, T.Fonts.UiSize - 1, UiParts.Brush("text"), true);
            dc.DrawText(lab, new Point(0, tr.Top + (tr.Height - lab.Height) / 2));
            dc.DrawRoundedRectangle(UiParts.Brush("track"), new Pen(UiParts.Brush("card_border"), 1),
                                    tr, 5, 5);
            if (i < 0)
            {
                var msg = tl.Audio != null ? $"{Path.GetFileName(tl.Audio)} (파형 표시는 다음 단계)"
                                           : "음원 없음 — [음원 선택…]으로 넣을 수 있어요";
                DrawCentered(dc, Txt(msg, rFont, UiParts.Brush("muted")), tr);
                continue;
            }
            var key = TimelineModel.Tracks[i].Key;
            var bBrush = UiParts.Brush("block_" + key);
            var bText = UiParts.Brush("block_text");
            foreach (var b in tl.Blocks[key])
            {
                var r = BlockRect(i, b);
                // Selection is matched by reference to the block object, not by equal values.
                var selected = Sel is (_, var sb) && sb == b;
                dc.DrawRoundedRectangle(bBrush,
                    selected ? new Pen(UiParts.Brush("block_selected"), 2) : null, r, 4, 4);
                var ft = Txt(b.Value, rFont, bText);
                // Labels stay on one line, trimmed with an ellipsis to the block width minus
                // padding.
                ft.MaxTextWidth = Math.Max(1, r.Width - 10);
                ft.MaxLineCount = 1;
                ft.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(ft, new Point(r.Left + 6, r.Top + (r.Height - ft.Height) / 2));
            }
        }
    }

    public void Select(string? key, TimelineModel.Block? b = null)
    {
        // A null block clears the selection whatever key is passed. The key is read only when a
        // block is given.
        Sel = b == null ? null : (key!, b);
        onSelect(Sel);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var p = e.GetPosition(this);
        var (i, b, mode) = Hit(p);
        // On a double click the first press has already selected a block and started a drag. The
        // second press adds a block only when it lands on empty space in a track.
        if (e.ClickCount == 2)
        {
            if (i is { } ti && b == null) AddBlock(ti, p);
            return;
        }
        if (b == null) { Select(null, null); return; }
        Select(TimelineModel.Tracks[i!.Value].Key, b);
        // Stores the snapshot that OnMouseMove reads. Capturing the mouse keeps moves and the
        // release arriving even outside the canvas.
        drag = (mode!, TOf(p.X), b.Start, b.End);
        CaptureMouse();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        // With no drag under way, a move only updates the cursor: resize arrows over block ends,
        // the move cursor over a block body, the arrow elsewhere.
        if (drag is not (var mode, var px0, var s0, var e0) || Sel is not (_, var b))
        {
            var (_, hb, hm) = Hit(p);
            Cursor = hm == "left" || hm == "right" ? Cursors.SizeWE
                   : hb != null ? Cursors.SizeAll : Cursors.Arrow;
            return;
        }
        var dt = TOf(p.X) - px0;
        var length = tl.Length;
        // A move keeps the width and clamps the start to [0, length − width]. With length 30, a
        // block 28–29.5 dragged 3s right gets start min(31, 28.5) = 28.5 and end 30. A resize
        // keeps the left end at least MinLen before the end, and the right end at least MinLen
        // after the start and within the length.
        if (mode == "move")
        {
            var w = e0 - s0;
            var s = Math.Min(Math.Max(0, SnapT(s0 + dt)), Math.Max(0, SnapT(length - w)));
            b.Start = s; b.End = SnapT(s + w);
        }
        else if (mode == "left")
            b.Start = Math.Min(Math.Max(0, SnapT(s0 + dt)), SnapT(e0 - MinLen));
        else
            b.End = Math.Max(Math.Min(length, SnapT(e0 + dt)), SnapT(s0 + MinLen));
        // The owner is told after each step, so its start and length fields follow the drag live.
        onSelect(Sel);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Clearing the snapshot ends the drag, so later moves only change the cursor.
        drag = null;
        ReleaseMouseCapture();
    }

    private void AddBlock(int i, Point p)
    {
        // DefaultValue only holds entries for the non-scene keys, so each track other than scene
        // needs an entry there.
        var key = TimelineModel.Tracks[i].Key;
        var length = tl.Length;
        // The start is clamped to [0, length − MinLen] and the end to the length. With length 30,
        // a double click at 29.5s gives a block from 29.5 to 30.
        var s0 = Math.Min(Math.Max(0, SnapT(TOf(p.X))), Math.Max(0, SnapT(length - MinLen)));
        // 새 블록은 장면 트랙에서 첫 장면으로 만들어요(장면이 없으면 이름 기본값)
        var val = key == "scene" ? (scenes.Count > 0 ? scenes[0] : "장면") : DefaultValue[key];
        var b = new TimelineModel.Block { Start = s0, End = Math.Min(length, SnapT(s0 + NewLen)), Value = val };
        tl.Blocks[key].Add(b);
        // The new block becomes the selection, so it can be edited right away.
        Select(key, b);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Delete only works while the canvas has keyboard focus, which a mouse press gives it.
        if (e.Key == Key.Delete && Sel != null)
        {
            DeleteSelected();
            e.Handled = true;
        }
    }

    /// <summary>선택한 블록을 지워요.</summary>
    public void DeleteSelected()
    {
        if (Sel is not (var key, var b)) return;
        // The block is removed by reference, and clearing the selection tells the owner to hide
        // its detail fields.
        tl.Blocks[key].Remove(b);
        Select(null, null);
    }
}
