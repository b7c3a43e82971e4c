/*
 * Reads Stream Deck profiles from the profile folder or from a zip archive and turns each button
 * made of OBS scene switches, delays, hotkeys or multi-actions into a DeckButton with a flat list
 * of steps. IDeckSource lets the folder and zip readers share one page walker, Pages, which feeds
 * PageButtons and then Buttons. A JSON button library in local app data keeps these buttons. Every
 * read-modify-write of that library runs under libLock, and deck buttons are imported into it
 * automatically until an import adds something. Diag builds a one-line summary of what was found,
 * and the remaining helpers parse, check and serialize buttons for the editor.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORVIVO;

public static class StreamDeck
{
    /// <summary>
    /// Exact action UUIDs that Steps and Walk recognize; Multi is a prefix, so any UUID that starts
    /// with it counts as a multi-action.
    /// </summary>
    const string Scene = "com.elgato.obsstudio.scene";
    const string Delay = "com.elgato.streamdeck.multiactions.delay";
    const string Hotkey = "com.elgato.streamdeck.system.hotkey";
    const string Multi = "com.elgato.streamdeck.multiactions.";

    private static readonly string DeckBase = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Elgato", "StreamDeck");
    public static readonly string DeckDir = Path.Combine(DeckBase, "ProfilesV3");
    public static readonly string DeckDirOld = Path.Combine(DeckBase, "ProfilesV2");
    /// <summary>
    /// Installed versions at or above 7.1 use the ProfilesV3 folder, and lower versions use
    /// ProfilesV2.
    /// </summary>
    private static readonly Version NewFormat = new(7, 1);

    /// <summary>
    /// Trace: "6.9.1" gives Version(6,9), which is below 7.1, so ProfilesV2. " 7.1" passes
    /// int.TryParse but fails the digits-and-dots check, so the folder-existence fallback decides.
    /// That fallback prefers V3 unless only the V2 folder exists.
    /// </summary>
    public static string DirFor(string? version, bool hasNew, bool hasOld)
    {
        var parts = (version ?? "").Split('.');
        if (parts.Length >= 2 && int.TryParse(parts[0], out var mj) && int.TryParse(parts[1], out var mi)
            && version!.All(c => char.IsAsciiDigit(c) || c == '.'))
            return new Version(mj, mi) >= NewFormat ? "ProfilesV3" : "ProfilesV2";
        if (!hasNew && hasOld)
            return "ProfilesV2";
        return "ProfilesV3";
    }

    public static string Dir() => Path.Combine(DeckBase, DirFor(ExeVersion(), Directory.Exists(DeckDir), Directory.Exists(DeckDirOld)));

    /// <summary>
    /// Bit values that Steps sums into a modifier mask from the hotkey's boolean flags; KeyText
    /// reads the same bits back.
    /// </summary>
    private static readonly (int bit, string key)[] ModBits = [(1, "KeyOption"), (2, "KeyCtrl"), (4, "KeyShift"), (8, "KeyCmd")];
    private static readonly Dictionary<int, string> VkNames = new()
    {
        [8] = "Backspace", [9] = "Tab", [13] = "Enter", [27] = "Esc", [32] = "Space",
        [33] = "PgUp", [34] = "PgDn", [35] = "End", [36] = "Home", [37] = "←", [38] = "↑", [39] = "→", [40] = "↓", [45] = "Ins", [46] = "Del"
    };

    /// <summary>
    /// Modifiers are always listed in the order Ctrl, Alt, Shift, Win, whatever the bit order.
    /// Example: mods 6 (2|4) with vk 65 gives "Ctrl+Shift+A". vk 112 gives "F1", vk 97 gives
    /// "Num1", and an unmapped code such as 186 gives "키186".
    /// </summary>
    public static string KeyText(int mods, int vk)
    {
        var parts = ((int bit, string key)[])[(2, "Ctrl"), (1, "Alt"), (4, "Shift"), (8, "Win")];
        var names = parts.Where(x => (mods & x.bit) != 0).Select(x => x.key).ToList();
        string name;
        if (VkNames.TryGetValue(vk, out var n)) name = n;
        else if (vk is >= 65 and <= 90 or >= 48 and <= 57) name = ((char)vk).ToString();
        else if (vk is >= 112 and <= 135) name = "F" + (vk - 111);
        else if (vk is >= 96 and <= 105) name = "Num" + (vk - 96);
        else name = "키" + vk;
        names.Add(name);
        return string.Join("+", names);
    }

    /// <summary>
    /// Accepts only a JSON number that converts to int; a numeric string such as "5" returns false,
    /// and v stays 0 on failure.
    /// </summary>
    static bool IsInt(JsonNode? n, out int v)
    {
        v = 0;
        return n is JsonValue jv && jv.GetValueKind() == JsonValueKind.Number && jv.TryGetValue(out v);
    }

    /// <summary>
    /// A missing or non-integer State reads as 0, the first state.
    /// </summary>
    static int StateOf(JsonObject a) => IsInt(a["State"], out var s) ? s : 0;

    /// <summary>
    /// Recursively appends playable steps to outp. Only actions with an unrecognized UUID are named
    /// in skipped. A recognized action with unusable settings, such as a blank scene or a zero
    /// delay, adds nothing to either list.
    /// </summary>
    static void Steps(JsonObject a, List<DeckStep> outp, List<string> skipped)
    {
        var uuid = (a["UUID"] as JsonValue)?.TryGetValue<string>(out var u) == true ? u : "";
        var s = a["Settings"] as JsonObject ?? new JsonObject();
        if (uuid == Scene)
        {
            if ((s["scene"] as JsonValue)?.TryGetValue<string>(out var sc) == true && sc != "") { outp.Add(new DeckStep { Type = "scene", Scene = sc }); return; }
        }
        else if (uuid == Delay)
        {
            // The upper bound keeps the int cast from overflowing; a fractional value is
            // truncated, so 250.9 becomes 250.
            if (s["delay"] is JsonValue dv && dv.GetValueKind() == JsonValueKind.Number
                && dv.TryGetValue(out double ms) && double.IsFinite(ms) && ms > 0 && ms <= 2147483647)
            { outp.Add(new DeckStep { Type = "delay", Ms = (int)ms }); return; }
        }
        else if (uuid == Hotkey)
        {
            var keys = new List<List<int>>();
            // Each hotkey entry with a positive VKeyCode becomes a [mask, vk] pair; other entries
            // are dropped silently.
            foreach (var h in s["Hotkeys"] as JsonArray ?? [])
                if (h is JsonObject ho && IsInt(ho["VKeyCode"], out var vk) && vk > 0)
                {
                    // Only flags that are literally JSON true count; KeyCtrl and KeyShift both
                    // true give 2+4=6.
                    var m = ModBits.Where(m => ho[m.key] is JsonValue v && v.GetValueKind() == JsonValueKind.True).Sum(m => m.bit);
                    keys.Add([m, vk]);
                }
            if (keys.Count > 0) { outp.Add(new DeckStep { Type = "keys", Keys = keys }); return; }
        }
        else if (uuid.StartsWith(Multi))
        {
            var subs = a["Actions"] as JsonArray ?? [];
            var st = StateOf(a);
            // When every element carries a UUID, Actions is a flat action list rather than a list
            // of states. It is wrapped as one state, and st is reset so that state gets picked.
            if (subs.Count > 0 && subs.All(x => x is JsonObject so && so.ContainsKey("UUID")))
            { subs = new JsonArray(new JsonObject { ["Actions"] = subs.DeepClone() }); st = 0; }
            // An out-of-range state falls back to the first one, so State 3 with two states plays
            // subs[0].
            var pick = st >= 0 && st < subs.Count ? subs[st] : (subs.Count > 0 ? subs[0] : null);
            foreach (var sub in pick?["Actions"] as JsonArray ?? [])
                if (sub is JsonObject o) Steps(o, outp, skipped);
        }
        else skipped.Add((a["Name"] as JsonValue)?.TryGetValue<string>(out var nm) == true && nm != "" ? nm : (uuid != "" ? uuid : "?"));
    }

    /// <summary>
    /// Yields the current state first and then every state in order, so the current state appears
    /// twice. Title and Image take only the first match, so the repeat has no effect.
    /// </summary>
    static IEnumerable<JsonObject> StateOrder(JsonObject a)
    {
        var states = (a["States"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var idx = StateOf(a);
        var arr = a["States"] as JsonArray ?? [];
        if (idx >= 0 && idx < arr.Count && arr[idx] is JsonObject cur) yield return cur;
        foreach (var st in states) yield return st;
    }

    static string? Str(JsonNode? n) => (n as JsonValue)?.TryGetValue<string>(out var v) == true ? v : null;

    static string Title(JsonObject a)
    {
        // Takes the first non-blank Title across states, then the action Name, then "버튼".
        // Whitespace runs are then collapsed, so "Go\n  Live" becomes "Go Live".
        var t = StateOrder(a).Select(x => Str(x["Title"])).FirstOrDefault(x => x != null && x.Trim() != "") ?? (Str(a["Name"]) is { Length: > 0 } nm ? nm : "버튼");
        return string.Join(" ", Regex.Split(t.Trim(), @"\s+").Where(x => x != ""));
    }

    static string Image(JsonObject a) => StateOrder(a).Select(x => Str(x["Image"])).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? "";

    /// <summary>
    /// New-format pages hold a Controllers array. An old page has a bare Actions object, which is
    /// wrapped as a single controller. Buttons with no steps, or only delays, are left out,
    /// matching what CheckButton requires.
    /// </summary>
    public static List<DeckButton> PageButtons(JsonNode? page, string profile = "", int pageNo = 1)
    {
        var res = new List<DeckButton>();
        var ctrls = page?["Controllers"] as JsonArray ?? (page?["Actions"] is JsonObject ao
            ? new JsonArray(new JsonObject { ["Actions"] = ao.DeepClone() }) : new JsonArray());
        foreach (var ctrl in ctrls)
        {
            if (ctrl?["Actions"] is not JsonObject slots) continue;
            // Slot keys are "col,row". Sorting by SlotPos orders slots by row and then column, and
            // keys that don't parse sort last as (999, 999).
            foreach (var kv in slots.OrderBy(kv => SlotPos(kv.Key)))
            {
                if (kv.Value is not JsonObject o) continue;
                var steps = new List<DeckStep>();
                var skipped = new List<string>();
                Steps(o, steps, skipped);
                if (!steps.Any(s => s.Type != "delay")) continue;
                // Row and column are shown 1-based: key "2,0" gives (0, 2), shown as "1줄 3칸".
                var (r, c) = SlotPos(kv.Key);
                // A missing ActionID falls back to profile/page/slot-key, which stays unique only
                // within one profile name.
                res.Add(new DeckButton(Str(o["ActionID"]) is { Length: > 0 } aid ? aid : $"{profile}/{pageNo}/{kv.Key}",
                    Title(o), $"{profile} · {pageNo}쪽 · {r + 1}줄 {c + 1}칸", Image(o), steps, skipped));
            }
        }
        return res;

        static (int row, int col) SlotPos(string k)
        {
            var xy = k.Split(',');
            return xy.Length == 2 && int.TryParse(xy[0], out var x) && int.TryParse(xy[1], out var y) ? (y, x) : (999, 999);
        }
    }

    static JsonNode? Load(string path)
    {
        // Any read or parse failure becomes null, so one bad manifest only drops that profile or
        // page.
        try { return JsonNode.Parse(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    static List<string> Profiles(string root) => new DeckFolder(root).Profiles();

    /// <summary>
    /// prof is the value Profiles returns, passed back in unchanged. A null page means the
    /// profile's own manifest rather than a page's.
    /// </summary>
    private interface IDeckSource
    {
        List<string> Profiles();
        JsonNode? Manifest(string prof, string? page = null);
        List<string> Pages(string prof);
        string PageDir(string prof, string? page = null);
    }

    private sealed class DeckFolder(string root) : IDeckSource
    {
        public readonly string Root = root;
        public List<string> Profiles()
        {
            try
            {
                // Profiles are *.sdProfile directories whose names don't start with a dot, sorted
                // ordinally; IO or access errors yield an empty list.
                return !Directory.Exists(Root) ? [] : [.. Directory.GetDirectories(Root, "*.sdProfile")
                    .Where(d => !Path.GetFileName(d).StartsWith('.')).Order(StringComparer.Ordinal)];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        }
        public JsonNode? Manifest(string prof, string? page = null) => Load(page != null
            ? Path.Combine(prof, "Profiles", page, "manifest.json") : Path.Combine(prof, "manifest.json"));
        public List<string> Pages(string prof)
        {
            var dir = Path.Combine(prof, "Profiles");
            try
            {
                // Page folders are returned unsorted; Pages(IDeckSource) sets the order later.
                return !Directory.Exists(dir) ? [] : [.. Directory.GetDirectories(dir).Select(Path.GetFileName)
                    .OfType<string>().Where(n => !n.StartsWith('.'))];
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
        }
        public string PageDir(string prof, string? page = null) => page == null ? prof : Path.Combine(prof, "Profiles", page);
    }

    // 압축 파일을 풀지 않고 곧장 읽는 IDeckSource — PageDir()이 ""라 버튼 그림은 비운다.
    private sealed class DeckZip : IDeckSource
    {
        private const string Tail = "/manifest.json";
        /// <summary>
        /// Keys use '/' separators; if two entries normalize to the same name, the later one wins.
        /// </summary>
        private readonly Dictionary<string, ZipArchiveEntry> files = new(StringComparer.Ordinal);
        public DeckZip(ZipArchive z)
        {
            // The entry-count limit is checked before anything is indexed.
            if (z.Entries.Count > ZipMaxNames) throw new InvalidDataException("파일이 너무 많은 압축 파일");
            foreach (var e in z.Entries) files[e.FullName.Replace('\\', '/')] = e;
        }
        /// <summary>
        /// "A.sdProfile/manifest.json" yields profile "A.sdProfile", with the tail stripped.
        /// </summary>
        public List<string> Profiles() => [.. files.Keys.Where(n => n.EndsWith(".sdProfile" + Tail, StringComparison.Ordinal))
            .Select(n => n[..^Tail.Length]).Where(p => !Path.GetFileName(p).StartsWith('.')).Order(StringComparer.Ordinal)];
        public JsonNode? Manifest(string prof, string? page = null)
        {
            if (!files.TryGetValue(page != null ? prof + "/Profiles/" + page + Tail : prof + Tail, out var e)) return null;
            // Length is the uncompressed size, so an entry larger than 4 MiB is never
            // decompressed.
            if (e.Length > ZipMaxManifest) return null;
            try
            {
                // The strict UTF-8 decoder throws on invalid bytes. That exception is an
                // ArgumentException, so it is caught below and gives null.
                using var rd = new StreamReader(e.Open(), new UTF8Encoding(false, true), true);
                return JsonNode.Parse(rd.ReadToEnd());
            }
            catch (Exception x) when (x is IOException or InvalidDataException or JsonException or NotSupportedException or ArgumentException) { return null; }
        }
        public List<string> Pages(string prof)
        {
            var head = prof + "/Profiles/";
            // Only direct child pages count: "P/Profiles/X/manifest.json" yields "X". Deeper paths
            // contain '/' and are dropped, and the length check rules out an empty page name.
            return [.. files.Keys.Where(n => n.StartsWith(head, StringComparison.Ordinal) && n.EndsWith(Tail, StringComparison.Ordinal) && n.Length > head.Length + Tail.Length)
                .Select(n => n[head.Length..^Tail.Length]).Where(n => !n.Contains('/')).Distinct().Order(StringComparer.Ordinal)];
        }
        public string PageDir(string prof, string? page = null) => "";
    }

    const int ZipMaxNames = 20000, ZipMaxManifest = 4 * 1024 * 1024;   // 진단만 하는 파일의 덫 방어선

    public static List<DeckButton> Buttons(string? root = null) => Buttons(new DeckFolder(root ?? Dir()));

    /// <summary>
    /// Pages follow the manifest's Pages.Pages list, compared by upper-invariant name, and unlisted
    /// folders come after it in ordinal order. Example: order ["B","A"] with folders a, b, c gives
    /// b, a, c. An old-layout profile whose manifest has Actions is page 1.
    /// </summary>
    private static IEnumerable<(string prof, int pageNo, string pageDir, JsonObject page)> Pages(IDeckSource src)
    {
        foreach (var prof in src.Profiles())
        {
            var manifest = src.Manifest(prof) as JsonObject;
            var name = Str(manifest?["Name"]) ?? "";
            var order = ((manifest?["Pages"] as JsonObject)?["Pages"] as JsonArray ?? [])
                .Select(Str).OfType<string>().Select(x => x.ToUpperInvariant()).ToList();
            var subs = src.Pages(prof)
                .OrderBy(d => { var k = order.IndexOf(d.ToUpperInvariant()); return k < 0 ? order.Count : k; }).ThenBy(d => d, StringComparer.Ordinal).ToList();
            var sources = new List<(string? sub, JsonNode? root)>();
            if (manifest?["Actions"] is JsonObject) sources.Add((null, manifest));
            sources.AddRange(subs.Select(d => ((string?)d, (JsonNode?)null)));
            // pageNo also counts pages whose manifest fails to load, so numbering can skip, but it
            // stays tied to position.
            var pageNo = 0;
            foreach (var (sub, root) in sources)
            {
                pageNo++;
                var page = root ?? src.Manifest(prof, sub);
                if (page is JsonObject aj)
                    yield return (name, pageNo, src.PageDir(prof, sub), aj);
            }
        }
    }

    private static IEnumerable<(string prof, int pageNo, string pageDir, JsonObject page)> Pages(string root) => Pages(new DeckFolder(root));

    /// <summary>
    /// An exception while reading one page drops only that page. Image names are joined to the page
    /// folder, and because zip sources report an empty PageDir, their images stay "".
    /// </summary>
    private static List<DeckButton> Buttons(IDeckSource src)
    {
        var res = new List<DeckButton>();
        foreach (var (prof, pageNo, pageDir, page) in Pages(src))
        {
            List<DeckButton> pb;
            try { pb = PageButtons(page, prof, pageNo); }
            catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException or IndexOutOfRangeException) { continue; }
            foreach (var b in pb)
                res.Add(b with { Image = b.Image != "" && pageDir != "" ? Path.Combine(pageDir, b.Image) : "" });
        }
        return res;
    }

    public static List<DeckButton> ZipButtons(ZipArchive z) => Buttons(new DeckZip(z));
    /// <summary>
    /// The archive stays open only while buttons are built, and it is disposed on return.
    /// </summary>
    public static List<DeckButton> FileButtons(string path) { using var z = ZipFile.OpenRead(path); return ZipButtons(z); }

    static readonly string DeckExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elgato", "StreamDeck", "StreamDeck.exe");

    /// <summary>
    /// Returns "major.minor.build", or null when the executable is missing or unreadable; DirFor
    /// then falls back to checking which folders exist.
    /// </summary>
    static string? ExeVersion()
    {
        if (!File.Exists(DeckExe)) return null;
        try
        {
            var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(DeckExe);
            return vi.FileMajorPart + "." + vi.FileMinorPart + "." + vi.FileBuildPart;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Unknown counts unrecognized UUIDs in sorted order, Blank counts OBS scene actions with no
    /// scene, and Keys gathers the settings field names seen on those blank actions.
    /// </summary>
    private sealed class DiagAcc
    {
        public SortedDictionary<string, int> Unknown = new(StringComparer.Ordinal);
        public int Blank;
        public SortedSet<string> Keys = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Unlike Steps, this walks every state of a multi-action, not just the current one, and
    /// doesn't check delay or hotkey settings.
    /// </summary>
    static void Walk(JsonObject a, DiagAcc acc)
    {
        var uuid = Str(a["UUID"]) ?? "";
        if (uuid == Scene)
        {
            var s = a["Settings"] as JsonObject ?? new JsonObject();
            if (string.IsNullOrEmpty(Str(s["scene"])))
            {
                acc.Blank++;
                foreach (var kv in s) acc.Keys.Add(kv.Key);
            }
            return;
        }
        if (uuid == Delay || uuid == Hotkey) return;
        if (uuid.StartsWith(Multi))
        {
            var subs = a["Actions"] as JsonArray ?? [];
            var pick = subs.Count > 0 && subs.All(x => x is JsonObject so && so.ContainsKey("UUID"))
                ? subs.ToList() : subs.SelectMany(s => s?["Actions"] as JsonArray ?? []).ToList();
            foreach (var sub in pick)
                if (sub is JsonObject o) Walk(o, acc);
            return;
        }
        var key = uuid != "" ? uuid : "?";
        acc.Unknown[key] = acc.Unknown.GetValueOrDefault(key) + 1;
    }

    /// <summary>
    /// In automatic mode it returns null when neither profile folder nor the executable exists.
    /// With an explicit root, only the version passed in is reported.
    /// </summary>
    public static string? Diag(string? root = null, string? version = null)
    {
        var auto = root == null;
        if (auto && !Directory.Exists(DeckDir) && !Directory.Exists(DeckDirOld) && !File.Exists(DeckExe)) return null;
        root ??= Dir();
        version ??= auto ? ExeVersion() : null;
        var acc = new DiagAcc();
        int pageCount = 0, oldCount = 0;
        foreach (var (_, _, _, page) in Pages(root))
        {
            pageCount++;
            var ctrls = page["Controllers"] as JsonArray;
            if (ctrls == null)
            {
                // A page without Controllers counts as old format.
                oldCount++;
                ctrls = page["Actions"] is JsonObject ao ? new JsonArray(new JsonObject { ["Actions"] = ao.DeepClone() }) : new JsonArray();
            }
            foreach (var ctrl in ctrls)
                if (ctrl?["Actions"] is JsonObject slots)
                    foreach (var kv in slots)
                        if (kv.Value is JsonObject o) Walk(o, acc);
        }
        // Profiles and Buttons each scan root again, separately from the page loop above.
        string txt = $"스트림덱: 버전 {version ?? "알 수 없음"} · {Path.GetFileName(Path.TrimEndingDirectorySeparator(root))} · 프로필 {Profiles(root).Count}개 · 페이지 {pageCount}개";
        if (oldCount > 0) txt += $"(옛 형식 {oldCount}개)";
        txt += $" · 버튼 {Buttons(root).Count}개";
        if (acc.Unknown.Count > 0) txt += " · 따라 못 하는 동작 " + string.Join(", ", acc.Unknown.Select(kv => $"{kv.Key}×{kv.Value}"));
        if (acc.Blank > 0) txt += $" · 장면 이름 없는 OBS 장면 동작 {acc.Blank}개 (칸: {(acc.Keys.Count > 0 ? string.Join(", ", acc.Keys) : "없음")})";
        if (auto)
        {
            // In automatic mode it also notes whether the profile folder not in use exists.
            var other = root == DeckDir ? DeckDirOld : DeckDir;
            if (Directory.Exists(other))
                txt += " · " + Path.GetFileName(other) + "도 있음";
        }
        return txt;
    }

    /// <summary>
    /// Steps are copied, including each key pair's list, so later edits to the DeckRef don't change
    /// the button.
    /// </summary>
    public static DeckRef DeckOf(DeckButton b) => new() { Id = b.Id, Name = b.Name, Steps = b.Steps.Select(Copy).ToList() };
    static DeckStep Copy(DeckStep s) => new() { Type = s.Type, Scene = s.Scene, Ms = s.Ms, Keys = s.Keys?.Select(k => k.ToList()).ToList() };

    public sealed record State(bool Installed, int Buttons);

    /// <summary>
    /// Library may import deck buttons and write the library file as a side effect; root only feeds
    /// the Installed flag.
    /// </summary>
    public static State Status(string? root = null, Action<string>? log = null)
    {
        root ??= Dir();
        return new State(Directory.Exists(root) || File.Exists(DeckExe), Library(log).Count);
    }

    public static bool Installed() => Directory.Exists(Dir()) || File.Exists(DeckExe);

    // --- 보관함(stream_deck_buttons.json) ----------------------------------
    public static readonly string LibPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Id, "stream_deck_buttons.json");
    /// <summary>
    /// Serializes every library read and read-modify-write within this process.
    /// </summary>
    static readonly object libLock = new();
    static readonly string[] Sources = ["deck", "file", "mine"];

    /// <summary>
    /// Corrupt is true when the content can't be parsed and false when the file couldn't be read at
    /// all.
    /// </summary>
    public sealed class LibraryUnreadable(string message, bool corrupt, Exception? inner = null) : Exception(message, inner)
    {
        public readonly bool Corrupt = corrupt;
    }

    public sealed class Lib
    {
        public bool DeckImported;
        public List<LibButton> Buttons = [];
    }

    /// <summary>
    /// Holds the "read" and "save" keys so each warning is logged once, until a later success
    /// removes the key.
    /// </summary>
    private static readonly HashSet<string> warned = [];

    static void WarnOnce(Action<string> log, string key, string line)
    {
        if (warned.Add(key)) log(line);
    }

    /// <summary>
    /// File name of the most recent corrupt library that was moved aside.
    /// </summary>
    static string? moved;
    public static string? MovedFile() => moved;

    /// <summary>
    /// Strict: any malformed step gives null. A delay of 0 ms passes here even though SecToMs
    /// requires at least DelayMinMs.
    /// </summary>
    static DeckStep? ParseStep(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        switch ((o["type"] as JsonValue)?.TryGetValue<string>(out var t) == true ? t : null)
        {
            case "scene":
                var sc = OkStr(o["scene"]);
                return sc is { Length: > 0 } s ? new DeckStep { Type = "scene", Scene = s } : null;
            case "delay":
                return IsInt(o["ms"], out var ms) && ms >= 0 ? new DeckStep { Type = "delay", Keys = null, Ms = ms } : null;
            case "keys":
                if (o["keys"] is not JsonArray ks || ks.Count == 0) return null;
                var list = new List<List<int>>();
                foreach (var k in ks)
                {
                    if (k is not JsonArray p || p.Count != 2 || !IsInt(p[0], out var m) || !IsInt(p[1], out var vk)) return null;
                    list.Add([m, vk]);
                }
                return new DeckStep { Type = "keys", Keys = list, Ms = null };
        }
        return null;
    }

    // 짝 없는 서로게이트(\uD83C 한 쪽만)가 있으면 못 쓰는 글자로 보고 고치지 않는다.
    private static string? OkStr(JsonNode? n)
    {
        var s = Str(n);
        if (s == null) return null;
        for (int i = 0; i < s.Length; i++)
        {
            // A proper high-low pair is stepped over as one character; any other surrogate makes
            // the whole string invalid.
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { i++; continue; }
            if (char.IsSurrogate(s[i])) return null;
        }
        return s;
    }

    /// <summary>
    /// Every field is required. id must be non-empty, while name and where may be empty. One bad
    /// step or skipped entry rejects the whole button.
    /// </summary>
    static LibButton? ParseButton(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        if (OkStr(o["id"]) is not { Length: > 0 } id) return null;
        if (OkStr(o["name"]) is not { } nm) return null;
        if (Str(o["source"]) is not { } src || !Sources.Contains(src)) return null;
        if (OkStr(o["where"]) is not { } wh) return null;
        if (o["steps"] is not JsonArray ss || o["skipped"] is not JsonArray sk) return null;
        var steps = ss.Select(ParseStep).ToList();
        var skipped = sk.Select(OkStr).ToList();
        if (steps.Any(s => s == null) || skipped.Any(s => s == null)) return null;
        return new LibButton(id, nm, src, wh, [.. steps.OfType<DeckStep>()], [.. skipped.OfType<string>()]);
    }

    /// <summary>
    /// All or nothing: a non-boolean deck_imported or any single bad button throws, and ReadLib
    /// reports that as corrupt.
    /// </summary>
    public static Lib ParseLibrary(JsonNode? obj)
    {
        if (obj is not JsonObject o
            || (o["deck_imported"] as JsonValue)?.GetValueKind() is not JsonValueKind k || k is not (JsonValueKind.True or JsonValueKind.False)
            || o["buttons"] is not JsonArray arr)
            throw new FormatException("보관함 형식이 아님");
        var buttons = arr.Select(ParseButton).ToList();
        if (buttons.Any(x => x == null))
            throw new FormatException("보관 버튼 형식이 아님");
        return new Lib { DeckImported = o["deck_imported"]!.GetValue<bool>(), Buttons = [.. buttons.OfType<LibButton>()] };
    }

    public static JsonObject LibJson(LibButton b) => new()
    {
        ["id"] = (string?)b.Id, ["name"] = (string?)b.Name, ["source"] = (string?)b.Source, ["where"] = (string?)b.Where,
        ["steps"] = new JsonArray([.. b.Steps.Select(s => (JsonNode?)StepJson(s))]),
        ["skipped"] = new JsonArray([.. b.Skipped.Select(x => (JsonNode?)x)])
    };

    public static JsonObject LibraryJson(Lib lib) => new() { ["deck_imported"] = lib.DeckImported, ["buttons"] = new JsonArray([.. lib.Buttons.Select(b => (JsonNode?)LibJson(b))]) };

    /// <summary>
    /// A missing file or folder is an empty library, not an error. UTF8Encoding.GetString keeps a
    /// leading BOM as U+FEFF, which is why it is trimmed before parsing.
    /// </summary>
    static Lib ReadLib()
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(LibPath); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return new Lib(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new LibraryUnreadable(e.Message, false, e); }
        try { return ParseLibrary(JsonNode.Parse(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'))); }
        catch (Exception e) when (e is JsonException or FormatException or ArgumentException) { throw new LibraryUnreadable(e.Message, true, e); }
    }

    static void WriteLib(Lib lib)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LibPath) ?? ".");
        var bytes = new UTF8Encoding(false).GetBytes(LibraryJson(lib).ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // The bytes are flushed to disk in a temp file before the move replaces the library, so
        // readers see either the old file or the complete new one.
        using (var f = new FileStream(LibPath + ".tmp", FileMode.Create, FileAccess.Write)) { f.Write(bytes); f.Flush(true); }
        File.Move(LibPath + ".tmp", LibPath, true);
    }

    public static LibButton ToLib(DeckButton b, string source) => new(b.Id, b.Name, source, b.Where, b.Steps.Select(Copy).ToList(), [.. b.Skipped]);

    /// <summary>
    /// Returns a new list; cur is not modified. A candidate that fails its own serialize-parse
    /// round trip is skipped. An existing id from another source is left alone and counted as kept.
    /// The same source with different content is replaced and counted as changed, while identical
    /// content counts nothing. Unknown ids are appended.
    /// </summary>
    public static (List<LibButton> lib, int added, int changed, int kept) Merge(List<LibButton> cur, IEnumerable<DeckButton> add, string source)
    {
        var lib = cur.ToList();
        var idx = new Dictionary<string, int>(StringComparer.Ordinal);
        // TryAdd keeps the first index if the library already holds duplicate ids.
        for (int i = 0; i < lib.Count; i++) idx.TryAdd(lib[i].Id, i);
        int added = 0, changed = 0, kept = 0;
        foreach (var b in add)
        {
            var l = ToLib(b, source);
            if (ParseButton(LibJson(l)) == null) continue;   // 원자료가 이상하면 만들지 않음
            if (idx.TryGetValue(l.Id, out var k))
            {
                if (lib[k].Source != source) kept++;                       // 가져온 것만 덮음
                else if (!JsonNode.DeepEquals(LibJson(lib[k]), LibJson(l))) { lib[k] = l; changed++; }
            }
            else { idx[l.Id] = lib.Count; lib.Add(l); added++; }
        }
        return (lib, added, changed, kept);
    }

    /// <summary>
    /// A corrupt file is renamed to .broken-&lt;timestamp&gt; and replaced by an empty library only
    /// when a log is given. Without a log, or on IO failure, the call returns an empty list and
    /// leaves the file alone.
    /// </summary>
    public static List<LibButton> Library(Action<string>? log = null)
    {
        lock (libLock)
        {
            Lib lib;
            try { lib = ReadLib(); }
            catch (LibraryUnreadable b)
            {
                if (log == null || !b.Corrupt || !File.Exists(LibPath))
                {
                    if (log != null) WarnOnce(log, "read", "[스트림덱] ⚠ 버튼 보관함 파일을 읽지 못했습니다 — 다음에 다시 확인합니다");
                    return [];
                }
                var old = LibPath + ".broken-" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                try { File.Move(LibPath, old); }
                catch (Exception mv) when (mv is IOException or UnauthorizedAccessException)
                {
                    WarnOnce(log, "read", "[스트림덱] ⚠ 버튼 보관함 파일을 읽지 못했습니다 — 다음에 다시 확인합니다");
                    return [];
                }
                moved = Path.GetFileName(old);
                log("[스트림덱] ⚠ 버튼 보관함 파일을 읽지 못해 " + moved + " 파일로 옮겨 두고 새 보관함으로 시작합니다");
                lib = new Lib();
            }
            warned.Remove("read");
            // DeckImported is set only when the import adds at least one button. A deck with
            // nothing new is scanned again on every call.
            if (!lib.DeckImported)
            {
                var found = Buttons();
                var (next, added, _, _) = Merge(lib.Buttons, found, "deck");
                if (added > 0)
                {
                    lib.Buttons = next; lib.DeckImported = true;
                    try { WriteLib(lib); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        if (log != null) WarnOnce(log, "save", "[스트림덱] ⚠ 스트림덱 버튼을 보관함에 저장하지 못했습니다 — 다음에 다시 가져옵니다");
                        // When saving fails, the merged buttons are still returned, but the file
                        // keeps DeckImported false, so the import is retried next time.
                        return lib.Buttons;
                    }
                    warned.Remove("save");
                    log?.Invoke($"[스트림덱] ✔ 스트림덱 버튼 {added}개를 가져왔습니다 — 이제 스트림덱이 없어도 이 버튼을 쓸 수 있습니다");
                }
            }
            return lib.Buttons;
        }
    }

    /// <summary>
    /// Unlike Library, this throws LibraryUnreadable and never imports or moves files.
    /// </summary>
    public static Lib ReadLibrary() { lock (libLock) return ReadLib(); }

    // 읽고 한 번에 고친다 — 그 사이에 다른 쪽 일이 끼어도 덮지 않는다
    static T ChangeLibrary<T>(Func<Lib, T> fn)
    {
        // Read, change and write happen under one lock. If ReadLib throws, fn never runs and
        // nothing is written.
        lock (libLock) { var lib = ReadLib(); var r = fn(lib); WriteLib(lib); return r; }
    }

    public static void SaveButton(LibButton b) => ChangeLibrary(lib =>
    {
        // Going through Merge means a button whose id already belongs to a different source is
        // left unchanged.
        lib.Buttons = Merge(lib.Buttons, [new DeckButton(b.Id, b.Name, b.Where, "", b.Steps, b.Skipped)], b.Source).lib;
        return 0;
    });
    /// <summary>
    /// Removes every entry with this id, including duplicates.
    /// </summary>
    public static void DeleteButton(string id) => ChangeLibrary(lib => { lib.Buttons = lib.Buttons.Where(b => b.Id != id).ToList(); return 0; });

    public static (int added, int changed, int kept) ImportButtons(List<DeckButton> found, string source) => ChangeLibrary(lib =>
    {
        var (next, a, c, k) = Merge(lib.Buttons, found, source);
        lib.Buttons = next;
        // A deck import marks DeckImported even when it adds nothing, which stops the automatic
        // import in Library.
        if (source == "deck") lib.DeckImported = true;
        return (a, c, k);
    });

    // --- 버튼 만들기 도우미 -------------------------------------------------
    public static int? SecToMs(string? text)
    {
        // Allows up to four whole-second digits and up to three decimals. "1.5" gives 1000 + 500 =
        // 1500. "0.05" pads "05" to "050", giving 50, which is below the minimum, so null. "601"
        // gives 601000, above ten minutes, so null.
        var m = Regex.Match(text ?? "", @"^\s*([0-9]{1,4})(?:\.([0-9]{1,3}))?\s*$");
        if (!m.Success) return null;
        var ms = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 1000 + int.Parse(m.Groups[2].Value.PadRight(3, '0'), CultureInfo.InvariantCulture);
        return ms is < DelayMinMs or > DelayMaxMs ? null : ms;
    }

    public const int DelayMinMs = 100, DelayMaxMs = 10 * 60 * 1000;
    /// <summary>
    /// 1500 gives "1.5", 2050 gives "2.05", and 2000 gives "2".
    /// </summary>
    public static string SecText(int ms) => (ms / 1000).ToString(CultureInfo.InvariantCulture) + (ms % 1000 == 0 ? "" : "." + (ms % 1000).ToString("000", CultureInfo.InvariantCulture).TrimEnd('0'));
    /// <summary>
    /// Each pair must hold the modifier mask at index 0 and the key code at index 1.
    /// </summary>
    public static string KeysText(IEnumerable<List<int>> keys) => string.Join(", ", keys.Select(k => KeyText(k[0], k[1])));

    /// <summary>
    /// Returns a message key with the 1-based step number, or 0 for errors about the whole button,
    /// and null when the button is valid.
    /// </summary>
    public static (string key, int num)? CheckButton(string name, List<DeckStep> steps)
    {
        if (string.IsNullOrWhiteSpace(name)) return ("deck_err_name", 0);
        for (int i = 0; i < steps.Count; i++)
        {
            var s = steps[i];
            if (s.Type == "scene" && string.IsNullOrWhiteSpace(s.Scene)) return ("deck_err_scene", i + 1);
            if (s.Type == "delay" && s.Ms == null) return ("deck_err_delay", i + 1);
            if (s.Type == "keys" && (s.Keys == null || s.Keys.Count == 0)) return ("deck_err_keys", i + 1);
        }
        if (!steps.Any(s => s.Type != "delay")) return ("deck_err_steps", 0);
        return null;
    }

    private const string MyPrefix = "my-";
    /// <summary>
    /// The "my-" prefix plus 32 hex digits from a new GUID.
    /// </summary>
    public static string NewId() => MyPrefix + Guid.NewGuid().ToString("N");

    public static DeckRef? Find(string id)
    {
        // Throws LibraryUnreadable when the file can't be read, rather than returning null.
        var b = ReadLibrary().Buttons.FirstOrDefault(x => x.Id == id);
        return b == null ? null : new DeckRef { Id = b.Id, Name = b.Name, Steps = b.Steps.Select(Copy).ToList() };
    }

    /// <summary>
    /// Distinct keeps the first-seen order of scene names.
    /// </summary>
    public static List<string> Scenes(DeckRef? deck) => (deck?.Steps ?? []).Where(s => s.Type == "scene" && !string.IsNullOrEmpty(s.Scene)).Select(s => s.Scene!).Distinct().ToList();
    public static List<string> Scenes(JsonNode? deck) => (deck?["steps"] as JsonArray ?? []).Where(s => Str(s?["type"]) == "scene" && !string.IsNullOrEmpty(Str(s?["scene"]))).Select(s => Str(s!["scene"])!).Distinct().ToList();

    public static string Summary(List<DeckStep> steps)
    {
        // Delays are summed as long so many large values can't overflow int.
        double sec = steps.Where(s => s.Type == "delay").Sum(s => (long)(s.Ms ?? 0)) / 1000.0;
        int n(string t) => steps.Count(s => s.Type == t);
        // Seconds are rounded half to even, so 2500 ms shows "약 2초"; a total under one second is
        // left out.
        var parts = new[] { n("scene") > 0 ? $"장면 {n("scene")}번" : "", n("keys") > 0 ? $"단축키 {n("keys")}번" : "", sec >= 1 ? $"약 {Math.Round(sec, MidpointRounding.ToEven):0}초" : "" };
        var s = string.Join(" · ", parts.Where(p => p != ""));
        return s == "" ? "동작 없음" : s;
    }

    /// <summary>
    /// A step of any other type serializes with only its "type" field.
    /// </summary>
    public static JsonObject StepJson(DeckStep s)
    {
        var o = new JsonObject { ["type"] = s.Type };
        if (s.Type == "scene") o["scene"] = s.Scene;
        else if (s.Type == "delay") o["ms"] = s.Ms;
        else if (s.Type == "keys") o["keys"] = new JsonArray([.. (s.Keys ?? []).Select(k => (JsonNode?)new JsonArray([.. k.Select(x => (JsonNode?)x)]))]);
        return o;
    }

    public static JsonObject DeckJson(DeckRef d) => new() { ["id"] = d.Id, ["name"] = d.Name, ["steps"] = new JsonArray([.. d.Steps.Select(s => (JsonNode?)StepJson(s))]) };

    /// <summary>
    /// Unlike LibJson, this includes the image path and leaves out the source.
    /// </summary>
    public static JsonObject ButtonJson(DeckButton b) => new()
    {
        ["id"] = b.Id, ["name"] = b.Name, ["where"] = b.Where, ["image"] = b.Image,
        ["steps"] = new JsonArray([.. b.Steps.Select(s => (JsonNode?)StepJson(s))]),
        ["skipped"] = new JsonArray([.. b.Skipped.Select(x => (JsonNode?)x)])
    };
}
