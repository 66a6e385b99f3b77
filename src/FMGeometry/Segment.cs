using System;
using System.Collections.Generic;
using FMCore;

namespace FMGeometry
{
  /// <summary>
  /// A piece of a path: a line, a circular arc or a cubic Bezier curve. Parameter t runs 0..1 from StartPoint to EndPoint.
  /// </summary>
  public abstract partial class Segment : ISelectable
  {
    /// <summary>
    /// The path holding this segment, or null
    /// </summary>
    public SegPath Path { get; internal set; }

    public LINETYPE LineType { get; set; }

    /// <summary>
    /// Setting moves that end
    /// </summary>
    public abstract Vector2 StartPoint { get; set; }

    public abstract Vector2 EndPoint { get; set; }

    public abstract double Length { get; }

    public abstract Rect2 Bounds { get; }

    public abstract Vector2 TtoPoint(double t);

    /// <summary>
    /// Direction of travel at t
    /// </summary>
    public abstract Vector2 TangentAtT(double t);

    /// <summary>
    /// Left normal at t
    /// </summary>
    public Vector2 NormalAtT(double t) => throw new NotImplementedException("missing.md §D");

    public abstract Segment Clone();

    public abstract void Reverse();

    public abstract void Transform(Matrix2 mat);

    /// <summary>
    /// Points after StartPoint up to and including EndPoint, each chord within tolerance of the segment
    /// </summary>
    public abstract List<Vector2> Flatten(double tolerance);

    /// <summary>
    /// Parameter of the point nearest to pt
    /// </summary>
    public abstract double NearestT(Vector2 pt);

    public double Distance(Vector2 pt) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// The two pieces either side of t
    /// </summary>
    public abstract (Segment, Segment) Split(double t);

    public bool LengthEQ0 => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Ends meet and the length is not zero
    /// </summary>
    public bool IsLoop => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Take this segment out of its path
    /// </summary>
    public void Remove() => throw new NotImplementedException("missing.md §D");

    public Segment Detach() => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Snap this segment's free end onto the nearest end point of another open poly in the layer
    /// </summary>
    public void ConnectSeg(FMLayer.Layer layer) => throw new NotImplementedException("missing.md §D");
  }

  public class Line : Segment
  {
    public Vector2 Start, End;

    public Line(Vector2 start, Vector2 end, LINETYPE lineType = LINETYPE.NORMAL) => throw new NotImplementedException("missing.md §D");

    public override Vector2 StartPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override Vector2 EndPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override double Length => throw new NotImplementedException("missing.md §D");
    public override Rect2 Bounds => throw new NotImplementedException("missing.md §D");
    public Vector2 MidPoint => throw new NotImplementedException("missing.md §D");
    public double PolarAngle => throw new NotImplementedException("missing.md §D");
    public override Vector2 TtoPoint(double t) => throw new NotImplementedException("missing.md §D");
    public override Vector2 TangentAtT(double t) => throw new NotImplementedException("missing.md §D");
    public override Segment Clone() => throw new NotImplementedException("missing.md §D");
    public override void Reverse() => throw new NotImplementedException("missing.md §D");
    public override void Transform(Matrix2 mat) => throw new NotImplementedException("missing.md §D");
    public override List<Vector2> Flatten(double tolerance) => throw new NotImplementedException("missing.md §D");
    public override double NearestT(Vector2 pt) => throw new NotImplementedException("missing.md §D");
    public override (Segment, Segment) Split(double t) => throw new NotImplementedException("missing.md §D");
  }

  /// <summary>
  /// Circular arc; a positive sweep runs counter-clockwise
  /// </summary>
  public class Arc : Segment
  {
    public Vector2 Center;
    public double Radius, StartAngle, SweepAngle;

    public Arc(Vector2 center, double radius, double startAngle, double sweepAngle) => throw new NotImplementedException("missing.md §D");

    public bool IsFull => throw new NotImplementedException("missing.md §D");
    public override Vector2 StartPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override Vector2 EndPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override double Length => throw new NotImplementedException("missing.md §D");
    public override Rect2 Bounds => throw new NotImplementedException("missing.md §D");
    public override Vector2 TtoPoint(double t) => throw new NotImplementedException("missing.md §D");
    public override Vector2 TangentAtT(double t) => throw new NotImplementedException("missing.md §D");
    public override Segment Clone() => throw new NotImplementedException("missing.md §D");
    public override void Reverse() => throw new NotImplementedException("missing.md §D");
    public override void Transform(Matrix2 mat) => throw new NotImplementedException("missing.md §D");
    public override List<Vector2> Flatten(double tolerance) => throw new NotImplementedException("missing.md §D");
    public override double NearestT(Vector2 pt) => throw new NotImplementedException("missing.md §D");
    public override (Segment, Segment) Split(double t) => throw new NotImplementedException("missing.md §D");
  }

  /// <summary>
  /// Cubic Bezier curve
  /// </summary>
  public class Curve : Segment
  {
    public Vector2 P0, C1, C2, P3;

    public Curve(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3) => throw new NotImplementedException("missing.md §D");

    public override Vector2 StartPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override Vector2 EndPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public override double Length => throw new NotImplementedException("missing.md §D");
    public override Rect2 Bounds => throw new NotImplementedException("missing.md §D");
    public override Vector2 TtoPoint(double t) => throw new NotImplementedException("missing.md §D");
    public override Vector2 TangentAtT(double t) => throw new NotImplementedException("missing.md §D");
    public override Segment Clone() => throw new NotImplementedException("missing.md §D");
    public override void Reverse() => throw new NotImplementedException("missing.md §D");
    public override void Transform(Matrix2 mat) => throw new NotImplementedException("missing.md §D");
    public override List<Vector2> Flatten(double tolerance) => throw new NotImplementedException("missing.md §D");
    public override double NearestT(Vector2 pt) => throw new NotImplementedException("missing.md §D");
    public override (Segment, Segment) Split(double t) => throw new NotImplementedException("missing.md §D");
  }
}
