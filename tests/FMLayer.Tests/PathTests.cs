/*
 * xUnit checks of the drawing tree and path operations. PathJobTests covers editing, nesting,
 * geometry, transforms, selection and joining segments into polys. PathRuleTests checks SegPath
 * containment and Arc bounds, length and mirroring. The static import lets PathRuleTests use
 * PathJobTests' V and Near. Folder.HitSegments is static, so the selection test sets it back
 * before asserting.
 */
using System.Drawing;
using System.Linq;
using FMCore;
using FMGeometry;
using Xunit;
using static System.Math;
using static FMLayer.Tests.PathJobTests;

namespace FMLayer.Tests
{
  public class PathJobTests
  {
    internal static Vector2 V(double x, double y) => new(x, y);
    internal static void Near(Vector2 a, Vector2 b) => Assert.True(a.FuzzyClose(b, 1e-9));
    /// <summary>
    /// An s-sided axis-aligned square at (x,y), with an optional name.
    /// </summary>
    static Poly Sq(double x, double y, double s, string n = null) => new Poly(new Rect2(x, y, s, s)) { Name = n };
    static Line L(double a, double b, double c, double d) => new Line(V(a, b), V(c, d));
    static Poly N(string n) => Sq(0, 0, 1, n);
    /// <summary>
    /// Joins the one-letter unit names in order, so a whole ordering is checked as one string such
    /// as "dcb".
    /// </summary>
    static string Names(Layer l) => string.Concat(l.Units.Select(u => u.Name));

    [Fact]
    public void EditingTheDrawingTree()
    {
      var root = new Folder();
      Poly a = N("a"), b = N("b"), c = N("c"), d = N("d"), k = N("k");
      var f = new Folder();
      f.AddRange(new[] { a, b });
      root.AddUnit(f);
      root.Insert(0, c);
      root.AddAfter(a, d);
      root.MoveUnitUp(a);
      root.MoveUnitDown(d);
      // After these inserts and moves, c sits between a and b, and the indexer finds it by name.
      Assert.Equal((c, a, b), (root["c"], c.PrevUnit, c.NextUnit));
      root.Remove(d);
      b.InsertLayer().RemoveLayer();
      a.AddUnit(d);
      a.SubLayer.RemoveLayer();
      a.Style.LineColor = Color.Red;
      a.AddUnit(d.Detach());
      a.Remove();
      // a's sublayer was removed before a itself. The tree keeps d ahead of c and b, and d has the
      // red line colour that was set on a.
      Assert.Equal(("dcb", Color.Red), (Names(root), d.Style.LineColor));
      root.Transfer(new Layer(N("x"), N("y")), d);
      root.TransferTo(new Layer(N("e")), 1);
      root.InsertRange(new[] { N("g") });
      root.ReplaceUnit(root["x"], N("h"));
      Assert.Equal("gdehycb", Names(root));
      var inner = new Layer(N("i"), new Layer(N("j")));
      // Collapse flattens the nested layer, so its names read "ij".
      Assert.Equal("ij", Names(inner.Collapse()));
      inner.Clear();
      root.AddUnit(new Layer(k));
      var p = Sq(0, 0, 4, "p");
      p.AddUnit(Sq(1, 1, 1, "q"));
      p.AddCloudPoint(V(9, 9));
      var pc = (Poly)((Layer)new Layer(p).Clone()).First;
      // The clone copies the hole square and the cloud point rather than sharing them.
      Assert.NotSame(p.SubLayer.First, pc.SubLayer.First);
      Assert.Equal((p.Bounds, "q", V(9, 9)), (pc.Bounds, pc.SubLayer.First.Name, pc.Cloud.Single()));
      var dot = new Poly(V(3, 4));
      // A single-point poly has no segments, is open, has empty bounds and keeps the point in its
      // cloud.
      Assert.Equal((0, false, true, V(3, 4)), (dot.Count, dot.Closed, dot.Bounds.IsEmpty, dot.Cloud.Single()));
      // The tuple is evaluated from left to right. Detaching k returns the root of its tree, and
      // RemoveAll then reports 7 units, which leaves root empty.
      Assert.Equal((0, root, 7, 0), (inner.Count, k.DetachAndClearTree(), root.RemoveAll().Count, root.Count));
    }

