using System.Collections.Generic;

namespace NORVIVO;

/// <summary> [t0, t1] 구간의 피크(dB)와 길이. </summary>
public interface IAudioPeaks
{
    /// <summary>
    /// Each entry pairs a peak level in dB with how long it lasts.
    /// </summary>
    List<(double peakDb, double dur)> Peaks(double t0, double t1);
}
