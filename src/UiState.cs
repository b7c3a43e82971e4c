using System.Text.Json;
using System.Text.Json.Nodes;

namespace NORVIVO;

/**
 * Read model consumed by the UI. Single-reference-type so build/mutate
 * single-threaded, publish once, read by many. UI snapshot() reads it.
 */
public sealed class UiState
{
    // OBS — what the backend wants
    public bool? Widget;
    // YYCam — fields the backend owns; the dashboard is a view over these
    public YYCam.State? YYCam;
    // Stream-deck — button bindings + live press counter; the breadboard edits it
    public StreamDeck.State? Deck;
    // most recent YYCam hit time, UTC — backend stamps it; view turns it into "2s ago"
    public string? Hit;
    // OBS — what is actually happening (last observation)
    public bool? ObsRunning;
    /// <summary>
    /// Defaults to false until the backend sets it, unlike the nullable OBS fields around it, so
    /// the view cannot tell "not yet observed" from an observed false.
    /// </summary>
    public bool ObsSafe;
    public bool? ObsLive;
    /// <summary>
    /// Starts empty rather than null so views can show it without a null check.
    /// </summary>
    public string ObsVersion = "";
    public bool ObsRestart;
    public int Wall;
    public int? WallSigs;

    public NowPlaying? Playing;
    /// <summary>
    /// Collections start empty rather than null, so views can enumerate them before the backend
    /// fills anything.
    /// </summary>
    public List<MediaInfo> Music = [];
    // arc names of the plugin's real scenes, from handshake — populate scene dropdowns
    public List<string> Scenes = [];
    /// <summary>
    /// The backend fills this once before publishing; mutating it after views start reading would
    /// break the single-threaded build rule above.
    /// </summary>
    public List<AlertInfo> Recent = [];

    /**
     * Session stop-lock reason; null/"" = source on.
     */
    public string? Lock;
    // session: are we streaming right now (YYCam went away) — gates the kick
    public bool Streaming;
    // Velopack update state: { current, latest, updateAvailable, error }, or null
    public JsonObject? Update;
    // is the worker actively running a minigame (obs.active); null = unknown
    public bool? Active;
    // bool(game.state), true when you are the source of the running game; null = unknown
    public bool? Source;
    // live start-detection delay (estimate); null = no data yet / not running both tiers
    public double? DetectAt;
    // worker tier rails (label/value/number) for one combined open bar — comes from worker
    // phase; backend decides which/how many tiers open, not this read model.
    public List<Tier>? Tiers;

    // text views kept as before, from backend; default preserves the waiting label
    public string Status = "waiting";

    /// <summary>다음에 내보낼 상태의 바탕 — 얕은 사본이라 목록은 통째로 갈아 끼운다.</summary>
    public UiState Copy() => (UiState)MemberwiseClone();
}
