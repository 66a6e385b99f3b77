using FMCore;
using FMGeometry;
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace FMLayer
{
  public abstract class BaseGear : ProxyUnit
  {
    #region Settings

    // Saving values
    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _Module = 1;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private int _NumberOfTeeth = 20;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _PressureAngle = 20;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _Clearance = .25;

    [SerializableProperty]
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private double _FilletRadius = .25;

    #endregion

    #region Properties

    // Each setter lets the gear keep its other dimensions in step through OnDimensionChange.
    [DefaultValue(1.0)]
    public double Module {
      get => _Module;
      set => SetProperty(ref _Module, value, act: OnDimensionChange);
    }

    [DefaultValue(20)]
    public int NumberOfTeeth {
      // Fewer than 3 teeth leave no gear
      get => _NumberOfTeeth;
      set => SetProperty(ref _NumberOfTeeth, Math.Max(value, 3), act: OnDimensionChange);
    }

    // In degrees
    [DefaultValue(20.0)]
    public double PressureAngle {
      get => _PressureAngle;
      set => SetProperty(ref _PressureAngle, value, act: OnDimensionChange);
    }

    [DefaultValue(.25)]
    public double Clearance {
      get => _Clearance;
      set => SetProperty(ref _Clearance, ClearanceRange.Constrain(value), act: OnDimensionChange);
    }

    [DefaultValue(.25)]
    public double FilletRadius {
      // The generators shrink a fillet that does not fit the root gap
      get => _FilletRadius;
      set => SetProperty(ref _FilletRadius, Math.Max(value, 0), act: OnDimensionChange);
    }

    // Tip height above the pitch line
    public double Addendum => Module;

    // Tip to root, e.g. module 1 and clearance .25 give 2.25
    public double WholeDepth => 2 * Module + Clearance;

    public virtual DRange ClearanceRange => new DRange(0, .4 * Module);

    protected virtual void OnDimensionChange() { }

    #endregion

    #region Core

    public abstract Poly GenerateGear(out GearWarnings warnings);

    public override Unit GetBackingUnit() {
      // Generated at the origin, then placed by Xform
      Poly poly = GenerateGear(out _);
      poly.Transform(Xform);
      return poly;
    }

    public override void Fix(int places) {
      _Module = _Module.Fix(places);
      _PressureAngle = _PressureAngle.Fix(places);
      _Clearance = _Clearance.Fix(places);
      _FilletRadius = _FilletRadius.Fix(places);
    }

    public override Unit CopySettings(Unit unit) {
      base.CopySettings(unit);
      var gear = (BaseGear)unit;
      gear._Module = _Module;
      gear._NumberOfTeeth = _NumberOfTeeth;
      gear._PressureAngle = _PressureAngle;
      gear._Clearance = _Clearance;
      gear._FilletRadius = _FilletRadius;
      return gear;
    }

    #endregion

    /// <summary>
    /// Null when the settings are good (they are then applied to gear), else the first message.
    /// The module is applied first, so the ranges and unique's own checks follow it.
    /// </summary>
    public static string GearValidate(BaseGear gear, double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, Func<string> unique) {
      if (module <= 0) return "Module value must be greater than 0";
      gear.Module = module;
      if (numberOfTeeth < 3) return "Number of teeth must be 3 or more";
      if (pressureAngle < 14.5 || pressureAngle > 25) return "Pressure angle must be between 14.5 and 25 degrees";
      if (filletRadius < 0) return "Fillet radius must be 0 mm or higher";
      DRange range = gear.ClearanceRange;
      if (!range.Contains(clearance)) return $"Clearance value must be between {range.Min} and {range.Max:0.###} mm";
      Apply(gear, module, numberOfTeeth, pressureAngle, filletRadius, clearance);
      return unique();
    }

    /// <summary>
    /// A new Folder holding gear with these settings; unique applies the settings of its kind
    /// </summary>
    public static Folder GearToFolder(BaseGear gear, double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance, Action unique) {
      Apply(gear, module, numberOfTeeth, pressureAngle, filletRadius, clearance);
      unique();
      var folder = new Folder();
      folder.AddUnit(gear);
      return folder;
    }

    private static void Apply(BaseGear gear, double module, int numberOfTeeth, double pressureAngle, double filletRadius, double clearance) {
      gear.Module = module;
      gear.NumberOfTeeth = numberOfTeeth;
      gear.PressureAngle = pressureAngle;
      gear.FilletRadius = filletRadius;
      gear.Clearance = clearance;
    }
  }
}
