using System;
using System.Collections.Generic;
using System.Linq;
using FMCore;

namespace FMGeometry
{
  /// <summary>
  /// A piece of a path: a line, a circular arc or a cubic Bezier curve. Parameter t runs 0..1 from StartPoint to EndPoint.
  /// </summary>
  public abstract partial class Segment : ISelectable
  {
    /// <summary>
    /// Ends closer than this meet; a length below it is zero
    /// </summary>
    public const double Epsilon = 1e-6;

    // 5-point Gauss-Legendre nodes and weights on [-1, 1]
    protected static readonly double[] GX = { 0, -.5384693101056831, .5384693101056831, -.906179845938664, .906179845938664 };
    protected static readonly double[] GW = { .5688888888888889, .4786286704993665, .4786286704993665, .2369268850561891, .2369268850561891 };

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
    public Vector2 NormalAtT(double t)
    {
      var d = TangentAtT(t);
      return new Vector2(-d.y, d.x);
    }

    public abstract Segment Clone();

    public abstract void Reverse();

    public abstract void Transform(Matrix2 mat);

    /// <summary>
    /// Round the geometry to places
    /// </summary>
    public abstract void Fix(int places);

    /// <summary>
    /// Points after StartPoint up to and including EndPoint, each chord within tolerance of the segment
    /// </summary>
    public abstract List<Vector2> Flatten(double tolerance);

    /// <summary>
    /// Parameter of the point nearest to pt
    /// </summary>
    public abstract double NearestT(Vector2 pt);

    public double Distance(Vector2 pt) => (TtoPoint(NearestT(pt)) - pt).Length;

    /// <summary>
    /// The two pieces either side of t
    /// </summary>
    public abstract (Segment, Segment) Split(double t);

    public bool LengthEQ0 => Length.FuzzyEQ0(Epsilon);

    /// <summary>
    /// Ends meet and the length is not zero
    /// </summary>
    public bool IsLoop => StartPoint.FuzzyClose(EndPoint, Epsilon) && !LengthEQ0;

    /// <summary>
    /// Take this segment out of its path
    /// </summary>
    public void Remove() => Path?.Remove(this);

    public Segment Detach()
    {
      Remove();
      return this;
    }

    /// <summary>
    /// Snap this segment's free end onto the nearest end point of another open poly in the layer; only
    /// points nearer to that end than to the path's other end are taken
    /// </summary>
    public void ConnectSeg(FMLayer.Layer layer)
    {
      var path = Path;
      var ends = layer.AllStrictPolys().Where(p => p.Path != path && !p.Closed && p.Count > 0)
        .SelectMany(p => new Vector2?[] { p.StartPoint, p.EndPoint }).ToList();
      Vector2? Near(Vector2 a, Vector2 b) => ends.Where(q => (q.Value - a).Length < (q.Value - b).Length).MinBy(q => (q.Value - a).Length);
      if (path.First == this && Near(path.StartPoint, path.EndPoint) is Vector2 s)
        path.StartPoint = s;
      if (path.Last == this && Near(path.EndPoint, path.StartPoint) is Vector2 e)
        path.EndPoint = e;
    }

    /// <summary>
    /// Integral of x dy - y dx over the segment: twice its signed area seen from the origin
    /// </summary>
    internal virtual double AreaTerm() => Enumerable.Range(0, 5).Sum(k =>
    {
      double t = (1 + GX[k]) / 2;
      Vector2 p = TtoPoint(t), d = TangentAtT(t);
      return GW[k] / 2 * (p.x * d.y - p.y * d.x);
    });

    /// <summary>
    /// Parameter at distance d from the start
    /// </summary>
    internal virtual double TAtLength(double d) => Length == 0 ? 0 : d / Length;

    protected void Changed() => Path?.Changed(nameof(SegPath.Segments));

    protected static Vector2 Lerp(Vector2 a, Vector2 b, double t) => a + (b - a) * t;

    protected static Vector2 Round(Vector2 v, int places) => new Vector2(v.x.Fix(places), v.y.Fix(places));

    protected static Rect2 Box(params Vector2[] pts)
    {
      var r = Rect2.Empty;
      foreach (var p in pts)
        r.Enclose(p);
      return r;
    }
  }

