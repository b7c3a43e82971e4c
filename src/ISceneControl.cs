using System.Text.Json.Nodes;

namespace NORVIVO;

/// <summary> 씬/REQ 포트: CurrentScene / SetScene(name, out error) / Req(type, data) </summary>
public interface ISceneControl
{
    string CurrentScene();
    /// <summary>
    /// On false, error carries the reason the scene could not be set.
    /// </summary>
    bool SetScene(string name, out string error);
    JsonObject Req(string type, JsonObject data);
}
