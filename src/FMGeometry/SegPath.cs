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

    public SegPath(IEnumerable<Segment> segs) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Lines through the points, closed back to the first when close is set
    /// </summary>
    public SegPath(IEnumerable<Vector2> points, bool close) => throw new NotImplementedException("missing.md §D");

    public Segment this[int index] => throw new NotImplementedException("missing.md §D");
    public int IndexOf(Segment seg) => throw new NotImplementedException("missing.md §D");
    public Segment First => throw new NotImplementedException("missing.md §D");
    public Segment Last => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Start a closed path at seg
    /// </summary>
    public void SetFirst(Segment seg) => throw new NotImplementedException("missing.md §D");
    public void AddFirst(Segment seg) => throw new NotImplementedException("missing.md §D");
    public void AddLast(Segment seg) => throw new NotImplementedException("missing.md §D");
    public void AddLast(params Segment[] segs) => throw new NotImplementedException("missing.md §D");
    public void AddRange(IEnumerable<Segment> segs) => throw new NotImplementedException("missing.md §D");
    public bool Remove(Segment seg) => throw new NotImplementedException("missing.md §D");
    public void Clear() => throw new NotImplementedException("missing.md §D");
    public SegPath Clone() => throw new NotImplementedException("missing.md §D");
    public bool Contains(Segment seg) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Cut first..last (whole path when null) out into a new path
    /// </summary>
    public SegPath ExtractRange(Segment first, Segment last) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Move the other path's segments onto this path's end
    /// </summary>
    public void Append(SegPath path, double epsilon) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Move the other path's segments onto this path's start
    /// </summary>
    public void Prepend(SegPath path, double epsilon) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Join seg at a matching end, turning it if needed; false if no end matches
    /// </summary>
    public bool Attach(Segment seg, double epsilon) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Replace from..to with segs, moving their ends onto the neighbours when connect is set; returns the first new segment
    /// </summary>
    public Segment Replace(Segment from, Segment to, IEnumerable<Segment> segs, bool connect) => throw new NotImplementedException("missing.md §D");
    public void Reverse() => throw new NotImplementedException("missing.md §D");
    public IEnumerable<Segment> Traverse(DIR dir) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Setting true adds a closing line when the ends differ
    /// </summary>
    public bool Closed { get => _Closed; set => throw new NotImplementedException("missing.md §D"); }
    public void RecalcClosed() => throw new NotImplementedException("missing.md §D");
    public void CheckSetEndClosed(double epsilon) => throw new NotImplementedException("missing.md §D");
    public Vector2 StartPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public Vector2 EndPoint { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }

    /// <summary>
    /// CW or CCW from the signed area; setting reverses the path when it differs
    /// </summary>
    public DIR Direction { get => throw new NotImplementedException("missing.md §D"); set => throw new NotImplementedException("missing.md §D"); }
    public double Length => throw new NotImplementedException("missing.md §D");
    public double Area() => throw new NotImplementedException("missing.md §D");
    public Rect2 Bounds => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Points from StartPoint through every segment's flattening: the one flattening routine
    /// </summary>
    public List<Vector2> Flatten(double tolerance) => throw new NotImplementedException("missing.md §D");
    public IEnumerable<SegVertex> Vertices() => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Closed but encloses no area
    /// </summary>
    public bool IsDegenerate() => throw new NotImplementedException("missing.md §D");
    public CONTAIN Contains(Vector2 pt) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// The other path lies wholly inside this one
    /// </summary>
    public bool Contains(SegPath path) => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Distance to the nearest segment, which is selected
    /// </summary>
    public double PointSelect(Vector2 pt, out ISelectable selectable, double radius) => throw new NotImplementedException("missing.md §D");
    public IEnumerable<ISelectable> MarqueeSelect(Rect2 marquee) => throw new NotImplementedException("missing.md §D");
    public void Transform(Matrix2 mat) => throw new NotImplementedException("missing.md §D");
    public void Fix(int places) => throw new NotImplementedException("missing.md §D");
  }

  /// <summary>
  /// A joint between two segments of a path
  /// </summary>
  public class SegVertex
  {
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

    public SegRef Clone() => throw new NotImplementedException("missing.md §D");
  }

  /// <summary>
  /// Walks a path by distance; T is the fraction 0..1 of the path length
  /// </summary>
  public class PathCursor
  {
    public PathCursor(SegPath path, double t) => throw new NotImplementedException("missing.md §D");

    public double T => throw new NotImplementedException("missing.md §D");

    public SegRef Ref => throw new NotImplementedException("missing.md §D");

    /// <summary>
    /// Move dist along; returns what is left when the end is hit
    /// </summary>
    public double Increment(double dist) => throw new NotImplementedException("missing.md §D");

    public void Reset() => throw new NotImplementedException("missing.md §D");
  }

  /// <summary>
  /// An outline with its holes as sub-shapes (whose sub-shapes are islands)
  /// </summary>
  public partial class Shape : ITransformable
  {
    public SegPath Path { get; set; }

    public List<Shape> SubShapes { get; } = new List<Shape>();

    public Shape(SegPath path, IEnumerable<SegPath> holes = null) => throw new NotImplementedException("missing.md §D");

    public Shape Clone() => throw new NotImplementedException("missing.md §D");

    public void Transform(Matrix2 mat) => throw new NotImplementedException("missing.md §D");
  }
}