  public class Line : Segment
  {
    public Vector2 Start, End;

    public Line(Vector2 start, Vector2 end, LINETYPE lineType = LINETYPE.NORMAL)
    {
      Start = start;
      End = end;
      LineType = lineType;
    }

    public override Vector2 StartPoint { get => Start; set { Start = value; Changed(); } }
    public override Vector2 EndPoint { get => End; set { End = value; Changed(); } }
    public override double Length => (End - Start).Length;
    public override Rect2 Bounds => Box(Start, End);
    public Vector2 MidPoint => (Start + End) / 2;
    public double PolarAngle => (End - Start).PolarAngle;
    public override Vector2 TtoPoint(double t) => Lerp(Start, End, t);
    public override Vector2 TangentAtT(double t) => End - Start;
    public override Segment Clone() => new Line(Start, End, LineType);
    public override void Reverse() => (Start, End) = (End, Start);

    public override void Transform(Matrix2 mat)
    {
      Start = Start.TransformPoint(mat);
      End = End.TransformPoint(mat);
    }

    public override void Fix(int places) => (Start, End) = (Round(Start, places), Round(End, places));
    public override List<Vector2> Flatten(double tolerance) => new List<Vector2> { End };

    public override double NearestT(Vector2 pt)
    {
      var d = End - Start;
      double l2 = d.x * d.x + d.y * d.y;
      return l2 == 0 ? 0 : (((pt - Start).x * d.x + (pt - Start).y * d.y) / l2).MinMax(0, 1);
    }

    public override (Segment, Segment) Split(double t) => (new Line(Start, TtoPoint(t), LineType), new Line(TtoPoint(t), End, LineType));
  }

  /// <summary>
  /// Circular arc; a positive sweep runs counter-clockwise
  /// </summary>
  public class Arc : Segment
  {
    public Vector2 Center;
    public double Radius, StartAngle, SweepAngle;

    public Arc(Vector2 center, double radius, double startAngle, double sweepAngle)
    {
      Center = center;
      Radius = radius;
      StartAngle = startAngle;
      SweepAngle = sweepAngle;
    }

    public bool IsFull => Math.Abs(SweepAngle) >= 2 * Math.PI - 1e-9;

    public override Vector2 StartPoint
    {
      get => TtoPoint(0);
      set
      {
        if (IsFull)
          Center += value - StartPoint;
        else
          SetEnds(value, EndPoint);
        Changed();
      }
    }

    public override Vector2 EndPoint
    {
      get => TtoPoint(1);
      set
      {
        if (IsFull)
          Center += value - EndPoint;
        else
          SetEnds(StartPoint, value);
        Changed();
      }
    }

    public override double Length => Math.Abs(SweepAngle) * Radius;

    public override Rect2 Bounds
    {
      get
      {
        var r = Box(StartPoint, EndPoint);
        for (int k = 0; k < 4; k++)
          if (IsFull || Norm(Math.Sign(SweepAngle) * (k * Math.PI / 2 - StartAngle)) <= Math.Abs(SweepAngle))
            r.Enclose(Center + Radius * new Vector2(Math.Cos(k * Math.PI / 2), Math.Sin(k * Math.PI / 2)));
        return r;
      }
    }

    public override Vector2 TtoPoint(double t)
    {
      double a = StartAngle + t * SweepAngle;
      return Center + Radius * new Vector2(Math.Cos(a), Math.Sin(a));
    }

    public override Vector2 TangentAtT(double t)
    {
      double a = StartAngle + t * SweepAngle;
      return Radius * SweepAngle * new Vector2(-Math.Sin(a), Math.Cos(a));
    }

    public override Segment Clone() => new Arc(Center, Radius, StartAngle, SweepAngle) { LineType = LineType };

    public override void Reverse()
    {
      StartAngle += SweepAngle;
      SweepAngle = -SweepAngle;
    }

