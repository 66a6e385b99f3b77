/*
 * Covers change notification and style resolution in FMLayer. A layer reports property changes of
 * its units with a "Units." prefix, and nested SuppressChange scopes hold changes back until the
 * outermost one ends. The style tests trace how a unit's own Style merges over its layer's and a
 * root default, how RenderStyle and OptimizeStyle act on a hierarchy, and the static rules of
 * Style: matching, merging, optimizing, clearing and grouping.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using FMLayer;
using Xunit;

namespace FMLayer.Tests
{
  public class ChangeNotificationTests
  {
    [Fact]
    public void LayerHearsChangesBelowAndSuppressionDefersOneUnitChange()
    {
      var poly = new Poly();
      var layer = new Layer(poly);
      var names = new List<string>();
      layer.PropertyChanged += (s, e) => names.Add(e.PropertyName);

      poly.Name = "a";
      poly.Style.FillColor = Color.Red;
      poly.Hole = true;
      // A change on a child unit reaches the layer as the child's property path prefixed with
      // "Units.".
      Assert.Equal(new[] { "Units.Name", "Units.Style.FillColor", "Units.Hole" }, names);

      names.Clear();
      using (layer.SuppressChange)
      {
        using (layer.SuppressChange)
          layer.Name = "b";
        layer.Style.LineWidth = 2;
        Assert.Empty(names);
      }
      // Changes on two levels inside nested suppression come out as a single "Unit" notification
      // when the outer scope is disposed.
      Assert.Equal(new[] { "Unit" }, names);
    }
  }

  public class StyleResolutionTests
  {
    [Fact]
    public void DrawStyleMergesPolyOverLayerOverRootDefault()
    {
      var poly = new Poly();
      var layer = new Layer(poly);
      layer.Style.LineColor = Color.Blue;
      layer.Style.FillColor = Color.Green;
      poly.Style.FillColor = Color.Red;
      poly.Style.Top = 5;

      var st = poly.ActualDrawStyle();
      Assert.Equal(Color.Blue, st.LineColor);
      Assert.Equal(Color.Red, st.FillColor);
      Assert.Equal(5, st.Top);
      // Nothing in the hierarchy sets Bottom, so it comes from the root default, 0.
      Assert.Equal(0, st.Bottom);
      Assert.True(poly.LayeredStyle().Visible);

      layer.Visible = false;
      Assert.False(poly.LayeredStyle().Visible);
      // Hiding the layer hides the poly in its layered style, while the poly's own Visible flag
      // stays true.
      Assert.True(poly.Visible);
    }

    [Fact]
    public void RenderStyleFillsInLayersAndEmptyPolysDrawNothing()
    {
      var poly = new Poly();
      var layer = new Layer(poly);
      // With no fill set anywhere, the render style reports the UnspecifiedFillColor marker.
      Assert.Equal(Unit.UnspecifiedFillColor, layer.RenderStyle().FillColor);

      layer.Style.LineColor = Color.Blue;
      layer.Style.LineWidth = 1;
      layer.Style.FillColor = Color.Green;
      Assert.True(layer.RenderStyle().LineStyleEnabled);
      var st = poly.RenderStyle();
      // The poly has no points, so even with inherited line and fill it enables neither style and
      // is not renderable.
      Assert.False(st.LineStyleEnabled);
      Assert.False(st.FillStyleEnabled);
      Assert.False(poly.Renderable);
    }

    [Fact]
    public void OptimizeStyleLiftsASharedFill()
    {
      var a = new Layer(new Poly());
      var b = new Layer(new Poly());
      var top = new Layer(a, b);
      a.Style.FillColor = Color.Red;
      b.Style.FillColor = Color.Red;

      top.OptimizeStyle();
      // ToArgb compares colour values, because System.Drawing Color equality also compares how the
      // colour was named.
      Assert.Equal(Color.Red.ToArgb(), top.Style.FillColor.ToArgb());
      // The shared fill moves up to the parent and is unset on both children, which now inherit
      // it.
      Assert.True(a.Style.FillColor.IsEmpty);
      Assert.True(b.Style.FillColor.IsEmpty);
    }

    [Fact]
    public void ResetStyleSetsABlackPixelLineOnlyWhenNoneIsInherited()
    {
      var inner = new Layer(new Poly());
      var top = new Layer(inner);
      top.Style.FillColor = Color.Red;
      inner.Style.FillColor = Color.Blue;

      top.ResetStyle();
      // Top has no ancestor to inherit a line from, so it gets black at width −1; the inner layer
      // inherits that and keeps its line unset.
      Assert.Equal(Color.Black, top.Style.LineColor);
      Assert.Equal(-1, top.Style.LineWidth);
      Assert.True(top.Style.FillColor.IsEmpty);
      Assert.True(inner.Style.LineColor.IsEmpty);
      Assert.Null(inner.Style.LineWidth);
    }
  }

  public class StyleRuleTests
  {
    [Fact]
    public void MatchesTreatsNullAsNewAndEmptyApartFromTransparent()
    {
      // A null style counts as a new Style, but an explicit Transparent fill differs from an unset
      // one.
      Assert.True(Style.Matches(null, new Style()));
      Assert.False(Style.Matches(null, new Style { LineWidth = 1 }));
      Assert.False(Style.Matches(new Style { FillColor = Color.Transparent }, new Style()));
      // Colours match by ARGB value, so a colour built from 255,0,0 matches the named red.
      Assert.True(Style.Matches(new Style { FillColor = Color.FromArgb(255, 0, 0) }, new Style { FillColor = Color.Red }));
    }

    [Fact]
    public void MergeKeepsOwnSettingsAndAndsVisibility()
    {
      var parent = new Style { LineColor = Color.Blue, LineWidth = 2, Visible = false };
      var own = new Style { LineWidth = 3 };
      var m = own.Merge(parent);
      Assert.Equal(Color.Blue, m.LineColor);
      Assert.Equal(3, m.LineWidth);
      // The merged style is visible only if both styles are, so the parent's false wins.
      Assert.False(m.Visible);
      Assert.True(Style.Matches(own, own.Merge(null)));
    }

    [Fact]
    public void OptimizeUnsetsWhatIsInherited()
    {
      var inherited = new Style { LineColor = Color.Blue, LineWidth = 2 };
      // The line colour equals the inherited one and is unset; the width differs and is kept at 3.
      var opt = inherited.Optimize(new Style { LineColor = Color.Blue, LineWidth = 3 });
      Assert.True(opt.LineColor.IsEmpty);
      Assert.Equal(3, opt.LineWidth);
    }

    [Fact]
    public void ClearLineStylesDisablesOrUnsets()
    {
      var parent = new Style { LineColor = Color.Blue, LineWidth = 2, FillColor = Color.Red };
      // Passing true disables the line so that a parent cannot turn it back on; false only unsets
      // it, so the parent's blue line shows through.
      Assert.False(new Style().ClearLineStyles(true).Merge(parent).LineStyleEnabled);
      Assert.True(new Style { LineColor = Color.Green }.ClearLineStyles(false).Merge(parent).LineStyleEnabled);
      Assert.Equal(Color.Blue, new Style { LineColor = Color.Green }.ClearLineStyles(false).Merge(parent).LineColor);
      Assert.False(new Style().ClearFillStyles(true).Merge(parent).FillStyleEnabled);
    }

    [Fact]
    public void StyleComparerGroupsByVisualStyle()
    {
      var styles = new[] { new Style { LineColor = Color.Red }, new Style { LineColor = Color.Red }, new Style { LineColor = Color.Blue } };
      // The two red-line styles fall into one group and the blue one into another.
      Assert.Equal(2, styles.GroupBy(s => s, new Style.StyleComparer()).Count());
    }
  }
}
