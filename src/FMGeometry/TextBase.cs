using System;
using System.Collections.Generic;
using System.Linq;
using FMCore;
using SixLabors.Fonts;
using NV = System.Numerics.Vector2;

namespace FMGeometry
{
  [Flags]
  public enum GFontStyle { Regular = 0, Bold = 1, Italic = 2 }

  public enum HorzAlignment { Left, Center, Right }

  public enum VertAlignment { Baseline, Center, Top, Bottom }

  public class GFont
  {
    [SerializableProperty]
    public string Name { get; set; }
    [SerializableProperty]
    public GFontStyle Style { get; set; }
    [SerializableProperty]
    public double Size { get; set; }

    public static class Factory
    {
      public static GFont Create(string name, double size, GFontStyle style) => new GFont { Name = name, Size = size, Style = style };
    }

    /// <summary>
    /// The family at one unit per font unit; a missing family falls back to an installed sans family
    /// </summary>
    internal Font ToFont()
    {
      FontFamily family = default;
      if (!new[] { Name, "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans" }.Any(n => n != null && SystemFonts.TryGet(n, out family)))
        family = SystemFonts.Families.First();
      Font font = family.CreateFont(1, (FontStyle)Style);
      return new Font(font, font.FontMetrics.UnitsPerEm);
    }
  }

  /// <summary>
  /// Glyph outlines of a text in a font, in ems placed by LocalXform
  /// </summary>
  public class TextBase
  {
    private (string, string, GFontStyle) _Key;
    private List<Shape> _Shapes;
    private double _Advance, _CapWidth;
    private Rect2 _Ink;

    public TextBase(double height, string text, string family, GFontStyle style, double xscale, HorzAlignment horzAlign, VertAlignment vertAlign)
      : this(height, text, GFont.Factory.Create(family, height, style), xscale, horzAlign, vertAlign)
    {
    }

    public TextBase(double height, string text, GFont font, double xscale, HorzAlignment horzAlign, VertAlignment vertAlign)
    {
      Height = height;
      Text = text;
      Font = font;
      XScale = xscale;
      HorzAlign = horzAlign;
      VertAlign = vertAlign;
    }

    public GFont Font { get; set; }
    public string FontName { get => Font.Name; set => Font = GFont.Factory.Create(value, Font.Size, Font.Style); }
    public bool Bold { get => Font.Style.HasFlag(GFontStyle.Bold); set => SetStyle(GFontStyle.Bold, value); }
    public bool Italic { get => Font.Style.HasFlag(GFontStyle.Italic); set => SetStyle(GFontStyle.Italic, value); }
    public double Height { get; set; }
    public double XScale { get; set; }
    public string Text { get; set; }
    public HorzAlignment HorzAlign { get; set; }
    public VertAlignment VertAlign { get; set; }

    private void SetStyle(GFontStyle flag, bool on) => Font = GFont.Factory.Create(Font.Name, Font.Size, on ? Font.Style | flag : Font.Style & ~flag);

    /// <summary>
    /// Lays the text out again when the text or font has changed since the last layout
    /// </summary>
    private void Layout()
    {
      if (_Shapes != null && _Key == (Text, Font.Name, Font.Style))
        return;
      _Key = (Text, Font.Name, Font.Style);
      Font font = Font.ToFont();
      TextOptions options = new TextOptions(font) { Dpi = 72 };
      HorizontalMetrics metrics = font.FontMetrics.HorizontalMetrics;
      double em = font.FontMetrics.UnitsPerEm;
      // The layout puts the first baseline half the line gap below the ascender.
      Outlines outlines = new Outlines(metrics.Ascender - (metrics.LineHeight - em) / 2, em);
      TextRenderer.RenderTextTo(outlines, Text, options);
      _Shapes = outlines.Shapes;
      _Advance = TextMeasurer.MeasureAdvance(Text, options).Width / em;
      _CapWidth = TextMeasurer.MeasureAdvance("M", options).Width / em;
      _Ink = Rect2.Empty;
      _Shapes.ForEach(s => _Ink.Enclose(s.Path.Bounds));
    }

    /// <summary>
    /// New glyph outline shapes, holes nested, each call
    /// </summary>
    public List<Shape> Path
    {
      get
      {
        Layout();
        return _Shapes.Select(s => s.Clone()).ToList();
      }
    }

