/*
 * xUnit checks of the path cleanup and conversion jobs on Poly. Each test builds a small poly from
 * the helpers, runs one job and compares the resulting segment kinds and counts. Most jobs go
 * through Run, which wraps the poly in a Layer and also asserts that the ends, closedness and
 * bounds stayed within a tolerance. The kind checks compare strings of first letters from Kinds,
 * so "LA" means a line followed by an arc.
 */
using System;
using System.Linq;
using FMGeometry;
using Xunit;
using static System.Math;

namespace FMLayer.Tests
{
  public class CleanupTests
  {
    static Vector2 V(double x, double y) => new(x, y);
    /// <summary>
    /// Takes flat x,y pairs, so P(false, 0, 0, 5, 0) is one line from (0,0) to (5,0); a trailing
    /// odd value is dropped by the integer halving.
    /// </summary>
    static Poly P(bool close, params double[] xy) => new(Enumerable.Range(0, xy.Length / 2).Select(i => V(xy[2 * i], xy[2 * i + 1])), close);
    /// <summary>
    /// Places n closed points at equal angles starting on the +x axis, with radius r(i) per point;
    /// Ring(10, i =&gt; i % 2 == 0 ? 10 : 4) gives a five-pointed star.
    /// </summary>
    static Poly Ring(int n, Func<int, double> r) => new(Enumerable.Range(0, n).Select(i => V(r(i) * Cos(i * 2 * PI / n), r(i) * Sin(i * 2 * PI / n))), true);
    static string Kinds(Poly p) => string.Concat(p.Segments.Select(s => s.GetType().Name[0]));
    /// <summary>
    /// The z part of the 2D cross product; its sign tells which way one tangent turns from the
    /// other.
    /// </summary>
    static double Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;
    static bool Near(Rect2 a, Rect2 b, double eps) => a.Min.FuzzyClose(b.Min, eps) && a.Max.FuzzyClose(b.Max, eps);
    /// <summary>
    /// Takes 21 points per segment at t = 0, .05, … 1, so shared segment ends are counted twice.
    /// </summary>
    static Vector2[] Samples(Poly p) => p.Segments.SelectMany(s => Enumerable.Range(0, 21).Select(i => s.TtoPoint(i / 20.0))).ToArray();

    /// <summary>
    /// Runs the job on p in a layer; the ends, closedness and bounds stay within eps
    /// </summary>
    static Poly Run(Poly p, Action<Layer> job, double eps)
    {
      // Captured before the job runs, because the job changes p in place.
      var (s, e, c, b) = (p.StartPoint, p.EndPoint, p.Closed, p.Path.Bounds);
      // Run returns the same p that the layer-level job edited.
      job(new Layer(p));
      Assert.True(s.FuzzyClose(p.StartPoint, eps) && e.FuzzyClose(p.EndPoint, eps) && c == p.Closed && Near(b, p.Path.Bounds, eps));
      return p;
    }

    [Fact]
    public void CleanUpMakesALineAndAnArc()
    {
      // Points (0,0) and (5,0), then ten points 10° apart on the circle of radius 10 around
      // (10,10), from (10,0) to (20,10). The first three points are collinear, so one line and one
      // quarter arc are expected.
      var bend = new[] { V(0, 0), V(5, 0) }.Concat(Enumerable.Range(0, 10).Select(i => V(10 + 10 * Sin(i * PI / 18), 10 - 10 * Cos(i * PI / 18))));
      Assert.Equal("LA", Kinds(Run(new Poly(bend, false), l => l.CleanUp(.1), .1)));
    }

    [Fact]
    public void SmoothLinesJoinsCollinearLines()
    {
      // A square with extra points at (5,0) and (10,5) keeps four lines. The second poly starts at
      // (2,0), partway along the bottom edge, so the two collinear pieces must be joined across
      // the closing seam, which leaves 4 segments with a total length of 40.
      Assert.Equal("LLLL", Kinds(Run(P(true, 0, 0, 5, 0, 10, 0, 10, 5, 10, 10, 0, 10), l => l.SmoothLines(.01), 1e-9)));
      var p = P(true, 2, 0, 10, 0, 10, 10, 0, 10, 0, 0);
      p.SmoothLines(.01);
      Assert.True(p.Count == 4 && p.Length == 40);
    }