    [Fact]
    public void NestingByContainment()
    {
      Poly big = Sq(0, 0, 100), small = Sq(10, 10, 10), far = Sq(200, 0, 10);
      // small moves into big's sublayer, so only big and far stay at the top.
      var l = new Layer(small, big, far).Nest();
      Assert.Equal(new Unit[] { big, far }, l.Units);
      // big is not inside small, and a square away from far cannot be nested into it.
      Assert.Equal((small, false, false), (big.SubLayer.First, big.ContainedBy(small), far.NestUnit(Sq(0, 0, 1))));
      big.Hole = true;
      l.UnNest();
      Assert.Same(l, small.Parent);
      var m = new Layer(Sq(1, 1, 1, "s"), Sq(0, 0, 5, "b"));
      m.SetPaintOrder();
      // The larger square b is painted before s, which lies inside it.
      Assert.Equal("bs", Names(m));
      // A U shape open between x 10 and 20 above y 10. The bridge crosses that gap, so it is not
      // contained and both stay at the top, while a strip along the solid base is contained.
      Poly u = new Poly(new[] { V(0, 0), V(30, 0), V(30, 30), V(20, 30), V(20, 10), V(10, 10), V(10, 30), V(0, 30) }, true), bridge = new Poly(new Rect2(2, 20, 26, 5));
      var n = new Layer(bridge, u).Nest();
      Assert.Equal((false, 2, true), (u.Path.Contains(bridge.Path), n.Count, u.Path.Contains(new Poly(new Rect2(0, 0, 30, 5)).Path)));
    }

    [Fact]
    public void GeometryOfUnits()
    {
      var p = new Poly(L(0, 0, 10, 0), new Arc(V(10, 5), 5, -PI / 2, PI),
        new Curve(V(10, 10), V(20 / 3.0, 14), V(10 / 3.0, 14), V(0, 10))) { Closed = true };
      var q = Sq(2, 2, 2);
      p.AddUnit(q);
      var l = new Layer(p, Sq(30, 0, 1));
      // A line, a half circle of radius 5 out to x = 15 and a curve that peaks at y = 13. The
      // layer adds the 1×1 square at x = 30.
      Assert.Equal((new Rect2(0, 0, 15, 13), new Rect2(0, 0, 31, 13)), (p.Bounds.Fix(9), l.Bounds.Fix(9)));
      Assert.Equal(47.7514343, p.Length, 6);
      // A 10×10 square plus a half disc of 12.5π, plus 20 for the region under the curve, whose x
      // is linear in t and whose height above y = 10 is 12t(1 − t).
      Assert.Equal(120 + 12.5 * PI, p.Area(), 9);
      // 8 equals p's four segments plus q's four.
      Assert.Equal((DIR.CCW, 8, 4), (p.Direction, p.NumSegs, p.Vertices().Count()));
      p.SetDirection(DIR.CW);
      // Setting p clockwise leaves the inner square q counter-clockwise.
      Assert.Equal((DIR.CW, DIR.CCW), (p.Direction, q.Direction));
      var seen = "";
      l.DoAllStrictPolysEvenOdd((x, o) => seen += o ? 1 : 0);
      l.DoAllStrictPolysNonZero((x, o) => seen += o ? 1 : 0);
      l.DoAllStrictPolysCount((x, n) => seen += n);
      // The expected string is the output of the three passes over the layer, joined in order.
      Assert.Equal("101101010", seen);
      p.StartPoint = V(-5, 0);
      // Moving the start point to (−5,0) stretches the bounds left to −5.
      Assert.Equal(-5, p.Bounds.Min.x);
      p.Visible = false;
      // Once p is hidden, only the square at x = 30 counts towards visible bounds.
      Assert.Equal((true, new Rect2(30, 0, 1, 1)), (p.VisibleBounds.IsEmpty, l.VisibleBounds));
    }

