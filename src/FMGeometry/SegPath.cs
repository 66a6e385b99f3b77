using System;
using System.Collections.Generic;
using System.Linq;
using FMCore;

namespace FMGeometry
{
  /// <summary>
  /// The ordered segments of one path; a closed path ends with an explicit closing segment.
  /// </summary>
  public partial class SegPath : ITransformable
  {
    /// <summary>
    /// Flattening tolerance of the point-in-path tests
    /// </summary>
    public const double ContainTolerance = 1e-3;

    private static int _NextId;
    private readonly List<Segment> _Segments = new List<Segment>();
    private bool _Closed;

    public SegPath() => Id = ++_NextId;

    public int Id { get; }

    public string Name { get; set; }

    /// <summary>
    /// Told of every change
    /// </summary>
    public ISubChange Owner { get; set; }

    public IEnumerable<Segment> Segments => _Segments;

    public int Count => _Segments.Count;

    /// <summary>
    /// Open until Closed is set or RecalcClosed is called
    /// </summary>
    public SegPath(IEnumerable<Segment> segs) : this() => AddRange(segs);

    /// <summary>
    /// Lines through the points, closed back to the first when close is set
    /// </summary>
    public SegPath(IEnumerable<Vector2> points, bool close) : this()
    {
      var pts = points.ToList();
      for (int i = 1; i < pts.Count; i++)
        _Segments.Add(new Line(pts[i - 1], pts[i]) { Path = this });
      Closed = close;
    }

    internal void Changed(string name) => Owner?.OnSubChange(this, name);

    public Segment this[int index] => _Segments[index];
    public int IndexOf(Segment seg) => _Segments.IndexOf(seg);
    public Segment First => _Segments.FirstOrDefault();
    public Segment Last => _Segments.LastOrDefault();

    /// <summary>
    /// Start a closed path at seg
    /// </summary>
    public void SetFirst(Segment seg)
    {
      int i = IndexOf(seg);
      var head = _Segments.GetRange(0, i);
      _Segments.RemoveRange(0, i);
      _Segments.AddRange(head);
      Changed(nameof(Segments));
    }

    public void AddFirst(Segment seg)
    {
      seg.Path = this;
      _Segments.Insert(0, seg);
      Changed(nameof(Segments));
    }

    public void AddLast(Segment seg) => AddRange(new[] { seg });
    public void AddLast(params Segment[] segs) => AddRange(segs);

    public void AddRange(IEnumerable<Segment> segs)
    {
      foreach (var seg in segs)
      {
        seg.Path = this;
        _Segments.Add(seg);
      }
      Changed(nameof(Segments));
    }

    /// <summary>
    /// Taking a segment out of a closed path opens the path there, unless the segment's ends meet
    /// </summary>
    public bool Remove(Segment seg)
    {
      if (seg.Path != this)
        return false;
      ExtractRange(seg, seg).Clear();
      return true;
    }

    public void Clear()
    {
      _Segments.ForEach(s => s.Path = null);
      _Segments.Clear();
      _Closed = false;
      Changed(nameof(Segments));
    }

    public SegPath Clone() => new SegPath(_Segments.Select(s => s.Clone())) { _Closed = _Closed, Name = Name };
    public bool Contains(Segment seg) => seg.Path == this;

    /// <summary>
    /// Cut first..last (whole path when null) out into a new path. A closed path is left open, starting
    /// after last, unless the cut piece's ends meet.
    /// </summary>
    public SegPath ExtractRange(Segment first, Segment last)
    {
      int i = IndexOf(first ?? First), j = IndexOf(last ?? Last);
      var cut = _Segments.GetRange(i, j - i + 1);
      bool closed = _Closed, loop = cut[0].StartPoint.FuzzyClose(cut[^1].EndPoint, Segment.Epsilon);
      var rest = (closed && !loop ? _Segments.Skip(j + 1).Concat(_Segments.Take(i)) : _Segments.Take(i).Concat(_Segments.Skip(j + 1))).ToList();
      _Segments.Clear();
      _Segments.AddRange(rest);
      _Closed = closed && loop && rest.Count > 0;
      Changed(nameof(Segments));
      return new SegPath(cut) { _Closed = closed && rest.Count == 0 };
    }

