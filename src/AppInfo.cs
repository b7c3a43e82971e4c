/*
 * Holds app-wide values read once from UiTheme.Load() when the class is first used, plus developer
 * overrides from dev.json that installed copies ignore. FeatureOn combines them: features are
 * gated by version only when BjView is set.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace NORVIVO;

public static class AppInfo
{
    private static readonly UiTheme Ui = UiTheme.Load();
    public static string Name      => Ui.App.Name;
    public static string FullName  => Ui.App.FullName;
    public static string Id        => Ui.App.Id;
    public static string WindowTitle => Ui.Window.Title.Replace("{name}", Name);
    public static string Version   => Ui.App.Version;
    public static string ApiBase { get; set; } = Ui.App.ApiBases[0];

    public static readonly IReadOnlyList<string> ApiBases = Ui.App.ApiBases;
    public static readonly Regex Ver = new(Ui.Update.VersionPattern);

    /// <summary>
    /// Must stay above Dev, which reads it, and Dev above BjView and ViewVersion, because static
    /// initializers run in textual order.
    /// </summary>
    public static readonly string DevPath = Path.Combine(Util.RepoRoot, "AutoState", "dev.json");

    // 설치 사본에는 없는 개발용 값 (dev.json).
    private static readonly JsonObject Dev = LoadDev();

    public static JsonObject LoadDev()
    {
        // Installed copies get an empty object, so every Dev lookup yields null and the defaults
        // apply.
        if (Util.Installed) return [];
        try { return JsonNode.Parse(File.ReadAllText(DevPath)) as JsonObject ?? []; }
        catch { return []; }
    }

    public static bool BroadcastLogs => Ui.App.BroadcastLogs;
    /// <summary>
    /// Only a JSON literal true enables it; "true" as a string or 1 leaves it false.
    /// </summary>
    public static bool BjView { get; set; } = Dev["bj_view"] is JsonValue bj && bj.GetValueKind() == JsonValueKind.True;
    public static readonly string ViewVersion =
        System.Environment.GetEnvironmentVariable("CS_BJ_VIEW_VER") is { Length: > 0 } v ? v
        : Dev["version"] is JsonValue dv && dv.TryGetValue(out string? d) && d != "" ? d : Version;

    public static Dictionary<string, string> LoadUiFeatures() => UiTheme.Load().Features;
    public static bool FeatureOpen(string? opens, string version)
        => opens is not null && System.Version.Parse(version) >= System.Version.Parse(opens);
    public static bool FeatureOn(string key)
        => !BjView || !Ui.Features.TryGetValue(key, out string? opens) || FeatureOpen(opens, ViewVersion);
}