    [Fact]
    public void TransformsKeepArcsTrue()
    {
      var arc = new Arc(V(0, 0), 2, 0, PI / 2);
      var p = new Poly(arc);
      p.Translate(V(1, 1));
      p.RotateAt(PI / 2, V(1, 1));
      p.ScaleAt(2, V(1, 1));
      // Radius 2 from (2,0): moving it by (1,1) puts the start at (3,1), a quarter turn about
      // (1,1) moves it to (1,3), and doubling about (1,1) moves it to (1,5).
      Near(arc.StartPoint, V(1, 5));
      p.Scale(V(-1, 1));
      Near(arc.Center, V(-1, 1));
      // Mirroring in x moves the centre from (1,1) to (−1,1) and reverses the sweep to −π/2.
      Assert.Equal(-PI / 2, arc.SweepAngle, 9);
      // The mid-arc point at 135° from (1,1), radius 4, is (1 − √8, 1 + √8); mirrored, that gives
      // (√8 − 1, √8 + 1).
      Near(arc.TtoPoint(.5), V(Sqrt(8) - 1, Sqrt(8) + 1));
      p.Center = V(0, 0);
      Near(p.Bounds.Center, V(0, 0));
      var l = new Layer(Sq(0, 0, 2), Sq(4, 0, 2));
      l.Fit(new Rect2(0, 0, 12, 12));
      // The pair spans 6×2; fitting it into 12×12 doubles it to 12×4, centred at y 4 to 8.
      Assert.Equal(new Rect2(0, 4, 12, 4), l.Bounds.Fix());
      l.AddUnit(new Poly(new Rect2(-.12345, 0, 1, 1)));
      l.Fix(2);
      // Fix(2) rounds −.12345 to −.12.
      Assert.Equal(-.12, l.Bounds.Min.x);
    }

    [Fact]
    public void SelectionPicksSegmentsAndPolys()
    {
      Poly outer = Sq(0, 0, 10), hole = Sq(3, 3, 4), hidden = Sq(20, 0, 5);
      outer.AddUnit(hole);
      hidden.Visible = false;
      var l = new Layer(outer, hidden);
      // (5,−.1) is .1 below the bottom edge, so the first segment is picked.
      Assert.Equal(.1, l.PointSelect(V(5, -.1), out var sel, .5), 9);
      Assert.Same(outer.First, sel);
      // (1,5) is inside outer and 1 from its left edge, so the distance is 1 and the whole poly is
      // picked.
      Assert.Equal((1.0, outer), (l.PointSelect(V(1, 5), out sel, .5), sel));
      // Only the hidden square is near (22,2), so nothing is found and the distance is
      // double.MaxValue.
      Assert.Equal((double.MaxValue, null), (l.PointSelect(V(22, 2), out sel, .5), sel));
      l.PointSelect(V(3.2, 5), out sel, .5);
      // (3.2,5) is .2 from the hole's left side but 3.2 from outer's, so the hole's last segment
      // is picked.
      Assert.Same(hole.Last, sel);
      Assert.Equal(new ISelectable[] { hole, outer }, l.MarqueeSelect(new Rect2(-1, -1, 12, 12)));
      Folder.HitSegments = true;
      var segs = l.MarqueeSelect(new Rect2(-1, -1, 12, 2)).ToList();
      // Reset before the assert so that a failure cannot leave segment picking on for other tests.
      Folder.HitSegments = false;
      // The strip from y −1 to 1 encloses only outer's bottom edge.
      Assert.Same(outer.First, segs.Single());
      var proxies = new ProxyUnit[] { new RegularPolygon { Sides = 4, Radius = 1 }, new PathText(Sq(0, 0, 5), "A", "DejaVu Sans", GFontStyle.Regular, 2) };
      foreach (var proxy in proxies) proxy.Visible = false;
      // Hidden proxy units give no marquee hits, even inside a box that covers them.
      Assert.All(proxies, u => Assert.Empty(u.MarqueeSelect(new Rect2(-20, -20, 40, 40))));
      // ChildIndex and ChildFromIndex round-trip for a segment and for the sublayer.
      Assert.Same(outer.Path[2], outer.ChildFromIndex(outer.ChildIndex(outer.Path[2])));
      Assert.Same(outer.SubLayer, outer.ChildFromIndex(outer.ChildIndex(outer.SubLayer)));
    }

