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
    public Vector3l StepDir => Cursor - LastCursor;
  }

  /// <summary>
  /// A stepper device reached through the toDevice matrix
  /// </summary>
  public class PlotDevice
  {
    internal readonly Matrix2 ToDevice;
    private Vector3l position = new Vector3l(0, 0, 1);

    public PlotDevice(Matrix2 toDevice) => ToDevice = toDevice;

    /// <summary>
    /// Device position of pt, rounded; z passes through
    /// </summary>
    public Vector3l TransformPoint(Vector3 pt)
    {
      var v = ToDevice.TransformPoint(new Vector2(pt.x, pt.y));
      return new Vector3l((long)Math.Round(v.x), (long)Math.Round(v.y), (long)Math.Round(pt.z));
    }

    public PlotCursor MoveTo(Vector3l pt)
    {
      var c = new PlotCursor { LastCursor = position, Cursor = pt };
      position = pt;
      return c;
    }
  }

  public abstract partial class Segment
  {
    /// <summary>
    /// Walk the segment in device steps of at most one unit per axis, pen down
    /// </summary>
    public IEnumerable<PlotCursor> Plot(PlotDevice dev)
    {
      // Each step goes to the rounded device point of the segment a little further on: t advances about
      // half a device unit, and halves where the point would move more than one unit.
      var at = dev.TransformPoint((Vector3)StartPoint);
      double t = 0, tStep = .5 / Math.Max(dev.ToDevice.ScaleScalar(Length), 1), dt = tStep;
      while (t < 1)
      {
        double t1 = Math.Min(t + dt, 1);
        var pt = dev.TransformPoint((Vector3)TtoPoint(t1));
        var d = pt - at;
        if (Math.Abs(d.x) > 1 || Math.Abs(d.y) > 1)
        {
          dt /= 2;
          continue;
        }
        if (!d.IsZero)
          yield return dev.MoveTo(at = pt);
        (t, dt) = (t1, tStep);
      }
    }
  }
}
