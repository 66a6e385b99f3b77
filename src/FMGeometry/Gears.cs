using System;
using System.Collections.Generic;
using System.Linq;

namespace FMGeometry
{
  [Flags]
  public enum GearWarnings
  {
    None = 0,
    /// <summary>
    /// Fewer teeth than 2/sin²(pressure angle): a generating cutter would undercut the roots
    /// </summary>
    Undercut = 1
  }

  public static class GearBase
  {
    /// <summary>
    /// Straight bar from y 0 (back edge) to height (tips), its teeth at pitch π·module along x from 0
    /// </summary>
    public static SegPath GenerateRackGear(double module, int numberOfTeeth, double pressureAngle, double clearance, double filletRadius, double height, out GearWarnings warnings)
    {
      warnings = GearWarnings.None;
      double p = Math.PI * module, len = p * numberOfTeeth, root = height - 2 * module - clearance, tan = Math.Tan(pressureAngle * Math.PI / 180);
      // Half a tooth's width at height x: a quarter pitch on the pitch line, one module below the tips
      double half(double x) => p / 4 + (height - module - x) * tan;
      var flank = new List<Vector2> { new Vector2(root, -half(root)), new Vector2(height, -half(height)) };
      var v = new List<(Vector2 p, Vector2? c)> { (Vector2.Zero, null), (new Vector2(len, 0), null), (new Vector2(len, root), null) };
      // Teeth are built pointing along +x, then turned up and laid from the right end leftwards
      v.AddRange(Teeth(numberOfTeeth, flank, (t, r) => new Vector2(root + r, t), c => new Vector2(root, c.y), -p / 2, flank[0].y, filletRadius, null,
        (k, q) => new Vector2(len - p / 2 - k * p - q.y, q.x)));
      v.Add((new Vector2(0, root), null));
      v.Add((Vector2.Zero, null));
      return ToPath(v);
    }

    /// <summary>
    /// Spur gear about the origin: tips on diameter module·(teeth+2), roots on module·teeth − 2·(module + clearance), a tooth on +x
    /// </summary>
    public static SegPath GenerateSpurGear(double module, int numberOfTeeth, double pressureAngle, double clearance, double filletRadius, out GearWarnings warnings)
    {
      double sin = Math.Sin(pressureAngle * Math.PI / 180);
      warnings = numberOfTeeth < 2 / (sin * sin) ? GearWarnings.Undercut : GearWarnings.None;
      return Toothed(module, numberOfTeeth, pressureAngle, clearance, filletRadius, 1);
    }

    /// <summary>
    /// Ring of outerDiameter whose hole (a sub-shape) has teeth pointing inward, tips on diameter module·(teeth−2)
    /// </summary>
    public static Shape GenerateInternalGear(double module, int numberOfTeeth, double pressureAngle, double clearance, double filletRadius, double outerDiameter, out GearWarnings warnings)
    {
      warnings = GearWarnings.None;
      return new Shape(Circle(outerDiameter / 2), new[] { Toothed(module, numberOfTeeth, pressureAngle, clearance, filletRadius, -1) });
    }

    /// <summary>
    /// Teeth outward (s = 1) or inward (s = -1); involute flanks, radial below the base circle
    /// </summary>
    private static SegPath Toothed(double m, int z, double pressureAngle, double c, double fillet, int s)
    {
      double a = pressureAngle * Math.PI / 180, rp = m * z / 2, rb = rp * Math.Cos(a);
      double inv(double r) => r <= rb ? 0 : Math.Tan(Math.Acos(rb / r)) - Math.Acos(rb / r);
      // Half a tooth's angular width at radius r
      double psi(double r) => Math.PI / 2 / z + s * (Math.Tan(a) - a - inv(r));
      // Tips stop before they come to a point, roots before the gaps close
      double ra = Limit(rp, rp + s * m, r => psi(r) > 1e-3 / z), rr = Limit(rp, rp - s * (m + c), r => psi(r) < (Math.PI - 1e-3) / z);
      double r0 = Math.Max(rr, rb), r1 = Math.Max(ra, rb);
      var flank = Enumerable.Range(0, 7).Select(i => r0 + (r1 - r0) * i / 6).Prepend(rr).Append(ra).Distinct().Select(r => Polar(r, -psi(r))).ToList();
      var v = Teeth(z, flank, (t, r) => Polar(rr + s * r, t), q => q.Normalize * rr, -Math.PI / z, -psi(rr), fillet, Vector2.Zero,
        (k, q) => Polar(q.Length, q.PolarAngle + 2 * Math.PI * k / z));
      v.Add((v[0].p, Vector2.Zero));
      return ToPath(v);
    }

