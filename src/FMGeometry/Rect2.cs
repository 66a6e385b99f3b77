using System;

namespace FMGeometry
{
  /// <summary>
  /// Axis aligned rectangle; empty when Min exceeds Max.
  /// </summary>
  public struct Rect2
  {
    public Vector2 Min, Max;

    public Rect2(double x, double y, double width, double height)
    {
      Min = new Vector2(x, y);
      Max = new Vector2(x + width, y + height);
    }

    public Rect2(Vector2 min, Vector2 max)
    {
      Min = min;
      Max = max;
    }

    public static Rect2 Empty => new Rect2(new Vector2(double.MaxValue, double.MaxValue), new Vector2(double.MinValue, double.MinValue));

    public bool IsEmpty => Min.x > Max.x || Min.y > Max.y;

    public double Width => IsEmpty ? 0 : Max.x - Min.x;

    public double Height => IsEmpty ? 0 : Max.y - Min.y;

    public Vector2 Size => new Vector2(Width, Height);

    public Vector2 Center => (Min + Max) / 2;

    public double Aspect => Width / Height;

    /// <summary>
    /// Union with another rect, in place
    /// </summary>
    public void Enclose(Rect2 rc)
    {
      if (rc.IsEmpty)
        return;
      Enclose(rc.Min);
      Enclose(rc.Max);
    }

    public void Enclose(Vector2 pt)
    {
      Min = new Vector2(Math.Min(Min.x, pt.x), Math.Min(Min.y, pt.y));
      Max = new Vector2(Math.Max(Max.x, pt.x), Math.Max(Max.y, pt.y));
    }

    public bool Contains(Rect2 rc) => !IsEmpty && !rc.IsEmpty &&
      rc.Min.x >= Min.x && rc.Min.y >= Min.y && rc.Max.x <= Max.x && rc.Max.y <= Max.y;

    /// <summary>
    /// Grow each side by d (shrink when negative)
    /// </summary>
    public void Inflate(double d)
    {
      Min -= new Vector2(d, d);
      Max += new Vector2(d, d);
    }

    /// <summary>
    /// Copy with the corners rounded to places
    /// </summary>
    public Rect2 Fix(int places = 3) => IsEmpty ? this :
      new Rect2(new Vector2(Math.Round(Min.x, places), Math.Round(Min.y, places)), new Vector2(Math.Round(Max.x, places), Math.Round(Max.y, places)));

    /// <summary>
    /// Matrix mapping src onto this rect, stretching each axis
    /// </summary>
    public Matrix2 FitMatrix(Rect2 src) => Fit(src, new Vector2(Width / src.Width, Height / src.Height));

    /// <summary>
    /// Matrix mapping src into this rect with one scale, centred
    /// </summary>
    public Matrix2 FitMatrixNoStretch(Rect2 src)
    {
      double s = Math.Min(Width / src.Width, Height / src.Height);
      return Fit(src, new Vector2(s, s));
    }

    private Matrix2 Fit(Rect2 src, Vector2 scale)
    {
      var mat = new Matrix2();
      mat.Translate(-src.Center, true);
      mat.Multiply(Matrix2.ScaleMatrix(scale), true);
      mat.Translate(Center, true);
      return mat;
    }

    public bool FuzzyIntersectsWith(Rect2 rc, double eps = 1e-9) => !IsEmpty && !rc.IsEmpty &&
      rc.Min.x <= Max.x + eps && rc.Max.x >= Min.x - eps && rc.Min.y <= Max.y + eps && rc.Max.y >= Min.y - eps;

    /// <summary>
    /// The four corners, counter-clockwise from Min
    /// </summary>
    public Vector2[] Points() => new[] { Min, new Vector2(Max.x, Min.y), Max, new Vector2(Min.x, Max.y) };

    public override string ToString() => IsEmpty ? "Empty" : $"[{Min} - {Max}]";
  }
}
