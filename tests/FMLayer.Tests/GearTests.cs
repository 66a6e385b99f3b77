/*
 * xUnit checks of the parametric units RegularPolygon, Gear, InternalGear and RackGear. Their
 * geometry is read from the Poly that ProxyUnit.BackingUnit exposes, and each property change is
 * checked against that poly. The gear checks work out tip, root, pitch and rim sizes from module
 * and teeth counts. The last test covers how Layer.Add and Poly.Add size and place new units, and
 * when adding is enabled.
 */
using System;
using System.Drawing;
using System.Linq;
using FMCore;
using FMGeometry;
using Xunit;

namespace FMLayer.Tests
{
  public class ParametricUnitTests
  {
    static Poly Back(ProxyUnit u) => (Poly)u.BackingUnit;
    /// <summary>
    /// Distance of each segment start from the origin, rounded to 6 places so that exact sequence
    /// comparisons work.
    /// </summary>
    static double[] Radii(Poly p) => p.Path.Segments.Select(s => Math.Round(s.StartPoint.Length, 6)).ToArray();

    [Fact]
    public void RegularPolygonBuildsStarCornersBoreMovesClonesAndExplodes()
    {
      var rp = new RegularPolygon { Sides = 6, Radius = 10 };
      Assert.True(Back(rp).Closed);
      Assert.Equal(Enumerable.Repeat(10.0, 6), Radii(Back(rp)));
      rp.StarRadius = 5;
      // A star radius of 5 doubles the corners to 12, alternating between 10 and 5.
      Assert.Equal(Enumerable.Range(0, 12).Select(i => i % 2 == 0 ? 10.0 : 5.0), Radii(Back(rp)));
      rp.CornerRadius = 1;
      // Corner radius 1 gives one arc of radius 1 for each of the 12 corners.
      Assert.Equal(12, Back(rp).Path.Segments.OfType<Arc>().Count(a => Math.Abs(a.Radius - 1) < 1e-9));
      rp.BoreHoleDiameter = 4;
      var hole = (Poly)Back(rp).SubLayer.Units.Single();
      Assert.True(hole.Hole);
      Assert.Equal(4, hole.Bounds.Width, 6);
      rp.Translate(new Vector2(5, 0));
      rp.RotateAt(Math.PI / 2, Vector2.Zero);
      // The centre moves to (5,0), and a quarter turn about the origin takes it to (0,5).
      Assert.True(rp.Bounds.Center.FuzzyClose(new Vector2(0, 5), 1e-6));
      var clone = (RegularPolygon)rp.Clone();
      Assert.Equal((6, 10.0, 5.0, 1.0, 4.0), (clone.Sides, clone.Radius, clone.StarRadius, clone.CornerRadius, clone.BoreHoleDiameter));
      Assert.True(clone.Bounds.Center.FuzzyClose(new Vector2(0, 5), 1e-6));
      var layer = new Layer(rp);
      var poly = (Poly)rp.Explode();
      // Explode puts the backing poly in the layer in place of the proxy, and the bore stays as a
      // hole.
      Assert.Same(poly, layer.Units.Single());
      Assert.True(((Poly)poly.SubLayer.Units.Single()).Hole);
    }

    [Fact]
    public void RegularPolygonClampsSidesRadiusAndShrinksTheBore()
    {
      var rp = new RegularPolygon { Sides = 0, Radius = 0 };
      // Zero sides and radius are clamped to 1 and .1, and the bounds are twice the radius wide.
      Assert.Equal((1, .1), (rp.Sides, rp.Radius));
      Assert.Equal(.2, Back(rp).Bounds.Width, 6);
      rp.Sides = 4;
      rp.Radius = 10;
      rp.BoreHoleDiameter = 50;
      // A bore of 50 is clamped to .99 × √2 × radius, here about 14.0007; shrinking the radius to
      // 5 shrinks the bore to about 7.0004.
      Assert.Equal(Math.Sqrt(2) * 10 * .99, rp.BoreHoleDiameter, 9);
      rp.Radius = 5;
      Assert.Equal(Math.Sqrt(2) * 5 * .99, rp.BoreHoleDiameter, 9);
    }

