/*
 * Exercises region operations on polys held in layers: boolean ops, coverage and mask areas of
 * nested polys, untangling of self-crossing outlines, turning strokes into fills, contraction, and
 * automatic stacking heights. The local Area helpers measure results so that each assertion
 * reduces to an area checked by hand. Each test builds polys, places them in a Layer before
 * calling the operation, and then inspects both the returned units and what is left in the layer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using FMGeometry;
using Xunit;

namespace FMLayer.Tests
{
  public class RegionTests
  {
    static Poly Sq(double x, double y, double s, Color fill) => Fill(new Poly(new Rect2(x, y, s, s)), fill);
    static Poly Fill(Poly p, Color fill) { p.Style.FillColor = fill; return p; }
    static Poly Pts(bool close, params double[] xy) => new Poly(xy.Chunk(2).Select(v => new Vector2(v[0], v[1])), close);
    /// <summary>
    /// Rounds to six places so that exact areas such as 175 compare equal despite floating error.
    /// </summary>
    static double Area(Poly p) => Math.Round(Math.Abs(p.Path.Area()), 6);
    /// <summary>
    /// Each shape counts its own outline minus the recursive area of its sub-shapes, so a hole
    /// nested in a shape is subtracted.
    /// </summary>
    static double Area(IEnumerable<Shape> ss) => ss.Sum(s => Math.Abs(s.Path.Area()) - Area(s.SubShapes));
    /// <summary>
    /// A hole poly counts as negative area, and its sub-layer adds back whatever sits inside it.
    /// </summary>
    static double Area(Unit u) => u is Layer l ? l.Units.Sum(Area) : u is Poly p ? (p.Hole ? -1 : 1) * Area(p) + (p.SubLayer == null ? 0 : Area(p.SubLayer)) : 0;

    [Fact]
    public void BooleanOpReplacesFirstPolyAndConsumesSecond()
    {
      // The two 10 by 10 squares overlap in a 5 by 5 corner: union 100 + 100 − 25 = 175,
      // intersection 25, difference 100 − 25 = 75, xor 175 − 25 = 150.
      foreach (var (op, area) in new[] { (BoolOps.Union, 175), (BoolOps.Intersection, 25), (BoolOps.Difference, 75), (BoolOps.Xor, 150) })
      {
        Poly a = Sq(0, 0, 10, Color.Red), b = Sq(5, 5, 10, Color.Blue);
        var layer = new Layer(a, b);
        var rv = a.BooleanOp(b, op);
        Assert.Same(rv, layer.Units.Single());
        Assert.Equal(Color.Red, rv.Style.FillColor);
        Assert.Equal(area, Area(rv), 6);
      }

      var holed = Sq(0, 0, 20, Color.Red);
      holed.ForceSubLayer.AddUnit(new Poly(new Rect2(5, 5, 10, 10)) { Hole = true });
      var other = Sq(10, 10, 20, Color.Blue);
      var lyr = new Layer(holed, other);
      // The union of two 20 by 20 squares overlapping 10 by 10 is 700. The 10 by 10 hole at 5..15
      // loses its 5 by 5 corner that the second square covers, leaving 75 of hole.
      Assert.Equal(700 - 75, Area(holed.BooleanOp(other, BoolOps.Union)), 6);

      Poly c = Sq(0, 0, 10, Color.Red), d = Sq(20, 0, 10, Color.Red);
      lyr = new Layer(c, d);
      // Disjoint squares have no intersection, so the result is null and both operands are still
      // removed from the layer.
      Assert.Null(c.BooleanOp(d, BoolOps.Intersection));
      Assert.Empty(lyr.Units);
    }

    [Fact]
    public void CoverageFillMaskAndBorderOfNestedPolys()
    {
      var outer = Sq(0, 0, 30, Color.Red);
      var dot = Sq(1, 1, 3, Color.Green);
      var hole = new Poly(new Rect2(5, 5, 20, 20)) { Hole = true };
      var island = Sq(10, 10, 18, Color.Blue);
      outer.ForceSubLayer.AddUnit(dot);
      outer.SubLayer.AddUnit(hole);
      hole.ForceSubLayer.AddUnit(island);
      new Layer(outer);

      // The border is outer 900 minus the 400 hole; the fill also removes the 3 by 3 green dot
      // (500 − 9 = 491).
      Assert.Equal(500, Area(outer.Border()), 6);
      Assert.Equal(491, Area(outer.Fill()), 6);
      // The 18 by 18 island reaches past the hole's edge at 25. Only its part inside the hole, 15
      // by 15 = 225, counts toward coverage and toward its own mask.
      Assert.Equal(500 + 225, Area(outer.Coverage()), 6);
      Assert.Equal(225, Area(island.Mask()), 6);
    }

    [Fact]
    public void UntangleSplitsCrossingsUnderTheFillRule()
    {
      Poly Star(CFillMode? mode)
      {
        var p = new Poly(Enumerable.Range(0, 5).Select(i => new Vector2(10 * Math.Cos(i * .8 * Math.PI), 10 * Math.Sin(i * .8 * Math.PI))), true);
        p.Style.FillMode = mode;
        return Fill(p, Color.Red);
      }
      // The bow-tie path crosses itself at (5,5), which leaves two triangles of area 25 each.
      var eight = Pts(true, 0, 0, 10, 10, 10, 0, 0, 10);
      var square = Sq(20, 0, 10, Color.Red);
      var layer = new Layer(eight, square, Star(CFillMode.NonZero), Star(null));

      Assert.Equal(2, eight.Untangled().Count);
      layer.Untangle();
      // Bow-tie gives 2, the plain square 1, the non-zero star 1 ten-vertex outline, and the star
      // with no fill mode gives 5 pieces.
      Assert.Equal(2 + 1 + 1 + 5, layer.Count);
      Assert.All(layer.Units.Take(2), u => Assert.Equal(25, Area(u), 6));
      Assert.Same(square, layer.Units[2]);
      Assert.Equal(10, ((Poly)layer.Units[3]).Count);
    }

    [Fact]
    public void PurifyTurnsStrokesIntoFills()
    {
      Poly Line(Poly p, Color line, double width) { p.Style.LineColor = line; p.Style.LineWidth = width; return p; }
      var band = Line(Sq(0, 0, 10, Color.Red), Color.Blue, 2);
      var open = Line(Pts(false, 0, 20, 10, 20), Color.Blue, 2);
      open.Style.StartCap = CLineCap.Square;
      open.Style.EndCap = CLineCap.Round;
      var grow = Line(Sq(20, 0, 10, Color.Red), Color.Red, 2);
      var parent = Sq(40, 0, 30, Color.Blue);
      parent.ForceSubLayer.AddUnit(Line(Sq(50, 10, 10, Color.Red), Color.Blue, 2));
      var pixel = Line(Sq(0, 40, 10, Color.Red), Color.Blue, -1);
      var layer = new Layer(band, open, grow, parent, pixel);

      layer.Purify();
      var u = layer.Units.Cast<Poly>().ToList();
      var fill = u[0].SubLayer.PolyUnits().Single();
      // A width-2 stroke adds 1 on each side: the blue outer poly is 12 by 12 = 144, and the red
      // fill shrinks to an 8 by 8 = 64 child.
      Assert.Equal((Color.Blue, 144.0, Color.Red, 64.0, false), (u[0].Style.FillColor, Area(u[0]), fill.Style.FillColor, Area(fill), fill.Hole));
      Assert.Equal(Color.Blue, u[1].Style.FillColor);
      // A 10-long segment of width 2 gives 20, the square start cap adds 1 by 2, and the round end
      // cap adds a half disc π/2. The lower bound allows for the arc being drawn as straight
      // pieces.
      Assert.InRange(Area(u[1]), 20 + 2 + Math.PI / 2 - .05, 20 + 2 + Math.PI / 2);
      // When the line colour equals the fill colour, the stroke only grows the poly to 144 and no
      // line style is left.
      Assert.Equal(144, Area(u[2]), 6);
      Assert.False(u[2].RenderStyle().LineStyleEnabled);
      // The child's blue stroke sits on its blue parent, so only the red 8 by 8 fill is left in
      // the parent's sub-layer.
      var shrunk = u[3].SubLayer.PolyUnits().Single();
      Assert.Equal((Color.Red, 64.0), (shrunk.Style.FillColor, Area(shrunk)));
      // A width of −1 adds no area and clears the line style.
      Assert.Equal(100, Area(u[4]), 6);
      Assert.False(u[4].RenderStyle().LineStyleEnabled);

      var lone = Line(Sq(0, 0, 10, Color.Red), Color.Blue, 2);
      lone.AddUnit(Sq(4, 4, 2, Color.Red));
      // A poly in no layer comes back unchanged, with its sub-layer kept.
      Assert.Same(lone, lone.Purify());
      Assert.Single(lone.SubLayer.Units);
    }

    [Fact]
    public void ContractSplitsOrVanishes()
    {
      // Two 10 by 10 ends joined by a 10 by 2 bar (y 4..6). Contracting by 2 erases the bar and
      // leaves two pieces, while a 2 by 2 square vanishes altogether.
      var bellXY = new double[] { 0, 0, 10, 0, 10, 4, 20, 4, 20, 0, 30, 0, 30, 10, 20, 10, 20, 6, 10, 6, 10, 10, 0, 10 };
      var dumbbell = Fill(Pts(true, bellXY), Color.Red);
      var small = Sq(40, 0, 2, Color.Red);
      new Layer(dumbbell, small);
      Assert.Equal(2, Assert.IsType<Layer>(dumbbell.Contract(2)).Count);
      Assert.Null(small.Contract(2));

      var bell = Fill(Pts(true, bellXY), Color.Red);
      bell.Style.LineColor = Color.Blue;
      bell.Style.LineWidth = 4;
      var plate = Sq(-10, -10, 50, Color.Blue);
      plate.AddUnit(bell);
      new Layer(plate);
      var pieces = Assert.IsType<Layer>(bell.Purify()).Units.Cast<Poly>().ToList();
      Assert.Equal(2, pieces.Count);
      // The width-4 blue stroke eats 2 from each edge of a 10 by 10 end, leaving 6 by 6 = 36 red,
      // and the stroke merges into the blue plate.
      Assert.All(pieces, p => Assert.Equal((Color.Red, false, 36.0), (p.Style.FillColor, p.RenderStyle().LineStyleEnabled, Area(p))));
    }

    [Fact]
    public void AutoHeightStacksOverlappingColours()
    {
      var units = new[]
      {
        Fill(Pts(true, 0, 0, 10, 0, 0, 10), Color.Red),
        Sq(4, 4, 10, Color.Blue),
        Fill(Pts(true, 10, 10, 10, 2, 2, 10), Color.Blue),
        Sq(2, 2, 2, Color.Red),
        Sq(.5, .5, 1, Color.Green),
        Sq(-5, -5, 25, Color.Yellow),
      };
      new Layer(units).AutoHeight(1);
      // The blue square overlaps the red triangle and goes to 2. The blue triangle and the red 2
      // by 2 square overlap no other colour below them and stay at 1. The green square lies on the
      // red triangle and goes to 2. The yellow square covers everything and goes to 3.
      Assert.Equal(new double?[] { 1, 2, 1, 1, 2, 3 }, units.Select(u => u.Style.Top));
    }
  }
}