    /// <summary>
    /// Exact under rotation, uniform scale and mirroring (which flips the sweep). Otherwise an arc of the
    /// same sweep through the moved end points; a full circle keeps its centre and takes the mean scale.
    /// </summary>
    public override void Transform(Matrix2 mat)
    {
      Vector2 s = StartPoint.TransformPoint(mat), e = EndPoint.TransformPoint(mat);
      Vector2 u = mat.TransformVector(new Vector2(1, 0)), v = mat.TransformVector(new Vector2(0, 1));
      bool similar = Math.Abs(u.Length - v.Length) <= 1e-9 * u.Length && Math.Abs(u.x * v.x + u.y * v.y) <= 1e-9 * u.Length * v.Length;
      if (mat.Determinant < 0)
        SweepAngle = -SweepAngle;
      if (similar || IsFull)
      {
        Center = Center.TransformPoint(mat);
        Radius = similar ? (s - Center).Length : mat.ScaleScalar(Radius);
        StartAngle = (s - Center).PolarAngle;
      }
      else
        SetEnds(s, e);
    }

    /// <summary>
    /// A full circle rounds its centre and radius; other arcs round their end points and keep their sweep
    /// </summary>
    public override void Fix(int places)
    {
      if (IsFull)
        (Center, Radius) = (Round(Center, places), Radius.Fix(places));
      else
        SetEnds(Round(StartPoint, places), Round(EndPoint, places));
    }

