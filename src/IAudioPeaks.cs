using System.Collections.Generic;

namespace NORVIVO;

/// <summary> [t0, t1] 구간의 소리 크기 표본. </summary>
public interface IAudioPeaks
{
    /// <summary>
    /// Each entry pairs a sample time with its linear peak level (0..1).
    /// </summary>
    List<(double T, double Peak)> Peaks(double t0, double t1);
}
