namespace FMGeometry
{
  /// <summary>
  /// Winding; ISBEHAVIOR leaves the direction as it is
  /// </summary>
  public enum DIR { CW, CCW, ISBEHAVIOR }

  public enum LINETYPE { NORMAL, ISBEHAVIOR }

  public enum CONTAIN { INSIDE, OUTSIDE, ON }

  public enum CLineJoin { Miter, Round, Bevel }

  public enum CLineCap { Flat, Round, Square }

  public enum OutlineDirection { OUTERLEFT }

  public enum BoolOps { Union, Intersection, Difference, Xor }

  public enum CFillMode { EvenOdd, NonZero }
}
