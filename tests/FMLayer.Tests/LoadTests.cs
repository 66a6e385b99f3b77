/*
 * Loads the sample drawing.xml into a Folder and checks what was read: folder settings, unit order
 * and names, styles, segment types, holes, cloud points, and the parametric, text and path-text
 * units. A second check requires that an unknown element name fails and names the element in the
 * error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FMGeometry;
using Xunit;

namespace FMLayer.Tests
{
  public class LoadTests
  {
    [Fact]
    public void SampleLoadsAsWritten()
    {
      var folder = new Folder();
      // The sample file is read from the folder the tests run from.
      folder.LoadXml(XElement.Load(Path.Combine(AppContext.BaseDirectory, "drawing.xml")));

      Assert.Equal("Sample", folder.Name);
      Assert.Equal(0.2, folder.CurveSegmentLength);
      // −1 is a screen width in pixels, following the sign rule of Style.LineWidth.
      Assert.Equal(-1, folder.Style.LineWidth);
      Assert.Equal(Color.FromArgb(128, 128, 128, 128), folder.Style.FillColor);
      Assert.Equal(new[] { "Parts", "Hex", "Label", "Banner", "Rack" }, folder.Units.Select(u => u.Name));

      var parts = (Layer)folder.Units[0];
      Assert.Equal(Color.SteelBlue, parts.Style.FillColor);
      var plate = (Poly)parts.Units[0];
      // Loading must set each unit's Parent.
      Assert.Same(parts, plate.Parent);
      Assert.True(plate.Closed);
      Assert.Equal(new[] { typeof(Line), typeof(Arc), typeof(Curve) }, plate.Segments.Select(s => s.GetType()));
      Assert.True(plate.Segments.ElementAt(1).EndPoint.FuzzyClose(new Vector2(40, 40), 1e-9));
      var slot = (Poly)plate.SubLayer.Units.Single();
      Assert.True(slot.Hole);
      // The slot hole's area is 100.
      Assert.Equal(100, slot.Area(), 6);
      Assert.Equal(60, plate.Bounds.Width, 6);

      var wire = (Poly)parts.Units[1];
      Assert.False(wire.Closed);
      Assert.Equal(Color.Red, wire.Style.LineColor);
      // The wire's one cloud point is read back at (70,5).
      Assert.Equal(new Vector2(70, 5), wire.Cloud.Single());

      var hex = (RegularPolygon)folder.Units[1];
      Assert.Equal(6, hex.Sides);
      Assert.Equal(4, hex.BoreHoleDiameter);
      Assert.True(hex.Bounds.Center.FuzzyClose(new Vector2(120, 20), 1e-6));
      Assert.True(hex.Bounds.Width > 17);

      var label = (Text)folder.Units[2];
      Assert.Equal("Hi", label.TextString);
      Assert.Equal("DejaVu Sans", label.FontName);
      Assert.True(label.Bounds.Height > 5);

      var banner = (PathText)folder.Units[3];
      Assert.True(banner.Bold);
      Assert.True(banner.Poly.Hole);
      Assert.False(banner.Wrap);
      // The banner's backing layer holds 4 units.
      Assert.Equal(4, ((Layer)banner.BackingUnit).Count);

      var rack = (RackGear)folder.Units[4];
      Assert.Equal(2, rack.Module);
      Assert.Equal(10, rack.NumberOfTeeth);
      Assert.Equal(8, rack.Height);
      // The rack must be at least 10 teeth × π × module 2 wide.
      Assert.True(rack.Bounds.Width >= 10 * Math.PI * 2 - 1e-6);
    }

    [Fact]
    public void UnknownUnitIsRefusedByName()
    {
      // Any exception type passes, as long as its message contains the unknown element name.
      var ex = Assert.ThrowsAny<Exception>(() => new Folder().LoadXml(XElement.Parse("<Folder><Units><Blob /></Units></Folder>")));
      Assert.Contains("Blob", ex.Message);
    }
  }
}
