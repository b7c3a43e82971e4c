/*
 * Data shapes for deck buttons. DeckStep is one step, DeckRef is a saved button reference with its
 * steps, and DeckButton and LibButton are immutable records holding a button's steps and a Skipped
 * list of strings.
 */
using System.Text.Json;

namespace NORVIVO;

public sealed class DeckStep
{
    public string Type { get; set; } = "";
    public string? Scene { get; set; }
    public int? Ms { get; set; }
    public List<List<int>>? Keys { get; set; }
}

public sealed class DeckRef
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<DeckStep> Steps { get; set; } = new();
}

public sealed record DeckButton(
    string Id, string Name, string Where, string Image,
    List<DeckStep> Steps, List<string> Skipped);

public sealed record LibButton(
    string Id, string Name, string Source, string Where,
    List<DeckStep> Steps, List<string> Skipped);