    [Fact]
    public void PathsFromSegments()
    {
      var f = new Folder();
      // The full circle is expected to become a closed poly on its own.
      f.Attach(new Arc(V(50, 50), 1, 0, 2 * PI));
      f.Attach(L(0, 0, 10, 0));
      f.Attach(L(10, 10, 10, 0));
      f.Attach(L(0, 0, 0, 10), new Style { LineColor = Color.Red });
      var o = (Poly)f.Units[1];
      // The second line is reversed to join the first, giving 2 segments that end at (10,10). The
      // red line stays separate because its style differs.
      Assert.Equal((3, true, 2, V(10, 10)), (f.Count, ((Poly)f.First).Closed, o.Count, o.EndPoint));
      var g = new Layer(new Poly(L(0, 0, 10, 0)), new Poly(L(5, 8, 10, 0)),
        new Poly(L(5, 8, 0, .0005)), new Poly(L(10, 0, 20, 0)) { Style = new Style { LineColor = Color.Red } });
      // The .0005 gap at (0,.0005) is expected to close, giving a closed triangle ending at (0,0);
      // the red line stays separate.
      g.Coalesce();
      var t = (Poly)g.First;
      Assert.Equal((2, 3, true, V(0, 0)), (g.Count, t.Count, t.Closed, t.EndPoint));
      var a = new Poly(L(0, 0, 10, 0));
      f.AddRange(new[] { a, new Poly(L(10.5, .2, 20, 0)) });
      a.Connect();
      // Connect extends a to the nearby poly that starts at (10.5,.2).
      Assert.Equal((V(0, 0), V(10.5, .2)), (a.StartPoint, a.EndPoint));
      var c = new Poly(L(0, 0, 4, 0), L(4, 0, 0, .0005));
      c.CheckSetEndClosed();
      // The end lies .0005 from the start, so the poly is closed and its end snapped to (0,0).
      Assert.Equal((true, V(0, 0)), (c.Closed, c.EndPoint));
      var u = new Poly(L(0, 0, 4, 0), L(4, 0, 4, 4)) { Closed = true };
      u.SetFirst(u.Path[1]);
      Assert.Equal((3, V(4, 0), u.Last), (u.Count, u.StartPoint, u.Traverse(DIR.CW).First()));
      u.Reverse();
      Assert.Equal(DIR.CW, u.Direction);
      // Extracting one segment leaves 2, opens the closed poly and moves the start to (0,0).
      Assert.Equal((1, 2, false, V(0, 0)), (u.ExtractRange(u.First, u.First).Count, u.Count, u.Closed, u.StartPoint));
      u.AddFirst(L(4, 0, 0, 0));
      u.RecalcClosed();
      var s = u.Replace(u.Path[1], new[] { L(9, 9, 2, 0), L(2, 0, 9, 9) });
      // Adding the line back to (0,0) lets RecalcClosed close the poly, and Replace puts two lines
      // in place of one, giving 4.
      Assert.Equal((true, 4, V(0, 0), V(4, 4)), (u.Closed, u.Count, s.StartPoint, u.Path[2].EndPoint));
    }
  }

  public class PathRuleTests
  {
    [Fact]
    public void ContainsPointsAndPaths()
    {
      var sq = new SegPath(new Rect2(0, 0, 10, 10).Points(), true);
      // Points on the edge report ON, separate from INSIDE and OUTSIDE.
      Assert.Equal(new[] { CONTAIN.INSIDE, CONTAIN.OUTSIDE, CONTAIN.ON }, new[] { V(5, 5), V(11, 5), V(10, 5) }.Select(sq.Contains));
      var circle = new SegPath(new[] { new Arc(V(5, 5), 5, 0, 2 * PI) }) { Closed = true };
      // (.5,.5) lies in the square's corner but outside the circle.
      Assert.Equal(CONTAIN.OUTSIDE, circle.Contains(V(.5, .5)));
      // The circle touches the square only at edge midpoints and is contained. A square does not
      // contain its own clone.
      Assert.Equal((true, false, false), (sq.Contains(circle), circle.Contains(sq), sq.Contains(sq.Clone())));
    }

    [Fact]
    public void ArcBoundsLengthAndMirroring()
    {
      var a = new Arc(V(0, 0), 2, -PI / 4, PI / 2);
      // Sweeping from −45° to 45° passes angle 0, so max x is the radius 2; the same span with a
      // negative sweep gives 2 as well.
      Assert.Equal((2, 2), (a.Bounds.Max.x, new Arc(V(0, 0), 2, PI / 4, -PI / 2).Bounds.Max.x));
      // Length is radius × sweep = 2 × π/2 = π.
      Assert.Equal(PI, a.Length, 12);
      a.Transform(Matrix2.ScaleMatrix(V(-1, 1)));
      double r = Sqrt(2);
      Near(a.StartPoint, V(-r, -r));
      Near(a.EndPoint, V(-r, r));
      // Mirroring in x takes the start (√2,−√2) to (−√2,−√2) and makes the sweep negative.
      Assert.Equal((-2, -PI / 2), (a.Bounds.Min.x, a.SweepAngle));
    }
  }
}