    /// <summary>
    /// Ems to Height, XScale and alignment
    /// </summary>
    public Matrix2 LocalXform
    {
      get
      {
        Layout();
        Vector2 scale = XYScale;
        double dx = HorzAlign switch { HorzAlignment.Center => -_Advance / 2, HorzAlignment.Right => -_Advance, _ => 0 };
        double dy = _Ink.IsEmpty ? 0 : VertAlign switch { VertAlignment.Top => -_Ink.Max.y, VertAlignment.Bottom => -_Ink.Min.y, VertAlignment.Center => -_Ink.Center.y, _ => 0 };
        return new Matrix2(new[] { scale.x, 0, 0, scale.y, dx * scale.x, dy * scale.y });
      }
    }

    public Vector2 XYScale => new Vector2(Height * XScale, Height);

    /// <summary>
    /// A new line along the baseline over the advance
    /// </summary>
    public Line BaseLine
    {
      get
      {
        Layout();
        return new Line(Vector2.Zero, new Vector2(_Advance, 0));
      }
    }

    /// <summary>
    /// A new line along the baseline over the ink
    /// </summary>
    public Line UnpaddedBaseLine
    {
      get
      {
        Layout();
        return new Line(new Vector2(_Ink.Min.x, 0), new Vector2(_Ink.Max.x, 0));
      }
    }

    /// <summary>
    /// Advance of a capital M in ems
    /// </summary>
    public double CapWidth
    {
      get
      {
        Layout();
        return _CapWidth;
      }
    }

    /// <summary>
    /// Collects each glyph's contours as closed paths, a contour nested in the smallest one around it
    /// </summary>
    private class Outlines : IGlyphRenderer
    {
      public readonly List<Shape> Shapes = new List<Shape>();
      private readonly List<SegPath> _Contours = new List<SegPath>();
      private readonly List<Segment> _Segs = new List<Segment>();
      private readonly double _BaseLine, _Em;
      private Vector2 _Pos;

      public Outlines(double baseLine, double em) => (_BaseLine, _Em) = (baseLine, em);

      /// <summary>
      /// Renderer point in font units (y down) to ems (y up, baseline at 0), rounded off the renderer's float noise
      /// </summary>
      private Vector2 P(NV v) => new Vector2(Math.Round(v.X, 3) / _Em, Math.Round(_BaseLine - v.Y, 3) / _Em);

      private void Add(Segment seg)
      {
        if (seg.StartPoint != seg.EndPoint)
          _Segs.Add(seg);
        _Pos = seg.EndPoint;
      }

      public void BeginFigure() => _Segs.Clear();
      public void MoveTo(NV point) => _Pos = P(point);
      public void LineTo(NV point) => Add(new Line(_Pos, P(point)));
      public void CubicBezierTo(NV c1, NV c2, NV point) => Add(new Curve(_Pos, P(c1), P(c2), P(point)));

      /// <summary>
      /// The cubic equal to the quadratic: controls two thirds of the way to its control point
      /// </summary>
      public void QuadraticBezierTo(NV control, NV point)
      {
        Vector2 c = P(control), end = P(point);
        Add(new Curve(_Pos, _Pos + (c - _Pos) * (2.0 / 3), end + (c - end) * (2.0 / 3), end));
      }

      public void EndFigure()
      {
        if (_Segs.Count > 0)
          _Contours.Add(new SegPath(_Segs) { Closed = true });
      }

      public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters)
      {
        _Contours.Clear();
        return true;
      }

      public void EndGlyph()
      {
        List<Shape> placed = new List<Shape>();
        foreach (SegPath path in _Contours.OrderByDescending(p => Math.Abs(p.Area())))
        {
          Shape shape = new Shape(path);
          (placed.LastOrDefault(s => s.Path.Contains(path))?.SubShapes ?? Shapes).Add(shape);
          placed.Add(shape);
        }
      }

      public void BeginText(in FontRectangle bounds) { }
      public void EndText() { }
      public TextDecorations EnabledDecorations() => TextDecorations.None;
      public void SetDecoration(TextDecorations decorations, NV start, NV end, float thickness) { }
    }
  }
}