    public override List<Vector2> Flatten(double tolerance)
    {
      double step = 2 * Math.Acos((1 - tolerance / Math.Max(Radius, 1e-12)).MinMax(-1, 1));
      int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(SweepAngle) / Math.Max(step, 1e-6)));
      var pts = Enumerable.Range(1, n - 1).Select(i => TtoPoint((double)i / n)).ToList();
      pts.Add(EndPoint);
      return pts;
    }

    public override double NearestT(Vector2 pt)
    {
      double d = Norm(Math.Sign(SweepAngle) * ((pt - Center).PolarAngle - StartAngle));
      if (d <= Math.Abs(SweepAngle))
        return SweepAngle == 0 ? 0 : d / Math.Abs(SweepAngle);
      return (pt - StartPoint).Length <= (pt - EndPoint).Length ? 0 : 1;
    }

    public override (Segment, Segment) Split(double t) => (new Arc(Center, Radius, StartAngle, t * SweepAngle) { LineType = LineType },
      new Arc(Center, Radius, StartAngle + t * SweepAngle, (1 - t) * SweepAngle) { LineType = LineType });

    internal override double AreaTerm()
    {
      Vector2 s = StartPoint, e = EndPoint;
      return Center.x * (e.y - s.y) - Center.y * (e.x - s.x) + Radius * Radius * SweepAngle;
    }

    /// <summary>
    /// Put the arc through s and e, keeping its sweep
    /// </summary>
    private void SetEnds(Vector2 s, Vector2 e)
    {
      var d = e - s;
      double half = SweepAngle / 2;
      Center = (s + e) / 2 + new Vector2(-d.y, d.x) / 2 / Math.Tan(half);
      Radius = d.Length / 2 / Math.Abs(Math.Sin(half));
      StartAngle = (s - Center).PolarAngle;
    }

    private static double Norm(double a)
    {
      a %= 2 * Math.PI;
      return a < 0 ? a + 2 * Math.PI : a;
    }
  }

  /// <summary>
  /// Cubic Bezier curve
  /// </summary>
  public class Curve : Segment
  {
    public Vector2 P0, C1, C2, P3;

    public Curve(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p3) => (P0, C1, C2, P3) = (p0, c1, c2, p3);

    /// <summary>
    /// Setting an end moves its control point with it
    /// </summary>
    public override Vector2 StartPoint { get => P0; set { C1 += value - P0; P0 = value; Changed(); } }
    public override Vector2 EndPoint { get => P3; set { C2 += value - P3; P3 = value; Changed(); } }
    public override double Length => LengthTo(1);

    public override Rect2 Bounds
    {
      get
      {
        var r = Box(P0, P3);
        foreach (double t in Roots(P0.x, C1.x, C2.x, P3.x).Concat(Roots(P0.y, C1.y, C2.y, P3.y)).Where(t => t > 0 && t < 1))
          r.Enclose(TtoPoint(t));
        return r;
      }
    }

    public override Vector2 TtoPoint(double t)
    {
      double u = 1 - t;
      return u * u * u * P0 + 3 * u * u * t * C1 + 3 * u * t * t * C2 + t * t * t * P3;
    }

    public override Vector2 TangentAtT(double t)
    {
      double u = 1 - t;
      return 3 * (u * u * (C1 - P0) + 2 * u * t * (C2 - C1) + t * t * (P3 - C2));
    }

    public override Segment Clone() => new Curve(P0, C1, C2, P3) { LineType = LineType };
    public override void Reverse() => (P0, C1, C2, P3) = (P3, C2, C1, P0);

    public override void Transform(Matrix2 mat) =>
      (P0, C1, C2, P3) = (P0.TransformPoint(mat), C1.TransformPoint(mat), C2.TransformPoint(mat), P3.TransformPoint(mat));

    public override void Fix(int places) => (P0, C1, C2, P3) = (Round(P0, places), Round(C1, places), Round(C2, places), Round(P3, places));

    public override List<Vector2> Flatten(double tolerance)
    {
      var pts = new List<Vector2>();
      Flat(tolerance, 0, pts);
      return pts;
    }

    private void Flat(double tol, int depth, List<Vector2> pts)
    {
      var chord = new Line(P0, P3);
      if (depth >= 16 || Math.Max(chord.Distance(C1), chord.Distance(C2)) <= tol)
      {
        pts.Add(P3);
        return;
      }
      var (a, b) = Split(.5);
      ((Curve)a).Flat(tol, depth + 1, pts);
      ((Curve)b).Flat(tol, depth + 1, pts);
    }

    public override double NearestT(Vector2 pt)
    {
      double best = 0, bd = double.MaxValue;
      for (int i = 0; i <= 32; i++)
      {
        double d = (TtoPoint(i / 32.0) - pt).Length;
        if (d < bd)
          (bd, best) = (d, i / 32.0);
      }
      double lo = Math.Max(0, best - 1 / 32.0), hi = Math.Min(1, best + 1 / 32.0);
      for (int k = 0; k < 40; k++)
      {
        double a = lo + (hi - lo) / 3, b = hi - (hi - lo) / 3;
        if ((TtoPoint(a) - pt).Length < (TtoPoint(b) - pt).Length)
          hi = b;
        else
          lo = a;
      }
      return (lo + hi) / 2;
    }

    public override (Segment, Segment) Split(double t)
    {
      Vector2 ab = Lerp(P0, C1, t), bc = Lerp(C1, C2, t), cd = Lerp(C2, P3, t), abc = Lerp(ab, bc, t), bcd = Lerp(bc, cd, t), m = Lerp(abc, bcd, t);
      return (new Curve(P0, ab, abc, m) { LineType = LineType }, new Curve(m, bcd, cd, P3) { LineType = LineType });
    }

    internal override double TAtLength(double d)
    {
      double lo = 0, hi = 1;
      for (int k = 0; k < 40; k++)
        if (LengthTo((lo + hi) / 2) < d)
          lo = (lo + hi) / 2;
        else
          hi = (lo + hi) / 2;
      return (lo + hi) / 2;
    }

    private double LengthTo(double u)
    {
      double l = 0;
      for (int i = 0; i < 8; i++)
        for (int k = 0; k < 5; k++)
          l += GW[k] * TangentAtT(u * (i + .5 + GX[k] / 2) / 8).Length * u / 16;
      return l;
    }

    /// <summary>
    /// Roots of the derivative of one coordinate
    /// </summary>
    private static IEnumerable<double> Roots(double p0, double p1, double p2, double p3)
    {
      double a = -p0 + 3 * p1 - 3 * p2 + p3, b = 2 * (p0 - 2 * p1 + p2), c = p1 - p0;
      if (Math.Abs(a) < 1e-12)
      {
        if (b != 0)
          yield return -c / b;
        yield break;
      }
      double disc = b * b - 4 * a * c;
      if (disc < 0)
        yield break;
      yield return (-b + Math.Sqrt(disc)) / (2 * a);
      yield return (-b - Math.Sqrt(disc)) / (2 * a);
    }
  }
}
