using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using FMCore;
using FMGeometry;

namespace FMLayer
{
  /// <summary>
  /// Drawing settings of a unit. An unset setting (empty color or null) inherits from the parent on Merge.
  /// </summary>
  public class Style : INotifyPropertyChanged
  {
    private Color _LineColor, _FillColor;
    private double? _LineWidth, _Top, _Bottom, _MiterLimit;
    private CLineCap? _StartCap, _EndCap;
    private CLineJoin? _LineJoin;
    private CFillMode? _FillMode;
    private bool _Visible = true;
    private bool? _Directional;

    public event PropertyChangedEventHandler PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
      if (EqualityComparer<T>.Default.Equals(field, value))
        return;
      field = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    [SerializableProperty]
    public Color LineColor { get => _LineColor; set => Set(ref _LineColor, value); }

    [SerializableProperty]
    public Color FillColor { get => _FillColor; set => Set(ref _FillColor, value); }

    /// <summary>
    /// Positive: a width in mm; negative: a screen width in pixels with no physical thickness
    /// </summary>
    [SerializableProperty]
    public double? LineWidth { get => _LineWidth; set => Set(ref _LineWidth, value); }

    [SerializableProperty]
    public double? Top { get => _Top; set => Set(ref _Top, value); }

    [SerializableProperty]
    public double? Bottom { get => _Bottom; set => Set(ref _Bottom, value); }

    public double? Depth => Top - Bottom;

    [SerializableProperty]
    public CLineCap? StartCap { get => _StartCap; set => Set(ref _StartCap, value); }

    [SerializableProperty]
    public CLineCap? EndCap { get => _EndCap; set => Set(ref _EndCap, value); }

    [SerializableProperty]
    public CLineJoin? LineJoin { get => _LineJoin; set => Set(ref _LineJoin, value); }

    [SerializableProperty]
    public double? MiterLimit { get => _MiterLimit; set => Set(ref _MiterLimit, value); }

    [SerializableProperty]
    public CFillMode? FillMode { get => _FillMode; set => Set(ref _FillMode, value); }

    [SerializableProperty]
    public bool Visible { get => _Visible; set => Set(ref _Visible, value); }

    [SerializableProperty]
    public bool? Directional { get => _Directional; set => Set(ref _Directional, value); }

    public void ToggleDirectional() => Directional = !(Directional ?? false);

    public bool LineStyleEnabled => LineColor.A > 0 && LineWidth != 0;

    public bool FillStyleEnabled => FillColor.A > 0;

    public Style Clone()
    {
      var ret = (Style)MemberwiseClone();
      ret.PropertyChanged = null;
      return ret;
    }

    /// <summary>
    /// New style with this style's settings over the parent's
    /// </summary>
    public Style Merge(Style parent)
    {
      var ret = Clone();
      if (parent == null)
        return ret;
      if (ret._LineColor.IsEmpty) ret._LineColor = parent.LineColor;
      if (ret._FillColor.IsEmpty) ret._FillColor = parent.FillColor;
      ret._LineWidth ??= parent.LineWidth;
      ret._Top ??= parent.Top;
      ret._Bottom ??= parent.Bottom;
      ret._StartCap ??= parent.StartCap;
      ret._EndCap ??= parent.EndCap;
      ret._LineJoin ??= parent.LineJoin;
      ret._MiterLimit ??= parent.MiterLimit;
      ret._FillMode ??= parent.FillMode;
      ret._Directional ??= parent.Directional;
      ret._Visible &= parent.Visible;
      return ret;
    }

    private static bool SameColor(Color a, Color b) => a.IsEmpty == b.IsEmpty && a.ToArgb() == b.ToArgb();

    /// <summary>
    /// Same settings; null counts as a new Style
    /// </summary>
    public static bool Matches(Style a, Style b)
    {
      a ??= new Style();
      b ??= new Style();
      return SameColor(a.LineColor, b.LineColor) && SameColor(a.FillColor, b.FillColor) && a.LineWidth == b.LineWidth &&
        a.Top == b.Top && a.Bottom == b.Bottom && a.StartCap == b.StartCap && a.EndCap == b.EndCap &&
        a.LineJoin == b.LineJoin && a.MiterLimit == b.MiterLimit && a.FillMode == b.FillMode &&
        a.Visible == b.Visible && a.Directional == b.Directional;
    }

    /// <summary>
    /// Groups styles that draw the same
    /// </summary>
    public class StyleComparer : IEqualityComparer<Style>
    {
      public bool Equals(Style a, Style b) => Matches(a, b);

      public int GetHashCode(Style s) => s == null ? 0 : HashCode.Combine(s.LineColor.ToArgb(), s.FillColor.ToArgb(), s.LineWidth);
    }

    /// <summary>
    /// false: unset the line settings so they inherit; true: set the line explicitly off
    /// </summary>
    public Style ClearLineStyles(bool disable)
    {
      LineColor = disable ? Color.Transparent : Color.Empty;
      LineWidth = disable ? 0 : null;
      StartCap = EndCap = null;
      LineJoin = null;
      MiterLimit = null;
      return this;
    }

    /// <summary>
    /// false: unset the fill settings so they inherit; true: set the fill explicitly off
    /// </summary>
    public Style ClearFillStyles(bool disable)
    {
      FillColor = disable ? Color.Transparent : Color.Empty;
      FillMode = null;
      return this;
    }

    /// <summary>
    /// A style holding only the line settings; setting copies the line settings in
    /// </summary>
    public Style LineStyle
    {
      get => new Style { LineColor = LineColor, LineWidth = LineWidth, StartCap = StartCap, EndCap = EndCap, LineJoin = LineJoin, MiterLimit = MiterLimit };
      set
      {
        LineColor = value.LineColor;
        LineWidth = value.LineWidth;
        StartCap = value.StartCap;
        EndCap = value.EndCap;
        LineJoin = value.LineJoin;
        MiterLimit = value.MiterLimit;
      }
    }

    /// <summary>
    /// A copy of own with every setting that equals this (inherited) style unset
    /// </summary>
    public Style Optimize(Style own)
    {
      var ret = own.Clone();
      if (SameColor(ret._LineColor, LineColor)) ret._LineColor = Color.Empty;
      if (SameColor(ret._FillColor, FillColor)) ret._FillColor = Color.Empty;
      if (ret._LineWidth == LineWidth) ret._LineWidth = null;
      if (ret._Top == Top) ret._Top = null;
      if (ret._Bottom == Bottom) ret._Bottom = null;
      if (ret._StartCap == StartCap) ret._StartCap = null;
      if (ret._EndCap == EndCap) ret._EndCap = null;
      if (ret._LineJoin == LineJoin) ret._LineJoin = null;
      if (ret._MiterLimit == MiterLimit) ret._MiterLimit = null;
      if (ret._FillMode == FillMode) ret._FillMode = null;
      if (ret._Directional == Directional) ret._Directional = null;
      if (!Visible) ret._Visible = true;
      return ret;
    }

    /// <summary>
    /// Scale a physical line width with the matrix
    /// </summary>
    public void Transform(Matrix2 mat)
    {
      if (LineWidth > 0)
        LineWidth = mat.ScaleScalar(LineWidth.Value);
    }
  }
}