    [Fact]
    public void SmoothArcsMakesA36GonACircle()
    {
      // Thirty-six points on a circle of radius 10 become one arc whose radius is within .05 of
      // 10.
      var p = Run(Ring(36, i => 10), l => l.SmoothArcs(.05), .05);
      Assert.True(Kinds(p) == "A" && Abs(((Arc)p.First).Radius - 10) < .05);
    }

    [Fact]
    public void MergeArcsJoinsThreeArcs()
    {
      // Three adjacent 30° arcs on the same centre and radius merge into one arc with a sweep of
      // 90°.
      var p = Run(new Poly(new Arc(V(0, 0), 5, 0, PI / 6), new Arc(V(0, 0), 5, PI / 6, PI / 6), new Arc(V(0, 0), 5, PI / 3, PI / 6)), l => l.MergeArcs(.01), 1e-6);
      Assert.True(Kinds(p) == "A" && Abs(((Arc)p.First).SweepAngle - PI / 2) < 1e-9);
    }

    [Fact]
    public void SmoothCurvesRejoinsASplitCurve()
    {
      var (a, b) = new Curve(V(0, 0), V(0, 10), V(10, 10), V(10, 0)).Split(.3);
      Assert.Equal("C", Kinds(Run(new Poly(a, b), l => l.SmoothCurves(.01), .01)));
    }

    [Fact]
    public void CondenseDropsATinySegment()
    {
      // The 0.0001 long middle line is dropped, and the two remaining lines then meet exactly.
      var p = Run(P(false, 0, 0, 5, 0, 5.0001, 0, 5.0001, 5), l => l.Condense(), 1e-3);
      Assert.True(p.Count == 2 && p.First.EndPoint == p.Last.StartPoint);
    }

    [Fact]
    public void TrimDropsASpike()
    {
      // The trip up to (5,5) and back is a spike, so 2 lines remain and the bounds flatten to
      // height 0.
      var p = P(false, 0, 0, 5, 0, 5, 5, 5, 0, 10, 0);
      new Layer(p).Trim();
      Assert.True(p.Count == 2 && p.Path.Bounds.Height == 0);
      // The closing line from (5,0) to (8,0) doubles back over the first line, so the spike lies
      // across the seam and a 5×2 rectangle of 4 lines remains.
      var seam = P(true, 8, 0, 0, 0, 0, 2, 5, 2, 5, 0);
      seam.Trim();
      Assert.True(seam.Count == 4 && seam.Path.Bounds.Equals(new Rect2(0, 0, 5, 2)));
    }

    [Fact]
    public void SimplifyLeavesASquare()
    {
      // Contains both a spike to (5,3) and back and a 0.0001 jog at (10,10); after both are
      // removed the square has 4 segments.
      var p = P(true, 0, 0, 5, 0, 5, 3, 5, 0, 10, 0, 10, 10, 10, 10.0001, 0, 10);
      p.Simplify(.01);
      Assert.Equal(4, p.Count);
    }

    [Fact]
    public void RemoveNullSegmentsDropsAZeroLine()
    {
      // The repeated (5,0) makes a zero-length line.
      var p = P(false, 0, 0, 5, 0, 5, 0, 10, 0);
      p.RemoveNullSegments();
      Assert.Equal(2, p.Count);
    }

    [Fact]
    public void NormalizeSplitsABowTie()
    {
      // Two triangles that touch only at (5,5); the layer then holds two closed three-line polys,
      // and the one at index 1 is the left triangle (max x 5).
      var p = P(true, 5, 5, 0, 0, 0, 10, 5, 5, 10, 10, 10, 0);
      var l = new Layer(p);
      p.Normalize();
      Assert.True(l.Count == 2 && l.Units.Cast<Poly>().All(q => q.Closed && q.Count == 3) && ((Poly)l.Units[1]).Path.Bounds.Max.x == 5);
    }

