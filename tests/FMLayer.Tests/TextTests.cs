/*
 * Tests text outlines: how Text turns a string, font, height, x-scale and alignment into outline
 * polys, how PathText lays letters along a poly's path, and how Layer.Add sizes new text units to
 * fit their container. Each test changes one property at a time and reads the resulting bounds or
 * the number of letter outlines.
 */
using System;
using System.Linq;
using FMGeometry;
using FMLayer;
using Xunit;

namespace FMLayer.Tests
{
  public class TextTests
  {
    /// <summary>
    /// Compares both coordinates to the given number of decimal places.
    /// </summary>
    static void Near(Vector2 expected, Vector2 actual, int places = 6)
    {
      Assert.Equal(expected.x, actual.x, places);
      Assert.Equal(expected.y, actual.y, places);
    }

    [Fact]
    public void TextOutlinesFollowHeightScaleAlignmentAndFont()
    {
      var t = new Text(Vector2.Zero, 10, "Hi", "DejaVu Sans", GFontStyle.Regular);
      // "Hi" gives three closed outlines with its base on y = 0 at the anchor.
      Assert.Equal(3, t.FirstPolys().Count(p => p.Closed));
      Rect2 b = t.Bounds;
      Assert.Equal(0, b.Min.y, 6);
      t.Height = 20;
      Near(b.Size * 2, t.Bounds.Size);
      t.Height = 10;
      t.XScale = 2;
      Near(new Vector2(b.Width * 2, b.Height), t.Bounds.Size);
      t.XScale = 1;
      t.HorzAlign = HorzAlignment.Right;
      t.VertAlign = VertAlignment.Top;
      // Right alignment puts the ink edge just left of the anchor, within 1 unit; top alignment
      // puts the top exactly at y = 0.
      Assert.InRange(t.Bounds.Max.x, -1, -0.01);
      Assert.Equal(0, t.Bounds.Max.y, 6);
      t.HorzAlign = HorzAlignment.Center;
      t.VertAlign = VertAlignment.Center;
      Assert.InRange(t.Bounds.Center.x, -0.5, 0.5);
      Assert.Equal(0, t.Bounds.Center.y, 6);

      foreach (Action change in new Action[] { () => t.FontName = "DejaVu Serif", () => t.Bold = true, () => t.Italic = true })
      {
        b = t.Bounds;
        change();
        Assert.NotEqual(b, t.Bounds);
      }

      t.TextString = "o";
      // A closed letter holds its inner counter as a hole poly in its sub-layer.
      Assert.True(t.FirstPolys().Single().SubLayer.FirstPolys().Single().Hole);
      t.TextString = "";
      // An empty string is replaced by ".".
      Assert.Equal(".", t.TextString);

      t.RotateAt(0.5, new Vector2(3, 4));
      var c = (Text)t.Clone();
      // After rotation the clone keeps the text, font name, both style flags and the same bounds.
      Assert.Equal((".", "DejaVu Serif", GFontStyle.Bold | GFontStyle.Italic), (c.TextString, c.FontName, c.Font.Style));
      Near(t.Bounds.Min, c.Bounds.Min);
      Near(t.Bounds.Max, c.Bounds.Max);
    }

    [Fact]
    public void PathTextLaysLettersAlongThePoly()
    {
      // An open L-shaped path 200 long: 100 along the x-axis, then 100 up at x = 100.
      var poly = new Poly(new[] { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 100) }, false);
      var layer = new Layer(new Poly(), poly);
      var pt = poly.PathText();
      // The new PathText takes the poly's place in the layer and keeps a reference to it.
      Assert.Same(pt, layer.Units[1]);
      Assert.Same(poly, pt.Poly);
      Assert.Equal(10, pt.Height, 6);
      pt.Text = "I";
      pt.Wrap = false;
      Rect2 Ink() => pt.BackingUnit.Bounds;
      int Letters() => pt.BackingUnit.FirstPolys().Count();

