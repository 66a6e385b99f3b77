using System;
using System.Collections.Generic;

namespace FMGeometry
{
  /// <summary>
  /// One move of a plotter: from LastCursor to Cursor (z 0: pen down)
  /// </summary>
  public class PlotCursor
  {
    public Vector3l LastCursor { get; set; }
    public Vector3l Cursor { get; set; }
    public Vector3l StepDir => throw new NotImplementedException("missing.md §G");
  }

  /// <summary>
  /// A stepper device reached through the toDevice matrix
  /// </summary>
  public class PlotDevice
  {
    public PlotDevice(Matrix2 toDevice) => throw new NotImplementedException("missing.md §G");

    public Vector3l TransformPoint(Vector3 pt) => throw new NotImplementedException("missing.md §G");

    public PlotCursor MoveTo(Vector3l pt) => throw new NotImplementedException("missing.md §G");
  }

  public abstract partial class Segment
  {
    /// <summary>
    /// Walk the segment in device steps of at most one unit per axis, pen down
    /// </summary>
    public IEnumerable<PlotCursor> Plot(PlotDevice dev) => throw new NotImplementedException("missing.md §G");
  }
}
