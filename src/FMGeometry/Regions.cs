using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FMGeometry
{
  public partial class Shape
  {
    /// <summary>
    /// Shapes less the others
    /// </summary>
    public static List<Shape> Not(List<Shape> shapes, IEnumerable<Shape> others) => throw new NotImplementedException("missing.md §F");

    public static List<Shape> Intersection(List<Shape> a, List<Shape> b) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// Null when it fails
    /// </summary>
    public static List<Shape> Union(List<Shape> shapes) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// Null when it fails
    /// </summary>
    public static List<Shape> BooleanOp(Shape a, Shape b, BoolOps op) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// Grow by offset; an open path becomes its stroke
    /// </summary>
    public Shape Expand(double offset, bool keepLines, CLineJoin lineJoin, double miterLimit, CLineCap startCap = CLineCap.Flat, CLineCap endCap = CLineCap.Flat) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// Shrink by offset; may split or vanish
    /// </summary>
    public List<Shape> Contract(double offset, bool keepLines, CLineJoin lineJoin, double miterLimit) => throw new NotImplementedException("missing.md §F");
  }

  public partial class SegPath
  {
    public enum POINTINSIDERULE { EVENODD, NONZERO }

    public static POINTINSIDERULE RuleFromFillMode(CFillMode? fillMode) => throw new NotImplementedException("missing.md §F");

    public static Task<List<Shape>> BooleanOp(SegPath a, SegPath b, BoolOps op) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// A closed path's band: the outer boundary at +offset, the inner region as sub-shapes
    /// </summary>
    public Shape Outline(double offset, OutlineDirection direction, bool keepLines, CLineJoin lineJoin, double miterLimit) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// The stroke of the given width
    /// </summary>
    public Shape Outline(double width, bool keepLines, CLineJoin? lineJoin, double? miterLimit, CLineCap? startCap, CLineCap? endCap) => throw new NotImplementedException("missing.md §F");

    /// <summary>
    /// Non-overlapping borders of a self-crossing path under the rule; null if it cannot
    /// </summary>
    public List<Shape> Untangle(POINTINSIDERULE rule, bool keepLines) => throw new NotImplementedException("missing.md §F");
  }

  /// <summary>
  /// How two closed paths lie
  /// </summary>
  public class ContainmentTracker
  {
    /// <summary>
    /// Values up to and including ESurrounds overlap; later ones do not
    /// </summary>
    public enum Containments { EInside, EOverlaps, ESurrounds, EDisjoint }

    public Containments Containment(SegPath a, SegPath b) => throw new NotImplementedException("missing.md §F");
  }

  public static class StrokedPath
  {
  }
}
