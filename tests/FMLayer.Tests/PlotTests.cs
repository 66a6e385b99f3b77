/*
 * Checks how a layer turns its polys into plotter moves, and how rasterizing maps shapes onto a
 * grid of unit steps. The first test reads the cursor of each move for a scaled square and curve.
 * The second rasterizes a rectangle and an arc at scale 10.
 */
using System;
using System.Linq;
using FMGeometry;
using Xunit;

namespace FMLayer.Tests
{
  public class PlotTests
  {
    [Fact]
    public void LayerPlotStepsEachPolyPenDownThenLiftsThenPlotsItsSubLayer()
    {
      // The curve's x = t^3 runs three times faster at its end than on average
      var poly = new Poly(new Rect2(0, 0, 2, 2));
      var a = new Vector2(.5, .5);
      poly.AddUnit(new Poly(new Curve(a, a, a, new Vector2(1.5, .5))));
      var layer = new Layer(poly);
      // Scaling by 10 makes the 2 by 2 square 20 by 20, a perimeter of 80 unit steps, and puts the
      // curve at (5,5) to (15,5), 10 steps long.
      var dev = new PlotDevice(Matrix2.ScaleMatrix(new Vector2(10, 10)));
      var m = layer.Plot(dev).ToList();

      // 80 unit steps round the square, lift, move to the curve, 10 steps, lift
      Assert.Equal(94, m.Count);
      Assert.Equal(new Vector3l(0, 0, 0), m[0].Cursor);
      Assert.Equal(new Vector3l(5, 5, 0), m[82].Cursor);
      // Pen lifts (z = 1) come only after the square's last step, back at its corner (0,0), and
      // after the curve's last step.
      Assert.Equal(new[] { 81, 93 }, Enumerable.Range(0, m.Count).Where(i => m[i].Cursor.z == 1));
      Assert.Equal(new Vector3l(0, 0, 1), m[81].Cursor);
      // Apart from the two moves to a start point, each pen-down move advances exactly one unit on
      // its longer axis, even where the curve runs fast.
      Assert.All(m.Where((c, i) => i != 0 && i != 82 && c.Cursor.z == 0),
        c => Assert.Equal(1, Math.Max(Math.Abs(c.StepDir.x), Math.Abs(c.StepDir.y))));

      layer.Visible = false;
      Assert.Empty(layer.Plot(dev));
    }

    [Fact]
    public void RasterizeKeepsOrientationAndArcStepsStayOnTheScaledCircle()
    {
      var layer = new Layer(new Poly(new Rect2(0, 1, 1, 1)), new Poly(new Arc(Vector2.Zero, 2, 0, Math.PI)));
      var r = layer.Rasterize(10).PolyUnits().ToList();

      // Scale 10 maps the 1 by 1 square at y = 1 to 10 by 10 at y = 10, which gives 40 unit
      // segments.
      Assert.Equal(new Rect2(0, 10, 10, 10), r[0].Bounds);
      Assert.Equal(40, r[0].Count);

      var arc = r[1];
      Assert.Equal(new Vector2(20, 0), arc.StartPoint);
      Assert.Equal(new Vector2(-20, 0), arc.EndPoint);
      // The radius-2 arc becomes radius 20 and keeps to y >= 0, so it still runs from angle 0 to π
      // through the upper half.
      Assert.All(arc.Segments, s =>
      {
        var d = s.EndPoint - s.StartPoint;
        Assert.True(Math.Abs(d.x) <= 1 && Math.Abs(d.y) <= 1);
        Assert.InRange(s.EndPoint.Length, 19, 21);
        Assert.True(s.EndPoint.y >= 0);
      });
    }
  }
}
