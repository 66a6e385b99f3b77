using FMCore;

namespace FMLayer
{
  /// <summary>
  /// The document root
  /// </summary>
  public class Folder : Layer
  {
    private double _CurveSegmentLength = .3;

    /// <summary>
    /// Marquee selection picks segments instead of whole polys
    /// </summary>
    public static bool HitSegments { get; set; }

    /// <summary>
    /// Length of the lines that curves are drawn with; a change tells every poly.
    /// </summary>
    [SerializableProperty]
    public double CurveSegmentLength
    {
      get => _CurveSegmentLength;
      set
      {
        if (SetProperty(ref _CurveSegmentLength, value))
          AllPolys().Do(p => p.CurveSegmentLengthChanged());
      }
    }
  }
}