    /// <summary>
    /// Move the other path's segments onto this path's end; a gap wider than epsilon gets a joining line
    /// </summary>
    public void Append(SegPath path, double epsilon)
    {
      if (Count > 0 && path.Count > 0 && !path.StartPoint.FuzzyClose(EndPoint, epsilon))
        AddLast(new Line(EndPoint, path.StartPoint));
      else if (Count > 0 && path.Count > 0)
        path.StartPoint = EndPoint;
      var segs = path._Segments.ToList();
      path.Clear();
      AddRange(segs);
    }

    /// <summary>
    /// Move the other path's segments onto this path's start; a gap wider than epsilon gets a joining line
    /// </summary>
    public void Prepend(SegPath path, double epsilon)
    {
      if (Count > 0 && path.Count > 0 && !path.EndPoint.FuzzyClose(StartPoint, epsilon))
        AddFirst(new Line(path.EndPoint, StartPoint));
      else if (Count > 0 && path.Count > 0)
        path.EndPoint = StartPoint;
      var segs = path._Segments.ToList();
      path.Clear();
      segs.ForEach(s => s.Path = this);
      _Segments.InsertRange(0, segs);
      Changed(nameof(Segments));
    }

    /// <summary>
    /// Join seg at a matching end, turning it if needed, and close the path when its ends then meet;
    /// false if no end matches
    /// </summary>
    public bool Attach(Segment seg, double epsilon)
    {
      if (Count > 0)
      {
        if (seg.EndPoint.FuzzyClose(EndPoint, epsilon) || seg.StartPoint.FuzzyClose(StartPoint, epsilon))
          seg.Reverse();
        if (seg.StartPoint.FuzzyClose(EndPoint, epsilon))
        {
          seg.StartPoint = EndPoint;
          AddLast(seg);
        }
        else if (seg.EndPoint.FuzzyClose(StartPoint, epsilon))
        {
          seg.EndPoint = StartPoint;
          AddFirst(seg);
        }
        else
          return false;
      }
      else
        AddLast(seg);
      CheckSetEndClosed(epsilon);
      return true;
    }

    /// <summary>
    /// Replace from..to with segs, moving their ends onto the neighbours when connect is set; returns the first new segment
    /// </summary>
    public Segment Replace(Segment from, Segment to, IEnumerable<Segment> segs, bool connect)
    {
      var list = segs.ToList();
      if (connect && list.Count > 0)
        (list[0].StartPoint, list[^1].EndPoint) = (from.StartPoint, to.EndPoint);
      int i = IndexOf(from), j = IndexOf(to);
      _Segments.GetRange(i, j - i + 1).ForEach(s => s.Path = null);
      _Segments.RemoveRange(i, j - i + 1);
      list.ForEach(s => s.Path = this);
      _Segments.InsertRange(i, list);
      Changed(nameof(Segments));
      return list.FirstOrDefault();
    }

    public void Reverse()
    {
      _Segments.Reverse();
      _Segments.ForEach(s => s.Reverse());
      Changed(nameof(Segments));
    }

    /// <summary>
    /// The segments in path order, or in reverse order when the path runs against dir; the segments are not turned
    /// </summary>
    public IEnumerable<Segment> Traverse(DIR dir) =>
      dir == DIR.ISBEHAVIOR || dir == Direction ? _Segments.ToList() : Enumerable.Reverse(_Segments).ToList();

    /// <summary>
    /// Setting true adds a closing line when the ends differ
    /// </summary>
    public bool Closed
    {
      get => _Closed;
      set
      {
        if (value && Count > 0 && !EndsMeet(Segment.Epsilon))
          AddLast(new Line(EndPoint, StartPoint));
        _Closed = value;
        Changed(nameof(Closed));
      }
    }

    private bool EndsMeet(double epsilon) => Count > 0 && StartPoint.FuzzyClose(EndPoint, epsilon);

    public void RecalcClosed()
    {
      _Closed = EndsMeet(Segment.Epsilon);
      Changed(nameof(Closed));
    }

    /// <summary>
    /// Close an open path whose ends meet within epsilon, snapping its end onto its start
    /// </summary>
    public void CheckSetEndClosed(double epsilon)
    {
      if (_Closed || !EndsMeet(epsilon))
        return;
      Last.EndPoint = StartPoint;
      _Closed = true;
      Changed(nameof(Closed));
    }