    [Fact]
    public void RemoveLoopSegmentsMakesAHoleAndAPoly()
    {
      // Two full circles touch the bottom edge at (5,0). The upper one (centre (5,2)) lies inside
      // the square and must end up as the single hole in p's sublayer. The lower one lies outside
      // and becomes the layer's second unit, so p keeps the 5 lines.
      var p = new Poly(new Line(V(0, 0), V(5, 0)), new Arc(V(5, 2), 2, -PI / 2, 2 * PI), new Arc(V(5, -2), 2, PI / 2, 2 * PI), new Line(V(5, 0), V(10, 0)),
        new Line(V(10, 0), V(10, 10)), new Line(V(10, 10), V(0, 10)), new Line(V(0, 10), V(0, 0)));
      var l = new Layer(p);
      p.RemoveLoopSegments();
      Assert.True(p.Count == 5 && l.Count == 2 && p.SubLayer.PolyUnits().Single().Hole);
    }

    [Fact]
    public void RoundCornersPutsTangentArcsInsideSquaresAndStars()
    {
      // A square gets 8 segments and the ten-point star gets 20, half of them arcs, one for each
      // corner.
      foreach (var (p, n) in new[] { (new Poly(new Rect2(0, 0, 10, 10)), 8), (Ring(10, i => i % 2 == 0 ? 10 : 4), 20) })
      {
        var b = p.Path.Bounds;
        p.RoundCorners(1);
        var s = p.Segments.ToList();
        Assert.True(s.Count == n && Kinds(p).Count(k => k == 'A') == n / 2 && p.Closed && b.Contains(p.Path.Bounds));
        // Compares the end tangent of each segment with the start tangent of the next one,
        // including the one that wraps from last to first, so every arc must be tangent.
        Assert.All(s, (x, i) => Assert.True(x.TangentAtT(1).Normalize.FuzzyClose(s[(i + 1) % n].TangentAtT(0).Normalize, 1e-5)));
      }
    }

    [Fact]
    public void CurvesToLinesTakesTheFoldersSegmentLength()
    {
      var c = new Curve(V(0, 0), V(0, 10), V(10, 10), V(10, 0));
      var f = new Folder { CurveSegmentLength = 1 };
      var p = new Poly(c.Clone());
      f.AddUnit(p);
      p.CurvesToLines();
      // With a segment length of 1, every line is between .9 and 1 long and the count equals the
      // curve length rounded up.
      Assert.True(p.Count == (int)Ceiling(c.Length) && p.Segments.All(s => s is Line && s.Length > .9 && s.Length < 1));
      // This poly is in a plain Layer, and the expected count uses .3, the same as Folder's
      // initial CurveSegmentLength.
      Assert.Equal((int)Ceiling(c.Length / .3), Run(new Poly(c.Clone()), l => l.CurvesToLines(), .01).Count);
      p.AddCache("x");
      // Changing the folder's segment length must drop the cache that was just added.
      f.CurveSegmentLength = 2;
      Assert.Null(p.FindCache(o => true));
    }

    [Fact]
    public void AtomizeCurvesSplitsAnSCurve()
    {
      var p = Run(new Poly(new Curve(V(0, 0), V(5, 10), V(5, -10), V(10, 0))), l => l.AtomizeCurves(), 1e-3);
      // For each piece, checks the sign of the cross product between tangents .05 apart at nine
      // points. Distinct().Single() requires each piece to bend one way only, and the two pieces
      // must bend opposite ways.
      var bends = p.Segments.Select(s => Enumerable.Range(1, 9).Select(i => Sign(Cross(s.TangentAtT(i / 10.0 - .05), s.TangentAtT(i / 10.0)))).Distinct().Single()).ToList();
      Assert.True(bends.Count == 2 && bends[0] == -bends[1]);
    }

    [Fact]
    public void CurvesToCircArcsStaysWithinEps()
    {
      var c = new Curve(V(0, 0), V(0, 10), V(20, 10), V(10, 0));
      var p = Run(new Poly(c), l => l.CurvesToCircArcs(.05), .05);
      // Besides the Run checks, every sampled point must lie within .05 of the original curve.
      Assert.True(!Kinds(p).Contains('C') && Samples(p).All(v => c.Distance(v) <= .05));
    }

    [Fact]
    public void ArcsToCurvesMakesACircleFourCurves()
    {
      // A full circle of radius 10 becomes four curves, and all samples stay within .003 of the
      // radius.
      var p = Run(new Poly(new Arc(V(0, 0), 10, 0, 2 * PI)) { Closed = true }, l => l.ArcsToCurves(), .01);
      Assert.True(Kinds(p) == "CCCC" && Samples(p).All(v => Abs(v.Length - 10) < .003));
    }
  }
}
