using System;

namespace FMGeometry
{
  [Flags]
  public enum GearWarnings { None = 0 }

  public static class GearBase
  {
    public static SegPath GenerateRackGear(double module, int numberOfTeeth, double pressureAngle, double clearance, double filletRadius, double height, out GearWarnings warnings) => throw new NotImplementedException("missing.md §H");
  }

  public partial class Shape
  {
    /// <summary>
    /// Regular polygon (a star when starRadius > 0, a circle below 3 sides) with rounded corners and a centred bore hole
    /// </summary>
    public static Shape RegularPoly(int sides, double radius, double starRadius, double cornerRadius, double boreDiameter, out Vector2 radiusPoint, out Vector2 starRadiusPoint) => throw new NotImplementedException("missing.md §H");
  }

  public partial class SegPath
  {
    /// <summary>
    /// The largest axis-aligned rect of one of the aspect ratios inside this closed path (empty if none)
    /// </summary>
    public (Rect2, double) LargestContainedRect(int gridSteps, double margin, double minSize, int refineSteps, Rect2? searchArea, params double[] aspectRatios) => throw new NotImplementedException("missing.md §H");
  }
}
