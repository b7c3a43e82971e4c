/*
 * Wraps ObsConnection as an ISceneControl and turns its JSON replies into success flags or data.
 */
using System.Text.Json.Nodes;

namespace NORVIVO;

public sealed class ObsScenes : ISceneControl
{
    private readonly ObsConnection obs;
    public ObsScenes(ObsConnection obs) { this.obs = obs; }

    public string CurrentScene() => obs.CurrentScene();

    public bool SetScene(string name, out string error)
    {
        var r = obs.SetScene(name);
        // Only a JSON true "result" counts as success; otherwise error holds the whole reply.
        error = (bool?)r["result"] == true ? "" : r.ToJsonString();
        return error == "";
    }

    public JsonObject? Req(string type, JsonObject data)
    {
        var (_, _, r) = obs.Request(type, data, "view");
        bool ok = (bool?)r["requestStatus"]?["result"] == true;
        // Returns null on failure; success without a responseData object gives an empty one.
        return ok ? r["responseData"] as JsonObject ?? new JsonObject() : null;
    }
}
