/*
 * Reports whether a gift is new, or a repeat of one with the same sender and coin already seen
 * from the other source within DedupWindow; each sighting cancels at most one later one.
 */
using System.Collections.Generic;
using System.Linq;

namespace NORVIVO;

public sealed class GiftDedup
{
    public const double DedupWindow = 10.0;

    private readonly Dictionary<(string source, string who, long coin), List<double>> pending = new();

    public bool New(string source, string who, long coin, double t)
    {
        // Drops timestamps older than t by more than DedupWindow, and keys left empty; ToList lets
        // the loop remove keys.
        foreach (var k in pending.ToList())
        {
            k.Value.RemoveAll(x => t - x > DedupWindow);
            if (k.Value.Count == 0) pending.Remove(k.Key);
        }
        // Any source other than "chat" is matched against "chat"; a match uses up the
        // earliest-added timestamp.
        if (pending.TryGetValue((source == "chat" ? "alert" : "chat", who, coin), out var other) && other.Count > 0)
        {
            other.RemoveAt(0);
            return false;
        }
        if (!pending.TryGetValue((source, who, coin), out var same)) pending[(source, who, coin)] = same = new List<double>();
        same.Add(t);
        return true;
    }
}
