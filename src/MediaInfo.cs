/*
 * Holds one media session's app, title and state flags, and turns raw app names into display
 * names.
 */
using System;

namespace NORVIVO {
public sealed class MediaInfo {
    public string App = "";
    public string Title = "";
    public bool Playing;
    public bool Ok;
    public bool Panda;
    public bool Mute;
    public int Pid;
}

public static class MediaNames {
    static readonly (string key, string friendly)[] Friendly = new[]{
        ("melon","멜론"), ("chrome","Chrome"), ("msedge","Edge"), ("spotify","Spotify"),
        ("soundcloud","SoundCloud"), ("applemusic","Apple Music"), ("itunes","iTunes"),
        ("firefox","Firefox"), ("whale","Whale"), ("vlc","VLC")};
    public static string FriendlyApp(string app) {
        var s = (app ?? "").ToLowerInvariant().Replace(" ", "");
        // The first substring match in array order wins, so "Spotify Music.exe" becomes "Spotify".
        foreach (var kv in Friendly) if (s.Contains(kv.key)) return kv.friendly;
        // Null gives an empty string; an unmatched name loses a trailing ".exe" in any letter
        // case.
        return s.EndsWith(".exe") ? app[..^4] : app ?? "";
    }
}

}