    [Fact]
    public void GearsHaveTheirTipsRootsPitchRimAndRack()
    {
      var gear = new Gear { Module = 2, NumberOfTeeth = 20 };
      // Module 2 with 20 teeth gives a pitch diameter of 40, tip radius 22 (TipDiameter 44) and
      // root radius (40 − 2·(2 + .25))/2 = 17.75.
      var pts = Back(gear).Path.Flatten(1e-4);
      Assert.Equal(22, pts.Max(p => p.Length), 6);
      Assert.Equal((40 - 2 * (2 + .25)) / 2, pts.Min(p => p.Length), 6);
      Assert.Equal(44, gear.Bounds.Width, 6);
      var segs = Back(gear).Path.Segments.ToList();
      int n = segs.Count / 20;
      var turn = new Matrix2();
      turn.Rotate(Math.PI / 10, true);
      Assert.Equal(0, segs.Count % 20);
      // There are n segments per tooth, and one tooth pitch is 2π/20 = π/10. Turning each start by
      // that amount must land on the start n segments later.
      Assert.All(segs.Take(segs.Count - n), (s, i) => Assert.True(s.StartPoint.TransformPoint(turn).FuzzyClose(segs[i + n].StartPoint, 1e-9)));
      gear.TipDiameter = 66;
      // 66 / (20 + 2) = 3.
      Assert.Equal(3, gear.Module, 9);

      // Pitch radius 30, so the hole's tips lie at 30 − 2 = 28 and its roots at 30 + 2 + .25 =
      // 32.25. The rim minimum (2·32 + .5)·1.1 = 70.95 is below 90, so the size is kept.
      var ring = new InternalGear { Module = 2, NumberOfTeeth = 30, OuterDiameter = 90 };
      Assert.Equal(90, ring.Bounds.Width, 6);
      var hole = (Poly)Back(ring).SubLayer.Units.Single();
      Assert.True(hole.Hole);
      Assert.Equal(28, hole.Path.Flatten(1e-4).Min(p => p.Length), 6);
      Assert.Equal(32.25, hole.Path.Flatten(1e-4).Max(p => p.Length), 6);
      // 10 is below the rim minimum, so the setter scales the module and clearance down instead of
      // growing the diameter. The clearance must stay within its range.
      var small = new InternalGear { OuterDiameter = 10 };
      Assert.True(Math.Abs(small.OuterDiameter - 10) < 1e-9 && small.ClearanceRange.Contains(small.Clearance));

      var rack = new RackGear { Module = 2, NumberOfTeeth = 5, Height = 3 };
      // A height of 3 is too short, so it is raised to 1.1 times the whole depth.
      Assert.Equal(1.1 * rack.WholeDepth, rack.Height, 9);
      rack.Height = 12;
      var tips = Back(rack).Path.Segments.Where(s => s.StartPoint.y == 12 && s.EndPoint.y == 12).Select(s => (s.StartPoint.x + s.EndPoint.x) / 2);
      // The tip flats at y = 12 have their centres one pitch (π × 2) apart, from 9π down to π.
      Assert.Equal(Enumerable.Range(0, 5).Select(k => Math.Round((4.5 - k) * 2 * Math.PI, 6)), tips.Select(x => Math.Round(x, 6)));
      Assert.Equal((Math.Round(10 * Math.PI, 9), 12), (Math.Round(rack.Bounds.Width, 9), rack.Bounds.Height));
      rack.Module = 6;
      // A larger module makes 12 too short again, so the height is reset to the minimum.
      Assert.Equal(1.1 * rack.WholeDepth, rack.Height, 9);
    }

    [Fact]
    public void GearRulesWarnValidateAndFolder()
    {
      new Gear { NumberOfTeeth = 17 }.GenerateGear(out var few);
      new Gear { NumberOfTeeth = 18 }.GenerateGear(out var enough);
      // 17 teeth is the case that warns of undercut; 18 warns of nothing.
      Assert.Equal((GearWarnings.Undercut, GearWarnings.None), (few, enough));
      Assert.Null(RackGear.RackGearValidate(2, 10, 20, .5, .25, 10));
      // Validation returns null when the values are valid, otherwise a message that starts with
      // the failing setting.
      Assert.StartsWith("Module", RackGear.RackGearValidate(0, 10, 20, .5, .25, 10));
      Assert.StartsWith("Number of teeth", RackGear.RackGearValidate(2, 2, 20, .5, .25, 10));
      Assert.StartsWith("Height value must be 4.67", RackGear.RackGearValidate(2, 10, 20, .5, .25, 3));
      var rack = (RackGear)RackGear.RackGearToFolder(2, 10, 20, .5, .25, 12).Units.Single();
      Assert.Equal((2.0, 10, 12.0), (rack.Module, rack.NumberOfTeeth, rack.Height));
    }

    [Fact]
    public void LayerAddCentresOrSizesUnitsToTheirPoly()
    {
      var box = new Poly(new Rect2(0, 0, 100, 60));
      var layer = new Layer(box);
      // The new polygon is centred on the 100×60 box, 89 wide, with the default fill and a black
      // line.
      var rp = layer.Add(Layer.UnitKind.RegularPoly);
      Assert.True(rp.Bounds.Center.FuzzyClose(new Vector2(50, 30), 1e-6));
      Assert.Equal(89, rp.Bounds.Width, 6);
      Assert.Equal((Unit.DefaultFillColor, Color.Black), (rp.Style.FillColor, rp.Style.LineColor));
      Assert.True(layer.AddEnable && box.AddEnable);
      foreach (var kind in new[] { Layer.UnitKind.Gear, Layer.UnitKind.RackGear, Layer.UnitKind.InternalGear })
      {
        var unit = box.Add(kind);
        Assert.Same(box.SubLayer, unit.Parent);
        Assert.True(box.Bounds.Contains(unit.Bounds));
        // Each gear goes into the box's sublayer, lies inside the box, and its larger side is
        // between 45 and 49.01.
        Assert.InRange(Math.Max(unit.Bounds.Width, unit.Bounds.Height), 45, 49.01);
      }
      Assert.True(box.SubLayer.AddEnable);
      Assert.False(new Poly(new[] { Vector2.Zero, new Vector2(1, 0) }, false).ForceSubLayer.AddEnable);
      // The last unit added is the internal gear; the sublayer of its backing poly is marked as
      // proxied and refuses additions.
      var proxied = Back((ProxyUnit)box.SubLayer.Units.Last()).SubLayer;
      Assert.True(proxied.IsProxied);
      Assert.False(proxied.AddEnable);
    }
  }
}