    /// <summary>
    /// Setting moves that end (and the other too on a closed path)
    /// </summary>
    public Vector2 StartPoint
    {
      get => First?.StartPoint ?? Vector2.Zero;
      set
      {
        First.StartPoint = value;
        if (_Closed)
          Last.EndPoint = value;
      }
    }

    public Vector2 EndPoint
    {
      get => Last?.EndPoint ?? Vector2.Zero;
      set
      {
        Last.EndPoint = value;
        if (_Closed)
          First.StartPoint = value;
      }
    }

    /// <summary>
    /// CW or CCW from the signed area; setting reverses the path when it differs
    /// </summary>
    public DIR Direction
    {
      get => SignedArea() < 0 ? DIR.CW : DIR.CCW;
      set
      {
        if (value != DIR.ISBEHAVIOR && value != Direction)
          Reverse();
      }
    }

    public double Length => _Segments.Sum(s => s.Length);

    /// <summary>
    /// Enclosed area, always positive; an open path is closed by its chord
    /// </summary>
    public double Area() => Math.Abs(SignedArea());

    /// <summary>
    /// Exact for lines, arcs and curves; CCW positive
    /// </summary>
    private double SignedArea()
    {
      Vector2 s = StartPoint, e = EndPoint;
      return (_Segments.Sum(g => g.AreaTerm()) + e.x * s.y - e.y * s.x) / 2;
    }

    public Rect2 Bounds
    {
      get
      {
        var r = Rect2.Empty;
        _Segments.ForEach(s => r.Enclose(s.Bounds));
        return r;
      }
    }

    /// <summary>
    /// Points from StartPoint through every segment's flattening: the one flattening routine
    /// </summary>
    public List<Vector2> Flatten(double tolerance) => Flatten(_Segments, tolerance);

    /// <summary>
    /// The first segment's start, then each segment's flattening
    /// </summary>
    internal static List<Vector2> Flatten(IList<Segment> segs, double tolerance)
    {
      var pts = new List<Vector2>();
      if (segs.Count > 0)
        pts.Add(segs[0].StartPoint);
      foreach (var s in segs)
        pts.AddRange(s.Flatten(tolerance));
      return pts;
    }

    /// <summary>
    /// One vertex per joint; an open path also has one at each free end
    /// </summary>
    public IEnumerable<SegVertex> Vertices()
    {
      for (int i = 0; i < Count; i++)
        yield return new SegVertex(i > 0 ? _Segments[i - 1] : _Closed ? Last : null, _Segments[i]);
      if (!_Closed && Count > 0)
        yield return new SegVertex(Last, null);
    }

    /// <summary>
    /// Closed but encloses no area
    /// </summary>
    public bool IsDegenerate() => _Closed && Area() <= Segment.Epsilon;

    /// <summary>
    /// ON within Segment.Epsilon of a segment; else even-odd on the flattened path
    /// </summary>
    public CONTAIN Contains(Vector2 pt) => Contains(pt, Flatten(ContainTolerance));