      // upright on the first leg, standing on the path
      Assert.True(Ink().Height > Ink().Width);
      Assert.Equal(0, Ink().Min.y, 6);
      Assert.InRange(Ink().Min.x, 0, 1);

      // three quarters along: on the second leg, turned to its tangent
      pt.HorizontalPosition = 0.75;
      // 0.75 of 200 is 150, which is 50 up the second leg; the letter lies on its inner side, so
      // its right edge is x = 100 and its base y = 50.
      Assert.True(Ink().Width > Ink().Height);
      Assert.Equal(100, Ink().Max.x, 6);
      Assert.Equal(50, Ink().Min.y, 6);

      pt.HorizontalPosition = 0;
      pt.VerticalShift = 0.5;
      // A shift of 0.5 raises the letter by half its height of 10, to y = 5.
      Assert.Equal(5, Ink().Min.y, 6);
      pt.VerticalShift = 0;

      pt.Text = "II";
      pt.CharacterPadding = 0;
      double tight = Ink().Width;
      pt.CharacterPadding = 1;
      Assert.True(Ink().Width > tight + 5);

      pt.Text = "I";
      pt.CharacterPadding = 0.1;
      pt.Repeat = true;
      // Repeating fills the path with more than 20 letters, the last ones near the top of the
      // second leg.
      Assert.True(Letters() > 20);
      Assert.InRange(Ink().Max.y, 90, 100);

      pt.Repeat = false;
      pt.Text = "IIIIIIIIII";
      pt.HorizontalPosition = 0.95;
      int unwrapped = Letters();
      // Starting at 0.95, only part of the ten letters fits before the path ends; wrapping carries
      // the rest back to the start, so all 10 appear.
      Assert.InRange(unwrapped, 1, 9);
      pt.Wrap = true;
      Assert.Equal(10, Letters());
      Assert.InRange(Ink().Min.x, 0, 10);

      pt.Text = "";
      Assert.Equal(0, Letters());
      Assert.Empty(new PathText().BackingUnit.FirstPolys());
    }

    [Fact]
    public void LayerAddSizesTextAndPathTextToTheLayerOrContainingPoly()
    {
      var layer = new Layer(new Poly(new Rect2(0, 0, 200, 100)));
      var text = (Text)layer.Add(Layer.UnitKind.Text);
      var pathText = (PathText)layer.Add(Layer.UnitKind.PathText);
      // New units are appended after the existing poly, in the order added.
      Assert.Equal(new Unit[] { text, pathText }, layer.Units.Skip(1));
      Assert.True(pathText.BackingUnit.FirstPolys().Count() > 5);
      foreach (ProxyUnit unit in new ProxyUnit[] { text, pathText })
      {
        Rect2 b = unit.BackingUnit.Bounds;
        Assert.True(new Rect2(0, 0, 200, 100).Contains(b));
        Near(new Vector2(100, 50), b.Center, 3);
        // The text is scaled until it reaches 181 wide or 81 tall, whichever limit comes first,
        // centred on (100,50).
        Assert.Equal(1, Math.Max(b.Width / 181, b.Height / 81), 3);
      }

      var triangle = new Poly(new[] { new Vector2(0, 0), new Vector2(200, 0), new Vector2(100, 100) }, true);
      triangle.SubLayer = new Layer();
      foreach (var kind in new[] { Layer.UnitKind.Text, Layer.UnitKind.PathText })
      {
        Rect2 b = ((ProxyUnit)triangle.SubLayer.Add(kind)).BackingUnit.Bounds;
        Assert.True(b.Width > 50);
        // Inside a poly's sub-layer the text is fitted to the triangle, so all four corners of its
        // bounds lie inside the path.
        Assert.All(b.Points(), p => Assert.Equal(CONTAIN.INSIDE, triangle.Path.Contains(p)));
      }
    }
  }
}