    /// <summary>
    /// target when ok there, else the value nearest it from good on that ok holds for
    /// </summary>
    private static double Limit(double good, double target, Func<double, bool> ok)
    {
      if (ok(target))
        return target;
      for (int i = 0; i < 50; i++)
      {
        double mid = (good + target) / 2;
        if (ok(mid))
          good = mid;
        else
          target = mid;
      }
      return good;
    }

    /// <summary>
    /// z teeth from a flank (root to tip, on the -y side of a tooth along +x) and its mirror, placed by xf(k, point).
    /// The root fillet's centre runs along center(t, radius) from the gap's middle lo to the flank's foot hi; foot drops it onto the root.
    /// Tips and roots are arcs about hub, or lines without one.
    /// </summary>
    private static List<(Vector2 p, Vector2? c)> Teeth(int z, List<Vector2> flank, Func<double, double, Vector2> center, Func<Vector2, Vector2> foot,
      double lo, double hi, double r, Vector2? hub, Func<int, Vector2, Vector2> xf)
    {
      double gap(double t) => Nearest(flank, center(t, r)).d - r;
      // A fillet too wide for the gap shrinks until it fits
      while (r > 1e-6 && gap(lo) < 0)
        r *= .9;
      Vector2 c = flank[0], tp = c, f = c;
      int j = 0;
      if (r > 1e-6)
      {
        lo = Limit(lo, hi, t => gap(t) > 0);
        c = center(lo, r);
        tp = foot(c);
        (_, j, f) = Nearest(flank, c);
      }
      var side = flank.Skip(j + 1).Prepend(f).ToList();
      static Vector2 M(Vector2 q) => new Vector2(q.x, -q.y);
      var v = new List<(Vector2 p, Vector2? c)>();
      for (int k = 0; k < z; k++)
      {
        Vector2 X(Vector2 q) => xf(k, q);
        v.Add((X(tp), hub));
        v.Add((X(f), X(c)));
        v.AddRange(side.Skip(1).Select(q => (X(q), (Vector2?)null)));
        v.Add((X(M(side[^1])), hub));
        v.AddRange(side.AsEnumerable().Reverse().Skip(1).Select(q => (X(M(q)), (Vector2?)null)));
        v.Add((X(M(tp)), X(M(c))));
      }
      return v;
    }

    /// <summary>
    /// Distance from c to the polyline, the index of the nearest chord and the nearest point
    /// </summary>
    private static (double d, int j, Vector2 p) Nearest(List<Vector2> pts, Vector2 c)
    {
      var best = (d: double.MaxValue, j: 0, p: c);
      for (int j = 0; j + 1 < pts.Count; j++)
      {
        var chord = new Line(pts[j], pts[j + 1]);
        var p = chord.TtoPoint(chord.NearestT(c));
        if ((p - c).Length < best.d)
          best = ((p - c).Length, j, p);
      }
      return best;
    }

    /// <summary>
    /// Closed path from the first point through the others, each reached by an arc about its centre, else by a line
    /// </summary>
    private static SegPath ToPath(List<(Vector2 p, Vector2? c)> v)
    {
      var segs = new List<Segment>();
      for (int i = 1; i < v.Count; i++)
      {
        Vector2 a = v[i - 1].p, b = v[i].p;
        if (a.FuzzyClose(b, 1e-9))
          continue;
        if (v[i].c is Vector2 c)
        {
          double start = (a - c).PolarAngle, sweep = (b - c).PolarAngle - start;
          segs.Add(new Arc(c, (a - c).Length, start, sweep - 2 * Math.PI * Math.Round(sweep / (2 * Math.PI))));
        }
        else
          segs.Add(new Line(a, b));
      }
      return new SegPath(segs) { Closed = true };
    }

    internal static Vector2 Polar(double r, double angle) => new Vector2(r * Math.Cos(angle), r * Math.Sin(angle));

    internal static SegPath Circle(double r) => new SegPath(new Segment[] { new Arc(Vector2.Zero, r, 0, 2 * Math.PI) }) { Closed = true };
  }

