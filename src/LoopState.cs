using System.Windows;
using System.Windows.Media.Animation;

namespace NORVIVO;

// Steady state that outlives one trip through the poll loop's body.
// Keeping it on one object is what lets an extracted step method take the
// lot as one argument instead of ref parameters per field.
public sealed class LoopState
{
    // whether the stream is running, and whether it has been seen at all yet
    public bool Streaming;
    /// <summary>
    /// Separate from Streaming, so the first state seen can be told apart from a real change.
    /// </summary>
    public bool SeenStream;
    // the interface pause: the player said not to run right now
    public bool Paused;

    public bool Exiting;
    public double? StoppedAt = null;
    public bool AnimLogged = false; // a phase the animation window has no art for
    public double Warned = 0;       // when the last warning went up
    public double? TestUntil;       // the panel's Play runs the animation regardless
    public double? PreAt;
    public NowPlaying? Test;        // the test's own site, not the finish's
    public Bratetec.Play? Bratetec;
    public double ReactAt;          // when the client's last Action snapshot came in
    public double ReactSeen;        // the last one the loop has acted on
    /// <summary>
    /// Volatile because a background entrance sets these while the loop reads them.
    /// </summary>
    public volatile bool EntBusy = false;   // the background entrance is busy
    public volatile bool EntReact = false;  // ...and the snapshot came bearing one

    // the scenes are asked again on the next tick
    public bool ScenesDirty;

    // what was last shown as the streaming state, and the widget and tier
    // state the scene stream last reported
    public bool ShownStreaming;
    /// <summary>
    /// Null until the scene stream has said anything about the widget.
    /// </summary>
    public bool? WidgetOn;
    public bool TiersRead;

    // what the last tick said the player is on
    public NowPlaying? Playing;
    public string? Lock;

    /// <summary>
    /// Starts true, so the loop runs until something turns it off.
    /// </summary>
    public bool Active = true;
}
