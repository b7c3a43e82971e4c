/*
 * Cleans local log files and uploads them through Account.SendLog, either as short problem reports
 * or as chunked broadcast and hidden-browser transcripts. Mask and General hide nicknames, IDs,
 * paths and addresses and flatten varying details, Report builds a report from them, and Problem
 * decides which run logs need one. The three public send methods each take SendLock, load the JSON
 * progress file, send, and save progress after each file or chunk, so a later call resumes after a
 * network failure. SendRange tracks byte offsets and per-chunk progress, and BroadcastParts splits
 * text into headed chunks. Keys in the progress file that this code does not use are written back
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NORVIVO;

public static class LogUpload
{
    /// <summary>
    /// App tags every upload and is also part of the log file prefix and the app-log offset key, so
    /// changing it changes which files and stored offsets are found.
    /// </summary>
    private const string App = "csharp";
    private const string Prefix = App + "_";
    private const int ReportLast = 5;
    /// <summary>
    /// WarnMax limits the distinct warnings kept in a report and also the length of the widget
    /// retry list.
    /// </summary>
    private const int WarnMax = 50;
    /// <summary>
    /// LineMax is the longest a generalized line may be after trimming.
    /// </summary>
    private const int LineMax = 300;
    /// <summary>
    /// ErrorMax keeps the last characters of an app_error report, so the newest errors survive the
    /// cut.
    /// </summary>
    private const int ErrorMax = 20000;
    /// <summary>
    /// MaxPerRun counts only reports the server accepted; files that are examined but not sent do
    /// not count toward it.
    /// </summary>
    private const int MaxPerRun = 3;
    /// <summary>
    /// BroadcastMax is the character budget per uploaded chunk; BroadcastParts reserves 200 of it
    /// for the header line.
    /// </summary>
    private const int BroadcastMax = 1000000;
    private const string MaskText = "<닉네임>";
    private const string OffsetKey = "app_log_offset_" + App;

    /// <summary>
    /// Recomputed on every access, under local application data in a folder named by AppInfo.Id.
    /// </summary>
    private static string StateFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppInfo.Id, "logs_sent.json");

    // ------------------------------------------------------------ 가림
    // 알림에 실린 닉네임을 모아 기록의 다른 곳에서도 가린다.

    public static string Mask(string text)
    {
        // A set, so each name is replaced once no matter how many lines it was captured from.
        var names = new HashSet<string>();
        foreach (var line in text.Split('\n'))
            foreach (var rx in NickPatterns)
            {
                var m = rx.Match(line);
                // The trimmed capture is checked against the NotNick placeholders, but the
                // untrimmed capture is stored, so replacement matches the exact text in the log.
                if (m.Success && !NotNick.Contains(m.Groups[1].Value.Trim()))
                    names.Add(m.Groups[1].Value);
            }
        // Longest first: with names "ab" and "abc", replacing "ab" first would leave the mask
        // followed by "c", while this order masks "abc" whole.
        foreach (var name in names.OrderByDescending(n => n.Length))
            text = text.Replace(name, MaskText);

        // 후원 원본, 아이디, 사용자 폴더, 이메일, 방송 주소.
        text = RawText.Replace(text, "[원문: <가림>]");
        // IdText removes everything inside the parenthesized ID note up to its first closing
        // parenthesis.
        text = IdText.Replace(text, "(아이디 <가림>)");
        // Keeps the drive and Users folder in group 1 and masks only the account folder name after
        // it.
        text = UserDir.Replace(text, "$1<사용자>");
        text = EmailText.Replace(text, "<이메일>");
        // Group 1 keeps the host, so the report still shows which site was involved, while the
        // path after it is masked.
        text = PandaUrl.Replace(text, "$1/<가림>");
        return text;
    }

    // ------------------------------------------------------------ 요약

    /// <summary>기록 한 줄에서 시각·경로·이름·숫자를 지워 일반화한다. keepFile이면 경로의 파일 이름은 보존한다.</summary>
    public static string General(string ln, bool keepFile = false)
    {
        // Timestamps are removed only at the start of a line, so the same warning logged at
        // different times generalizes to identical text and Report can count it as one.
        ln = StampDate.Replace(ln, "");                         // [2026-07-01 20:15:03]
        ln = StampTime.Replace(ln, "");                         // [20:15:03]·[20:15:03.412432]
        // With keepFile, group 1 holds the last path segment: "D:\data\run\a.log" keeps "\a.log"
        // after the placeholder; otherwise the whole path becomes the placeholder.
        ln = PathText.Replace(ln, keepFile ? "<경로>\\$1" : "<경로>");
        ln = Quoted.Replace(ln, "'<이름>'");                    // 'Wait for window: ...'·파일 이름
        ln = RuleName.Replace(ln, "「<규칙>」");
        ln = BackQuoted.Replace(ln, "`<이름>`");
        // Double-quoted text survives when keepFile is set, so app_error lines keep their quoted
        // detail.
        if (!keepFile) ln = DoubleQuoted.Replace(ln, "\"<이름>\""); // XPath·화면 글자
        // Runs after the path and quote steps, turning any number directly followed by the count
        // suffix into "N".
        ln = Count.Replace(ln, "N개");
        ln = Hearts.Replace(ln, "하트 N");
        ln = Music.Replace(ln, "$1<음악 앱·곡>");               // 음악 앱 종류나 곡 정보
        ln = Email.Replace(ln, "<이메일>");
        ln = ln.Trim();
        // Lines longer than LineMax are cut to the first LineMax characters; shorter ones pass
        // unchanged.
        return ln.Length <= LineMax ? ln : ln[..LineMax];
    }

    /// <summary>기록을 가리고 줄여 문제 보고서를 만든다. app_error는 오류 기록의 끝 ErrorMax자까지 보낸다.</summary>
    public static string Report(string file, string reason, string text)
    {
        // Masking runs on the whole text before splitting, so a nickname captured from any line is
        // hidden on every line; blank lines are then dropped.
        var log = Mask(text).Split('\n').Where(l => l.Trim().Length > 0).ToList();

        // The header indexes Kinds with reason, which throws for any reason other than its three
        // keys.
        var lines = new List<string>
        {
            $"{AppInfo.Name} {AppInfo.Version} ({App}) · Windows 빌드 {Environment.OSVersion.Version.Build}",
            "기록: " + file + " · " + Kinds[reason],
        };

        if (reason == "app_error")
        {
            // 프로그램 자체가 던진 오류는 기록 줄을 모두 보낸다.
            var err = string.Join("\n", log.Select(l => General(l, true)));
            // Keeps the tail: a 25000-character error text is cut to its last 20000 characters.
            var cut = err.Length > ErrorMax ? err[^ErrorMax..] : err;
            return string.Join("\n", lines) + "\n\n[오류 기록]\n" + cut;
        }

        // Only the first line carrying the OBS version is used.
        var obs = log.Select(l => Regex.Match(l, "버전: (\\S+) / 포터블")).FirstOrDefault(m => m.Success);
        if (obs != null) lines.Add("OBS " + obs.Groups[1].Value);

        // Counts lines containing the marker, not occurrences within a line.
        int count(string what) => log.Count(l => l.Contains(what));
        lines.Add($"후원알림 {count("후원자 확정:")}번 · 연출 규칙 {count("◆ 연출 규칙 「")}번 · 수동 시험 {count("▷ 수동 시험: 하트")}번");

        // 같은 경고는 줄이고 횟수를 붙인다.
        var warnings = new List<(string Text, int Count)>();
        // Warnings are compared after General, so the same warning at three times becomes one
        // entry marked "(×3)". Once WarnMax distinct entries are held, new ones are dropped, but
        // repeats of held ones are still counted.
        foreach (var l in log.Where(l => l.Contains('⚠')))
        {
            var g = General(l);
            var i = warnings.FindIndex(w => w.Text == g);
            if (i >= 0) warnings[i] = (g, warnings[i].Count + 1);
            else if (warnings.Count < WarnMax) warnings.Add((g, 1));
        }
        lines.AddRange(new[] { "", "[경고]" });
        lines.AddRange(warnings.Count > 0
            ? warnings.Select(w => w.Count > 1 ? $"{w.Text} (×{w.Count})" : w.Text)
            : new[] { "없음" });

        if (reason == "crash")
        {
            lines.AddRange(new[] { "", "[마지막 기록]" });
            // Takes the last ReportLast nonblank lines; Math.Max keeps the Skip count at zero when
            // the log has fewer lines.
            lines.AddRange(log.Skip(Math.Max(0, log.Count - ReportLast)).Select(l => General(l)));
        }
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Maps each reason code to the label shown in the report header.
    /// </summary>
    private static readonly Dictionary<string, string> Kinds = new()
    {
        ["crash"] = "비정상 종료", ["warning"] = "경고 있음", ["app_error"] = "예상 못 한 오류",
    };

    // 닉네임이 든 줄: "후원자 확정: <닉네임> / 하트"·"OCR(...) → <닉네임> / 하트"·"— <닉네임> / 하트 N개 / "·"일반 알림(#12 <닉네임>/"·"「규칙」 — #12 <닉네임>/" 계열.
    private static readonly Regex[] NickPatterns =
    {
        new("후원자 확정: (.+?) / 하트"),
        new("(?:OCR|글자 읽기)\\([^)]*\\) → (.+?) / 하트"),
        new("— (.+) / 하트 [^/]+개 / "),
        new("일반 알림\\(#\\d+ (.+)/[^/]+\\) →"),
        new("◆ 연출 규칙 「[^」]*」 — #\\d+ (.+)/[^/]+$"),
        new("규칙 「[^」]*」 (.+)/[^/:]+: "),
        new("카드 추가 — (.+) \\d+개 [·(]"),
        new("시그벽꾸: (.+) \\d+개 카드가 이미 있어"),
        new("시그벽꾸 [^-]+ - (.+) \\(\\d\\d:\\d\\d:\\d\\d\\)"),
        new("위젯 데이터: 후원 (.+?) / 하트"),
        new("◇ (?:두산선물|연속선물) (?:감지|끝|이어짐): (.+?) 님 — "),
        new("◇ 하트 선물 간격이 달라 이어진 것으로 보지 않음: (.+?) 님 — "),
        new("(?:팬클럽 회장|열혈팬 \\d위) (.+?) 님 입장"),
        new("◆ 두산 규칙 「[^」]*」 — (.+?) 님 두산선물"),
        new("◆ 연출 규칙 「[^」]*」 — #두산 (.+)/[^/]+$"),
    };

    /// <summary>
    /// NotNick lists captures that are placeholders rather than names, including the empty string.
    /// </summary>
    private static readonly HashSet<string> NotNick = new() { "?", "(인식 실패)", "수동 시험", "None", "" };

    // 후원 원본, 아이디, 로컬 경로, 이메일, 방송 주소.
    private static readonly Regex EmailText = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}");
    /// <summary>
    /// The greedy ".*" masks up to the last closing bracket on the line, not the first.
    /// </summary>
    private static readonly Regex RawText = new(@"\[원문: .*\]");
    private static readonly Regex IdText = new(@"\(아이디 [^)]*\)");
    private static readonly Regex UserDir = new(@"(?i)([A-Z]:\\Users\\)[^\\\s'""]+");
    /// <summary>
    /// Subdomains are optional and the host match ignores case.
    /// </summary>
    private static readonly Regex PandaUrl = new(@"(?i)((?:[a-z0-9-]+\.)?(?:pandahp\.kr|pandalive\.co\.kr))/[^\s)]*");

    private static readonly Regex StampDate = new(@"^\s*\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\]\s*");
    private static readonly Regex StampTime = new(@"^\s*\[\d\d:\d\d:\d\d(?:\.\d+)?\]\s*");
    /// <summary>
    /// Matches a drive letter, any folders ending in a backslash, and the last segment as group 1;
    /// whitespace and quotes end the path.
    /// </summary>
    private static readonly Regex PathText = new(@"(?i)\b[A-Z]:\\(?:[^\\\s'""]+\\)*([^\\\s'""]*)");
    private static readonly Regex Quoted = new(@"'[^']*'");
    private static readonly Regex RuleName = new(@"「[^」]*」");
    private static readonly Regex BackQuoted = new("`[^`]*`");
    private static readonly Regex DoubleQuoted = new("\"[^\"]*\"");
    private static readonly Regex Count = new(@"\d+개");
    private static readonly Regex Hearts = new(@"하트 \d+");
    private static readonly Regex Music = new(@"(배경음악 일시정지: ).*");
    /// <summary>
    /// General uses this pattern, whose \w also matches non-ASCII letters, while Mask uses
    /// EmailText.
    /// </summary>
    private static readonly Regex Email = new(@"[\w.+-]+@[\w-]+\.[\w.]+");

    // ------------------------------------------------------------ 보내기

    // 보냈는지 적는 파일을 도는 보내기가 겹치지 않게 한다.
    private static readonly object SendLock = new();

    /// <summary>
    /// Thrown when the state file exists but cannot be read or has wrong-typed fields; callers
    /// return before SaveState, so an unreadable file is never overwritten with an empty state.
    /// </summary>
    private sealed class StateUnreadable : Exception;

    /// <summary>보낸 기록 상태. Raw에는 이 프로그램이 모르는 항목도 보존되어, 저장 때 함께 다시 쓴다.</summary>
    private sealed class State
    {
        /// <summary>
        /// Raw is the parsed document; SaveState writes the known fields back into it.
        /// </summary>
        public JsonObject Raw = new();
        /// <summary>
        /// AppLogOffset is the byte position already examined in the app error log.
        /// </summary>
        public long AppLogOffset;
        /// <summary>
        /// Files holds names of run logs already examined, whether or not a report was sent.
        /// </summary>
        public List<string> Files = new();
        /// <summary>
        /// Broadcast maps broadcast log names to the number of bytes already handled.
        /// </summary>
        public JsonObject Broadcast = new();
        /// <summary>
        /// When true, the next SendBroadcastLogs records every existing file at its current size
        /// instead of sending it.
        /// </summary>
        public bool BroadcastNew;
        /// <summary>
        /// Widget maps hidden-browser file names to bytes already handled, the done map SendRange
        /// uses for them.
        /// </summary>
        public JsonObject Widget = new();
        /// <summary>
        /// WidgetRetry lists broadcast log names whose widget upload failed; they are retried even
        /// when the broadcast log has no new bytes.
        /// </summary>
        public List<string> WidgetRetry = new();
        /// <summary>
        /// Parts holds per-chunk progress keyed "reason:name", with from, upto and sent.
        /// </summary>
        public JsonObject Parts = new();
    }

    private static State LoadState()
    {
        string raw;
        // A missing file or folder means nothing was recorded yet, so it reads as an empty object;
        // other read failures make the state unreadable.
        try { raw = File.ReadAllText(StateFile, Encoding.UTF8); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { raw = "{}"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new StateUnreadable(); }
        JsonObject o;
        // JSON that parses to anything but an object, such as an array or a number, also counts as
        // unreadable.
        try { o = JsonNode.Parse(raw) as JsonObject ?? throw new StateUnreadable(); }
        catch (JsonException) { throw new StateUnreadable(); }

        var files = new List<string>();
        if (o["files"] is JsonArray fs)
        {
            // Any non-string entry in files makes the whole state unreadable.
            foreach (var n in fs)
                files.Add(n is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : throw new StateUnreadable());
        }
        else if (o["files"] != null)
            throw new StateUnreadable();

        long offset = 0;
        if (o[OffsetKey] is JsonValue ov)
        {
            // The offset must be a JSON number that fits a long; a string such as "5" is rejected.
            if (ov.GetValueKind() != JsonValueKind.Number || !ov.TryGetValue<long>(out offset))
                throw new StateUnreadable();
        }
        else if (o[OffsetKey] != null)
            throw new StateUnreadable();

        var st = new State { Raw = o, Files = files, AppLogOffset = offset };

        // broadcast_v2 표식이 없으면 예전에 적은 방송 기록 위치를 버리고 처음부터 다시 읽는다.
        if (o["broadcast"] is not JsonObject bp)
            st.BroadcastNew = true;
        else
        {
            // Stored broadcast positions are used only when broadcast_v2 is true; otherwise
            // Broadcast stays empty and BroadcastNew false, so every broadcast log is read from
            // its first byte.
            if (o["broadcast_v2"] is JsonValue bv && bv.GetValueKind() == JsonValueKind.True)
            { st.Broadcast = bp; st.BroadcastNew = o["broadcast_new"] is JsonValue nv && nv.GetValueKind() == JsonValueKind.True; }
            else
            {
                o.Remove("broadcast_new");
            }
        }
        // Set in Raw so the next SaveState writes the marker.
        o["broadcast_v2"] = true;
        if (o["widget"] is JsonObject w) st.Widget = w;
        if (o["parts"] is JsonObject pt) st.Parts = pt;
        // Unlike files, non-string entries here are dropped rather than failing the load.
        if (o["widget_retry"] is JsonArray wr)
            st.WidgetRetry = wr.Select(x => x is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null)
                .OfType<string>().ToList();
        return st;
    }

    private static void SaveState(State st)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        // Keeps only the last 500 names added; a log whose name falls off and still exists would
        // be examined again.
        if (st.Files.Count > 500) st.Files = st.Files.Skip(st.Files.Count - 500).ToList();
        st.Raw["files"] = new JsonArray(st.Files.Select(f => (JsonNode)f).ToArray());
        st.Raw[OffsetKey] = st.AppLogOffset;
        // Clones are stored because a JsonNode can have only one parent, and these objects may
        // already be children of Raw.
        st.Raw["broadcast"] = st.Broadcast.DeepClone();
        st.Raw["widget"] = st.Widget.DeepClone();
        st.Raw["parts"] = st.Parts.DeepClone();
        st.Raw["widget_retry"] = new JsonArray(st.WidgetRetry.Select(f => (JsonNode)f).ToArray());
        if (st.BroadcastNew) st.Raw["broadcast_new"] = true; else st.Raw.Remove("broadcast_new");
        // Writing to a temporary file and then moving it over the old one means the state file is
        // replaced only after a complete write.
        var tmp = StateFile + ".tmp";
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(tmp, st.Raw.ToJsonString(), new UTF8Encoding(false));
        File.Move(tmp, StateFile, true);
    }

    /// <summary>
    /// Missing, non-numeric or non-fitting values read as 0, so an unknown file starts from its
    /// first byte.
    /// </summary>
    private static long LongOf(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<long>(out var x) ? x : 0;

    /// <summary>
    /// 적어 둔 위치부터 파일 끝까지를 조각으로 나눠 보내고, 조각을 보낼 때마다 어디까지 보냈는지 저장한다.
    /// 서버가 400·413으로 거절하면 파일 끝까지 보낸 것으로 적고 멈춘다.<br/>
    /// 네트워크 오류는 그대로 올린다 — 다음에는 보낸 조각 뒤부터 이어서 보낸다.
    /// </summary>
    private static int SendRange(Account acc, State st, JsonObject done, string name, byte[] raw,
        string reason, string what, Func<string, List<string>> parts)
    {
        // Returns the number of chunks the server accepted.
        int sent = 0;
        // The reason prefix keeps progress apart when the same file name is sent under different
        // reasons.
        var key = reason + ":" + name;
        // done is st.Broadcast or st.Widget, so updates to it are persisted by SaveState.
        var offset = LongOf(done[name]);
        while (raw.Length > offset)
        {
            var upto = raw.Length;
            int skip = 0;
            // 같은 구간에서 보낸 조각이 남아 있으면 뒤만 다시 읽는다.
            if (st.Parts[key] is JsonObject p && LongOf(p["from"]) == offset)
            {
                // Resume example: a 5000-byte file at offset 0 splits into 3 chunks, 2 are sent,
                // then a network error leaves {from 0, upto 5000, sent 2}. If the file is 6000
                // bytes on the next call, upto is 5000 and skip is 2, so only chunk 3 is sent, and
                // the loop then handles bytes 5000 to 6000.
                var u = LongOf(p["upto"]);
                // A stored upto beyond the current length, as after the file shrank, is ignored
                // and the range runs to the end.
                if (u > offset && u <= raw.Length) { upto = (int)u; skip = (int)LongOf(p["sent"]); }
            }
            // Skipping already-sent chunks only lines up because the same bytes go through the
            // same parts function and yield the same chunks.
            var chunks = parts(Encoding.UTF8.GetString(raw, (int)offset, (int)(upto - offset)).Replace("\r\n", "\n"));
            for (int i = skip; i < chunks.Count; i++)
            {
                // Network errors propagate out of the loop, leaving the saved Parts record for the
                // next call.
                try { acc.SendLog(new() { ["app"] = App, ["version"] = AppInfo.Version, ["file"] = name, ["reason"] = reason, ["text"] = chunks[i] }); }
                catch (ApiError e) when (Rejected(e))
                {
                    Account.Note($"[{what}] 서버가 받지 않아 다시 보내지 않습니다: {name} ({Account.Why(e)})");
                    // A rejected chunk marks the whole file as done, including any bytes after
                    // upto.
                    done[name] = raw.Length;
                    st.Parts.Remove(key);
                    SaveState(st);
                    return sent;
                }
                sent++;
                // Progress is saved after every chunk, so after a later failure only unsent chunks
                // are sent again.
                st.Parts[key] = new JsonObject { ["from"] = offset, ["upto"] = upto, ["sent"] = i + 1 };
                SaveState(st);
            }
            // The range is complete, so the done offset advances and the chunk record is dropped.
            done[name] = upto;
            st.Parts.Remove(key);
            SaveState(st);
            // A second pass happens only when a stored upto ended before the current end of the
            // file.
            offset = upto;
        }
        return sent;
    }

    // ------------------------------------------------------------ 방송 기록

    private static readonly Regex WidgetStamp = new(@"recordings[\\/]obs_ws_(\d{6})\.jsonl");
    /// <summary>
    /// Matches lines that begin, after optional whitespace, with "&gt;&gt;" or "&lt;&lt;" and a
    /// space.
    /// </summary>
    private static readonly Regex RawLine = new(@"^\s*(>>|<<) ");

    /// <summary>기록에 방송 송출·시작·중지가 들어 있는지. 실제로 방송하지 않은 기록은 보내지 않도록 한다.</summary>
    private static bool BroadcastSeen(string text)
        => text.Contains("방송 상태: 송출 중") || text.Contains("● 방송 시작") || text.Contains("○ 방송 중지");

    /// <summary>방송 기록에서 OBS websocket 원문(>> <<) 줄을 빼고 닉네임 등을 가린다.</summary>
    public static string BroadcastText(string text)
        => string.Join("\n", Mask(text).Split('\n').Where(l => !RawLine.IsMatch(l)));

    /// <summary>방송 기록을 BroadcastMax 안쪽 덩이로 나누고, 덩이마다 "이름 순번/전체" 머리줄을 붙인다.</summary>
    private static List<string> BroadcastParts(string name, string body, string what = "방송 기록")
    {
        var chunks = new List<string>();
        var cur = new List<string>();
        int n = 0;
        foreach (var line in body.Split('\n'))
        {
            // The budget is BroadcastMax minus 200, that is 999800 characters; cur.Count > 0
            // avoids an empty chunk. Three lines of 600000 characters each give 3 chunks, since
            // any two together exceed the budget.
            if (cur.Count > 0 && n + line.Length + 1 > BroadcastMax - 200)
            {
                chunks.Add(string.Join("\n", cur));
                cur.Clear(); n = 0;
            }
            // A single line longer than the budget is cut to the budget.
            cur.Add(line.Length > BroadcastMax - 200 ? line[..(BroadcastMax - 200)] : line);
            n += line.Length + 1;
        }
        // The last chunk is always added, so an empty body still yields one chunk with a header.
        chunks.Add(string.Join("\n", cur));
        var head = $"{AppInfo.Name} {AppInfo.Version} ({App}) · {what} · {name}";
        // The "(i/total)" numbering appears only when there is more than one chunk.
        return chunks.Select((c, i) => head + (chunks.Count > 1 ? $" ({i + 1}/{chunks.Count})" : "") + "\n\n" + c).ToList();
    }
    /// <summary>방송 기록이 가리키는 숨은 브라우저 기록을 읽을 줄로 바꿔 보낸다. 읽지 못한 파일은 건너뛴다.</summary>
    private static int SendWidget(Account acc, string logName, string rawText, State st)
    {
        int sent = 0;
        var dir = Path.Combine(Util.DataDir, "recordings");
        // Stamps come from paths mentioned anywhere in the whole broadcast log, and Distinct sends
        // each widget file once per call.
        foreach (var stamp in WidgetStamp.Matches(rawText).Select(m => m.Groups[1].Value).Distinct())
        {
            var wname = "widget_" + stamp + ".jsonl";

            byte[] data;
            try
            {
                // ReadWrite sharing lets a file that is still being written be read.
                using var s = new FileStream(Path.Combine(dir, wname), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var ms = new MemoryStream(); s.CopyTo(ms); data = ms.ToArray();
            }
            catch (IOException) { continue; }
            catch (UnauthorizedAccessException) { continue; }

            // Progress is kept in st.Widget under the widget file name, with the broadcast log
            // name in each chunk header.
            sent += SendRange(acc, st, st.Widget, wname, data, "widget", "방송 기록", part =>
            {
                var text = WidgetText(part);
                // A range with no parsable lines yields no chunks, and SendRange then marks the
                // range as done.
                return text == "" ? new() : BroadcastParts(logName, text, $"숨은 브라우저 기록 · {wname}");
            });
        }
        return sent;
    }

    /// <summary>방송 기록 파일 하나를 보낸다. 보낸 기록 파일을 읽지 못하면 보내지 않는다.</summary>
    public static int SendBroadcast(Account acc, string path, bool force = false)
    {
        lock (SendLock)
        {
            State st;
            try { st = LoadState(); }
            catch (StateUnreadable) { StateFailed(); return 0; }
            return SendBroadcast(acc, path, st, force);
        }
    }

    private static int SendBroadcast(Account acc, string path, State st, bool force = false)
    {
        var name = Path.GetFileName(path);
        // Bytes already handled for this file name.
        var offset = LongOf(st.Broadcast[name]);
        byte[] raw;
        using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var ms = new MemoryStream()) { f.CopyTo(ms); raw = ms.ToArray(); }
        bool retryWidget = st.WidgetRetry.Contains(name);
        // With no new bytes and no pending widget retry, the method returns without saving.
        if (raw.Length <= offset && !retryWidget) return 0;
        // When the config is unreadable, nothing is recorded, so the same bytes are considered
        // again later.
        if (Enabled() is not { } ok) return 0;

        int sent = 0;
        // 보고서 보내기와 방송 기록 보내기가 모두 켜져 있고, 방송한 기록일 때만 보낸다.
        if (ok && AppInfo.BroadcastLogs && (force || BroadcastSeen(Encoding.UTF8.GetString(raw))))
        {
            // BroadcastSeen checks the whole file, not just the new part, so later growth of a
            // broadcast log is still sent.
            sent += SendRange(acc, st, st.Broadcast, name, raw, "broadcast", "방송 기록",
                part => BroadcastParts(name, BroadcastText(part)));
            try
            {
                // Widget failures are caught here so broadcast progress is still saved below; a
                // failure from the SendRange above propagates and skips the rest.
                sent += SendWidget(acc, name, Encoding.UTF8.GetString(raw), st);
                if (retryWidget) st.WidgetRetry.Remove(name);
            }
            catch (Exception e) when (e is OfflineException or ApiError)
            {
                Account.Note($"[방송 기록] 숨은 브라우저 기록을 보내지 못함, 다음에 다시 보냅니다: {name} ({Account.Why(e)})");
                // The name is added once, and TakeLast keeps only the newest WarnMax names.
                if (!retryWidget)
                    st.WidgetRetry = st.WidgetRetry.Append(name).TakeLast(WarnMax).ToList();
            }
        }
        else if (retryWidget) st.WidgetRetry.Remove(name);
        // Reached also when sending is off or no broadcast marker appears: the file counts as done
        // up to its current size, so those bytes are not sent by later calls even after the
        // setting is turned on.
        st.Broadcast[name] = raw.Length;
        SaveState(st);
        return sent;
    }

    /// <summary>기록 폴더의 방송 기록을 모두 보낸다(지금 쓰는 파일은 뺀다). 보낸 방송 기록이 처음 생길 때는 이미 있던 파일을 보낸 것으로만 적는다.</summary>
    public static int SendBroadcastLogs(Account acc, string currentLog)
    {
        lock (SendLock)
        {
            State st;
            try { st = LoadState(); }
            catch (StateUnreadable) { StateFailed(); return 0; }
            var dir = Path.Combine(Util.DataDir, "logs");

            // Ordinal sorting gives the same file order regardless of culture.
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, Prefix + "*.log").Select(Path.GetFileName).OfType<string>()
                    .OrderBy(n => n, StringComparer.Ordinal).ToList()
                : new List<string>();

            int sent = 0;
            var tail = st.BroadcastNew;
            // Cleared before the loop, so after SaveState only later growth of these files is
            // sent.
            st.BroadcastNew = false;
            foreach (var n in files)
            {
                var full = Path.Combine(dir, n);
                // Full paths are compared, so currentLog matches even if it was given in another
                // form.
                if (Path.GetFullPath(full) == Path.GetFullPath(currentLog)) continue; // 지금 쓰는 파일

                // Existing files are recorded at their current size and skipped.
                if (tail)
                {
                    // 이미 있던 파일은 보내지 않고 지금 크기까지 보낸 것으로 적는다.
                    st.Broadcast[n] = new FileInfo(full).Length;
                    continue;
                }
                // SendBroadcast saves after each file; a network error stops the remaining files,
                // which are tried on the next call.
                try { sent += SendBroadcast(acc, full, st); }
                catch (Exception e) when (e is OfflineException or ApiError)
                { Account.Note($"[방송 기록] 보내지 못함, 다음에 다시 보냅니다: {n} ({Account.Why(e)})"); break; }
            }
            // Saves BroadcastNew as false and any recorded sizes, even when no file was sent.
            SaveState(st);
            return sent;
        }
    }

    private static void Send(Account acc, string file, string reason, string text)
        => acc.SendLog(new()
        {
            ["app"] = App,
            ["version"] = AppInfo.Version,
            ["file"] = file,
            ["reason"] = reason,
            ["text"] = Report(file, reason, text),
        });

    /// <summary>문제 보고서 하나를 보낸다. 서버가 거절(400·413)하면 알리고 false를 돌려주어 다시 보내지 않게 한다.
    /// 네트워크 오류는 알린 뒤 그대로 올린다.</summary>
    private static bool SendOne(Account acc, string file, string reason, string text)
    {
        // A rejected report returns false, and the caller still marks the file as examined, so it
        // is not sent again.
        try { Send(acc, file, reason, text); return true; }
        catch (ApiError e) when (Rejected(e))
        {
            Account.Note($"[문제 보고서] 서버가 받지 않아 다시 보내지 않습니다: {file} ({Account.Why(e)})");
            return false;
        }
        catch (Exception e) when (e is OfflineException or ApiError)
        { Account.Note($"[문제 보고서] 보내지 못함, 다음에 다시 보냅니다: {file} ({Account.Why(e)})"); throw; }
    }

    /// <summary>400과 413만 다시 보내도 소용없는 거절로 본다.</summary>
    private static bool Rejected(Exception e)
        => e is ApiError { Status: 400 or 413 };

    /// <summary>문제 보고서 보내기 설정을 읽는다. 설정을 읽지 못하면 알리고 null을 돌려준다.</summary>
    private static bool? Enabled()
    {
        // Returns null when the config cannot be read; false means sending is off, and callers
        // still record files as examined.
        try { return Config.Load().SendReports; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or NotSupportedException or InvalidOperationException)
        { Account.Note("[문제 보고서] ⚠ 설정을 읽지 못해 이번에는 문제 보고서·방송 기록을 보내지 않습니다"); return null; }
    }

    /// <summary>보낸 기록 파일을 읽지 못해 이번에는 보내지 않음을 알린다.</summary>
    private static void StateFailed()
        => Account.Note("[문제 보고서] ⚠ 보낸 기록 파일을 읽지 못해 이번에는 문제 보고서·방송 기록을 보내지 않습니다");

    /// <summary>아직 보지 않은 실행 기록과 오류 기록에서 문제 보고서를 만들어 보내고, 본 파일을 적어 둔다. 한 번에 MaxPerRun개까지 보낸다.</summary>
    public static int SendProblemLogs(Account acc, string currentLog)
    {
        lock (SendLock)
        {
            State st;
            try { st = LoadState(); }
            catch (StateUnreadable) { StateFailed(); return 0; }
            if (Enabled() is not { } ok) return 0;
            int sent = 0;

            var dir = Path.Combine(Util.DataDir, "logs");
            var files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, Prefix + "*.log").Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToList()!
                : new List<string?>();

            try
            {
                foreach (var n in files)
                {
                    // Only accepted reports count toward the limit.
                    if (sent >= MaxPerRun) break;
                    var name = n!;
                    var full = Path.Combine(dir, name);
                    // Names already examined are skipped, whether or not they were sent.
                    if (st.Files.Contains(name)) continue;
                    // 지금 쓰는 파일은 뺀다.
                    if (Path.GetFullPath(full) == Path.GetFullPath(currentLog)) continue;

                    string log;
                    // ReadWrite sharing lets a log that another process still holds open be read.
                    using (var sr = new StreamReader(new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Encoding.UTF8))
                        log = sr.ReadToEnd().Replace("\r\n", "\n");

                    // 문제가 있는 기록만 보내지만, 본 파일은 늘 적어 둔다.
                    if (Problem(log, AppInfo.Version) is { } reason)
                        if (ok && SendOne(acc, name, reason, log)) sent++;
                    // Recorded after a send, a rejection, a clean log or disabled sending; a
                    // network error jumps past this line, so the file is examined again on the
                    // next call.
                    st.Files.Add(name);
                    SaveState(st);
                }

                // The app error log is read by byte offset rather than by whole file, because it
                // keeps growing across runs.
                var applog = Path.Combine(Util.DataDir, "results", App + "_app.log");
                if (sent < MaxPerRun && File.Exists(applog))
                {
                    var all = File.ReadAllBytes(applog);
                    // 파일이 줄었으면 새로 만들어진 것이니 처음부터 읽는다.
                    if (all.Length < st.AppLogOffset) st.AppLogOffset = 0;
                    // If the file shrank, the check above has already reset the offset, so start
                    // never exceeds the length.
                    var start = (int)st.AppLogOffset;
                    // Sends only when the new part has a nonblank line that does not start with
                    // "====="; a part holding only separator lines sends nothing.
                    if (ok && Encoding.UTF8.GetString(all, start, all.Length - start).Replace("\r\n", "\n").Split('\n').Any(l => l.Trim().Length > 0 && !l.StartsWith("=====")))
                        if (SendOne(acc, App + "_app.log", "app_error", Encoding.UTF8.GetString(all, start, all.Length - start).Replace("\r\n", "\n")))
                            sent++;
                    // The offset advances whether the new part was sent, rejected, empty or
                    // skipped because sending is off.
                    st.AppLogOffset = all.Length;
                    SaveState(st);
                }
            }
            catch (Exception e) when (e is OfflineException or ApiError)
            { /* 다음에 다시 보낸다 */ }
            return sent;
        }
    }

    /// <summary>기록의 문제 종류를 정한다. 앱 종료 줄로 끝나지 않으면 crash(새 버전 안내가 있으면 제외), 경고가 있으면 warning, 아니면 null.</summary>
    public static string? Problem(string text, string? version = null)
    {
        // Blank lines are ignored, so a trailing newline does not hide the real last line.
        var lines = text.Split('\n').Where(l => l.Trim().Length > 0).ToList();

        // Short-circuiting avoids indexing an empty list; empty text yields "crash" unless a
        // version is given and a new-version line for it exists, which cannot happen with no
        // lines.
        if (lines.Count == 0 || !lines[^1].Contains("앱 종료"))
            if (version is null || !lines.Any(l => l.Contains("새 버전 " + version + "이 있습니다"))) return "crash";
        // A cleanly ended log with any warning line is reported as "warning"; otherwise the result
        // is null.
        return lines.Any(l => l.Contains('⚠')) ? "warning" : null;
    }

    /// <summary>숨은 브라우저 기록 한 줄(JSON)을 사람이 읽을 줄로 바꾼다.</summary>
    public static string WidgetLine(JsonObject d)
    {
        // V gives "None" for a missing kind, and a missing or non-string time becomes empty.
        string kind = V(d["kind"]), t = d["time"] is JsonValue tv && tv.TryGetValue<string>(out var ts) ? ts : "";
        // Screen text from the dom and text kinds is reduced by rh to presence and heart count;
        // unknown kinds show only their name.
        return kind switch
        {
            "status" => $"[{t}] 연결 상태: {V(d["msg"])}",
            "donation" => $"[{t}] 후원 데이터: 하트 {V(d["coin"])}개 (메시지 번호 {V(d["offset"])})"
                + (d.ContainsKey("raw") ? " · 원본 " + RawJoin(d["raw"]) : ""),
            "msg" => $"[{t}] 후원알림 위젯 메시지: {V(d["type"])} · 원본 {RawJoin(d["message"])}",
            "dom" => $"[{t}] 위젯 글자(경계 판정): " + rh(ri(d["text"])),
            "text" => $"[{t}] 위젯 글자(후원자 읽기): " + (d["lines"] is JsonArray arr ? rh(string.Join(" ", arr.Select(x => ri(x) ?? ""))) : "연결 안 됨"),
            "gift_run" => $"[{t}] {(V(d["type"]) == "continuous" ? "연속선물" : "두산선물")} {V(d["phase"])}: 하트 {V(d["first"])}~{V(d["last"])}개 × {V(d["count"])}번 · 간격 {V(d["gap"])}초",
            "sound_len" => $"[{t}] 알림음 길이: 구간 {(d["lengths"] as JsonArray)?.Count ?? 0}개",
            "fan" => $"[{t}] 팬 메시지: {V(d["type"])} · 원본 {RawJoin(d["message"])}",
            "chat" => $"[{t}] 채팅 위젯 메시지: {V(d["type"])} · 원본 {RawJoin(d["message"])}",
            "health" => $"[{t}] 연결 점검: {(d["connected"] is JsonValue c && c.GetValueKind() == JsonValueKind.True ? "연결됨" : "연결 안 됨")} · 받은 메시지 {V(d["frames"])}개 · 후원 데이터 {V(d["donations"])}건 · 마지막 후원 데이터 {(ri(d["last_donation"]) is { Length: > 0 } ld ? ld : "없음")}",
            _ => $"[{t}] {kind}",
        };
    }

    /// <summary>기록 덩이의 JSON 줄마다 WidgetLine을 거쳐 사람이 읽을 줄로 바꾼다. 잘못된 줄(마지막으로 덜 기록된 줄)은 건너뛴다.</summary>
    public static string WidgetText(string raw)
    {
        var output = new List<string>();
        foreach (var line in raw.Split('\n'))
        {
            JsonObject? d;
            // Empty lines and a cut-off last line fail to parse and are skipped; valid JSON that
            // is not an object gives null and is skipped too.
            try { d = JsonNode.Parse(line) as JsonObject; }
            catch (System.Text.Json.JsonException) { continue; }
            if (d != null) output.Add(WidgetLine(d));
        }
        return string.Join("\n", output);
    }

    /// <summary>JSON 값을 "경로=값" 줄들로 편다. 아이디 키는 빼고, 값이 있는 닉네임 키는 표식으로 바꾼다.</summary>
    public static List<string> RawFields(JsonNode? o, string pre = "")
    {
        var output = new List<string>();

        // JSON 글자로 들어온 값은 풀어서 읽는다.
        o = WidgetReader.JsonText(o);

        if (o is JsonObject obj)
        {
            // An empty object still prints as "path={}" so it stays visible.
            if (obj.Count == 0) output.Add(pre + "={}");
            foreach (var (key, child) in obj)
            {
                // ID keys are left out together with their whole subtree.
                if (WidgetReader.IdKeys.Contains(key)) continue;

                string next = pre.Length > 0 ? pre + "." + key : key;
                // Keys containing "nick" in any case, or exactly "nk", are masked; a JSON null
                // child is not masked and prints as "null" through the recursion.
                if (key.Contains("nick", StringComparison.OrdinalIgnoreCase) || key.Equals("nk", StringComparison.OrdinalIgnoreCase))
                {
                    if (child is not null)
                    {
                        output.Add(next + "=<닉네임>");
                        continue;
                    }
                }
                // The recursion builds dotted and indexed paths: {"a":{"b":[1,"x"]}} gives
                // "a.b[0]=1" and "a.b[1]=x".
                output.AddRange(RawFields(child, next));
            }
        }
        else if (o is JsonArray arr)
        {
            if (arr.Count == 0) output.Add(pre + "=[]");
            for (int i = 0; i < arr.Count; i++)
                output.AddRange(RawFields(arr[i], $"{pre}[{i}]"));
        }
        else
        {
            // A JSON null reaches here as a null node, falls to the default arm and prints "null";
            // newlines inside strings become ⏎ so each field stays on one line.
            string text = (o as JsonValue)?.GetValueKind() switch
            {
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => "null",
                JsonValueKind.String => o!.GetValue<string>().Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "⏎"),
                _ => o?.ToJsonString() ?? "null",
            };
            // A scalar at the top level has no path and prints as its bare value.
            output.Add(pre.Length > 0 ? pre + "=" + text : text);
        }
        return output;
    }

    private static string RawJoin(JsonNode? node)
        => string.Join(", ", RawFields(node));

    /// <summary>
    /// Strings come out raw, other values as JSON text, and a missing or null node as "None".
    /// </summary>
    private static string V(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var x) ? x : n?.ToJsonString() ?? "None";

    /// <summary>위젯 글자는 있는지와 "하트 28개" 같은 하트 수만 적는다 — 글자 자체에는 후원자 이름이 들어갈 수 있다.</summary>
    private static readonly Regex CountInText = new(@"하트\s*([\d,]+)\s*개");
    /// <summary>
    /// For text containing "하트 1,200개" this gives the presence word followed by the heart count
    /// 1,200; text without a count gives only the presence word.
    /// </summary>
    internal static string rh(string? text)
        => string.IsNullOrEmpty(text) ? "없음" : CountInText.Match(text) is { Success: true } m ? $"있음 · 하트 {m.Groups[1].Value}개" : "있음";
    /// <summary>
    /// Returns the string value, or null for missing or non-string nodes.
    /// </summary>
    internal static string? ri(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;
}
