using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace NORVIVO;

// YoYoCam 단축키
// Running(): "YYCam Pro" 프로세스가 있는지 확인
// Status(): %AppData%\YYCam Pro\config\hotkey2_ent.json 읽기, 디스크/락 오류는 try/catch로 빈 반환
// Press(tag, dry): RegisterHotKey로 점유 여부 확인 → SendInput(Down/Up)
public static class YYCam
{
    private const string ProcessName = "YYCam Pro";
    private const int ErrorHotkeyAlreadyRegistered = 1409;
    private const uint ModNoRepeat = 0x4000;
    /// <summary>
    /// Fixed id for the temporary probe registration, released right after each check.
    /// </summary>
    private const int ProbeId = 31313;
    private static readonly string HotkeyFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "YYCam Pro", "config", "hotkey2_ent.json");
    private static readonly (int Bit, ushort Vk)[] VkMods = { (1,18), (2,17), (4,16), (8,91) };

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint n, Input[] inputs, int size);

    public static bool Running()
    {
        return Process.GetProcessesByName(ProcessName).Length != 0;
    }

    public static List<Hotkey> Hotkeys()
    {
        try
        {
            // A non-array root is treated as empty; read and parse errors also return an empty
            // list.
            return (JsonNode.Parse(File.ReadAllText(HotkeyFile)) as JsonArray ?? new JsonArray())
                .Where(h => h?["vk"] is JsonValue v && v.TryGetValue<int>(out int vk) && vk != 0
                    && (bool?)h["isDisabled"] != true)
                .Select(h => new Hotkey((string?)h["funcName"] ?? "", (string?)h["display"] ?? "",
                    (string?)h["type"] ?? ""))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return new List<Hotkey>();
        }
    }

    public static State Status()
    {
        // Installed reflects only whether the hotkey file exists.
        return new State(File.Exists(HotkeyFile), Running(), Hotkeys());
    }

    public sealed record Hotkey(string Name, string Keys, string Type);
    public sealed record State(bool Installed, bool Running, List<Hotkey> Hotkeys);

    /// <summary>
    /// Entries with a missing or zero vk, or with isDisabled true, are skipped; read or parse
    /// failures yield nothing.
    /// </summary>
    private static IEnumerable<JsonNode> Assigned()
    {
        JsonArray data;
        try
        {
            data = JsonNode.Parse(File.ReadAllText(HotkeyFile)) as JsonArray ?? new JsonArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            yield break;
        }
        foreach (JsonNode? h in data)
            if (h?["vk"] is JsonValue v && v.TryGetValue<int>(out int vk) && vk != 0)
                if ((bool?)h["isDisabled"] != true)
                    yield return h;
    }

    private static string TagOf(JsonNode h)
    {
        // A non-string tag falls back to its JSON text, so numeric tags still compare as strings.
        return h["funcTag"] is JsonValue v
            ? (v.TryGetValue<string>(out string? s) ? s : v.ToJsonString() ?? "")
            : "";
    }

    public sealed record Choice(string Tag, string Name, string Keys);

    public static List<Choice> Choices()
    {
        return Assigned().Select(h => new Choice(TagOf(h), (string?)h["funcName"] ?? "",
            (string?)h["display"] ?? "")).ToList();
    }

    private static bool Held(uint mods, uint vk)
    {
        // A successful probe means no one owns this combination, so it is released at once and the
        // app is not listening.
        if (RegisterHotKey(nint.Zero, ProbeId, mods | ModNoRepeat, vk))
        {
            UnregisterHotKey(nint.Zero, ProbeId);
            return false;
        }
        // Registration failed; only the already-registered error counts as held, so any other
        // failure reports not held.
        return Marshal.GetLastWin32Error() == ErrorHotkeyAlreadyRegistered;
    }

    // SendKeys(mods, vk): 수정키와 키를 누르고 역순으로 뗌
    public static bool SendKeys(int mods, int vk)
    {
        return Send((uint)mods, (ushort)vk);
    }

    private static bool Send(uint mods, ushort vk)
    {
        // Modifier bits map to Alt, Ctrl, Shift and Win key codes, pressed before the main key.
        List<ushort> keys = VkMods.Where(m => (mods & m.Bit) != 0).Select(m => m.Vk).Append(vk).ToList();
        // Builds key-downs in order, then key-ups in reverse; flag 2 marks key-up. For
        // Ctrl+Shift+K that is 6 events.
        Input[] events = keys.Select(k => (k, 0u)).Concat(keys.AsEnumerable().Reverse().Select(k => (k, 2u)))
            .Select(x => new Input { Type = 1, Ki = new KeybdInput { Vk = x.Item1, Flags = x.Item2 } })
            .ToArray();
        // Success only when every event was injected; a partial count is treated as failure.
        return SendInput((uint)events.Length, events, Marshal.SizeOf<Input>()) == (uint)events.Length;
    }

    // (결과문, 단축키 표시, 열기/닫기 지원) — 결과문 "성공" 또는 "실패 ..."
    public static (string Result, string? Display, bool Open_) Press(string tag, bool dry)
    {
        // The first enabled entry whose tag matches wins; duplicate tags after it are ignored.
        JsonNode? h = Assigned().FirstOrDefault(x => TagOf(x) == tag);
        if (h == null) return ("실패 단축키 없음", "", false);
        uint mods = h["fsModifiers"] is JsonValue m && m.TryGetValue<int>(out int mi) ? (uint)mi : 0;
        // Safe to cast here because Assigned already kept only entries whose vk parses as a
        // nonzero int.
        ushort vk = (ushort)(int)h["vk"];
        var disp = (string?)h["display"] ?? "";
        bool open = (bool?)h["supportOpenClose"] == true;
        // Checks that YYCam owns the combination before sending, so keys are not typed into
        // another window.
        if (!Held(mods, vk))
            return ("실패 YYCam이 단축키를 받지 않음", disp, open);
        // Dry run stops after the ownership check and sends nothing.
        if (dry) return ("성공", disp, open);
        return (Send(mods, vk) ? "성공" : "실패 키 입력 안 됨", disp, open);
    }

    /// <summary>
    /// Explicit 40-byte layout with the union at offset 8 matches the 64-bit INPUT size that
    /// SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input
    {
        [FieldOffset(0)]
        public uint Type;
        [FieldOffset(8)]
        public KeybdInput Ki;
    }

    private struct KeybdInput
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }
}
