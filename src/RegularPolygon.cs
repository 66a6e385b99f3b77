/*
 * Describes a regular or star polygon as a proxy whose geometry comes from Shape.RegularPoly,
 * built from sides, radius, star radius, corner radius and bore diameter, then placed by Xform.
 * The setters for sides, radius and star radius normalise the new value first. If the current bore
 * would no longer fit the resulting shape, they shrink the bore to MaxBore inside SuppressChange
 * before storing. The bore setter clamps its value between zero and MaxBore for the current shape.
 * Building the shape also records the radius points used for constraints.
 */
using FMCore;
using FMGeometry;
using static FMCore.Math2;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Xml.Serialization;
using System.ComponentModel.Design;
using static FMGeometry.StrokedPath;

namespace FMLayer
{
  public class RegularPolygon : ProxyUnit
  {
    #region Settings    

    // Saving values
    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _Sides = 4;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _Radius = 20;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _StarRadius;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _BoreHoleDiameter;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _CornerRadius;

    // Not saved
    // Points needed for constraint
    private Vector2 RadiusPoint;
    public Vector2 StarRadiusPoint;

    #endregion Settings

    #region Properties

    [DefaultValue(4)]
    public int Sides {
      get => _Sides;
      set {
        // At least one side is kept; zero or a negative count becomes 1.
        int newValue = Math.Max(value, 1);
        if (newValue == _Sides) return;
        // The bore limit is computed for the new side count, and the bore is reduced before the
        // new count is stored.
        double maxb = MaxBore(newValue, Radius, StarRadius);
        if (BoreHoleDiameter > maxb) {
          using (SuppressChange) {
            BoreHoleDiameter = maxb;
            SetProperty(ref _Sides, newValue);
          }
        }
        else {
          SetProperty(ref _Sides, newValue);
        }
      }
    }

    [DefaultValue(20.0)]
    public double Radius {
      get => _Radius;
      set {
        // The radius is rounded to 10 places and kept at 0.1 or more.
        double newValue = Math.Max(value.Fix(10), 0.1);
        if (newValue == _Radius) return;
        double maxb = MaxBore(Sides, newValue, StarRadius);
        if (BoreHoleDiameter > maxb) {
          using (SuppressChange) {
            BoreHoleDiameter = maxb;
            SetProperty(ref _Radius, newValue);
          }
        }
        else {
          SetProperty(ref _Radius, newValue);
        }
      }
    }

    [DefaultValue(0.0)]
    public double StarRadius {
      get => _StarRadius;
      set {
        // Negative star radii become 0, which MaxBore treats as a plain polygon.
        double newValue = Math.Max(value.Fix(10), 0);
        if (newValue == _StarRadius) return;
        double maxb = MaxBore(Sides, Radius, newValue);
        if (BoreHoleDiameter > maxb) {
          using (SuppressChange) {
            BoreHoleDiameter = maxb;
            SetProperty(ref _StarRadius, newValue);
          }
        }
        else {
          SetProperty(ref _StarRadius, newValue);
        }
      }
    }

    /// <summary>
    /// Keeps the bore at 99% of the largest circle that fits.
    /// </summary>
    protected const double BoreHoleMargin = 0.99;

    /// <summary>
    /// Returns the largest bore diameter. Below 3 sides the limit is the full circle: radius 20
    /// gives 39.6. A plain polygon uses its inscribed circle: a square of radius 20 gives cos 45° ×
    /// 20 × 0.99 × 2, about 28.0.
    /// </summary>
    protected static double MaxBore(int sides, double radius, double starRadius) {
      if (sides < 3) return radius * BoreHoleMargin * 2;
      else if (starRadius.FuzzyEQ0(1e-10)) {
        // This is the diameter of the largest circle that is inscribed the polygon
        return CosD(180.0 / sides) * radius * BoreHoleMargin * 2;
      }
      else {
        // Star polygon
        // Finding the largest circle that will fit between radius and starRadius spokes
        var angle = 180.0 / sides;
        // The triangle formed by the centre, an outer point and the next inner point has sides
        // radius, starRadius and d1 (by the law of cosines). Twice its area divided by d1 is the
        // centre's distance to the star edge. With 5 sides, radius 20 and star radius 10: d1 ≈
        // 13.28, area ≈ 58.8, distance ≈ 8.85, bore ≈ 17.5.
        double d1 = Math.Sqrt(radius * radius + starRadius * starRadius - 2 * radius * starRadius * CosD(angle)); // d1 = distance between the radius points on the polygon
        double s = (radius + starRadius + d1) / 2; // s = semi-perimeter
        double area = Math.Sqrt(s * (s - radius) * (s - starRadius) * (s - d1)); // Herons formula for area
        return 2 * area / d1 * BoreHoleMargin * 2;
      }
    }

    [DefaultValue(0.0)]
    public double BoreHoleDiameter {
      get => _BoreHoleDiameter;
      set {
        // The value is rounded, then clamped to [0, MaxBore]; on a square of radius 20, setting 40
        // stores about 28.0.
        double newValue = value.Fix(10);
        if (newValue == BoreHoleDiameter) return;
        SetProperty(ref _BoreHoleDiameter, newValue.MinMax(0, MaxBore(Sides, Radius, StarRadius)));
      }
    }

    public double CornerRadius {
      get => _CornerRadius;
      // Negative corner radii become 0; no upper limit is applied here.
      set => SetProperty(ref _CornerRadius, Math.Max(value, 0));
    }
    #endregion Properties

    #region Core
    /// <summary>
    /// The radius and corner radius fields are rounded directly, bypassing the setters and their
    /// bore checks.
    /// </summary>
    public override void Fix(int places) {
      _Radius = _Radius.Fix(places);
      _CornerRadius = _CornerRadius.Fix(places);
    }
    #endregion Core

    #region Construction
    public RegularPolygon() { }

    private Poly Build() {
      // RadiusPoint and StarRadiusPoint are refreshed as a side effect, from the shape before
      // Xform is applied.
      return new Poly(Shape.RegularPoly(Sides, Radius, StarRadius, CornerRadius, BoreHoleDiameter, out RadiusPoint, out StarRadiusPoint));
    }

    #endregion Construction

    public override Unit CopySettings(Unit unit) {
      base.CopySettings(unit);
      var polygon = unit as RegularPolygon;
      // Sides, radius and star radius are copied before the bore, so the bore is clamped against
      // the copy's final shape.
      polygon.Sides = Sides;
      polygon.Radius = Radius;
      polygon.StarRadius = StarRadius;
      polygon.CornerRadius = CornerRadius;
      polygon.BoreHoleDiameter = BoreHoleDiameter;
      return polygon;
    }

    public override Unit Clone() {
      return CopySettings(new RegularPolygon());
    }

    public override Unit GetBackingUnit() {
      Poly poly = Build();
      // The shape is built around the origin and then moved by the proxy's matrix.
      poly.Transform(Xform);
      return poly;
    }

    #region Display

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public override string DisplayName => "Regular Poly";
    #endregion Display
  }
}
