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
      var outer = new SegPath(new Rect2(0, 0, 2, 2).Points(), true);
      var hole = new SegPath(new Rect2(.5, .5, 1, 1).Points(), true);
      var layer = new Layer(new Poly(new Shape(outer, new[] { hole })));
      var dev = new PlotDevice(Matrix2.ScaleMatrix(new Vector2(10, 10)));
      var m = layer.Plot(dev).ToList();

      // 80 unit steps round the outer square, lift, move to the hole, 40 steps, lift
      Assert.Equal(124, m.Count);
      Assert.Equal(new Vector3l(0, 0, 0), m[0].Cursor);
      Assert.Equal(new Vector3l(5, 5, 0), m[82].Cursor);
      Assert.Equal(new[] { 81, 123 }, Enumerable.Range(0, m.Count).Where(i => m[i].Cursor.z == 1));
      Assert.Equal(new Vector3l(0, 0, 1), m[81].Cursor);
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

      Assert.Equal(new Rect2(0, 10, 10, 10), r[0].Bounds);
      Assert.Equal(40, r[0].Count);

      var arc = r[1];
      Assert.Equal(new Vector2(20, 0), arc.StartPoint);
      Assert.Equal(new Vector2(-20, 0), arc.EndPoint);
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
