/*
 * Plain 2D and 3D value types for geometry: Vector2 carries the arithmetic, length, angle and
 * tolerance test the segments use, while Vector3 and the integer Vector3l are small records
 * converted to and from it.
 */
using System;

namespace FMGeometry
{
  /// <summary>
  /// As a record struct, == compares x and y exactly; use FuzzyClose when a tolerance is wanted.
  /// </summary>
  public record struct Vector2
  {
    public double x, y;

    public Vector2(double x, double y)
    {
      this.x = x;
      this.y = y;
    }

    public static readonly Vector2 Zero = new Vector2(0, 0);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, double s) => new Vector2(a.x * s, a.y * s);
    public static Vector2 operator *(double s, Vector2 a) => new Vector2(a.x * s, a.y * s);
    public static Vector2 operator /(Vector2 a, double s) => new Vector2(a.x / s, a.y / s);

    public double Length => Math.Sqrt(x * x + y * y);

    /// <summary>
    /// Unit vector in the same direction (zero stays zero)
    /// </summary>
    public Vector2 Normalize => Length == 0 ? this : this / Length;

    /// <summary>
    /// Radians in (-π, π] from Atan2; the zero vector gives 0.
    /// </summary>
    public double PolarAngle => Math.Atan2(y, x);

    public double MinXY => Math.Min(x, y);

    /// <summary>
    /// Inclusive: a distance exactly equal to eps counts as close.
    /// </summary>
    public bool FuzzyClose(Vector2 v, double eps) => (this - v).Length <= eps;

    public Vector2 TransformPoint(Matrix2 mat) => mat.TransformPoint(this);

    public static explicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);

    public override string ToString() => $"({x}, {y})";
  }

  public record struct Vector3(double x, double y, double z);

  public record struct Vector3l(long x, long y, long z)
  {
    public bool IsZero => x == 0 && y == 0 && z == 0;

    public static Vector3l operator -(Vector3l a, Vector3l b) => new Vector3l(a.x - b.x, a.y - b.y, a.z - b.z);

    /// <summary>
    /// Drops z; longs beyond 2^53 lose precision as doubles.
    /// </summary>
    public static explicit operator Vector2(Vector3l v) => new Vector2(v.x, v.y);
  }
}
