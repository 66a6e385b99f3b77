using System;
using System.Collections.Generic;

namespace FMGeometry
{
  public partial class SegPath
  {
    /// <summary>
    /// Drop segments shorter than epsilon, joining their neighbours
    /// </summary>
    public void Condense(double epsilon) => throw new NotImplementedException("missing.md §E");

    /// <summary>
    /// Drop zero-length segments and spikes that double straight back
    /// </summary>
    public void Trim() => throw new NotImplementedException("missing.md §E");

    public void Simplify(double epsilon) => throw new NotImplementedException("missing.md §E");

    /// <summary>
    /// Merge runs of lines that deviate less than epsilon
    /// </summary>
    public void SmoothLines(double epsilon) => throw new NotImplementedException("missing.md §E");

    /// <summary>
    /// Runs of short lines on one circle within epsilon become one arc
    /// </summary>
    public void SmoothArcs(double epsilon) => throw new NotImplementedException("missing.md §E");

    public void MergeArcs(double epsilon) => throw new NotImplementedException("missing.md §E");

    public void SmoothCurves(double epsilon) => throw new NotImplementedException("missing.md §E");

    /// <summary>
    /// Split a path that touches itself into simple loops; null when there is nothing to split
    /// </summary>
    public List<SegPath> Normalize(double epsilon) => throw new NotImplementedException("missing.md §E");

    public void RoundCorners(double radius) => throw new NotImplementedException("missing.md §E");

    public void CurvesToLines(double segmentLength) => throw new NotImplementedException("missing.md §E");

    /// <summary>
    /// Split curves at inflections so each bends one way
    /// </summary>
    public void AtomizeCurves() => throw new NotImplementedException("missing.md §E");

    public void CurvesToCircArcs(double epsilon) => throw new NotImplementedException("missing.md §E");

    public void ArcsToCurves() => throw new NotImplementedException("missing.md §E");
  }
}
