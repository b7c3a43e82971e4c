/*
 * Runs an in-app feedback dialog where a signed-in user picks a topic, writes a message and sees
 * their earlier messages with any replies. The constructor builds the form and calls Load. Load
 * sends the account's list request to a background thread through RunJob and hands the result to
 * Loaded, which rebuilds the rows panel. Send checks the trimmed text and posts it through the
 * same RunJob path, and Sent reloads the list on success. Both jobs share the busy flag, so a send
 * is ignored while any request is still running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

using static NORVIVO.UiParts;

namespace NORVIVO;

/// <summary>C# 포팅 — SupportDialog. 앱 안쪽에서 보내는 의견함(v0.0.52). 계정 기능이라 로그인이 필요해요.
/// 요청/답글 본문은 응답 항목 단위 삽입순서 보존(rows 빌더).</summary>
public sealed class SupportDialog
{
    /// <summary>
    /// The timestamp is read as UTC when it carries no offset, converted to local time and
    /// formatted as month-day hour:minute. Null or unparseable input gives an empty string instead
    /// of throwing.
    /// </summary>
    public static string When(string iso)
    {
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d.ToLocalTime().ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "";
    }

    /// <summary>
    /// A non-empty reply wins over the status field, so an answered item shows as done with the
    /// "hit" colour key even if its status was never set to done. Otherwise status "done" maps to
    /// checked, and any other or absent status maps to waiting.
    /// </summary>
    public static (string Key, string Color) State(JsonObject it)
    {
        if (!string.IsNullOrEmpty((string?)it["reply"])) return ("support_done", "hit");
        return (string?)it["status"] == "done" ? ("support_checked", "") : ("support_wait", "");
    }

    /// <summary>
    /// API errors show their own message and offline errors show a fixed label. Any other exception
    /// shows its type name plus its message, so unexpected failures still say something.
    /// </summary>
    public static string ErrorText(Exception e) => e is ApiError a ? a.Message
        : e is OfflineException ? T.Label("support_offline") : $"{e.GetType().Name}: {e.Message}";

    /// <summary>select 순서와 1:1 — 바꾸면 서버 계약(제목 라벨)이 바뀌어요.</summary>
    public static readonly string[] Topics = { "idea", "review", "issue", "suggest", "etc" };
    /// <summary>
    /// Bounds on the trimmed message length. The maximum is also set as the text box MaxLength.
    /// </summary>
    private const int BodyMin = 5, BodyMax = 2000;

    private readonly Window w;
    private readonly ComboBox topic;
    private readonly TextBox body;
    private readonly TextBlock note;
    private readonly Button sendBtn;
    private readonly StackPanel rows = new();
    /// <summary>
    /// True from the moment RunJob starts until its completion callback runs on the UI thread.
    /// </summary>
    private bool busy;

    public SupportDialog(Window owner)
    {
        (w, var c) = Dialogs.NewDialog(owner, T.Label("support_title"), 520);

        Add(c, Text(T.Label("support_intro"), "Muted", true), Gap);
        topic = new ComboBox { ItemsSource = Topics.Select(k => T.Label("support_topic_" + k)).ToList(), SelectedIndex = 0 };
        Add(c, HBox(new FrameworkElement[] { Text(T.Label("support_topic")), topic }, null, 2), Gap);
        Add(c, Text(T.Label("support_body")), HalfGap);
        body = Field("", "FieldArea");
        body.Tag = T.Label("support_body_hint");      // 여러 줄 자리표시자 — 위쪽에 붙어 겹침 없음
        body.MaxLength = BodyMax;
        // Alignment waits for Loaded because the template parts and the final width do not exist
        // before then.
        body.Loaded += (_, _) => AlignHint(body);    // 폭이 정해지면 안내문을 실제 첫 줄 시작점에 맞춰요
        Add(c, body, HalfGap);
        note = Text("", "Muted", true);
        sendBtn = Btn(T.Label("support_send"), "Primary", Send);
        Add(c, HBox(new FrameworkElement[] { note, sendBtn }, null, 0), Gap);

        Add(c, CardTitle(T.Label("support_mine")), HalfGap);
        Add(c, rows, Gap);

        Add(Dialogs.Footer(w), HBox(new FrameworkElement[] { Btn(T.Label("dlg_close"), null, () => w.DialogResult = true) }, null, 0), Gap);
        // The list loads at once, so the dialog opens showing past messages, a loading line or the
        // login notice.
        Load();
    }

    /// <summary>자리표시자를 본문의 실제 첫 줄 시작점으로 보내요(글자 높이만큼 내려가던 문제).
    /// 템플릿에 텍스트 자리표시자(Ph)와 테두리(Bd)가 있을 때만 옮겨요.</summary>
    private static void AlignHint(TextBox box)
    {
        box.ApplyTemplate();                                // 만들어진 템플릿에서 이름으로 찾아요
        if (box.Template.FindName("Ph", box) is not TextBlock ph ||
            box.Template.FindName("Bd", box) is not Border bd) return;
        // Forcing layout makes the character rectangle below reflect the box's real width and
        // padding.
        box.UpdateLayout();
        Rect r = box.GetRectFromCharacterIndex(0);            // 첫 글자의 실제 그려지는 시작점
        if (r.IsEmpty) return;
        // The border's inner start is translated into text box coordinates, and the margin is the
        // gap to the first character. For example, a first character at x 8 and an inner start at
        // x 6 give a left margin of 2. Negative gaps clamp to 0.
        Point p = bd.TranslatePoint(new Point(bd.BorderThickness.Left + bd.Padding.Left,   // 상자 안쪽 시작점
                                              bd.BorderThickness.Top + bd.Padding.Top), box);
        ph.Margin = new Thickness(Math.Max(0, r.X - p.X), Math.Max(0, r.Y - p.Y), 0, 0);
    }

    /// <summary>계정 동기화처럼, 느린 네트워크 일을 창을 멈추지 않게 백그라운드로 해요.</summary>
    private void RunJob<TR>(Func<TR> work, Action<bool, TR?, Exception?> done)
    {
        busy = true;
        // The work runs on a pool thread and any exception is caught there, so a failure reaches
        // done as ok=false with the exception instead of being lost on the worker.
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            var r = default(TR); Exception? err = null;
            try { r = work(); } catch (Exception e) { err = e; }
            // BeginInvoke returns to the dialog's UI thread. Busy is cleared before done runs, so
            // the callback can start another job, as Sent does through Load.
            _ = w.Dispatcher.BeginInvoke((Action)(() => { busy = false; done(err == null, r, err); }));
        });
    }

    private void Load()
    {
        // Without a current account, the list is replaced by a login notice and the send button is
        // disabled.
        if (Account.Current is not { } a) { ShowText(T.Label("support_login")); sendBtn.IsEnabled = false; return; }
        ShowText(T.Label("support_loading"));
        RunJob(a.SupportList, Loaded);
    }

    private void Loaded(bool ok, List<JsonObject>? items, Exception? err)
    {
        // When ok is false, err is never null, because RunJob only reports failure after catching
        // an exception.
        if (!ok) { ShowText(ErrorText(err!)); return; }
        if (items == null || items.Count == 0) { ShowText(T.Label("support_empty")); return; }
        rows.Children.Clear();
        // Counts items so that only the first box gets a zero top border and every later one gets
        // a 1px separator line.
        var first = 0;
        foreach (var it in items)
        {
            var c = new StackPanel();
            var (stateKey, color) = State(it);
            Add(c, HBox(new FrameworkElement[] { Text($"{When((string?)it["created_at"])} · {(string?)it["topic_name"]}", "Muted"),
                                                 Chip(T.Label(stateKey), color) }, HalfGap, 2), HalfGap);
            Add(c, Text((string?)it["body"] ?? "", wrap: true), HalfGap);
            // The reply header and text appear only when the reply has at least one character.
            if ((string?)it["reply"] is { Length: > 0 } reply)
            {
                Add(c, Text($"{T.Label("support_reply")} · {When((string?)it["replied_at"])}", "Bold"), HalfGap);
                Add(c, Text(reply, "Muted", true), HalfGap);
            }
            var box = new Border { Child = c,
                                   Padding = new Thickness(0, HalfGap, 0, HalfGap),
                                   BorderThickness = new Thickness(0, first++ == 0 ? 0 : 1, 0, 0) };
            box.SetResourceReference(Border.BorderBrushProperty, "C.row_line");
            Add(rows, box, HalfGap);        // 구분선은 항목 위쪽 테두리로, 첫 항목에는 없어요
        }
    }

    /// <summary>
    /// Replaces whatever the rows panel holds with one muted message. The loading, empty, error and
    /// login states all use it.
    /// </summary>
    private void ShowText(string text) { rows.Children.Clear(); Add(rows, Text(text, "Muted", true), null); }

    private void Send()
    {
        var text = body.Text.Trim();
        // The length check runs before the busy and account checks, so the short-text notice shows
        // even while a request is running.
        if (text.Length < BodyMin) { note.Text = T.Label("support_short"); return; }
        if (Account.Current is not { } acc || busy) return;
        // Max guards a SelectedIndex of -1 by falling back to the first topic.
        var kind = Topics[Math.Max(0, topic.SelectedIndex)];
        sendBtn.IsEnabled = false;
        note.Text = T.Label("support_sending");
        // The slice keeps the sent text within BodyMax even if the box somehow held more.
        RunJob(() => { acc.SupportSend(kind, text.Length > BodyMax ? text[..BodyMax] : text); return true; }, Sent);
    }

    private void Sent(bool ok, bool _, Exception? err)
    {
        sendBtn.IsEnabled = true;       // 성공·실패 둘 다 풀어요
        if (!ok) { note.Text = ErrorText(err!); return; }
        // The text is cleared only on success, so a failed send leaves the message in place to try
        // again.
        body.Clear();
        note.Text = T.Label("support_sent");
        // Reloading makes the newly sent message appear in the list below.
        Load();
    }

    public void Run() => w.ShowDialog();
}
