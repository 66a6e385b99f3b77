using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;
using FMGeometry;

namespace FMCore
{
  /// <summary>
  /// Marks a property or field that Xml3 loads; the XML name defaults to the member name without a leading '_'.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
  public class SerializablePropertyAttribute : Attribute
  {
    public string Name { get; }

    public SerializablePropertyAttribute(string name = null) => Name = name;
  }

  /// <summary>
  /// A nestable raised/lowered counter.
  /// </summary>
  public class Flag
  {
    private int _Count;

    /// <summary>
    /// Raise the flag until the returned interlock is disposed, then call onRelease.
    /// </summary>
    public FlagInterlock Interlock(Action onRelease)
    {
      _Count++;
      return new FlagInterlock(this, onRelease);
    }

    public static implicit operator bool(Flag flag) => flag._Count > 0;

    public static bool operator !(Flag flag) => flag._Count == 0;

    public sealed class FlagInterlock : IDisposable
    {
      private Flag _Flag;
      private readonly Action _OnRelease;

      internal FlagInterlock(Flag flag, Action onRelease)
      {
        _Flag = flag;
        _OnRelease = onRelease;
      }

      public void Dispose()
      {
        if (_Flag == null)
          return;
        _Flag._Count--;
        _Flag = null;
        _OnRelease?.Invoke();
      }
    }
  }

  public interface ITransformable
  {
    void Transform(Matrix2 mat);
  }

  public interface ISelectable
  {
  }

  public interface ILoadXml
  {
    void LoadXml(XElement node);
  }

  public interface ISubChange
  {
    void OnSubChange(object sender, string propertyName);
  }

  public interface IExpandableElement
  {
  }

  public static class TransformExtensions
  {
    public static void Translate(this ITransformable t, Vector2 delta)
    {
      var mat = new Matrix2();
      mat.Translate(delta, true);
      t.Transform(mat);
    }

    /// <summary>
    /// Scale about the origin
    /// </summary>
    public static void Scale(this ITransformable t, Vector2 scale) => t.Transform(Matrix2.ScaleMatrix(scale));

    public static void ScaleAt(this ITransformable t, Vector2 scale, Vector2 at)
    {
      var mat = new Matrix2();
      mat.Translate(-at, true);
      mat.Multiply(Matrix2.ScaleMatrix(scale), true);
      mat.Translate(at, true);
      t.Transform(mat);
    }

    public static void ScaleAt(this ITransformable t, double scale, Vector2 at) => t.ScaleAt(new Vector2(scale, scale), at);

    public static void RotateAt(this ITransformable t, double angle, Vector2 at)
    {
      var mat = new Matrix2();
      mat.RotateAt(angle, at, true);
      t.Transform(mat);
    }
  }

  public static class Math2
  {
    /// <summary>
    /// Clamp v to [min, max]
    /// </summary>
    public static T MinMax<T>(this T v, T min, T max) where T : IComparable<T>
      => v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;

    public static bool FuzzyEQ0(this double v, double eps) => Math.Abs(v) <= eps;

    /// <summary>
    /// Round to a number of decimal places
    /// </summary>
    public static double Fix(this double v, int places) => Math.Round(v, places);

    public static double CosD(double deg) => Math.Cos(deg * Math.PI / 180);
  }

  public static class BasicHelper
  {
    public static DIR @not(DIR dir) => dir == DIR.CW ? DIR.CCW : dir == DIR.CCW ? DIR.CW : dir;

    public static void Do<T>(this IEnumerable<T> list, Action<T> action)
    {
      foreach (T item in list)
        action(item);
    }

    /// <summary>
    /// Distinct values under a comparison function, in first-seen order
    /// </summary>
    public static IEnumerable<T> Distinct<T>(this IEnumerable<T> list, Func<T, T, bool> comparer)
    {
      var seen = new List<T>();
      foreach (T item in list)
        if (!seen.Any(s => comparer(s, item)))
          seen.Add(item);
      return seen;
    }
  }

  public static class ColorHelper
  {
    /// <summary>
    /// Same ARGB value
    /// </summary>
    public static bool Matches(this Color a, Color b) => a.ToArgb() == b.ToArgb();
  }

  /// <summary>
  /// An inclusive range of doubles
  /// </summary>
  public readonly struct DRange
  {
    public double Min { get; }
    public double Max { get; }

    public DRange(double min, double max)
    {
      Min = min;
      Max = max;
    }

    public bool Contains(double v) => v >= Min && v <= Max;

    public double Constrain(double v) => Math.Min(Math.Max(v, Min), Max);
  }
}
