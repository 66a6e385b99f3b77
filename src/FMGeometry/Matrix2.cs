using System;

namespace FMGeometry
{
  /// <summary>
  /// 2x3 affine matrix: x' = x*m11 + y*m21 + dx, y' = x*m12 + y*m22 + dy
  /// </summary>
  public class Matrix2
  {
    private double m11 = 1, m12, m21, m22 = 1, dx, dy;

    public Matrix2()
    {
    }

    public Matrix2(double[] elements)
    {
      (m11, m12, m21, m22, dx, dy) = (elements[0], elements[1], elements[2], elements[3], elements[4], elements[5]);
    }

    public double[] Elements => new[] { m11, m12, m21, m22, dx, dy };

    public Matrix2 Clone() => new Matrix2(Elements);

    /// <summary>
    /// Combine with mat; append applies mat after this transform, else before it.
    /// </summary>
    public void Multiply(Matrix2 mat, bool append)
    {
      var (a, b) = append ? (this, mat) : (mat, this);
      (m11, m12, m21, m22, dx, dy) = (a.m11 * b.m11 + a.m12 * b.m21, a.m11 * b.m12 + a.m12 * b.m22,
        a.m21 * b.m11 + a.m22 * b.m21, a.m21 * b.m12 + a.m22 * b.m22,
        a.dx * b.m11 + a.dy * b.m21 + b.dx, a.dx * b.m12 + a.dy * b.m22 + b.dy);
    }

    public void Rotate(double angle, bool append)
    {
      double c = Math.Cos(angle), s = Math.Sin(angle);
      Multiply(new Matrix2(new[] { c, s, -s, c, 0, 0 }), append);
    }

    public void RotateAt(double angle, Vector2 at, bool append)
    {
      var mat = new Matrix2();
      mat.Translate(-at, true);
      mat.Rotate(angle, true);
      mat.Translate(at, true);
      Multiply(mat, append);
    }

    public void Translate(Vector2 delta, bool append) => Multiply(new Matrix2(new[] { 1, 0, 0, 1, delta.x, delta.y }), append);

    public static Matrix2 ScaleMatrix(Vector2 scale) => new Matrix2(new[] { scale.x, 0, 0, scale.y, 0, 0 });

    public Vector2 Translation => new Vector2(dx, dy);

    /// <summary>
    /// Scale factors along x and y
    /// </summary>
    public Vector2 Scaling => new Vector2(Math.Sqrt(m11 * m11 + m12 * m12), Math.Sqrt(m21 * m21 + m22 * m22));

    public double Determinant => m11 * m22 - m12 * m21;

    /// <summary>
    /// A length scaled by the mean scale of the matrix
    /// </summary>
    public double ScaleScalar(double length) => length * Math.Sqrt(Math.Abs(Determinant));

    public Vector2 TransformPoint(Vector2 v) => new Vector2(v.x * m11 + v.y * m21 + dx, v.x * m12 + v.y * m22 + dy);

    /// <summary>
    /// Transform a direction, ignoring the translation
    /// </summary>
    public Vector2 TransformVector(Vector2 v) => new Vector2(v.x * m11 + v.y * m21, v.x * m12 + v.y * m22);
  }
}
