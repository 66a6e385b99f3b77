using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Clipper2Lib;
using static FMGeometry.StrokedPath;

namespace FMGeometry
{
  public partial class Shape
  {
    /// <summary>
    /// Shapes less the others
    /// </summary>
    public static List<Shape> Not(List<Shape> shapes, IEnumerable<Shape> others) => Run(ClipType.Difference, ToClip(shapes), ToClip(others));

    public static List<Shape> Intersection(List<Shape> a, List<Shape> b) => Run(ClipType.Intersection, ToClip(a), ToClip(b));

    /// <summary>
    /// Null when it fails
    /// </summary>
    public static List<Shape> Union(List<Shape> shapes) => Run(ClipType.Union, ToClip(shapes));

    /// <summary>
    /// Null when it fails
    /// </summary>
    public static List<Shape> BooleanOp(Shape a, Shape b, BoolOps op) => Run(Enum.Parse<ClipType>(op.ToString()), ToClip(new[] { a }), ToClip(new[] { b }));

    /// <summary>
    /// Grow by offset; an open path becomes its stroke
    /// </summary>
    public Shape Expand(double offset, bool keepLines, CLineJoin lineJoin, double miterLimit, CLineCap startCap = CLineCap.Flat, CLineCap endCap = CLineCap.Flat) =>
      Run(ClipType.Union, Path.Closed ? Inflate(ToClip(new[] { this }), offset, lineJoin, miterLimit, EndType.Polygon)
        : Stroke(Path, offset, lineJoin, miterLimit, startCap, endCap), null, keepLines).FirstOrDefault();

    /// <summary>
    /// Shrink by offset; may split or vanish
    /// </summary>
    public List<Shape> Contract(double offset, bool keepLines, CLineJoin lineJoin, double miterLimit) =>
      Run(ClipType.Union, Inflate(ToClip(new[] { this }), -offset, lineJoin, miterLimit, EndType.Polygon), null, keepLines);
  }

  public partial class SegPath
  {
    public enum POINTINSIDERULE { EVENODD, NONZERO }

    /// <summary>
    /// Even-odd unless non-zero is asked for
    /// </summary>
    public static POINTINSIDERULE RuleFromFillMode(CFillMode? fillMode) => fillMode == CFillMode.NonZero ? POINTINSIDERULE.NONZERO : POINTINSIDERULE.EVENODD;

    public static Task<List<Shape>> BooleanOp(SegPath a, SegPath b, BoolOps op) => Task.FromResult(Run(Enum.Parse<ClipType>(op.ToString()), Norm(new[] { a }), Norm(new[] { b })));

    /// <summary>
    /// A closed path's band: the outer boundary at +offset, the inner region as sub-shapes
    /// </summary>
    public Shape Outline(double offset, OutlineDirection direction, bool keepLines, CLineJoin lineJoin, double miterLimit) => Outline(2 * offset, keepLines, lineJoin, miterLimit, null, null);

    /// <summary>
    /// The stroke of the given width
    /// </summary>
    public Shape Outline(double width, bool keepLines, CLineJoin? lineJoin, double? miterLimit, CLineCap? startCap, CLineCap? endCap) =>
      Run(ClipType.Union, Stroke(this, width / 2, lineJoin ?? CLineJoin.Miter, miterLimit ?? 10, startCap ?? CLineCap.Flat, endCap ?? CLineCap.Flat), null, keepLines).FirstOrDefault();

    /// <summary>
    /// Non-overlapping borders of a self-crossing path under the rule; null if it cannot
    /// </summary>
    public List<Shape> Untangle(POINTINSIDERULE rule, bool keepLines)
    {
      if (!Closed) return null;
      var pts = ToD(Flatten(Tol));
      var tree = Exec(ClipType.Union, new PathsD { pts }, null, rule == POINTINSIDERULE.NONZERO ? FillRule.NonZero : FillRule.EvenOdd, keepLines);
      // A loop that does not cross itself comes back as one outline of the same area
      if (tree == null || tree.Count == 1 && tree[0].Count == 0 && Math.Abs(Math.Abs(Clipper.Area(pts)) - Clipper.Area(tree[0].Polygon)) < Tol * Length) return null;
      return Shapes(tree);
    }
  }

  /// <summary>
  /// How two closed paths lie; keeps each path's flattening for the next call
  /// </summary>
  public class ContainmentTracker
  {
    /// <summary>
    /// Values up to and including ESurrounds overlap; later ones do not
    /// </summary>
    public enum Containments { EInside, EOverlaps, ESurrounds, EDisjoint }

    private readonly Dictionary<SegPath, PathsD> _Paths = new Dictionary<SegPath, PathsD>();