    private CONTAIN Contains(Vector2 pt, List<Vector2> poly)
    {
      if (_Segments.Any(s => s.Distance(pt) <= Segment.Epsilon))
        return CONTAIN.ON;
      bool inside = false;
      for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        if ((poly[i].y > pt.y) != (poly[j].y > pt.y) &&
          pt.x < (poly[j].x - poly[i].x) * (pt.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
          inside = !inside;
      return inside ? CONTAIN.INSIDE : CONTAIN.OUTSIDE;
    }

    /// <summary>
    /// The other path lies wholly inside this one: every point of its flattening, and the middle of each piece
    /// of its edges between crossings with this path, inside or on, not all on
    /// </summary>
    public bool Contains(SegPath path)
    {
      var b = Bounds;
      b.Inflate(Segment.Epsilon);
      if (path.Count == 0 || !b.Contains(path.Bounds))
        return false;
      var poly = Flatten(ContainTolerance);
      var pts = path.Flatten(ContainTolerance);
      var cs = pts.Select(p => Contains(p, poly)).ToList();
      for (int i = 1; i < pts.Count && !cs.Contains(CONTAIN.OUTSIDE); i++)
      {
        Vector2 a = pts[i - 1], d = pts[i] - a;
        var ts = new List<double> { 0, 1 };
        for (int j = 1; j < poly.Count; j++)
        {
          // parallel edges give infinite or NaN parameters, which fail the range test
          Vector2 c = poly[j - 1] - a, e = poly[j] - poly[j - 1];
          double den = Cross(d, e), t = Cross(c, e) / den, u = Cross(c, d) / den;
          if (t > 0 && t < 1 && u >= 0 && u <= 1)
            ts.Add(t);
        }
        ts.Sort();
        cs.AddRange(ts.Skip(1).Select((t, k) => Contains(a + d * ((ts[k] + t) / 2), poly)));
      }
      return !cs.Contains(CONTAIN.OUTSIDE) && cs.Contains(CONTAIN.INSIDE);
    }

    /// <summary>
    /// Distance to the nearest segment, which is selected
    /// </summary>
    public double PointSelect(Vector2 pt, out ISelectable selectable, double radius)
    {
      selectable = null;
      double best = double.MaxValue;
      foreach (var s in _Segments)
      {
        double d = s.Distance(pt);
        if (d < best)
          (best, selectable) = (d, s);
      }
      return best;
    }

    public IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee) => _Segments.Where(s => marquee.Contains(s.Bounds)).ToList();

    public void Transform(Matrix2 mat)
    {
      _Segments.ForEach(s => s.Transform(mat));
      Changed(nameof(Segments));
    }

    public void Fix(int places)
    {
      _Segments.ForEach(s => s.Fix(places));
      Changed(nameof(Segments));
    }
  }

  /// <summary>
  /// A joint between two segments of a path: In ends there, Out starts there (null at a free end)
  /// </summary>
  public class SegVertex
  {
    public Segment In { get; }
    public Segment Out { get; }

    public SegVertex(Segment @in, Segment @out) => (In, Out) = (@in, @out);

    public Vector2 Point => Out?.StartPoint ?? In.EndPoint;
  }

  /// <summary>
  /// A path with its nested paths: a containment tree
  /// </summary>
  public class NestedPath
  {
    public SegPath Path { get; set; }
    public bool Hole { get; set; }
    public List<NestedPath> NestedPaths { get; } = new List<NestedPath>();
  }

  /// <summary>
  /// A position on a segment
  /// </summary>
  public class SegRef
  {
    public Segment Seg;
    public double T;

    public SegRef Clone() => new SegRef { Seg = Seg, T = T };
  }

  /// <summary>
  /// Walks a path by distance; T is the fraction 0..1 of the path length
  /// </summary>
  public class PathCursor
  {
    private readonly SegPath _Path;
    private readonly double _Length;
    private double _Dist;

    public PathCursor(SegPath path, double t)
    {
      _Path = path;
      _Length = path.Length;
      _Dist = t * _Length;
    }

    public double T => _Length == 0 ? 0 : _Dist / _Length;

    public SegRef Ref
    {
      get
      {
        double d = _Dist;
        foreach (var s in _Path.Segments)
        {
          if (d <= s.Length || s == _Path.Last)
            return new SegRef { Seg = s, T = s.TAtLength(Math.Min(d, s.Length)) };
          d -= s.Length;
        }
        return null;
      }
    }

    /// <summary>
    /// Move dist along; returns what is left when the end is hit (T is then exactly 1), else 0
    /// </summary>
    public double Increment(double dist)
    {
      _Dist += dist;
      if (_Dist < _Length)
        return 0;
      double left = _Dist - _Length;
      _Dist = _Length;
      return left;
    }

    public void Reset() => _Dist = 0;
  }

  /// <summary>
  /// An outline with its holes as sub-shapes (whose sub-shapes are islands)
  /// </summary>
  public partial class Shape : ITransformable
  {
    public SegPath Path { get; set; }

    public List<Shape> SubShapes { get; } = new List<Shape>();

    public Shape(SegPath path, IEnumerable<SegPath> holes = null)
    {
      Path = path;
      if (holes != null)
        SubShapes.AddRange(holes.Select(h => new Shape(h)));
    }

    public Shape Clone()
    {
      var s = new Shape(Path.Clone());
      s.SubShapes.AddRange(SubShapes.Select(h => h.Clone()));
      return s;
    }

    public void Transform(Matrix2 mat)
    {
      Path.Transform(mat);
      SubShapes.ForEach(s => s.Transform(mat));
    }
  }
}