  public partial class Shape
  {
    /// <summary>
    /// Regular polygon (a star when starRadius > 0, a circle below 3 sides) with rounded corners and a centred bore hole
    /// </summary>
    public static Shape RegularPoly(int sides, double radius, double starRadius, double cornerRadius, double boreDiameter, out Vector2 radiusPoint, out Vector2 starRadiusPoint)
    {
      // The first corner is placed so the bottom edge lies flat: a square's corners sit on the diagonals
      double a0 = Math.PI / sides - Math.PI / 2;
      radiusPoint = GearBase.Polar(radius, a0);
      starRadiusPoint = GearBase.Polar(starRadius, a0 + Math.PI / sides);
      SegPath path = GearBase.Circle(radius);
      if (sides >= 3)
      {
        int n = starRadius > 0 ? 2 * sides : sides;
        path = new SegPath(Enumerable.Range(0, n).Select(i => GearBase.Polar(n > sides && i % 2 == 1 ? starRadius : radius, a0 + 2 * Math.PI * i / n)), true);
        if (cornerRadius > 0)
          path.RoundCorners(cornerRadius);
      }
      return new Shape(path, boreDiameter > 0 ? new[] { GearBase.Circle(boreDiameter / 2) } : null);
    }
  }

  public partial class SegPath
  {
    /// <summary>
    /// The largest axis-aligned rect of one of the aspect ratios (width/height) inside this closed path (empty if none)
    /// and its aspect ratio. Centres are tried on a grid of gridSteps over searchArea (null: the bounds), then the best
    /// is refined refineSteps times; the rect keeps at least margin from the path and is empty below minSize.
    /// </summary>
    public (Rect2, double) LargestContainedRect(int gridSteps, double margin, double minSize, int refineSteps, Rect2? searchArea, params double[] aspectRatios)
    {
      Rect2 area = searchArea ?? Bounds, best = Rect2.Empty;
      double bestAspect = 0;
      var pts = Flatten(Bounds.Size.MinXY / 1000);
      foreach (double aspect in aspectRatios)
      {
        // Half the height of the rect about c that touches the nearest chord: x is scaled to make the rect a square
        double fit(Vector2 c)
        {
          double h = double.MaxValue;
          Vector2 sq(Vector2 v) => new Vector2(v.x / aspect, v.y);
          for (int i = 1; i < pts.Count; i++)
            h = Math.Min(h, Chebyshev(sq(pts[i - 1] - c), sq(pts[i] - pts[i - 1])));
          return h - margin * Math.Max(1, 1 / aspect);
        }
        Vector2 step = area.Size / gridSteps, bc = area.Center;
        double bh = 0;
        void tryAt(Vector2 c)
        {
          double h = fit(c);
          if (h > bh && Contains(c) == CONTAIN.INSIDE)
            (bh, bc) = (h, c);
        }
        for (int i = 0; i <= gridSteps; i++)
          for (int j = 0; j <= gridSteps; j++)
            tryAt(area.Min + new Vector2(i * step.x, j * step.y));
        for (int k = 0; k < refineSteps; k++)
        {
          step /= 2;
          Vector2 c0 = bc;
          for (int i = -1; i <= 1; i++)
            for (int j = -1; j <= 1; j++)
              tryAt(c0 + new Vector2(i * step.x, j * step.y));
        }
        if (4 * aspect * bh * bh > best.Width * best.Height)
          (best, bestAspect) = (new Rect2(bc - new Vector2(aspect * bh, bh), bc + new Vector2(aspect * bh, bh)), aspect);
      }
      return (best.Width < minSize || best.Height < minSize ? Rect2.Empty : best, bestAspect);
    }

    /// <summary>
    /// Max-norm distance from the origin to the chord from u along d
    /// </summary>
    private static double Chebyshev(Vector2 u, Vector2 d)
    {
      double at(double t)
      {
        t = double.IsNaN(t) ? 0 : Math.Clamp(t, 0, 1);
        return Math.Max(Math.Abs(u.x + t * d.x), Math.Abs(u.y + t * d.y));
      }
      // The least lies at an end or where the two coordinates are equal in size
      return Math.Min(Math.Min(at(0), at(1)), Math.Min(at((u.y - u.x) / (d.x - d.y)), at(-(u.x + u.y) / (d.x + d.y))));
    }
  }
}
