using System;
using System.Collections.Generic;

namespace FMGeometry
{
  [Flags]
  public enum GFontStyle { Regular = 0, Bold = 1, Italic = 2 }

  public enum HorzAlignment { Left, Center, Right }

  public enum VertAlignment { Baseline, Center, Top, Bottom }

  public class GFont
  {
    public string Name => throw new NotImplementedException("missing.md §I");
    public GFontStyle Style => throw new NotImplementedException("missing.md §I");
    public double Size => throw new NotImplementedException("missing.md §I");

    public static class Factory
    {
      public static GFont Create(string name, double size, GFontStyle style) => throw new NotImplementedException("missing.md §I");
    }
  }

  /// <summary>
  /// Glyph outlines of a text in a font, in font units placed by LocalXform
  /// </summary>
  public class TextBase
  {
    public TextBase(double height, string text, string family, GFontStyle style, double xscale, HorzAlignment horzAlign, VertAlignment vertAlign) => throw new NotImplementedException("missing.md §I");

    public TextBase(double height, string text, GFont font, double xscale, HorzAlignment horzAlign, VertAlignment vertAlign) => throw new NotImplementedException("missing.md §I");

    public GFont Font { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public string FontName { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public bool Bold { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public bool Italic { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public double Height { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public double XScale { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public string Text { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public HorzAlignment HorzAlign { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }
    public VertAlignment VertAlign { get => throw new NotImplementedException("missing.md §I"); set => throw new NotImplementedException("missing.md §I"); }

    /// <summary>
    /// New glyph outline shapes, holes nested, each call
    /// </summary>
    public List<Shape> Path => throw new NotImplementedException("missing.md §I");

    /// <summary>
    /// Font units to Height, XScale and alignment
    /// </summary>
    public Matrix2 LocalXform => throw new NotImplementedException("missing.md §I");
    public Vector2 XYScale => throw new NotImplementedException("missing.md §I");

    /// <summary>
    /// A new line along the baseline over the advance
    /// </summary>
    public Line BaseLine => throw new NotImplementedException("missing.md §I");

    /// <summary>
    /// A new line along the baseline over the ink
    /// </summary>
    public Line UnpaddedBaseLine => throw new NotImplementedException("missing.md §I");
    public double CapWidth => throw new NotImplementedException("missing.md §I");
  }
}