    /// <summary>
    /// How a lies against b: EInside when a is within b
    /// </summary>
    public Containments Containment(SegPath a, SegPath b)
    {
      PathsD pa = Get(a), pb = Get(b);
      double cut = Clipper.Area(Clipper.Intersect(pa, pb, FillRule.NonZero, Places)), eps = Tol * Tol;
      return cut <= eps ? Containments.EDisjoint : cut >= Clipper.Area(pa) - eps ? Containments.EInside
        : cut >= Clipper.Area(pb) - eps ? Containments.ESurrounds : Containments.EOverlaps;
    }

    private PathsD Get(SegPath p) => _Paths.TryGetValue(p, out var rv) ? rv : _Paths[p] = Norm(new[] { p });
  }

  /// <summary>
  /// Strokes, and the Clipper2 work the region operations share: paths are flattened within Tol and clipped to Places decimals
  /// </summary>
  public static class StrokedPath
  {
    internal const double Tol = .01;
    internal const int Places = 4;

    /// <summary>
    /// The outline of path drawn with a line of half-width r: a band round a closed path, capped ends on an open one
    /// </summary>
    internal static PathsD Stroke(SegPath path, double r, CLineJoin lineJoin, double miterLimit, CLineCap startCap, CLineCap endCap)
    {
      var pts = path.Flatten(Tol);
      var rv = Inflate(new PathsD { ToD(pts) }, r, lineJoin, miterLimit, path.Closed ? EndType.Joined : EndType.Butt);
      if (!path.Closed)
      {
        rv.AddRange(Cap(pts[0], pts[1], startCap, r));
        rv.AddRange(Cap(pts[^1], pts[^2], endCap, r));
      }
      return rv;
    }

    /// <summary>
    /// The cap at end p of a line coming from q, counter-clockwise so it unites with the line
    /// </summary>
    private static PathsD Cap(Vector2 p, Vector2 q, CLineCap cap, double r)
    {
      var d = (p - q).Normalize * r;
      var n = new Vector2(-d.y, d.x);
      return cap == CLineCap.Round ? Clipper.InflatePaths(new PathsD { ToD(new[] { p }) }, r, JoinType.Round, EndType.Round, 2, Places, Tol)
        : cap == CLineCap.Square ? new PathsD { ToD(new[] { p - n, p - n + d, p + n + d, p + n }) } : new PathsD();
    }

    internal static PathsD Inflate(PathsD paths, double delta, CLineJoin lineJoin, double miterLimit, EndType end) =>
      Clipper.InflatePaths(paths, delta, lineJoin == CLineJoin.Round ? JoinType.Round : lineJoin == CLineJoin.Bevel ? JoinType.Bevel : JoinType.Miter, end, miterLimit, Places, Tol);

    internal static PathD ToD(IEnumerable<Vector2> pts) => new PathD(pts.Select(v => new PointD(v.x, v.y)));

    /// <summary>
    /// keepLines keeps the vertices on straight runs, where the drawn line may show them
    /// </summary>
    internal static PolyTreeD Exec(ClipType op, PathsD a, PathsD b, FillRule rule, bool keepLines)
    {
      var clipper = new ClipperD(Places) { PreserveCollinear = keepLines };
      clipper.AddSubject(a);
      if (b != null) clipper.AddClip(b);
      var tree = new PolyTreeD();
      return clipper.Execute(op, rule, tree) ? tree : null;
    }

    /// <summary>
    /// Paths from shapes that may overlap each other, for the non-zero rule; null when Clipper fails
    /// </summary>
    internal static List<Shape> Run(ClipType op, PathsD a, PathsD b = null, bool keepLines = true) =>
      Exec(op, a, b, FillRule.NonZero, keepLines) is PolyTreeD tree ? Shapes(tree) : null;

    /// <summary>
    /// The region the paths enclose under even-odd, outlines counter-clockwise and holes clockwise
    /// </summary>
    internal static PathsD Norm(IEnumerable<SegPath> paths) =>
      Clipper.PolyTreeToPathsD(Exec(ClipType.Union, new PathsD(paths.Select(p => ToD(p.Flatten(Tol)))), null, FillRule.EvenOdd, true));

    internal static PathsD ToClip(IEnumerable<Shape> shapes) => new PathsD(shapes.SelectMany(s => Norm(AllPaths(s))));

    private static IEnumerable<SegPath> AllPaths(Shape s) => s.SubShapes.SelectMany(AllPaths).Prepend(s.Path);

    /// <summary>
    /// Outlines with their holes as sub-shapes, islands as the holes' sub-shapes
    /// </summary>
    internal static List<Shape> Shapes(PolyPathD node) => Enumerable.Range(0, node.Count).Select(i => ToShape(node[i])).ToList();

    private static Shape ToShape(PolyPathD node)
    {
      var rv = new Shape(new SegPath(node.Polygon.Select(p => new Vector2(p.x, p.y)), true));
      rv.SubShapes.AddRange(Shapes(node));
      return rv;
    }
  }
}
