using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Windows.Media.Control;

namespace NORVIVO;

/// <summary> 미디어/오디오 포트. <see cref="PausePlaying"/>이 돌려준 목록을 <see cref="Resume"/>으로
/// 되살린다. </summary>
public interface IMedia
{
    List<MediaInfo> ListSessions();
    /// <summary>
    /// Returns the sessions it paused, so that exact list can be passed to Resume.
    /// </summary>
    List<MediaInfo> PausePlaying();
    List<MediaInfo> Resume(List<MediaInfo> paused);
    List<MediaInfo> MuteTargets();
}
